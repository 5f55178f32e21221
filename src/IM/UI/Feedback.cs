/*
 * Opens the new-issue web page by passing its URL to Process.Start.
 */
using System.Diagnostics;

namespace CalvaVan.IM.UI
{
	internal static class Feedback
	{
		private const string NewIssueUrl = "http://im-project.example/NewIssue";

		public static void OpenNewIssuePage()
		{
			Process.Start(NewIssueUrl, null);
		}
	}
}
