using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CalvaVan.Utility;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Posts the launch count, installation ID and version to the usage page on a background
	/// thread. SentLaunchCount keeps a launch from sending twice when the roster reconnects.
	/// </summary>
	internal static class UsageData
	{
		private const string Url = "http://im-project.example/usage.php";

		public static bool IsSending { get; private set; }

		/// <summary>The launch whose data went out last in this run; 0 before that.</summary>
		public static int SentLaunchCount { get; private set; }

		public static void Send()
		{
			IsSending = true;
			int launchCount = Program.Settings.LaunchCount;
			Dictionary<string, string> fields = new Dictionary<string, string>();
			fields.Add("LaunchCount", launchCount.ToString());
			fields.Add("InstallationID", Program.Settings.InstallationID.ToString());
			fields.Add("Version", Program.OwnVersion.ToString());
			new Thread(delegate()
			{
				try
				{
					ErrorReporter.Post(Url, fields);
					SentLaunchCount = launchCount;
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Usage data failed: " + ex.Message);
				}
				IsSending = false;
			}) { IsBackground = true }.Start();
		}
	}
}
