/*
 * Marks a property as advanced; the only public constructor chains to the private one, so Advanced
 * is always true.
 */
using System;

namespace CalvaVan.IM.UI
{
	[AttributeUsage(AttributeTargets.Property)]
	public class AdvancedOptionAttribute : Attribute
	{
		private bool m_advanced;
		public AdvancedOptionAttribute()
			: this(true)
		{
		}
		private AdvancedOptionAttribute(bool advanced)
		{
			this.m_advanced = advanced;
		}

		public bool Advanced
		{
			get
			{
				return m_advanced;
			}
		}
	}
}
