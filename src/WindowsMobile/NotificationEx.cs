/*
 * Wraps the Windows Mobile shell notification calls in aygshell as a component whose properties
 * map onto one SHNOTIFICATIONDATA record. Each instance takes the next number from a static
 * counter as its notification ID and registers itself in a static dictionary. One hidden message
 * window reads that same dictionary to route shell messages back to the matching instance.
 * WM_NOTIFY carries balloon shown or dismissed, link clicks and spinner presses, and WM_COMMAND
 * carries soft-key presses; each raises the matching event on the owning instance. Property
 * setters change the record and send only the changed fields while the notification is visible.
 * Visible adds the notification to the shell and removes it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;

using Microsoft.WindowsCE.Forms;

using CalvaVan.IM;

namespace CalvaVan.WindowsMobile
{
    /// <summary>
    /// This is the sink window whose handle every notification sets as hwndSink, so the shell posts
    /// its messages here.
    /// </summary>
    internal class NotificationMessageWindow : MessageWindow
    {
        #region Constants
        /// <summary>
        /// These are the standard Windows message numbers for WM_NOTIFY and WM_COMMAND.
        /// </summary>
        private const int WM_NOTIFY = 78;
        private const int WM_COMMAND = 273;
        #endregion
        
        #region Fields
        /// <summary>
        /// This is the same dictionary object the NotificationEx class fills, so instances created
        /// later are found here too.
        /// </summary>
        private Dictionary<int, NotificationEx> m_notifications;
        #endregion

        public NotificationMessageWindow(Dictionary<int, NotificationEx> notifications)
        {
            m_notifications = notifications;
        }
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_NOTIFY:
                    {
                        // LParam points to the shell's notification header. idFrom is the dwID the
                        // notification was added with.
                        NMSHN in_msg = (NMSHN)Marshal.PtrToStructure(m.LParam, typeof(NMSHN));
                        NotificationEx notification;
                        // Messages for IDs that are not registered, such as those of disposed
                        // instances, are ignored.
                        if (m_notifications.TryGetValue(in_msg.idFrom, out notification))
                        {
                            switch ((SHNN)in_msg.code)
                            {
                                case SHNN.DISMISS:
                                    notification.OnBalloonChanged(new BalloonChangedEventArgs(false));
                                    break;

                                case SHNN.SHOW:
                                    notification.OnBalloonChanged(new BalloonChangedEventArgs(true));
                                    break;

                                case SHNN.LINKSEL:
                                    // For a link selection, union1 holds a pointer to the link's
                                    // Unicode text, which is passed on as the response.
                                    string bookmark = Marshal.PtrToStringUni((IntPtr)in_msg.union1);
                                    notification.OnResponseSubmitted(new ResponseSubmittedEventArgs(bookmark));
                                    break;

                                case SHNN.NAVNEXT:
                                    notification.OnSpinnerClick(new SpinnerClickEventArgs(true));
                                    break;

                                case SHNN.NAVPREV:
                                    notification.OnSpinnerClick(new SpinnerClickEventArgs(false));
                                    break;
                            }
                        }
                    }
                    break;

                case WM_COMMAND:
                    // Reverses the wpCmd encoding in SOFTKEYNOTIFY, where the high byte of the low
                    // word is the notification ID and the low byte is the key index. Example: ID 3
                    // with index 1 gives 0x301, which decodes back to ID 3 and key 1. Only IDs up
                    // to 255 survive this round trip.
                    uint wparam = (uint)((int)m.WParam & 0xFFFF);
                    int id = (int)wparam >> 8;
                    byte index = (byte)(wparam & 0xFF);

                    NotificationEx notification2;
                    if (m_notifications.TryGetValue(id, out notification2))
                    {
                        // Index 0 means the left soft key; any other index is reported as the
                        // right one.
                        if (index == 0)
                            notification2.OnSoftKeyClick(SoftKeyEventArgs.Left);
                        else
                            notification2.OnSoftKeyClick(SoftKeyEventArgs.Right);
                    }
                    break;
            }

            // Every message, handled or not, is also passed on to the base window procedure.
            base.WndProc(ref m);
        }
    }

	public class NotificationEx : Component
	{
        internal struct SOFTKEYNOTIFY
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string pszTitle;

            internal SOFTKEYCMD skc;

            public SOFTKEYNOTIFY(NotificationEx owner, SoftKey index)
            {
                // Packs the owner's ID and the key index into one command value, which
                // NotificationMessageWindow decodes on WM_COMMAND.
                skc.wpCmd = (uint)((owner.ID << 8) + (uint)index);
                skc.grfFlags = 0;
                pszTitle = " ";
            }
        }

        #region Notification Objects
        /// <summary>
        /// A class rather than a struct, so the interop calls receive a reference to this record.
        /// The layout is sequential so the fields keep this order when marshalled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SHNOTIFICATIONDATA
        {
            public int cbStruct;
            public int dwID;
            public SHNP npPriority;
            public int csDuration;
            public IntPtr hicon;
            public SHNF grfFlags;
            public Guid clsid;
            public IntPtr hwndSink;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszHTML;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszTitle;
            public int lParam;
            public SHNOTIFICATIONDATA()
            {
                // cbStruct tells the native side the size of the record it is receiving.
                this.cbStruct = Marshal.SizeOf(typeof(SHNOTIFICATIONDATA));
            }
        }

        internal enum SHNP
        {
            INFORM = 0x1B1,
            ICONIC = 0,
        };

        internal enum SHNF
        {
            STRAIGHTTOTRAY = 0x01,      // set this for all activity notifications
            CRITICAL = 0x02,
            FORCEMESSAGE = 0x08,
            DISPLAYON = 0x10,
            SILENT = 0x20,
            TITLETIME = 0x80,           // show start time next to the title
            SPINNERS = 0x100,           // enable trinket spinners
            SHNF_ALERTONUPDATE = 0x200,
        };

        /// <summary>
        /// A bit mask for SHNotificationUpdate that names the fields of the record it should apply.
        /// </summary>
        internal enum SHNUM
        {
            PRIORITY = 0x00000001,
            DURATION = 0x00000002,
            ICON = 0x00000004,
            HTML = 0x00000008,
            TITLE = 0x00000010,
            SOFTKEYS = 0x00000020,
            TODAYKEY = 0x00000040,
            TODAYEXEC = 0x00000080,
            SOFTKEYCMDS = 0x00000100,
            FLAGS = 0x00000200,
        }

        [DllImport("aygshell.dll", EntryPoint = "SHNotificationAdd")]
        extern private static int SHNotificationAdd(SHNOTIFICATIONDATA notification);

        [DllImport("aygshell.dll", EntryPoint = "SHNotificationUpdate")]
        extern private static int SHNotificationUpdate(SHNUM grnumUpdateMask, SHNOTIFICATIONDATA pndNew);

        [DllImport("aygshell.dll", EntryPoint = "SHNotificationRemove")]
        extern private static int SHNotificationRemove(ref Guid pclsid, int dwID);

        [StructLayout(LayoutKind.Sequential)]
        internal struct SOFTKEYCMD
        {
            internal uint wpCmd;
            internal uint grfFlags;
        }
        #endregion
        
		static private NotificationMessageWindow msgwnd;
		static private Dictionary<int,NotificationEx> notifications;

		/// <summary>
		/// Builds the shared dictionary and the single sink window once, before any instance can
		/// read msgwnd.Hwnd.
		/// </summary>
		static NotificationEx()
		{
			notifications = new Dictionary<int, NotificationEx>();
			msgwnd = new NotificationMessageWindow(notifications);
		}

		/// <summary>
		/// IDs start at 1 and go up by one per instance. They are never reused, even after Dispose.
		/// </summary>
		static private int lastID = 1;
		private SHNOTIFICATIONDATA myData;
		private Icon myIcon;
		private bool m_visible = false;
		
		public NotificationEx()
		{
			myData = new SHNOTIFICATIONDATA();
			myData.cbStruct = Marshal.SizeOf(myData);

			myData.dwID = lastID;

			// setup some default and misc information
			myData.hwndSink = msgwnd.Hwnd;
			// Defaults to a 10-second balloon; InitialDuration changes it.
			myData.csDuration = 10;

			// we need to remember that we're the owner of this
			// internal notification
			notifications.Add(lastID, this);
			lastID ++;		// increment this for the next version

			myIcon = null;
		}

		/// <summary>
		/// Hides the notification first, which removes it from the shell if it was visible. It then
		/// unregisters the ID so later shell messages for it are ignored.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			Visible = false;
			notifications.Remove(myData.dwID);
			base.Dispose (disposing);
		}

		#region Properties
		public string Caption
		{
			get { return myData.pszTitle; }
			set {
				myData.pszTitle = value;
				UpdateMe(SHNUM.TITLE);
			}
		}

		public bool Critical
		{
			get { return ((myData.grfFlags & SHNF.CRITICAL) != 0); }
			set
			{
				if (value)
					myData.grfFlags |= SHNF.CRITICAL;
				else
					myData.grfFlags &= ~SHNF.CRITICAL;
				UpdateMe(SHNUM.FLAGS);
			}
		}

		public Icon Icon
		{
			get { return myIcon; }
			set
			{
				myIcon = value;
				myData.hicon = (myIcon == null ? IntPtr.Zero : myIcon.Handle);
				UpdateMe(SHNUM.ICON);
			}
		}

		/// <summary>
		/// Zero means no balloon: the priority becomes ICONIC and STRAIGHTTOTRAY is set. Any other
		/// value uses INFORM and clears STRAIGHTTOTRAY. Priority, duration and flags are sent
		/// together.
		/// </summary>
		public int InitialDuration
		{
			get { return myData.csDuration; }
			set
			{
				myData.csDuration = value;
				myData.npPriority = value == 0 ? SHNP.ICONIC : SHNP.INFORM;

				if (value == 0)
					myData.grfFlags |= SHNF.STRAIGHTTOTRAY;
				else
					myData.grfFlags &= ~SHNF.STRAIGHTTOTRAY;
				UpdateMe(SHNUM.PRIORITY | SHNUM.DURATION | SHNUM.FLAGS);
			}
		}

		public string Text
		{
			get { return myData.pszHTML; }
			set
			{
				myData.pszHTML = value;
				UpdateMe(SHNUM.HTML);
			}
		}

		/// <summary>
		/// Not sent through UpdateMe. It is read when the notification is added and when it is
		/// removed, together with dwID.
		/// </summary>
		public Guid Clsid
		{
			get { return myData.clsid; }
			set { myData.clsid = value; }
		}

		internal int ID
		{
			get { return myData.dwID; }
		}

        private bool m_shown;
        /// <summary>
        /// Visible says whether the notification exists in the shell; Shown says whether its
        /// balloon is on screen. Shown is set on add and on remove, and by the shell's show and
        /// dismiss messages.
        /// </summary>
        public bool Shown
        {
            get
            {
                return m_shown;
            }
            private set
            {
                m_shown = value;
            }
        }

        public bool TitleTime
        {
            get
            {
                return (myData.grfFlags & SHNF.TITLETIME) != 0;
            }
            set
            {
                // Clearing XORs with only the bits already set. Example: flags 0x82 become 0x02,
                // and flags 0x02 stay 0x02.
                if (value)
                    myData.grfFlags |= SHNF.TITLETIME;
                else
                    myData.grfFlags ^= SHNF.TITLETIME & myData.grfFlags;

                // Sent while the notification is visible, also in the tray after its balloon
                // (Shown) is dismissed.
                UpdateMe(SHNUM.FLAGS);
            }
        }

        public bool Spinners
        {
            get
            {
                return ((myData.grfFlags & SHNF.SPINNERS) != 0);
            }
            set
            {
                // The bit is toggled only when the requested value differs from the current one,
                // so setting the same value twice does not flip it back.
                if (value != Spinners)
                    myData.grfFlags ^= SHNF.SPINNERS;

                UpdateMe(SHNUM.FLAGS);
            }
        }
		#endregion

		/// <summary>
		/// While hidden, changes stay only in the record and are sent in full by SHNotificationAdd
		/// when Visible becomes true.
		/// </summary>
		private void UpdateMe(SHNUM flags)
		{
            if (Visible)
    			SHNotificationUpdate(flags, myData);
		}

		/// <summary>
		/// Acts only on a real change, so setting true twice does not add the notification twice.
		/// </summary>
		public bool Visible
		{
			get { return m_visible; }
			set
			{
                if (m_visible != value)
                {
                    m_visible = value;
                    if (m_visible)
                    {
                        SHNotificationAdd(myData);
                        Shown = true;
                    }
                    else
                    {
                        SHNotificationRemove(ref myData.clsid, myData.dwID);
                        Shown = false;
                    }
                }
			}
		}

		#region Events

		private BalloonChangedEventHandler m_balloonChanged;
		/// <summary>
        /// Occurs when the balloon becomes visible or hidden.
		/// </summary>
		public event BalloonChangedEventHandler BalloonChanged
		{
			add { m_balloonChanged += value; }
            remove { m_balloonChanged -= value; }
		}

        /// <summary>
        /// Shown is updated before subscribers run, so handlers read the new state.
        /// </summary>
        internal void OnBalloonChanged(BalloonChangedEventArgs e)
        {
            Shown = e.Visible;
            if (m_balloonChanged != null)
            {
                m_balloonChanged(this, e);
            }
        }

		private ResponseSubmittedEventHandler m_responseSubmitted;
		/// <summary>
		/// Occurs when the balloon is clicked.
		/// </summary>
		public event ResponseSubmittedEventHandler ResponseSubmitted
		{
			add { m_responseSubmitted += value; }
            remove { m_responseSubmitted -= value; }
		}

        internal void OnResponseSubmitted(ResponseSubmittedEventArgs e)
        {
            if (m_responseSubmitted != null)
            {
                m_responseSubmitted(this, e);
            }
        }
		
		private EventHandler<SpinnerClickEventArgs> m_spinnerClick;
        public event EventHandler<SpinnerClickEventArgs> SpinnerClick
        {
			add { m_spinnerClick += value; }
            remove { m_spinnerClick -= value; }
        }

        internal void OnSpinnerClick(SpinnerClickEventArgs e)
        {
            if (m_spinnerClick != null)
            {
                m_spinnerClick(this, e);
            }
        }

		private EventHandler<SoftKeyEventArgs> m_softKeyClick;
        public event EventHandler<SoftKeyEventArgs> SoftKeyClick
        {
			add { m_softKeyClick += value; }
            remove { m_softKeyClick -= value; }
        }

        internal void OnSoftKeyClick(SoftKeyEventArgs e)
        {
            if (m_softKeyClick != null)
            {
                m_softKeyClick(this, e);
            }
        }
		#endregion
	}

    /// <summary>
    /// The private constructor means the only instances are the two shared ones below.
    /// </summary>
    public class SoftKeyEventArgs : EventArgs
    {
        private SoftKeyEventArgs(SoftKey key)
        {
            Key = key;
        }

        private SoftKey m_key;
        public SoftKey Key
        {
            get { return m_key; }
            private set { m_key = value; }
        }

        public static SoftKeyEventArgs Left = new SoftKeyEventArgs(SoftKey.Left);
        public static SoftKeyEventArgs Right = new SoftKeyEventArgs(SoftKey.Right);
    }

    public class SpinnerClickEventArgs : EventArgs
    {
        public SpinnerClickEventArgs(bool forward)
        {
            Forward = forward;
        }

        private bool m_forward;
        public bool Forward
        {
            get { return m_forward; }
            private set { m_forward = value; }
        }
        /// <summary>
        /// SHNN.NAVNEXT gives Forward true; SHNN.NAVPREV gives Back true.
        /// </summary>
        public bool Back
        {
            get { return !Forward; }
        }

    }
}
