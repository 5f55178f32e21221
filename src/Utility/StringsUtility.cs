/*
 * Static string helpers for truncation with a suffix, HTML escaping, newline normalization and
 * Base64 conversion through UTF-8.
 */
using System;

namespace CalvaVan.Utility
{
	public class StringsUtility
	{
		public static readonly char[] Whitespace = { ' ', '\r', '\n', '\t' };
		public const string NewLine = "\r\n";
		
		public static string TruncateString(string str, int length, string ending)
		{
			// The ending counts toward the length, so ("abcdefgh", 5, "...") gives "ab..."; length
			// must be at least ending.Length.
			if (str.Length > length)
				return str.Substring(0, length - ending.Length) + ending;
			else
				return str;
		}

		public static string EscapeHtml(string s)
		{
			// Ampersands are replaced first so that the entities added for < and > are not escaped
			// a second time.
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		/// <summary>
		/// Fix text when Entering multiline text. Internal line endings are \r\n 
		/// Tabs are replaced by 4 spaces.
		/// </summary>
		/// <param name="s">string</param>
		/// <returns>fixed string</returns>
		public static string FixText(string s)
		{
			if (s == null) return null;
			// Every line ending becomes \n first and then \r\n, so "a\rb\nc\r\n" comes out as
			// three lines separated by \r\n, with no doubled \r.
			return s.Replace(NewLine, "\n").Replace("\r", "\n").Replace("\n", NewLine).Replace("\t", "    ");
		}

		public static string ToBase64(string s)
		{
			char[] chars = s.ToCharArray();
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(chars);
			return Convert.ToBase64String(bytes);
		}

		public static string FromBase64(string value)
		{
			byte[] bytes = Convert.FromBase64String(value);
			char[] chars = System.Text.Encoding.UTF8.GetChars(bytes);

			return new string(chars);
		}
	}
}
