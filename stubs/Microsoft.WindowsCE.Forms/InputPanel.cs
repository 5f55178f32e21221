// Stands in for the Compact Framework's Microsoft.WindowsCE.Forms.InputPanel (the soft keyboard of a
// Windows Mobile device). No keyboard is shown; Enabled only switches state and raises EnabledChanged.
using System;
using System.Drawing;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		private bool m_enabled;

		public bool Enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled != value)
				{
					m_enabled = value;
					if (EnabledChanged != null)
						EnabledChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Where a 240 x 320 Pocket PC shows the panel: above the 26-pixel menu bar.
		/// </summary>
		public Rectangle Bounds
		{
			get { return new Rectangle(0, 214, 240, 80); }
		}

		public event EventHandler EnabledChanged;
	}
}
