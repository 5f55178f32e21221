/*
 * Tests the program's start and exit without a server. It covers SimpleSerializer round trips for
 * enums with byte and long underlying types and a null array, the defaults on first start, and the
 * question asked when the settings file is unreadable. It also covers moving a settings file from
 * the Personal folder into the data folder, and a run of Main from start to Exit. Private members
 * of Program (Init, Done, Main, m_settingsFileName) are reached through Sandbox by name, in data
 * folders that Sandbox prepares.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CalvaVan.IM.UI;
using CalvaVan.Serialization;
using Xunit;

namespace CalvaVan.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Underlying types other than int, with Two equal to 2 and Minus negative, so saving and
		/// loading must keep values outside int's usual enum form.
		/// </summary>
		public enum Small : byte { One = 1, Two }
		public enum Wide : long { Minus = -5 }

		public class OtherSettings
		{
			[SimpleSerializer.Saved] public Small Small { get; set; }
			[SimpleSerializer.Saved] public Wide Wide { get; set; }
			[SimpleSerializer.Saved] public string[] Lines { get; set; }
		}

		[Fact]
		public void EnumsOfOtherTypesAndANullArraySaveAndLoad()
		{
			OtherSettings saved = new OtherSettings { Small = Small.Two, Wide = Wide.Minus }, loaded = new OtherSettings();
			using (MemoryStream stream = new MemoryStream()) {
				SimpleSerializer.Save(saved, stream);
				stream.Position = 0;
				SimpleSerializer.Load(loaded, stream, false);
			}
			Assert.Equal(Small.Two, loaded.Small);
			Assert.Equal(Wide.Minus, loaded.Wide);
			Assert.Null(loaded.Lines);
		}

		[Fact]
		public void FirstStartWithoutSettingsFileGivesDefaults()
		{
			Sandbox.InitProgram();
			Assert.Equal(Program.Name, Program.Account.Resource);
			// Fresh defaults: the resource is the program's name and the priority is 5.
			Assert.Equal(5, Program.Account.Priority);
			Assert.True(Directory.Exists(Program.LogsDirectory));
		}

		[Fact]
		public void BrokenSettingsFileAsksAndYesStartsWithDefaults()
		{
			Sandbox.NewDataDirectory();
			Directory.CreateDirectory(Program.DataDirectory);
			// An unreadable settings file makes Init ask; Yes carries on with defaults, so Init
			// returns true and the priority is the default 5.
			File.WriteAllText(Sandbox.SettingsPath, "<broken");
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.Yes)) {
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				Assert.Equal(0, dialogs.Pending);
			}
			Assert.Equal(5, Program.Account.Priority);
		}

		[Fact]
		public void SettingsFileInPersonalFolderIsMovedIntoDataFolder()
		{
			string name = "nhim-" + Guid.NewGuid().ToString("N") + ".xml";
			string personal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name);
			Sandbox.NewDataDirectory();
			// A unique file name keeps this file apart from any other in the Personal folder;
			// finally deletes it and sets the name back to nhim.xml.
			Sandbox.SetField(typeof(Program), "m_settingsFileName", name);
			try {
				NHSettings old = new NHSettings();
				old.Interface.LaunchCount = 7;
				CalvaVan.Serialization.SimpleSerializer.Save(old, personal);
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				Assert.Equal(7, Program.Settings.LaunchCount);
				// The first Init moves the file: it is gone from Personal, present in the data
				// folder, and its launch count 7 is loaded.
				Assert.False(File.Exists(personal));
				Assert.True(File.Exists(Path.Combine(Program.DataDirectory, name)));

				// A file already in the data folder wins over the one in the Personal folder.
				old.Interface.LaunchCount = 3;
				CalvaVan.Serialization.SimpleSerializer.Save(old, personal);
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				// Still 7, so the Personal file with 3 is neither read nor moved.
				Assert.Equal(7, Program.Settings.LaunchCount);
				Assert.True(File.Exists(personal));
			} finally {
				File.Delete(personal);
				Sandbox.SetField(typeof(Program), "m_settingsFileName", "nhim.xml");
			}
		}

		[Fact]
		public void ClosingKeepsRunningAndExitSavesSettingsAndLaunchCount()
		{
			Sandbox.NewDataDirectory();
			// The static file name is set explicitly, because another test changes it.
			Sandbox.SetField(typeof(Program), "m_settingsFileName", "nhim.xml");
			NHSettings saved = new NHSettings();
			saved.Interface.LaunchCount = 2;
			Directory.CreateDirectory(Program.DataDirectory);
			CalvaVan.Serialization.SimpleSerializer.Save(saved, Sandbox.SettingsPath);
			// Both are set inside the roster handler and checked after Main returns.
			bool keptOpen = false, offlineChecked = false;
			// With no account the roster's Load opens the Account dialog.
			using (new Dialogs().Then<OptionsForm>(Ui.Cancel).Then<RosterForm>(roster => {
				roster.Close();
				// Close does not end the program: the roster stays visible and undisposed.
				keptOpen = roster.Visible && !roster.IsDisposed;
				Sandbox.Click(roster, Strings.Get("ShowOffline"));
				offlineChecked = Sandbox.FindMenuItem(roster.Menu.MenuItems, Strings.Get("ShowOffline")).Checked;
				// Exit ends Main, which saves the settings: launch count 2 becomes 3, and
				// ShowOffline stays set.
				Sandbox.Click(roster, Strings.Get("Exit"));
			})) {
				// Main runs the whole program with no arguments and returns only after Exit,
				// driven by the dialog handlers above.
				Sandbox.Call(typeof(Program), "Main", (object)new string[0]);
			}
			Assert.True(keptOpen);
			Assert.True(offlineChecked);
			Assert.Equal(3, Sandbox.SavedSettings().Interface.LaunchCount);
			Assert.True(Sandbox.SavedSettings().Interface.ShowOffline);
		}
	}
}
