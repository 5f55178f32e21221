/*
 * Maps program languages to cultures and back: languages in the static table become a CultureInfo,
 * and a culture is matched to a language by its native name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CalvaVan.Utility;

namespace CalvaVan.IM.UI
{
	public static class LanguageMapping
	{
		static LanguageMapping()
		{
			mapping = new Dictionary<ProgramLanguage, string>();
			mapping[ProgramLanguage.English] = "en";
			mapping[ProgramLanguage.Русский] = "ru";
			mapping[ProgramLanguage.中文] = "zh-CN";
		}

		private static Dictionary<ProgramLanguage, string> mapping;

		public static CultureInfo GetCultureInfo(ProgramLanguage lang)
		{
			if (mapping.ContainsKey(lang))
			{
				return new CultureInfo(mapping[lang]);
			}
			else
			{
				// Languages without a table entry fall back to the current UI culture.
				return CultureInfo.CurrentUICulture;
			}
		}

		public static ProgramLanguage GetProgramLanguage(CultureInfo culture)
		{
			StringComparer comparer = StringComparer.Create(CultureInfo.InvariantCulture, true);

			string nativeName = culture.NativeName;
			int brac = nativeName.IndexOf('(');
			if (brac >= 0)
			{
				// Cuts the parenthesized region and trailing spaces, so "English (United States)"
				// becomes "English" before the case-insensitive match against enum names.
				nativeName = nativeName.Substring(0, brac).TrimEnd();
			}

			foreach (ProgramLanguage language in EnumUtility.GetEnumValues(typeof(ProgramLanguage)))
			{
				if (comparer.Compare(nativeName, language.ToString()) == 0)
				{
					return language;
				}
			}

			return DefaultLanguage;
		}

		public static ProgramLanguage DefaultLanguage
		{
			get
			{
				return ProgramLanguage.English;
			}
		}
	}
}
