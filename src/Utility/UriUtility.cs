/*
 * Appends a query parameter, using '&' when the URI already holds a '?' after its first character
 * and '?' otherwise; a null value leaves the URI unchanged.
 */
using System;

namespace CalvaVan.Utility
{
	public class UriUtility
	{
		public static string AddParameter(string uri, string parameter)
		{
			return uri + string.Format(
				"{0}{1}",
				(uri.IndexOf("?") > 0 ? "&" : "?"),
				parameter );
		}

		public static string AddParameter(string uri, string parameter, object value)
		{
			if (value != null)
				return uri + string.Format(
					"{0}{1}={2}",
					(uri.IndexOf("?") > 0 ? "&" : "?"),
					parameter,
					Uri.EscapeDataString(value.ToString()));
			else
				return uri;
		}
	}
}
