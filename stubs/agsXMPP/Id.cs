// Stands in for agsXMPP (the XMPP library): stanza ids.
using System.Threading;

namespace agsXMPP
{
	public static class Id
	{
		private static int s_counter;

		static Id()
		{
			Prefix = "agsXMPP_";
		}

		/// <summary>Put before the counter in every id; null means none.</summary>
		public static string Prefix { get; set; }

		public static string GetNextId()
		{
			return Prefix + Interlocked.Increment(ref s_counter);
		}
	}
}
