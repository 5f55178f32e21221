/*
 * Entry point of the IM client: it sets up error reporting, the updater, the data folders, the
 * settings and the device notification, then runs the roster window. Settings live in the static
 * m_settings, which Init loads before anything reads Account or Settings. Done writes them back
 * when the window closes, even after a crash. Main stops before running anything when Init or the
 * runtime version check fails, and installs a pending update only after a normal exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using agsXMPP.protocol.iq.vcard;
using CalvaVan.Serialization;
using CalvaVan.WindowsMobile;

namespace CalvaVan.IM.UI
{
	internal static class Program
	{
		private const string CFInformationUrl = "http://im-project.example/CompactFramework";
		public const string Name = "calvavan IM";

		private static readonly Version MinimumCFVersion = new Version(2, 0, 7045, 0);
		public static readonly System.Guid Guid = new System.Guid("{C9883E88-63BA-4010-838E-7EEF42D55887}");

		private static NHSettings m_settings;
		/// <summary>
		/// Relative file name inside DataDirectory; Main replaces it when exactly one argument is
		/// given.
		/// </summary>
		private static string m_settingsFileName = "nhim.xml";

		/// <summary>
		/// Maps an account's domain to the server host to connect to; filled in Init.
		/// </summary>
		public static Dictionary<string, string> KnownServers;

		[MTAThread]
		private static void Main(string[] args)
		{
			if (args.Length == 1)
				m_settingsFileName = args[0];

			// Init runs first, so CheckCFVersion can show localized text. If either call fails,
			// Done is skipped and no settings are written.
			if (!Init() || !CheckCFVersion())
				return;

			try
			{
				try
				{
					Settings.LaunchCount += 1;
					Application.Run(new RosterForm());
				}
				catch (Exception ex)
				{
					// Stores the error only when the user opted in, then rethrows so the failure
					// still surfaces; the finally block still saves settings.
					if (Settings.SendErrorReports)
						ErrorReporter.Store(ex);
					throw;
				}
			}
			finally
			{
				Done();
			}

			// Reached only when the roster window closed without an exception.
			if (Updater.IsUpdateAvailable)
				Updater.Install();
		}

		private static bool CheckCFVersion()
		{
			// Returns false only when the runtime is older than MinimumCFVersion and the user
			// answers Yes, which opens the information page. Answering No starts the program
			// anyway.
			if (Environment.Version < MinimumCFVersion &&
				MessageBox.Show(Strings.Get("OldCFWarning"), Strings.Get("WindowTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
			{
				Process.Start(CFInformationUrl, null);
				return false;
			}
			return true;
		}

		private static void Done()
		{
			SaveSettings();
		}

		public static void SaveSettings()
		{
			SimpleSerializer.Save(m_settings, Path.Combine(DataDirectory, SettingsFileName));
		}

		private static bool Init()
		{
			ErrorReporter = new CalvaVan.Utility.ErrorReporter("http://im-project.example/error.php", DataDirectory, "nhim error {0}.txt");
			ErrorReporter.Fields.Add("Version", OwnVersion.ToString());
			ErrorReporter.Fields.Add("CFVersion", Environment.Version.ToString());

			KnownServers = new Dictionary<string, string>();
			KnownServers.Add("gmail.com", "talk.google.com");
			KnownServers.Add("googlemail.com", "talk.google.com");

			agsXMPP.Id.Prefix = null;

			Updater = new CalvaVan.Updater.Updater("http://im-project.example/update.php", DataDirectory, "nhim-{0}-{1}.cab");
			Updater.CurrentVersion = OwnVersion;

			// Both folders are created here; the reporter and updater above only receive the path.
			if (!Directory.Exists(DataDirectory))
				Directory.CreateDirectory(DataDirectory);
			if (!Directory.Exists(LogsDirectory))
				Directory.CreateDirectory(LogsDirectory);

			// Removes leftover vCard text files and the last image from an earlier run.
			foreach (string vcardFile in Directory.GetFiles(DataDirectory, "*.vcard.txt"))
				File.Delete(vcardFile);

			string lastImage = Path.Combine(DataDirectory, "last.png");
			if (File.Exists(lastImage))
				File.Delete(lastImage);

			// A settings file found only in the personal folder is moved into DataDirectory. An
			// existing file in DataDirectory is never overwritten.
			string settingsPath = Path.Combine(DataDirectory, SettingsFileName);
			string oldSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SettingsFileName);
			if (!File.Exists(settingsPath) && File.Exists(oldSettingsPath))
				File.Move(oldSettingsPath, settingsPath);

			// Settings must load before the installation ID and language can be read; a refused
			// load ends startup.
			if (LoadSettings(settingsPath))
			{
				ErrorReporter.Fields.Add("InstallationID", Settings.InstallationID.ToString());
				Strings.Language = Settings.Language;
			}
			else
				return false;

			if (!InitNotification())
				return false;

			return true;
		}

		private static bool InitNotification()
		{
			// Desktop has no notification class to register, so it counts as success.
			if (Device.PlatformType == PlatformType.Desktop)
				return true;

			// Defaults apply only when no class is registered under Guid yet, so earlier choices
			// are kept. The name and the repeat-sound option are refreshed on every start.
			NotificationClass notification = NotificationClass.Get(Guid);
			if (notification == null)
			{
				notification = new NotificationClass();
				notification.Options = NotificationOptions.Sound | NotificationOptions.Vibrate | NotificationOptions.Message;
				notification.WaveFile = "Alarm3";
				notification.Duration = 10;
			}
			notification.Name = "calvavan IM: " + Strings.Get("NotificationNewMessageText");
			notification.Options |= NotificationOptions.EnableRepeatSoundCheckBox;
			NotificationClass.Set(Guid, notification);
			return true;
		}

		private static bool LoadSettings(string settingsFileName)
		{
			// A missing file gives defaults. A file whose load throws InvalidOperationException
			// makes the user choose whether to start over with defaults. Answering No leaves
			// m_settings null and returns false, which stops Main. Other exceptions propagate.
			if (File.Exists(settingsFileName))
			{
				try
				{
					m_settings = new NHSettings();
					SimpleSerializer.Load(m_settings, settingsFileName, true);
					return true;
				}
				catch (InvalidOperationException)
				{
					// Takes the language from whatever the failed load left in m_settings, so the
					// prompt is shown in that language.
					Strings.Language = Settings.Language;
					DialogResult result = MessageBox.Show(Strings.Get("CannotLoadSettingsPrompt"), Strings.Get("WindowTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
					if (result == DialogResult.Yes)
					{
						m_settings = DefaultSettings();
						return true;
					}
					m_settings = null;
					return false;
				}
			}
			else
			{
				m_settings = DefaultSettings();
				return true;
			}
		}

		private static NHSettings DefaultSettings()
		{
			// Fresh settings use the program name as the resource and priority 5.
			return new NHSettings() { Account = { Resource = Name, Priority = 5 } };
		}

		public static string DataDirectory
		{
			get
			{
				// Recomputed on each access. Falls back to a fixed root path when the
				// special-folder lookup throws InvalidOperationException.
				try
				{
					return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);
				}
				catch (InvalidOperationException)
				{
					return Path.Combine("\\Application Data", Name);
				}
			}
		}

		public static string LogFileName
		{
			// Returns a format pattern in the logs folder, whose {0} is to be filled with a name.
			get { return Path.Combine(LogsDirectory, "{0}.txt"); }
		}

		public static string LogsDirectory
		{
			get { return Path.Combine(DataDirectory, "logs"); }
		}

		private static string SettingsFileName
		{
			get { return m_settingsFileName; }
		}

		/// <summary>
		/// Account and Settings read m_settings directly, so they work only after LoadSettings has
		/// succeeded.
		/// </summary>
		public static AccountSettings Account
		{
			get { return m_settings.Account; }
			set { m_settings.Account = value; }
		}

		public static InterfaceSettings Settings
		{
			get { return m_settings.Interface; }
			set { m_settings.Interface = value; }
		}

		public static Version OwnVersion
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		public static CalvaVan.Updater.Updater Updater { get; private set; }

		public static CalvaVan.Utility.ErrorReporter ErrorReporter { get; private set; }

		/// <summary>
		/// Prefers the nickname, then the full name; returns null when both are null or empty.
		/// </summary>
		public static string NameFromVcard(Vcard card)
		{
			if (!string.IsNullOrEmpty(card.Nickname))
				return card.Nickname;
			if (!string.IsNullOrEmpty(card.Fullname))
				return card.Fullname;
			return null;
		}
	}
}
