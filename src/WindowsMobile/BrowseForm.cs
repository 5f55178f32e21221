/*
 * A dialog with an address text box above a single-column list view, whose rows pair a key of type
 * T, kept in each item's Tag, with display text. Events from the text box and the list are raised
 * again as form events with the form as sender. BrowseItemDictionary exposes the list's live item
 * collection as an IDictionary, and SelectedIndex and SelectedItem read and set selection on those
 * same items. A resize handler keeps both controls filling the client area.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace CalvaVan.WindowsMobile
{
	public class BrowseForm<T> : DialogForm
	{
		private ListView itemsList;
		private TextBoxEx addressTextBox;
		private BrowseItemDictionary itemDictionary;

		public BrowseForm()
		{
			this.SuspendLayout();
			this.Menu = new MainMenu();

			//
			// addressTextBox
			//
			addressTextBox = new TextBoxEx();
			addressTextBox.Location = new Point(0, 0);
			addressTextBox.Name = "addressTextBox";
			addressTextBox.Width = ClientSize.Width;
			addressTextBox.TabIndex = 0;
			addressTextBox.Parent = this;

			//
			// itemsList
			//
			ColumnHeader itemsHeader = new ColumnHeader();
			itemsHeader.Text = "Name";
			itemsHeader.Width = 220;

			itemsList = new ListView();
			itemsList.Columns.Add(itemsHeader);
			itemsList.HeaderStyle = ColumnHeaderStyle.None;
			// The list starts just below the text box and takes the remaining client height.
			itemsList.Location = new Point(0, addressTextBox.Height);
			itemsList.Size = new Size(ClientSize.Width, ClientSize.Height - itemsList.Top);
			itemsList.TabIndex = 1;
			itemsList.View = View.Details;
			itemsList.Parent = this;

			this.ResumeLayout(false);

			//
			// Events bindings
			//
			this.Resize += new EventHandler(Form_Resize);
			// Arrow keys move focus between the two controls: the text box hands it on at the
			// edges of its text, and the list hands it on with Left and Right.
			this.addressTextBox.AfterKeyUp += new KeyEventHandler(Handlers.TextBoxTabHandler);
			this.itemsList.KeyUp += new KeyEventHandler(Handlers.LeftRightTabHandler);
			this.addressTextBox.GotFocus += new EventHandler(addressTextBox_GotFocus);
			this.addressTextBox.TextChanged += new EventHandler(addressTextBox_TextChanged);
			this.itemsList.GotFocus += new EventHandler(itemsList_GotFocus);
			itemsList.ItemActivate += new EventHandler(itemsList_ItemActivate);
			itemsList.SelectedIndexChanged += new EventHandler(itemsList_SelectedIndexChanged);

			// The dictionary wraps itemsList.Items directly, so entries added through it appear in
			// the list at once.
			this.ItemDictionary = new BrowseItemDictionary(itemsList.Items);
			// Setting false focuses the list, so the form opens with the list focused.
			this.AddressFocused = false;
		}

		#region Event handlers
		private void itemsList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (SelectedItemChanged != null)
				SelectedItemChanged(this, EventArgs.Empty);
		}

		private void addressTextBox_TextChanged(object sender, EventArgs e)
		{
			if (AddressChanged != null)
				AddressChanged(this, EventArgs.Empty);
		}

		private void addressTextBox_GotFocus(object sender, EventArgs e)
		{
			if (AddressGotFocus != null)
				AddressGotFocus(this, EventArgs.Empty);
		}

		private void itemsList_GotFocus(object sender, EventArgs e)
		{
			if (ListGotFocus != null)
				ListGotFocus(this, EventArgs.Empty);
		}

		private void itemsList_ItemActivate(object sender, EventArgs e)
		{
			if (ItemActivate != null)
				ItemActivate(this, EventArgs.Empty);
		}

		private void Form_Resize(object sender, EventArgs e)
		{
			addressTextBox.Width = ClientSize.Width;
			itemsList.Size = new Size(ClientSize.Width, ClientSize.Height - itemsList.Top);

			// The column width follows the list's client width less 32 pixels, and this replaces
			// the initial width of 220 on the first resize.
			itemsList.Columns[0].Width = itemsList.ClientSize.Width - 32;
		}
		#endregion

		public BrowseItemDictionary ItemDictionary
		{
			get { return itemDictionary; }
			private set { itemDictionary = value; }
		}

		public int SelectedIndex
		{
			get
			{
				// No selection yields -1; when several items are selected, the first selected
				// index is returned.
				if (itemsList.SelectedIndices.Count == 0) {
					return -1;
				}
				return itemsList.SelectedIndices[0];
			}
			set
			{
				// Selects and focuses the item at that index and deselects all the others; a value
				// outside the range, such as -1, clears the selection.
				foreach (ListViewItem item in itemsList.Items)
					item.Selected = item.Focused = item.Index == value;
			}
		}

		public T SelectedItem
		{
			get
			{
				if (SelectedIndex == -1) {
					return default(T);
				}
				return (T)itemsList.Items[SelectedIndex].Tag;
			}
			set
			{
				// Every item whose Tag equals the value is selected, so duplicate keys all end up
				// selected.
				foreach (ListViewItem item in itemsList.Items)
					item.Selected = item.Focused = Object.Equals((T)item.Tag, value);
			}
		}

		public string Address
		{
			get
			{
				return addressTextBox.Text;
			}
			set
			{
				addressTextBox.Text = value;
			}
		}

		public event EventHandler AddressChanged;
		public event EventHandler SelectedItemChanged;
		public event EventHandler ItemActivate;
		public event EventHandler AddressGotFocus;
		public event EventHandler ListGotFocus;

		public bool AddressEnabled
		{
			get
			{
				return addressTextBox.Enabled;
			}
			set
			{
				addressTextBox.Enabled = value;
			}
		}

		public bool AddressFocused
		{
			get
			{
				return addressTextBox.Focused;
			}
			set
			{
				(value ? (Control)addressTextBox : (Control)itemsList).Focus();
			}
		}

		#region BrowseItemDictionary
		/// <summary>
		/// Every operation scans the list items in order and matches keys with Object.Equals on the
		/// Tag, so lookup time grows with the item count and the first match wins.
		/// </summary>
		public class BrowseItemDictionary
			: IDictionary<T, string>
		{
			ListView.ListViewItemCollection listItems;
			
			internal BrowseItemDictionary(ListView.ListViewItemCollection items) {
				listItems = items;
			}

			#region IDictionary<T,string> Members
			public void Add(T key, string value)
			{
				// Nothing checks for duplicates: adding an existing key adds a second row, and
				// lookups reach the first row before it.
				ListViewItem item = new ListViewItem(value);
				item.Tag = key;
				listItems.Add(item);
			}

			public bool ContainsKey(T key)
			{
				foreach (ListViewItem item in listItems) {
					if (Object.Equals(key , item.Tag))
						return true;
				}
				return false;
			}

			public ICollection<string> Values
			{
				get {
					// Values and Keys build a new list on each call, so later changes to the list
					// are not reflected in it.
					List<string> result = new List<string>(Count);
					foreach (ListViewItem item in listItems) {
						result.Add(item.Text);
					}
					return result;
				}
			}

			public bool Remove(T key)
			{
				foreach (ListViewItem item in listItems) {
					if (Object.Equals(key , item.Tag)) {
						// Returning right after the removal stops the foreach before it goes on
						// over the changed collection; only the first match is removed.
						listItems.Remove(item);
						return true;
					}
				}
				return false;
			}

			public bool TryGetValue(T key, out string value)
			{
				foreach (ListViewItem item in listItems) {
					if (Object.Equals(key , item.Tag)) {
						value = item.Text;
						return true;
					}
				}
				value = null;
				return false;
			}

			public ICollection<T> Keys
			{
				get {
					List<T> result = new List<T>(Count);
					foreach (ListViewItem item in listItems) {
						result.Add((T)item.Tag);
					}
					return result;
				}
			}

			public string this[T key]
			{
				get
				{
					foreach (ListViewItem item in listItems) {
						if (Object.Equals(item.Tag, key)) {
							return item.Text;
						}
					}
					throw new KeyNotFoundException();
				}
				set
				{
					// Every item with the key gets the new text, and a missing key adds nothing.
					foreach (ListViewItem item in listItems) {
						if (Object.Equals(item.Tag, key)) {
							item.Text = value;
						}
					}
				}
			}
			#endregion

			#region ICollection<KeyValuePair<T,string>> Members

			public void Add(KeyValuePair<T, string> item)
			{
				Add(item.Key, item.Value);
			}

			public void Clear()
			{
				listItems.Clear();
			}

			public bool Contains(KeyValuePair<T, string> item)
			{
				return ContainsKey(item.Key) && Object.Equals(this[item.Key], item.Value);
			}

			public void CopyTo(KeyValuePair<T, string>[] array, int arrayIndex)
			{
				foreach (ListViewItem item in listItems) {
					array[arrayIndex++] = new KeyValuePair<T,string>((T)item.Tag, item.Text);
				}
			}

			public int Count
			{
				get { return listItems.Count; }
			}

			public bool IsReadOnly
			{
				get { return listItems.IsReadOnly; }
			}

			public bool Remove(KeyValuePair<T, string> item)
			{
				// A pair is removed only when both its key and its value match.
				return Contains(item) && this.Remove(item.Key);
			}

			#endregion

			#region IEnumerable<KeyValuePair<T,string>> Members

			public IEnumerator<KeyValuePair<T, string>> GetEnumerator()
			{
				foreach (ListViewItem item in listItems) {
					yield return new KeyValuePair<T,string>((T)item.Tag, item.Text);
				}
			}

			#endregion

			#region IEnumerable Members

			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return this.GetEnumerator();
			}

			#endregion
		}
		#endregion
	}
}
