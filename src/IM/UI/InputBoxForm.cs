using System;

namespace CalvaVan.IM.UI
{
	/// <summary>
	/// Stylized input box.
	/// </summary>
	public class InputBoxForm : LocalizableObjectDisplayForm
	{
		private System.Windows.Forms.TextBox valueTextBox;

		/// <summary>
		/// Initializes a new instance of the <see cref="InputBoxForm"/> class.
		/// </summary>
		public InputBoxForm()
			: this(Strings.Get("NewValuePrompt"))
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InputBoxForm"/> class.
		/// </summary>
		/// <param name="prompt">The prompt.</param>
		public InputBoxForm(string prompt)
			: this(prompt, string.Empty)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InputBoxForm"/> class.
		/// </summary>
		/// <param name="prompt">The prompt.</param>
		/// <param name="initialValue">The initial value.</param>
		public InputBoxForm(string prompt, string initialValue)
			: this(prompt, initialValue, false)
		{

		}

		/// <summary>
		/// The cast assumes CreateControl returns a TextBox for string options; any other control
		/// type throws InvalidCastException.
		/// </summary>
		public InputBoxForm(string prompt, string initialValue, bool hidden)
		{
			valueTextBox = (System.Windows.Forms.TextBox)CreateControl(prompt, typeof(string), hidden);
			// The initial value is set before the form is shown, so the Load handler below selects
			// it.
			SetControlValue(valueTextBox, typeof(string), initialValue);
			this.Load += new EventHandler(InputBoxForm_Load);
		}

		/// <summary>
		/// The initial text is selected so that typing replaces it instead of appending to it.
		/// </summary>
		void InputBoxForm_Load(object sender, EventArgs e)
		{
			valueTextBox.SelectAll();
		}

		/// <summary>
		/// Gets the user-selected value.
		/// </summary>
		/// <value>The value.</value>
		public string Value
		{
			get
			{
				// This reads the text box directly, so it reflects the text at the time of the
				// call, including after the form closes.
				return valueTextBox.Text;
			}
			set
			{
				valueTextBox.Text = value;
			}
		}
	}
}
