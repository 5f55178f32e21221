using System;
using System.IO;
using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// A file chooser for the Smartphone, which has no OpenFileDialog: lists the folders and files
	/// of DisplayedDirectory. Browse (or Enter) opens the selected folder or chooses the selected
	/// file, which ends the dialog with OK and FileName set.
	/// </summary>
	public class FileList : Form
	{
		private ListView fileListView;
		private MenuItem browseMenuItem;
		private MenuItem cancelMenuItem;
		private string m_displayedDirectory;
		private string m_fileName;
		private string m_upText;

		public FileList()
		{
			fileListView = new ListView();
			fileListView.View = View.List;
			fileListView.MultiSelect = false;
			fileListView.Dock = DockStyle.Fill;
			fileListView.ItemActivate += new EventHandler(browseMenuItem_Click);
			fileListView.Parent = this;

			browseMenuItem = new MenuItem();
			browseMenuItem.Click += new EventHandler(browseMenuItem_Click);
			cancelMenuItem = new MenuItem();
			cancelMenuItem.Click += new EventHandler(cancelMenuItem_Click);
			Menu = new MainMenu();
			Menu.MenuItems.Add(browseMenuItem);
			Menu.MenuItems.Add(cancelMenuItem);
		}

		/// <summary>
		/// The text of the list row that goes to the parent folder.
		/// </summary>
		public string UpText
		{
			set { m_upText = value; }
		}

		public string BrowseText
		{
			set { browseMenuItem.Text = value; }
		}

		public string CancelText
		{
			set { cancelMenuItem.Text = value; }
		}

		/// <summary>
		/// The full path of the chosen file, or null.
		/// </summary>
		public string FileName
		{
			get { return m_fileName; }
		}

		public string DisplayedDirectory
		{
			set
			{
				m_displayedDirectory = value;
				if (Visible) {
					FillList();
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			FillList();
			base.OnLoad(e);
		}

		/// <summary>
		/// Lists the parent row, then the folders, then the files, each sorted by name. A row's Tag
		/// holds its full path.
		/// </summary>
		private void FillList()
		{
			fileListView.BeginUpdate();
			fileListView.Items.Clear();
			DirectoryInfo parent = Directory.GetParent(m_displayedDirectory);
			if (parent != null) {
				AddItem(m_upText, parent.FullName);
			}
			string[] directories = Directory.GetDirectories(m_displayedDirectory);
			Array.Sort(directories, StringComparer.CurrentCultureIgnoreCase);
			foreach (string directory in directories) {
				AddItem(string.Format("[{0}]", Path.GetFileName(directory)), directory);
			}
			string[] files = Directory.GetFiles(m_displayedDirectory);
			Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
			foreach (string file in files) {
				AddItem(Path.GetFileName(file), file);
			}
			fileListView.EndUpdate();
			if (fileListView.Items.Count > 0) {
				fileListView.Items[0].Selected = fileListView.Items[0].Focused = true;
			}
		}

		private void AddItem(string text, string path)
		{
			ListViewItem item = new ListViewItem(text);
			item.Tag = path;
			fileListView.Items.Add(item);
		}

		private void browseMenuItem_Click(object sender, EventArgs e)
		{
			if (fileListView.SelectedIndices.Count == 0) {
				return;
			}
			string path = (string)fileListView.Items[fileListView.SelectedIndices[0]].Tag;
			if (Directory.Exists(path)) {
				DisplayedDirectory = path;
			} else {
				m_fileName = path;
				DialogResult = DialogResult.OK;
			}
		}

		private void cancelMenuItem_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
		}
	}
}
