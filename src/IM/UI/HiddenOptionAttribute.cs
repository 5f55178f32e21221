using System;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Use this to specify that an option should not be presented in the UI.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class HiddenOptionAttribute : Attribute
	{
		/// <summary>
		/// This attribute has no state and serves as a marker only.
		/// </summary>
		public HiddenOptionAttribute()
		{
		}
	}
}
