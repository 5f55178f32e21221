using System;
using System.IO;
using System.Windows.Forms;
using CalvaVan.IM.UI;
using Xunit;

namespace CalvaVan.Tests
{
	public class ProgramTests
	{
		[Fact]
		public void FirstStartWithoutSettingsFileGivesDefaults()
		{
			Sandbox.InitProgram();
			Assert.Equal(Program.Name, Program.Account.Resource);
			Assert.Equal(5, Program.Account.Priority);
			Assert.True(Directory.Exists(Program.LogsDirectory));
		}

		[Fact]
		public void BrokenSettingsFileAsksAndYesStartsWithDefaults()
		{
			Sandbox.NewDataDirectory();
			Directory.CreateDirectory(Program.DataDirectory);
			File.WriteAllText(Sandbox.SettingsPath, "<broken");
			using (Dialogs dialogs = new Dialogs().ThenMessageBox(DialogResult.Yes)) {
				Assert.True((bool)Sandbox.Call(typeof(Program), "Init"));
				Assert.Equal(0, dialogs.Pending);
			}
			Assert.Equal(5, Program.Account.Priority);
		}
	}
}
