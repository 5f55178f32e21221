using System;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Specifies the name of a property, which will be localized when displayed in the UI.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyNameAttribute : Attribute
	{
		/// <summary>
		/// The key is stored as given; whoever reads NameKey does the localization.
		/// </summary>
		public PropertyNameAttribute(string nameKey)
		{
			m_stringKey = nameKey;
		}

		string m_stringKey;

		/// <summary>
		/// Gets a string key to the localised name of a property.
		/// </summary>
		/// <value>The name of the property as it appears in the UI.</value>
		public string NameKey
		{
			get
			{
				return m_stringKey;
			}
		}
	}
}
