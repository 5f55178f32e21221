using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using agsXMPP;
using CalvaVan.IM.UI;
using Xunit;

namespace CalvaVan.Tests
{
	/// <summary>
	/// File transfers between two rosters of fresh accounts in this process (each RosterForm takes
	/// its account from Program.Account when it is made), through prosody's proxy65; and the
	/// new-mail notices against the prosody stand-in mod_gmail_notify.
	/// </summary>
	public class TransferTests : IDisposable
	{
		private readonly List<RosterForm> m_rosters = new List<RosterForm>();

		public void Dispose()
		{
			foreach (RosterForm roster in m_rosters)
				roster.Client.Dispose();
			foreach (Form form in new List<Form>(Ui.OpenForms()))
				form.Dispose();
		}

		private static void Init(bool mail = false)
		{
			Sandbox.InitProgram();
			Program.Account.Password = "secret";
			Program.Account.NewMailNotification = mail;
			Program.Settings.SendUsageData = Program.Settings.SendErrorReports = false;
			Program.Settings.LaunchCount = 1;
		}

		/// <summary>A roster of a new account, registered in band and online.</summary>
		private RosterForm Online(string user)
		{
			Program.Account.JidString = user + "@localhost";
			Program.Account.RegisterThis = true;
			RosterForm roster = new RosterForm();
			m_rosters.Add(roster);
			roster.Show();
			Assert.True(Ui.WaitFor(() => roster.Client.IsConnected), user + " not online: " + roster.Client.ConnectionStatus);
			return roster;
		}

		/// <summary>
		/// The sender and the receiver online, the sender knowing the receiver's resource (a
		/// directed presence) and the server's proxy (discovered), with a chat open to the receiver.
		/// </summary>
		private IMForm Pair(out RosterForm sender, out RosterForm receiver)
		{
			Init();
			RosterForm a = sender = Online(Sandbox.NewUser()), b = receiver = Online(Sandbox.NewUser());
			Jid bob = new Jid(b.Client.MyJID.Bare);
			b.Client.Send(new agsXMPP.protocol.client.Presence { To = new Jid(a.Client.MyJID.Bare) });
			Assert.True(Ui.WaitFor(() => a.Client.Contacts[bob].LastResource != null && Program.Account.ProxyJid != null));
			a.IMForms.Add(bob);
			a.IMForms[bob].ShowAndActivate();
			return a.IMForms[bob];
		}

		/// <summary>Answers the next form shown whose type has this name (Mono's file dialog form is internal).</summary>
		private static IDisposable WhenShown(string typeName, Action<Form> answer)
		{
			Timer timer = new Timer { Interval = 200 };
			timer.Tick += delegate {
				foreach (Form form in new List<Form>(Ui.OpenForms())) {
					if (form.GetType().Name == typeName && form.Visible && timer.Enabled) {
						timer.Stop();
						answer(form);
					}
				}
			};
			timer.Start();
			return timer;
		}

		/// <summary>
		/// Answers the next Open or Save file dialog as a user would: types the path into its name
		/// box and clicks its button.
		/// </summary>
		private static IDisposable AnswerFileDialog(string path)
		{
			return WhenShown("DialogForm", form => {
				FileDialog dialog = Sandbox.Get<FileDialog>(form, "owner");
				Sandbox.Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
				Sandbox.Get<Button>(dialog, "openSaveButton").PerformClick();
			});
		}

		private static string NewFile(string name, int size)
		{
			byte[] bytes = new byte[size];
			new Random(size).NextBytes(bytes);
			string path = Path.Combine(Program.DataDirectory, name);
			File.WriteAllBytes(path, bytes);
			return path;
		}

		/// <summary>Offers the file from the sender's chat and waits for it in the receiver's.</summary>
		private static IMForm Offer(IMForm chat, RosterForm receiver, string path)
		{
			string name = Path.GetFileName(path);
			using (AnswerFileDialog(path)) {
				Sandbox.Click(chat, Strings.Get("SendFile"));
				Ui.WaitForChat(chat.RosterForm, chat.Contact, name);
			}
			IMForm offered = Ui.WaitForChat(receiver, chat.RosterForm.Client.MyJID, name);
			offered.ShowAndActivate();
			return offered;
		}

		/// <summary>Clicks Accept or Reject under the offer's item in the receiver's chat.</summary>
		private static void AnswerOffer(IMForm chat, string name, string answer)
		{
			MenuItem offer = Sandbox.FindMenuItem(chat.Menu.MenuItems, name);
			Assert.True(offer != null, "no offer " + name);
			Sandbox.FindMenuItem(offer.MenuItems, Strings.Get(answer)).PerformClick();
		}

