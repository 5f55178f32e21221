/*
 * Holds one Windows Mobile Connection Manager connection to a host given as a bare name, and
 * reports its life through three events. Connect hands the work to a thread-pool thread. That
 * thread maps the host to a destination network GUID, opens the link synchronously with a
 * 30-second wait and stores the returned handle. The handle field is the shared state: Active, the
 * Destination setter and the connect path first call FixStatus, which releases and clears a handle
 * whose status has become terminal. Disconnect and Dispose release the handle and zero it, and the
 * nested enums and classes mirror the native structures passed through P/Invoke.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace CalvaVan.WindowsMobile
{
    public class NetworkConnection :IDisposable
    {
        private const string WELL_KNOWN_URI = "www.google.com";
        private string m_uri;
        public NetworkConnection()
            :
            this(WELL_KNOWN_URI)
        {
        }

        /// <summary>
        /// Native connection handle; IntPtr.Zero means no connection is held. Only ConnectSync sets
        /// it, and FixStatus or Disconnect clear it.
        /// </summary>
        private IntPtr handle = IntPtr.Zero;
        /// <summary>
        /// Stores the host unchecked; it is first used when ConnectSync builds a URL from it.
        /// </summary>
        public NetworkConnection(string uri
            )
        {
            m_uri = uri;
        }
        public string Destination
        {
            get
            {
                return m_uri;
            }
            set
            {
                // Active runs FixStatus first, so a connection that has already dropped is
                // released here and the change is allowed; only a handle still connected or
                // waiting blocks it.
                if (Active)
                {
                    throw new System.InvalidOperationException("Destination can't be changed while connection is active.");
                }
                m_uri = value;
            }
        }
        public void Connect()
        {
            // Returns at once. The outcome arrives later through Connected or ConnectionFailure,
            // raised on the thread-pool thread, so handlers that touch controls need to marshal
            // back to the UI thread.
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.ConnectSync), m_uri);
        }
        private void ConnectSync(object state)
        {
            // Clears a dead handle first so a dropped connection can be re-established; a handle
            // that is still connected or waiting makes this call do nothing and raise no event.
            FixStatus();
            if (handle == IntPtr.Zero)
            {
                try
                {
                    Guid destination = GetDestination(String.Format("http://{0}/", m_uri));
                    CONNMGR_STATUS status;
                    // The handle is stored whatever the status, so a failed or still-waiting
                    // attempt leaves it non-zero until FixStatus later reads a terminal status and
                    // releases it.
                    handle = EstablishConnectionSync(destination, 30.0, out status);
                    // Only CONNECTED counts as success; a waiting state left when the timeout
                    // passes is reported as failure.
                    if (status == CONNMGR_STATUS.CONNECTED)
                    {
                        if (Connected != null)
                        {
                            Connected(null, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        if (ConnectionFailure != null)
                        {
                            ConnectionFailure(null, EventArgs.Empty);
                        }
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Mapping and establish errors arrive as Win32Exception; other exception types
                    // are not caught here.
                    if (ConnectionFailure != null)
                    {
                        ConnectionFailure(null, EventArgs.Empty);
                    }
                }
            }
        }
        public bool Active
        {
            get
            {
                // Polls native status, so the answer reflects drops since the last call; a
                // terminal status releases the handle as a side effect.
                FixStatus();
                return handle != IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases and forgets the handle when its status is one of the six terminal values
        /// listed; CONNECTED and the waiting statuses keep it. If the status call throws, the
        /// handle is cleared without being released.
        /// </summary>
        private void FixStatus()
        {
            if (!handle.Equals(IntPtr.Zero))
            {
                try
                {
                    CONNMGR_STATUS status;
                    ConnMgrConnectionStatus(handle, out status);
                    switch (status)
                    {
                        case CONNMGR_STATUS.DISCONNECTED:
                        case CONNMGR_STATUS.CONNECTIONFAILED:
                        case CONNMGR_STATUS.CONNECTIONCANCELED:
                        case CONNMGR_STATUS.CONNECTIONDISABLED:
                        case CONNMGR_STATUS.NOPATHTODESTINATION:
                        case CONNMGR_STATUS.UNKNOWN:
                            // The second argument 0 asks that the connection not be cached.
                            ConnMgrReleaseConnection(handle, 0);
                            handle = IntPtr.Zero;
                            break;
                    }
                }
                catch (Exception)
                {
                    handle = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Does nothing when no handle is held. Disconnected is raised only after a successful
        /// release, and a Win32Exception from the release is swallowed. The finally block zeroes
        /// the handle in every case, so a later Connect starts fresh even if the release failed or
        /// a handler threw.
        /// </summary>
        public void Disconnect()
        {
            if (!handle.Equals(IntPtr.Zero))
            {
                try
                {
                    ReleaseConnection(handle);
                    if (Disconnected != null)
                    {
                        Disconnected(null, EventArgs.Empty);
                    }
                }

                catch (System.ComponentModel.Win32Exception)
                {
                }
                finally
                {
                    handle = IntPtr.Zero;
                }

            }
        }
        /// <summary>
        /// Only calls Disconnect, so a second call finds a zero handle and returns.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }
        /// <summary>
        /// Connected and ConnectionFailure fire on the thread-pool thread running ConnectSync;
        /// Disconnected fires on the thread calling Disconnect. All three pass a null sender.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler ConnectionFailure;
        /// <summary>
        /// Reads the destination network at position nIndex in the Connection Manager's list and
        /// throws on any non-zero result.
        /// </summary>
        static Guid GetDestination(int nIndex)
        {
            CONNMGR_DESTINATION_INFO destination = new CONNMGR_DESTINATION_INFO();
            int hr = ConnMgrEnumDestinations(nIndex, ref destination);
            if (hr != 0)
            {
                throw new System.ComponentModel.Win32Exception(hr, "ConnMgrEnumDestinations");

            }
            return destination.guid;
        }
        private static Guid GetDestination(String url)
        {
            Guid guid = Guid.Empty;
            int hr = ConnMgrMapURL(url, ref guid, IntPtr.Zero);
            if ((hr != 0))
            {
                throw new System.ComponentModel.Win32Exception(hr, "ConnMgrMapURL");
            }
            return guid;
        }
        /// <summary>
        /// Asynchronous variant that returns a handle without waiting for the link; its state has
        /// to be read later through ConnMgrConnectionStatus.
        /// </summary>
        static IntPtr EstablishConnection(Guid destination)
        {
            IntPtr fixed_handle;
            int hr = ConnMgrEstablishConnection(
                new CONNMGR_CONNECTIONINFO()
                {
                    dwParams=CONNMGR_PARAM.GUIDDESTNET,
                    dwPriority=CONNMGR_PRIORITY.USERINTERACTIVE,
                    guidDestNet=destination
                }
                ,
                out fixed_handle);
            if(hr!=0){
                throw new System.ComponentModel.Win32Exception(hr,"ConnMgrEstablishConnection");
            }
            return fixed_handle;
        }
        static IntPtr EstablishConnectionSync(Guid destination, double timeout, out CONNMGR_STATUS status)
        {
            CONNMGR_CONNECTIONINFO connectionInfo = new CONNMGR_CONNECTIONINFO();
            connectionInfo.dwParams = CONNMGR_PARAM.GUIDDESTNET;
            connectionInfo.dwPriority = CONNMGR_PRIORITY.USERINTERACTIVE;
            connectionInfo.guidDestNet = destination;
            IntPtr connection;
            // Converts seconds to milliseconds plus one: 30.0 gives 30 * 1000 + 1 = 30001.
            // Negative or out-of-range timeouts give unspecified results from the cast.
            UInt32 timeoutMS = (UInt32)(timeout * 1000d + 1d);
            // Blocks the calling thread until the connection resolves or the timeout passes;
            // status tells which.
            int hr = ConnMgrEstablishConnectionSync(connectionInfo, out connection, timeoutMS, out status);
            if (hr != 0)
            {
                throw new System.ComponentModel.Win32Exception(hr, "ConnMgrEstablishConnectionSync");
            }
            return connection;
        }
        /// <summary>
        /// Unlike FixStatus, this checks the result and throws, and Disconnect turns that into a
        /// silent reset.
        /// </summary>
        private static void ReleaseConnection(IntPtr hConnection)
        {
            int result = ConnMgrReleaseConnection(hConnection, 0);
            if (result != 0)
            {
                throw new System.ComponentModel.Win32Exception(result, "ConnMgrReleaseConnection()");
            }
        }
        /// <summary>
        /// Sequential layout keeps the native field order; as a class it is passed to the native
        /// calls by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class CONNMGR_CONNECTIONINFO
        {
            public int cbSize = 64;
            /// <summary>
            /// Flags which optional fields are filled in; callers here set only GUIDDESTNET, so
            /// guidDestNet is the only optional field given.
            /// </summary>
            public CONNMGR_PARAM dwParams;
            public CONNMGR_FLAG dwFlags;
            public CONNMGR_PRIORITY dwPriority;
            public int bExclusive;
            public int bDisabled;
            public Guid guidDestNet = Guid.Empty;
            public IntPtr hWnd = IntPtr.Zero;
            public int uMsg;
            public int lParam;
            public int ulMaxCost;
            public int ulMinRcvBw;
            public int ulMaxConnLatency;
            public CONNMGR_CONNECTIONINFO()
            {
            }
        }

        /// <summary>
        /// Backed by int, as the status calls write a 32-bit DWORD.
        /// </summary>
        enum CONNMGR_STATUS : int
        {
            /// <summary>
            /// FixStatus treats UNKNOWN and 0x20 to 0x24 as terminal and releases the handle; 0x25
            /// and above are waiting states it keeps.
            /// </summary>
            UNKNOWN = 0x00,
            CONNECTED = 0x10,
            DISCONNECTED = 0x20,
            CONNECTIONFAILED = 0x21,
            CONNECTIONCANCELED = 0x22,
            CONNECTIONDISABLED = 0x23,
            NOPATHTODESTINATION = 0x24,
            WAITINGFORPATH = 0x25,
            WAITINGFORPHONE = 0x26,
            WAITINGCONNECTION = 0x40,
            WAITINGFORRESOURCE = 0x41,
            WAITINGFORNETWORK = 0x42,
            WAITINGDISCONNECTION = 0x80,
            WAITINGCONNECTIONABORT = 0x81
        }


        #region P/Invoke
        [Flags] private enum CONNMGR_PARAM : int
        {
            GUIDDESTNET = 0x00000001,
            MAXCOST = 0x00000002,
            MINRCVBW = 0x00000004,
            MAXCONNLATENCY = 0x00000008,
        }

        [Flags] private enum CONNMGR_PRIORITY : int
        {
            VOICE = 0x00020000,
            /// <summary>
            /// Both connection helpers request this priority.
            /// </summary>
            USERINTERACTIVE = 0x00008000,
            USERBACKGROUND = 0x00002000,
            USERIDLE = 0x00000800,
            HIPRIBKGND = 0x00000200,
            IDLEBKGND = 0x00000080,
            EXTERNALINTERACTIVE = 0x00000020,
            LOWBKGND = 0x00000008,
            CACHED = 0x00000002
        }


        [Flags] private enum CONNMGR_FLAG : int
        {
            PROXY_HTTP = 0x00000001,
            PROXY_WAP = 0x00000002,
            PROXY_SOCKS4 = 0x00000004,
            PROXY_SOCKS5 = 0x00000008
        }



        /// <summary>
        /// Appears only as the type of CONNMGR_CONNECTION_DETAILED_STATUS.dwType.
        /// </summary>
        private enum CONNMGR_CONNECTION_TYPE : int
        {
            CM_CONNTYPE_UNKNOWN = 0,
            CM_CONNTYPE_CELLULAR = 1,
            CM_CONNTYPE_NIC = 2,
            CM_CONNTYPE_BLUETOOTH = 3,
            CM_CONNTYPE_UNIMODEM = 4,
            CM_CONNTYPE_VPN = 5,
            CM_CONNTYPE_PROXY = 6,
            CM_CONNTYPE_PC = 7,
        };


        class CONNMGR_DESTINATION_INFO
        {
            /// <summary>
            /// Marshalled inline as a fixed 129-character buffer rather than as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string szDescription;
            public Guid guid = Guid.Empty;
            public CONNMGR_DESTINATION_INFO()
            { }
        }

        class CONNMGR_CONNECTION_DETAILED_STATUS
        {
            /// <summary>
            /// Links entries of the status list that ConnMgrQueryDetailedStatus fills.
            /// </summary>
            public CONNMGR_CONNECTION_DETAILED_STATUS pNext;
            public int dwVer;
            public int dwParams;
            public CONNMGR_CONNECTION_TYPE dwType;
            public int dwSubtype;
            public int dwFlags;
            public int dwSecure;
            public Guid guidDestNet;
            public Guid guidSourceNet;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string szDescription;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
            public string szAdapterName;
            public int dwConnectionStatus;
            public DateTime LastConnectTime;
            public int dwSignalQuality;
            public IntPtr pIPAddr;
        }




        /// <summary>
        /// Each import returns an int where 0 means success; the wrappers above check it and turn
        /// other values into Win32Exception.
        /// </summary>
        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrEnumDestinations(
            int nIndex,
            ref CONNMGR_DESTINATION_INFO destinationInfo);

        /// <summary>
        /// The third argument is an optional out index; passing IntPtr.Zero skips it.
        /// </summary>
        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrMapURL(String url, ref Guid guid, IntPtr nIndex);

        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrEstablishConnection(
            CONNMGR_CONNECTIONINFO pConnInfo,
            out IntPtr hConnection);

        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrEstablishConnectionSync(
            CONNMGR_CONNECTIONINFO pConnInfo,
            out IntPtr hConn,
            UInt32 timeout,
            out CONNMGR_STATUS pdwStatus
        );

        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrReleaseConnection(IntPtr hConnection, int bCache);

        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrConnectionStatus(IntPtr hConnection, out CONNMGR_STATUS pdwStatus);

        [DllImport("cellcore.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int ConnMgrQueryDetailedStatus(
            CONNMGR_CONNECTION_DETAILED_STATUS pStatusBuffer,
            ref int pcbBufferSize);



        #endregion
    }
}
