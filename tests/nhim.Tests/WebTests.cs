using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using CalvaVan.IM.UI;
using Xunit;

namespace CalvaVan.Tests
{
	/// <summary>
	/// Updates, error reports and usage data against the web stand-in (stubs/web/server.py),
	/// which the program's HttpWebRequest reaches as its proxy.
	/// </summary>
	public class WebTests
	{
		private const string ErrorFiles = "nhim error *.txt";

		/// <summary>
		/// Runs the web stand-in on a free loopback port as the process-wide proxy, and keeps the
		/// requests it logs.
		/// </summary>
		private sealed class WebStandIn : IDisposable
		{
			private readonly Process m_process;
			private readonly IWebProxy m_oldProxy = WebRequest.DefaultWebProxy;
			private readonly List<string> m_log = new List<string>();
			public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "nhim-tests", Guid.NewGuid().ToString("N"));

			public WebStandIn(string args)
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(dir, "stubs/web/server.py")))
					dir = Path.GetDirectoryName(dir.TrimEnd('/'));
				ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} --data \"{2}\" {3}", Path.Combine(dir, "stubs/web/server.py"), port, DataDirectory, args));
				info.UseShellExecute = false;
				info.RedirectStandardOutput = info.RedirectStandardError = true;
				m_process = Process.Start(info);
				m_process.ErrorDataReceived += (s, e) => { lock (m_log) m_log.Add(e.Data); };
				m_process.BeginErrorReadLine();
				Assert.StartsWith("web stand-in", m_process.StandardOutput.ReadLine());
				WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
			}

			/// <summary>The requests to the page so far, as the stand-in logged them.</summary>
			public int Requests(string page)
			{
				lock (m_log)
					return m_log.Count(line => line != null && line.Contains(page));
			}

			/// <summary>The fields of each post to the page received so far, in order.</summary>
			public List<string> Posts(string page)
			{
				return Directory.GetFiles(DataDirectory, "*-" + page + ".txt").OrderBy(f => f).Select(File.ReadAllText).ToList();
			}

			public void Dispose()
			{
				WebRequest.DefaultWebProxy = m_oldProxy;
				m_process.Kill();
				m_process.WaitForExit();
				m_process.Dispose();
			}
		}

		private static RosterForm NewRosterForm()
		{
			Program.Settings.RestoreStatus = false;
			RosterForm form = new RosterForm();
			form.Show();
			return form;
		}

		private static string MenuText(RosterForm form)
		{
			return Sandbox.Get<MenuItem>(form, "updateCheckMenuItem").Text;
		}

		[Fact]
		public void CheckFromMenuDownloadsAndAsksToInstallOrSaysNoNewUpdate()
		{
			Sandbox.InitProgram();
			List<string> texts = new List<string>();
			using (new WebStandIn("--version 9.0.0.0 --size 30000 --rate 15000"))
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.Yes).ThenMessageBox(DialogResult.No))
			using (RosterForm form = NewRosterForm()) {
				Assert.Equal(Strings.Get("CheckForUpdate"), MenuText(form));
				Sandbox.Click(form, Strings.Get("CheckForUpdate"));
				Assert.True(Ui.WaitFor(() => { texts.Add(MenuText(form)); return dialogs.Pending == 0; }, 30));
				// The menu showed the progress of the 30000 bytes before the file was complete.
				string progress = "^" + string.Format(Strings.Get("DownloadingUpdate"), "([1-9].*)", "29.3K") + "$";
				Assert.Contains(texts, t => System.Text.RegularExpressions.Regex.IsMatch(t, progress));
				Assert.Equal(string.Format(Strings.Get("InstallUpdate"), "9.0.0.0"), MenuText(form));
				Assert.Equal(30000, new FileInfo(Path.Combine(Program.DataDirectory, "nhim-9.0.0.0-" + Program.OwnVersion + ".cab")).Length);
			}

			// The same version as the program's is no update: the menu says so and nothing is asked.
			Sandbox.InitProgram();
			using (new WebStandIn("--version " + Program.OwnVersion))
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.No))
			using (RosterForm form = NewRosterForm()) {
				Sandbox.Click(form, Strings.Get("CheckForUpdate"));
				Assert.True(Ui.WaitFor(() => MenuText(form) == Strings.Get("NoNewUpdate")));
				Ui.WaitFor(() => false, 1);
				Assert.Equal(1, dialogs.Pending);
			}
		}

		[Fact]
		public void EveryFifthLaunchChecksForUpdate()
		{
			Sandbox.InitProgram(s => { s.Interface.SendUsageData = false; s.Interface.SendErrorReports = false; });
			using (WebStandIn web = new WebStandIn("--version 9.0.0.0"))
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.No))
			using (RosterForm form = NewRosterForm()) {
				Program.Settings.LaunchCount = 6;
				Sandbox.Call(form, "CheckErrorsUsageUpdates");
				Program.Settings.LaunchCount = 5;
				Sandbox.Call(form, "CheckErrorsUsageUpdates");
				// Launch 5 asks to download; launch 6 asked the stand-in nothing.
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0));
				Assert.Equal(1, web.Requests("update.php"));
				Assert.Equal(string.Format(Strings.Get("UpdateFound"), "9.0.0.0"), MenuText(form));
			}
		}

		/// <summary>
		/// Runs Program.Main with the settings saved, and makes the roster's run throw.
		/// </summary>
		private static void CrashMain()
		{
			Program.Settings.RestoreStatus = false;
			Program.SaveSettings();
			using (Timer timer = new Timer { Interval = 100 }) {
				timer.Tick += (s, e) => {
					if (Application.OpenForms.OfType<RosterForm>().Any()) {
						timer.Stop();
						throw new InvalidOperationException("test crash");
					}
				};
				timer.Start();
				Assert.Throws<InvalidOperationException>(() => Sandbox.Call(typeof(Program), "Main", (object)new[] { "nhim.xml" }));
			}
			foreach (RosterForm form in Application.OpenForms.OfType<RosterForm>().ToList())
				form.Dispose();
			// Takes the quit message that the run left, which would end the next message loop.
			Application.DoEvents();
		}

		private static string[] StoredReports()
		{
			return Directory.GetFiles(Program.DataDirectory, ErrorFiles);
		}

		[Fact]
		public void CrashStoresReportOnlyWhenReportsAreOn()
		{
			Sandbox.InitProgram(s => { s.Interface.SendErrorReports = false; });
			CrashMain();
			Assert.Empty(StoredReports());
			Assert.Equal(1, Sandbox.SavedSettings().Interface.LaunchCount);

			Program.Settings.SendErrorReports = true;
			CrashMain();
			string report = File.ReadAllText(StoredReports().Single());
			Assert.Contains("test crash", report);
			Assert.Contains("InstallationID: " + Program.Settings.InstallationID, report);
		}

		[Fact]
		public void StoredReportIsSentAtNextStartOnceADay()
		{
			Sandbox.InitProgram(s => { s.Interface.SendUsageData = false; });
			CrashMain();
			using (WebStandIn web = new WebStandIn("")) {
				// The next start sends the report and deletes it.
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				using (RosterForm form = NewRosterForm()) {
					Sandbox.Call(form, "CheckErrorsUsageUpdates");
					Assert.True(Ui.WaitFor(() => !Program.ErrorReporter.IsReporting && StoredReports().Length == 0));
				}
				string sent = web.Posts("error.php").Single();
				Assert.Contains("test crash", sent);
				Assert.Contains("Version: " + Program.OwnVersion, sent);

				// A crash later the same day is kept for the next day's start.
				CrashMain();
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				using (RosterForm form = NewRosterForm()) {
					Sandbox.Call(form, "CheckErrorsUsageUpdates");
					Assert.False(Program.ErrorReporter.IsReporting);
				}
				Assert.Single(StoredReports());
				Assert.Single(web.Posts("error.php"));
			}
		}

		[Fact]
		public void UsageDataGoesOutOnLaunchOneNotTwo()
		{
			typeof(UsageData).GetProperty("SentLaunchCount").SetValue(null, 0, null);
			Sandbox.InitProgram(s => { s.Interface.SendErrorReports = false; });
			using (WebStandIn web = new WebStandIn(""))
			using (RosterForm form = NewRosterForm()) {
				Program.Settings.LaunchCount = 1;
				Sandbox.Call(form, "CheckErrorsUsageUpdates");
				Assert.True(Ui.WaitFor(() => web.Posts("usage.php").Count == 1 && !UsageData.IsSending));
				// A reconnect in the same launch sends nothing again; nor does launch 2.
				Sandbox.Call(form, "CheckErrorsUsageUpdates");
				Assert.False(UsageData.IsSending);
				Program.Settings.LaunchCount = 2;
				Sandbox.Call(form, "CheckErrorsUsageUpdates");
				Assert.False(UsageData.IsSending);
				string sent = web.Posts("usage.php").Single();
				Assert.Contains("LaunchCount: 1", sent);
				Assert.Contains("InstallationID: " + Program.Settings.InstallationID, sent);
				Assert.Contains("Version: " + Program.OwnVersion, sent);
			}
		}
	}
}
