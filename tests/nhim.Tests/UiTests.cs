/*
 * Tests the Windows Forms user interface: the options and account dialogs, the about box, the
 * saved presence, the string tables in each language and the roster images. ShowRoster opens the
 * roster the way a start does, and most tests then click its menus. Each click is wrapped in a
 * Dialogs block that answers the modal forms it opens, by form type and in order. Texts reads one
 * language's resource set, so menu texts can be matched to their keys across languages. Items and
 * TextOf walk menus and control trees recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using agsXMPP;
using agsXMPP.protocol.client;
using CalvaVan.IM;
using CalvaVan.IM.UI;
using CalvaVan.WindowsMobile;
using Xunit;

namespace CalvaVan.Tests
{
	public class UiTests
	{
		/// <summary>
		/// Shows the roster as the program does at start; with no account its Load opens the
		/// Account dialog, which is cancelled.
		/// </summary>
		private static RosterForm ShowRoster()
		{
			RosterForm roster = new RosterForm();
			// The Account dialog is an OptionsForm, so its Cancel answer has to be queued before
			// Show opens it.
			using (Dialogs dialogs = new Dialogs().Then<OptionsForm>(Ui.Cancel)) {
				roster.Show();
				// Waits until the answer has been used, so the caller gets the roster with no
				// dialog still open.
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0));
			}
			return roster;
		}

		internal static Dictionary<string, string> Texts(ProgramLanguage language)
		{
			Dictionary<string, string> texts = new Dictionary<string, string>();
			// The base name is the namespace plus the enum name, for example
			// "CalvaVan.IM.UI.Strings.English". With the invariant culture and tryParents false,
			// only that one resource file is read.
			ResourceManager manager = new ResourceManager("CalvaVan.IM.UI.Strings." + language, typeof(Strings).Assembly);
			foreach (DictionaryEntry entry in manager.GetResourceSet(CultureInfo.InvariantCulture, true, false))
				texts[(string)entry.Key] = entry.Value as string;
			return texts;
		}

		private static IEnumerable<MenuItem> Items(Menu menu)
		{
			foreach (MenuItem item in menu.MenuItems) {
				// TaggedMenuItem<IMForm> entries are skipped together with their children. Other
				// items come depth-first, each parent before its children.
				if (item is TaggedMenuItem<IMForm>)
					continue;
				yield return item;
				foreach (MenuItem child in Items(item))
					yield return child;
			}
		}

		private static string TextOf(Control control)
		{
			// Joins the text of the control and of all its descendants with newlines, so a value
			// is found whichever label shows it.
			string text = control.Text;
			foreach (Control child in control.Controls)
				text += "\n" + TextOf(child);
			return text;
		}

		[Fact]
		public void OptionsOkSavesCancelKeepsAndLanguageTurnsRosterAndChats()
		{
			Sandbox.InitProgram(s => s.Interface.Language = ProgramLanguage.English);
			Dictionary<string, string> en = Texts(ProgramLanguage.English), ru = Texts(ProgramLanguage.Русский);
			using (RosterForm roster = ShowRoster()) {
				// The chat is opened before the language changes, so the test also covers menus of
				// a chat that already exists.
				roster.IMForms.Add(new Jid("bob@localhost"));
				IMForm chat = roster.IMForms[new Jid("bob@localhost")];
				using (new Dialogs().Then<OptionsForm>(f => {
					Ui.SetOption(f, "Language", ProgramLanguage.Русский);
					Ui.SetOption(f, "ShowOffline", true);
					Ui.Ok(f);
				})) {
					// The menu is still in English at this point. Later clicks use
					// ru["OptionsText"] because the menus have been re-translated.
					Sandbox.Click(roster, en["OptionsText"]);
				}
				Assert.Equal(ProgramLanguage.Русский, Program.Settings.Language);
				Assert.True(Program.Settings.ShowOffline);
				Assert.True(Sandbox.FindMenuItem(roster.Menu.MenuItems, ru["ShowOffline"]).Checked);
				Assert.Equal(ProgramLanguage.Русский, Sandbox.SavedSettings().Interface.Language);
				Assert.True(Sandbox.SavedSettings().Interface.ShowOffline);

				// No menu text of the roster or the chat is left in English where Russian differs.
				int russian = 0;
				foreach (Menu menu in new Menu[] { roster.Menu, chat.Menu }) {
					foreach (MenuItem item in Items(menu)) {
						foreach (KeyValuePair<string, string> text in en) {
							// Fails only for a text that matches an English string whose Russian
							// version differs and that is not also a Russian text. Texts that are
							// the same in both languages pass.
							if (text.Value == item.Text && ru[text.Key] != text.Value && !ru.ContainsValue(item.Text))
								Assert.Fail("still English: " + item.Text);
						}
						if (ru.ContainsValue(item.Text) && !en.ContainsValue(item.Text))
							russian++;
					}
				}
				// Requiring at least 20 Russian-only texts keeps the check above from passing on
				// nearly empty menus.
				Assert.True(russian >= 20, russian + " Russian menu texts");

				using (new Dialogs().Then<OptionsForm>(f => {
					Ui.SetOption(f, "ShowGroups", true);
					Ui.Cancel(f);
				})) {
					Sandbox.Click(roster, ru["OptionsText"]);
				}
				// After Cancel, ShowGroups must stay false in memory, in the saved file and in the
				// menu check mark.
				Assert.False(Program.Settings.ShowGroups);
				Assert.False(Sandbox.SavedSettings().Interface.ShowGroups);
				Assert.False(Sandbox.FindMenuItem(roster.Menu.MenuItems, ru["ShowGroups"]).Checked);
				// Only the roster is in the using block, so the chat has to be disposed here.
				chat.Dispose();
			}
		}

		[Fact]
		public void AccountOkSavesCancelKeepsAndInvalidIsRefused()
		{
			Sandbox.InitProgram();
			bool stayedOpen = false;
			using (RosterForm roster = ShowRoster()) {
				using (Dialogs dialogs = new Dialogs()) {
					// Mono closes a modal form as soon as DialogResult is set, so the message box
					// opens right away; run outside the answering timer, which it would block.
					dialogs.Then<OptionsForm>(f => f.BeginInvoke(new Action(() => {
						Ui.SetOption(f, "JidString", "nouser");
						Ui.Ok(f);
						// After Ok with "nouser", the form must still be visible with exactly one
						// message box shown, which means the invalid JID was refused.
						stayedOpen = f.Visible && dialogs.MessageBoxTexts.Count == 1;
						Ui.SetOption(f, "JidString", "someone@localhost");
						Ui.SetOption(f, "Password", "pa55word");
						Ui.SetOption(f, "Priority", 7);
						Ui.Ok(f);
					}))).ThenMessageBox(DialogResult.OK);
					Sandbox.Click(roster, Strings.Get("AccountText"));
					Assert.True(stayedOpen);
				}
				Assert.Equal("someone@localhost", Sandbox.SavedSettings().Account.JidString);
				Assert.Equal(7, Sandbox.SavedSettings().Account.Priority);
				// A valid account leaves the roster with a client.
				Assert.NotNull(roster.Client);
				// The password is saved encrypted, neither plain nor Base64-encoded.
				Assert.Equal("pa55word", Sandbox.SavedSettings().Account.Password);
				Assert.DoesNotContain("pa55word", File.ReadAllText(Sandbox.SettingsPath));
				Assert.DoesNotContain("cGE1NXdvcmQ", File.ReadAllText(Sandbox.SettingsPath));

				using (new Dialogs().Then<OptionsForm>(f => {
					Ui.SetOption(f, "Priority", 9);
					Ui.Cancel(f);
				})) {
					Sandbox.Click(roster, Strings.Get("AccountText"));
				}
				// A cancelled change of priority must not reach either the live account or the
				// saved file.
				Assert.Equal(7, Program.Account.Priority);
				Assert.Equal(7, Sandbox.SavedSettings().Account.Priority);
			}
			// An older settings file with the Base64-encoded password still loads.
			File.WriteAllText(Sandbox.SettingsPath, "<settings><property name=\"Account\"><property name=\"EncodedPassword\" value=\"c2VjcmV0\" /></property></settings>");
			Assert.Equal("secret", Sandbox.SavedSettings().Account.Password);
		}

		[Fact]
		public void NullableEnumOptionSelectsItsValueOrTheNullEntry()
		{
			Sandbox.InitProgram();
			using (LocalizableObjectDisplayForm form = new LocalizableObjectDisplayForm()) {
				form.AddOption("Status", ShowType.away, typeof(ShowType?));
				Assert.Equal(ShowType.away, form["Status"]);
				// The second AddOption under the same name sets null, and the indexer then returns
				// null rather than a ShowType value.
				form.AddOption("Status", null, typeof(ShowType?));
				Assert.Null(form["Status"]);
			}
			// A key without a string is no string.
			string text;
			Assert.False(Strings.TryGet("NoSuchString", out text));
		}

		[Fact]
		public void AboutShowsNameAndVersion()
		{
			Sandbox.InitProgram();
			string shown = null;
			using (RosterForm roster = ShowRoster())
			using (Dialogs dialogs = new Dialogs().Then<AboutForm>(f => {
				// The text is read before Ok, while the form is still open.
				shown = TextOf(f);
				Ui.Ok(f);
			})) {
				Sandbox.Click(roster, Strings.Get("AboutText"));
				// Pending at 0 shows that the About form really opened and was answered.
				Assert.Equal(0, dialogs.Pending);
			}
			Assert.Contains(Program.Name, shown);
			Assert.Contains(Program.OwnVersion.ToString(), shown);
		}

		[Fact]
		public void SavedPresenceSurvivesRestart()
		{
			Sandbox.InitProgram();
			Program.Settings.LastPresence = new Presence(ShowType.away, "out for lunch");
			Program.SaveSettings();
			// Init is run through Sandbox.Call and must return true. The values below therefore
			// come back through the saved settings.
			Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
			Assert.Equal(ShowType.away, Program.Settings.LastPresence.Show);
			Assert.Equal("out for lunch", Program.Settings.LastPresence.Status);

			// Offline is kept as no presence.
			Program.Settings.LastPresence = null;
			Program.SaveSettings();
			Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
			Assert.Null(Program.Settings.LastPresence);
		}

		[Fact]
		public void EveryStringExistsInAllLanguages()
		{
			Dictionary<string, string> en = Texts(ProgramLanguage.English);
			// Requiring more than 100 keys keeps an empty resource set from passing the loop.
			Assert.True(en.Count > 100, en.Count + " English strings");
			foreach (ProgramLanguage language in new ProgramLanguage[] { ProgramLanguage.Русский, ProgramLanguage.中文 }) {
				Dictionary<string, string> texts = Texts(language);
				List<string> missing = new List<string>();
				foreach (string key in en.Keys) {
					string text;
					// A key that is missing and a key whose text is empty both count as missing.
					if (!texts.TryGetValue(key, out text) || string.IsNullOrEmpty(text))
						missing.Add(key);
				}
				// The message lists every missing key for that language.
				Assert.True(missing.Count == 0, language + " lacks " + string.Join(", ", missing));
			}
		}

		[Fact]
		public void EveryImageLoadsInBothSizes()
		{
			Sandbox.InitProgram();
			using (RosterForm roster = new RosterForm()) {
				PictureBox ownPresenceImage = Sandbox.Get<PictureBox>(roster, "ownPresenceImage");
				foreach (int size in new int[] { 16, 32 }) {
					// The picture box height picks the image size. For each size, first 16 and
					// then 32, every ImageIndex must give an image of exactly that height.
					ownPresenceImage.Height = size;
					foreach (RosterForm.ImageIndex index in Enum.GetValues(typeof(RosterForm.ImageIndex))) {
						System.Drawing.Image image = roster.GetImage(index);
						Assert.True(image != null, index + " " + size);
						Assert.Equal(size, image.Height);
					}
				}
			}
		}
	}
}