		[Fact]
		public void SentFileAcceptedArrivesWholeUnderTheChosenNameAndBothChatsSaySo()
		{
			RosterForm alice, bob;
			IMForm chat = Pair(out alice, out bob);
			string source = NewFile("photo.bin", 300000);
			IMForm bobChat = Offer(chat, bob, source);

			// A larger file of that name is replaced once the user agrees.
			string target = NewFile("saved as.bin", 400000);
			using (new Dialogs().ThenMessageBox(DialogResult.Yes))
			using (AnswerFileDialog(target))
				AnswerOffer(bobChat, "photo.bin", "Accept");
			Ui.WaitForChat(alice, bob.Client.MyJID, Strings.Get("FileSucceeded"));
			Ui.WaitForChat(bob, alice.Client.MyJID, Strings.Get("FileSucceeded"));
			Assert.Contains(Strings.Get("FileAccepted"), Ui.History(chat));
			Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target));
			Assert.Empty(alice.FileTransfers);
			Assert.Empty(bob.FileTransfers);
		}

		[Fact]
		public void RejectedAndBrokenTransfersShowInBothChats()
		{
			RosterForm alice, bob;
			IMForm chat = Pair(out alice, out bob);
			IMForm bobChat = Offer(chat, bob, NewFile("declined.txt", 1000));
			AnswerOffer(bobChat, "declined.txt", "Reject");
			Ui.WaitForChat(alice, bob.Client.MyJID, Strings.Get("FileRejected"));
			Assert.DoesNotContain(Strings.Get("FileFailed"), Ui.History(chat));

			// The file shrinks after the offer: the stream ends before the size offered.
			string source = NewFile("shrunk.bin", 100000);
			Offer(chat, bob, source);
			using (FileStream stream = File.OpenWrite(source))
				stream.SetLength(20000);
			string target = Path.Combine(Program.DataDirectory, "part.bin");
			using (AnswerFileDialog(target))
				AnswerOffer(bobChat, "shrunk.bin", "Accept");
			Ui.WaitForChat(alice, bob.Client.MyJID, Strings.Get("FileFailed"));
			Ui.WaitForChat(bob, alice.Client.MyJID, Strings.Get("FileFailed"));
			Assert.DoesNotContain(Strings.Get("FileSucceeded"), Ui.History(chat) + Ui.History(bobChat));
			Assert.Empty(alice.FileTransfers);
			Assert.Empty(bob.FileTransfers);
		}

		[Fact]
		public void WithoutProxyAndIncomingPortTheUserIsToldNoProxyWasFound()
		{
			Init();
			Program.Account.ProxyJid = new Jid("noproxy.localhost");
			RosterForm roster = Online(Sandbox.NewUser());
			Jid contact = new Jid(Sandbox.NewUser() + "@localhost");
			roster.IMForms.Add(contact);
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.OK)) {
				Sandbox.Click(roster.IMForms[contact], Strings.Get("SendFile"));
				Assert.True(Ui.WaitFor(() => dialogs.Pending == 0), "no message box");
				Assert.Contains(Strings.Get("NoProxyFound"), dialogs.MessageBoxTexts[0]);
			}
			Assert.Empty(roster.FileTransfers);
		}

		[Fact]
		public void NewMailIsShownWithTheCountOfNewerMailOnly()
		{
			string user = Sandbox.NewUser();
			string dir = Path.Combine(Environment.GetEnvironmentVariable("NHIM_PROSODY_DATA") ?? "/tmp/nhim-prosody", "mail");
			string list = Path.Combine(dir, user + ".txt");
			long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
			File.WriteAllText(list, (now - 60000) + " carol@example.org Hello\n" + (now - 30000) + " dave@example.org Lunch\n");
			try {
				// The stand-in looks at the lists every 2 seconds; this one is not new once seen.
				Ui.WaitFor(() => false, 3);
				Init(true);
				RosterForm roster = Online(user);
				Jid server = new Jid("localhost");
				IMForm chat = Ui.WaitForChat(roster, server, string.Format(Strings.Get("NewMailArrived"), 2, "file://"));

				// A mail added while online is pushed; only it is counted.
				File.AppendAllText(list, (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + " erin@example.org News\n");
				Ui.WaitForChat(roster, server, string.Format(Strings.Get("NewMailArrived"), 1, "file://"));

				// A change without newer mail is asked about, and nothing is shown.
				string shown = Ui.History(chat);
				DateTime? asked = Sandbox.Get<DateTime?>(roster, "lastMailTime");
				File.AppendAllText(list, (now - 10000) + " frank@example.org Old\n");
				Assert.True(Ui.WaitFor(() => !asked.Equals(Sandbox.Get<DateTime?>(roster, "lastMailTime"))), "no mail query after the push");
				Ui.WaitFor(() => false, 1);
				Assert.Equal(shown, Ui.History(chat));
			} finally {
				File.Delete(list);
			}
		}
	}
}
