using System.Configuration.Assemblies;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;

using CalvaVan.IM;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Looks up UI text in the resource set of the current language.
	/// </summary>
	class Strings
	{
        private static ResourceManager resourceMan;

        private static ProgramLanguage m_language;
        public static ProgramLanguage Language
        {
            get { return m_language; }
            set
            {
                m_language = value;
                // The resource base name is built as "CalvaVan.IM.UI.Strings." followed by the
                // language name. Language must be set before Get is called.
                resourceMan = new ResourceManager(string.Format("CalvaVan.IM.UI.Strings.{0}", m_language.ToString()), typeof(Strings).Assembly);
            }
        }

		public static string Get(string key)
		{
			return resourceMan.GetString(key);
		}

		/// <summary>
		/// Any failure, whether a missing resource manager or a failed lookup, returns false with a
		/// null value.
		/// </summary>
		public static bool TryGet(string key, out string value)
		{
			try
			{
				value = Get(key);
				return value != null;
			}
			catch
			{
				value = null;
				return false;
			}
		}
	}
}
