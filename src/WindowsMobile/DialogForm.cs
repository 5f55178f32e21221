/*
 * A form that hides the form passed to ShowDialog while it is activated and shows that form again
 * when it closes; IsActive is true only while the form is visible and between activation and
 * deactivation.
 */
using System;
using System.Windows.Forms;

namespace CalvaVan.WindowsMobile
{
	/// <summary>
	/// DialogForm hides its owner form while it is active and shows 
	/// the owner again when it is closed.
	/// </summary>
	public class DialogForm : Form
	{
		Form owner;
		bool active = false;

		public DialogResult ShowDialog(Form ownerForm)
		{
			this.owner = ownerForm;
			// The owner is only stored here and is not passed to the base ShowDialog.
			return base.ShowDialog();
		}

		#region Overrriden behavior
		public bool IsActive
		{
			get { return Visible && active; }
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			this.active = true;
			if(this.owner!=null) {
				this.owner.Hide();
			}
		}
        
		protected override void OnDeactivate(EventArgs e)
		{
			this.active = false;
			base.OnDeactivate(e);
		}    
    
		protected override void OnClosed(EventArgs e)
		{
			if (owner != null) {
				owner.Show();
			}
			base.OnClosed(e);
			this.active = false;
		}
		#endregion

		#region Message box
		public void InvokeMessageBox(String prompt)
		{
			if (this.InvokeRequired) {
				// When called from another thread, the call is queued onto the form's UI thread
				// and returns without waiting for the message box.
				BeginInvoke(new Action<String>(InvokeMessageBox), prompt);
			}
			else {
				MessageBox.Show(prompt, this.Text);
			}
		}
		#endregion
	}
}
