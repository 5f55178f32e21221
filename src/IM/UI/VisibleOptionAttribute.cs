using System;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// The settings UI will provide entry and viewing of properties annotated with this attribute.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class VisibleOptionAttribute : Attribute
	{
		/// <summary>
		/// This attribute has no state; only its presence on a property matters.
		/// </summary>
		public VisibleOptionAttribute()
		{
		}
	}
}
