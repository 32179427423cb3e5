/*
 * Monitors and controls one wired network adapter for a device-plugin framework. OpenDevice reads
 * the adapter's state from the Windows interface table, raises a first media event and starts a
 * polling thread. That thread, runLANProcesses, keeps reading packet counters and state through
 * getNetworkTraffic and getIfTable, probes internet reachability through DevicesUtil, and raises
 * traffic and media events when these change. The thread runs while continueThread is set and
 * shutdownDevice is unsignalled. The isCriticalActRunning flag, set under lock(this) by
 * OpenDevice, CloseDevice and Disconnect, makes a polling pass skip its checks. Connect and
 * Disconnect only change flags and raise events; setNetworkSettings and enableLAN/disableLAN
 * change the adapter through WMI and a native call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.Net.Sockets;

namespace CyreZo
{
    /// <summary>
    /// Adapter operational states, compared against dwOperStatus in the interface rows that
    /// getIfTable reads; the numeric values 0 to 5 are what those comparisons depend on, so members
    /// must not be reordered.
    /// </summary>
    public enum OperateStatus : uint
    {
        NonOperational = 0,
        Unreachable,
        Disconnected,
        Connecting,
        Connected,
        Operational,
    }

    public class LANPlugin : DevicePlugin, INetworkState, IConnection, IMediaState
    {
        private const int MAX_RES_LEN = 16384;
        /// <summary>
        /// Milliseconds used both as the polling thread's outer wait on shutdownDevice and as the
        /// Join timeout in CloseDevice.
        /// </summary>
        private const int TIMEOUT_VALUE = 5000;
        private Thread thrdLAN;
        /// <summary>
        /// Keeps the inner polling loop running; set by startThread and cleared by stopThread, and
        /// re-checked around each sleep so the loop ends within one sleep of being cleared.
        /// </summary>
        private bool continueThread;
        private BugsHandler bugHandler;
        private NetworkStateType curNetState;
        private bool mediaAvailable;
        /// <summary>
        /// Last internet reachability result; the polling loop raises a media event only when a new
        /// probe differs from this value.
        /// </summary>
        private bool internetAvailable;
        /// <summary>
        /// Filled by OpenDevice with the adapter's media state and then forced to true, so the
        /// first polling pass re-checks media even if nothing changed; that pass resets it to
        /// false.
        /// </summary>
        private bool mediaOperationCheckOnStart;
        private ConnectedNIC prevConnection;
        /// <summary>
        /// Signalled by CloseDevice to end the outer polling loop; OpenDevice replaces it with a
        /// fresh unsignalled event on each open.
        /// </summary>
        private ManualResetEvent shutdownDevice;
        private CurrentConnectionInfo curConInfo;
        private bool isconnected;
        private OperateStatus curStatus;
        /// <summary>
        /// Guards OpenDevice against a second open; cleared in CloseDevice's finally so the device
        /// can be opened again.
        /// </summary>
        private bool openCalled;

        /// <summary>
        /// Raised through onDeviceInitialized by OpenDevice, with 10004 on success and 10002 when
        /// opening throws.
        /// </summary>
        public override event StateChangedDelegate DeviceInitialized;

        /// <summary>
        /// The thread made here is replaced in OpenDevice before any start, so it stays unstarted;
        /// CloseDevice uses the Unstarted state to skip the join in that case.
        /// </summary>
        public LANPlugin(NetworkAdapter adapter)
        {
            device = adapter;
            bugHandler = new BugsHandler();
            curConInfo = new CurrentConnectionInfo();
            shutdownDevice = new ManualResetEvent(false);
            thrdLAN = new Thread(new ThreadStart(runLANProcesses));
        }

        /// <summary>
        /// Native entry point DevconRun in CTW008P.dll, given a command word and a device pattern
        /// as ANSI strings; enableLAN and disableLAN log its integer result and do not act on it.
        /// </summary>
        public class DeviceControlAPI
        {
            [DllImport("CTW008P.dll", EntryPoint = "DevconRun", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
            public static extern Int32 DevconRun([MarshalAs(UnmanagedType.LPStr)] string cmd,
                                                 [MarshalAs(UnmanagedType.LPStr)] string devParams);
        }

        /// <summary>
        /// Body of the polling thread. The outer loop waits up to TIMEOUT_VALUE on shutdownDevice
        /// and exits once it is signalled. The inner loop runs while continueThread is true and
        /// sleeps 500 ms plus 2000 ms per pass. An exception is logged and the outer wait then
        /// re-enters the inner loop, so one failing pass does not end the thread.
        /// </summary>
        public void runLANProcesses()
        {
            while (shutdownDevice.WaitOne(TIMEOUT_VALUE, false) != true)
            {
                // Reset on each outer pass; if getIfTable finds no row matching the adapter, both
                // stay 0 and media reads as not operational.
                int sent = 0;
                int recd = 0;
                int checkInternetReachability = 0;
                bool isMediaOperational = false;

                try
                {
                    while (continueThread) // Main loop 
                    {
                        checkInternetReachability += 1;

                        if (continueThread == false)
                            break;

                        // A pass does work only after OpenDevice has set isReady and enabled; if
                        // isCriticalActRunning is set by an open, close or disconnect, the
                        // counters and probes are skipped for this pass.
                        if (isReady && enabled)
                        {
                            // Start code if not wishing to stop main loop
                            if (!isCriticalActRunning)
                            {
                                getNetworkTraffic(ref sent, ref recd, ref isMediaOperational);
                                // getNetworkTraffic casts unsigned counters to int without a
                                // checked context, so a counter above int.MaxValue arrives
                                // negative; such readings are not passed on to subscribers.
                                if (sent > -1 && recd > -1)
                                    onTrafficOccurred(sent, recd);

                                // Enters on a change in media state or on the forced first check
                                // after OpenDevice; the 500 ms sleep comes before the state is
                                // recorded.
                                if (mediaAvailable != isMediaOperational || mediaOperationCheckOnStart)
                                {
                                    Thread.Sleep(500);
                                    mediaAvailable = isMediaOperational;

                                    if (mediaAvailable == true)
                                    {
                                        bool isNetworkReachable;
                                        bool isNetworkReachableOld;

                                        isNetworkReachable = isNetworkReachableOld = false;

                                        // On a real change, reachability is probed up to twice.
                                        // The loop starts from false and stops at the first result
                                        // that differs from the previous one. A first true ends it
                                        // at once; a first false is retried after 1 s, and two
                                        // falses give false after about 2 s of sleeping. The
                                        // forced first check after OpenDevice probes only once.
                                        if (!mediaOperationCheckOnStart)
                                        {
                                            for (int i = 0; i < 2; i++)
                                            {
                                                isNetworkReachable = DevicesUtil.isInternetConnected();

                                                if (isNetworkReachableOld != isNetworkReachable)
                                                    break;
                                                else
                                                {
                                                    isNetworkReachableOld = isNetworkReachable;
                                                    Thread.Sleep(1000);
                                                }
                                            }
                                        }
                                        else
                                            isNetworkReachable = DevicesUtil.isInternetConnected();

                                        internetAvailable = isNetworkReachable;

                                        // When the internet is unreachable, the interface row is
                                        // read again to tell a link that is still up (11404, media
                                        // kept available) from one that dropped (11403, media
                                        // cleared).
                                        if (internetAvailable == true)
                                        {
                                            bugHandler.Log(LogInfoLevel.TRACE, "LAN Media available and HttpGet successful.", "CyreZo");
                                            onMediaStateChanged(11402, "Media availability changed. New status: " + mediaAvailable.ToString());
                                        }
                                        else
                                        {
                                            getNetworkTraffic(ref sent, ref recd, ref isMediaOperational);

                                            if (isMediaOperational == true)
                                            {
                                                mediaAvailable = true;
                                                bugHandler.Log(LogInfoLevel.DEBUG, "LAN media available but HttpGet failed.", "CyreZo");
                                                onMediaStateChanged(11404, "Media availability changed. New status: " + mediaAvailable.ToString());
                                            }
                                            else
                                            {
                                                mediaAvailable = false;
                                                bugHandler.Log(LogInfoLevel.DEBUG, "LAN Media unavailable.", "CyreZo");
                                                onMediaStateChanged(11403, "Media availability changed. New status: " + mediaAvailable.ToString());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        internetAvailable = false;
                                        bugHandler.Log(LogInfoLevel.DEBUG, "LAN Media unavailable. ", "CyreZo");
                                        onMediaStateChanged(11403, "Media availability changed. New status: " + mediaAvailable.ToString());
                                    }

                                    // Clearing this here makes later passes enter the block above
                                    // only on a real media change.
                                    mediaOperationCheckOnStart = false;
                                }

                                // Runs on every pass while media is up, including just after the
                                // block above; it re-probes reachability the same two-try way and
                                // raises an event only when the result differs from
                                // internetAvailable.
                                if (mediaAvailable == true)
                                {
                                    bool isNetworkReachable;
                                    bool isNetworkReachableOld;

                                    isNetworkReachable = isNetworkReachableOld = false;

                                    for (int i = 0; i < 2; i++)
                                    {
                                        isNetworkReachable = DevicesUtil.isInternetConnected();

                                        if (isNetworkReachableOld != isNetworkReachable)
                                            break;
                                        else
                                        {
                                            isNetworkReachableOld = isNetworkReachable;
                                            Thread.Sleep(1000);
                                        }
                                    }

                                    if (internetAvailable != isNetworkReachable)
                                    {
                                        internetAvailable = isNetworkReachable;

                                        if (internetAvailable == true)
                                        {
                                            bugHandler.Log(LogInfoLevel.DEBUG, "LAN Media available and HttpGet successful.", "CyreZo");
                                            onMediaStateChanged(11402, "Media availability changed. New status: " + mediaAvailable.ToString());
                                        }
                                        else
                                        {
                                            // Same split as in the change block: an operational
                                            // link without internet raises 11404, while a link
                                            // that has dropped clears mediaAvailable and raises
                                            // 11403.
                                            getNetworkTraffic(ref sent, ref recd, ref isMediaOperational);

                                            if (isMediaOperational == true)
                                            {
                                                mediaAvailable = true;

                                                bugHandler.Log(LogInfoLevel.DEBUG, "LAN Media available but HttpGet failed.", "CyreZo");
                                                onMediaStateChanged(11404, "Media availability changed. New status: " + mediaAvailable.ToString());
                                            }
                                            else
                                            {
                                                mediaAvailable = false;
                                                bugHandler.Log(LogInfoLevel.DEBUG, "LAN Media unavailable.", "CyreZo");
                                                onMediaStateChanged(11403, "Media availability changed. New status: " + mediaAvailable.ToString());
                                            }
                                        }
                                    }
                                }
                            }

                            if (continueThread == false)
                                break;

                            Thread.Sleep(500);

                            if (continueThread == false)
                                break;
                        }

                        if (continueThread == false)
                            break;

                        Thread.Sleep(2000);

                        if (continueThread == false)
                            break;
                    }
                }
                catch (Exception ex)
                {
                    bugHandler.Log(ex, "CyreZo");
                }
            }
        }

        /// <summary>
        /// Only clears continueThread; the thread leaves its inner loop at the next check, and
        /// ending the thread also needs shutdownDevice signalled, as CloseDevice does. Monitor on
        /// this is the same lock that lock(this) takes elsewhere.
        /// </summary>
        public void stopThread()
        {
            try
            {
                Monitor.Enter(this);
                continueThread = false;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Sets continueThread under the shared lock; OpenDevice calls this before starting the
        /// thread so the first outer pass goes straight into the inner loop instead of idling
        /// through another wait.
        /// </summary>
        public void startThread()
        {
            try
            {
                Monitor.Enter(this);
                continueThread = true;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        public void onDeviceInitialized(int code, string message)
        {
            if (DeviceInitialized != null)
                DeviceInitialized(NetworkType.LAN, code, message);
        }

        /// <summary>
        /// Inserts a colon after every pair of letters or digits, upper-cases the result and drops
        /// the final character. For "001a2b3c4d5e" this gives "00:1A:2B:3C:4D:5E:" and then
        /// "00:1A:2B:3C:4D:5E". An empty string is returned unchanged; null makes Regex.Replace
        /// throw, which is logged, and null is returned.
        /// </summary>
        public string formatMACAddress(string macAddr)
        {
            try
            {
                macAddr = Regex.Replace(macAddr, "([a-zA-Z0-9][a-zA-Z0-9])", "$1:").ToUpper();

                if (macAddr.Length > 1)
                    macAddr = macAddr.Substring(0, macAddr.Length - 1);
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }

            return macAddr;
        }

        /// <summary>
        /// Finds the first interface row whose ASCII description contains strPattern and reports
        /// its traffic and media state. All outputs stay 0/false when no row matches or a call
        /// throws.
        /// </summary>
        private void getIfTable(string strPattern, out uint uintSent, out uint uintRecd, out bool mediaOperational)
        {
            uint uintLen = 0;
            uintSent = 0;
            uintRecd = 0;
            mediaOperational = false;

            try
            {
                // The first GetIfTable call passes no buffer and only fills uintLen with the size
                // needed; the second call fills a buffer of that size.
                Win32Lib.GetIfTable(IntPtr.Zero, ref uintLen, false);

                IntPtr ptrIfTable;
                ptrIfTable = Marshal.AllocHGlobal((int)uintLen);
                Win32Lib.GetIfTable(ptrIfTable, ref uintLen, false);

                int intCount;
                // The table begins with a 4-byte row count, followed by MIB_IFROW entries back to
                // back, so the walk starts 4 bytes in and steps by the marshalled row size.
                intCount = Marshal.ReadInt32(ptrIfTable);
                long intPtr;
                intPtr = 4 + (long)ptrIfTable;
                MIB_IFROW[] objRows;
                objRows = new MIB_IFROW[intCount];

                ASCIIEncoding objEncoding;
                objEncoding = new ASCIIEncoding();

                uintSent = 0;
                uintRecd = 0;

                for (int i = 0; i < intCount; i++)
                {
                    objRows[i] = (MIB_IFROW)Marshal.PtrToStructure((IntPtr)intPtr, typeof(MIB_IFROW));

                    if (objEncoding.GetString(objRows[i].bDescr, 0, objRows[i].bDescr.Length).IndexOf(strPattern) >= 0)
                    {
                        // Operational (5) and the states above Disconnected, Connecting (3) and
                        // Connected (4), count as media up. NonOperational (0), Unreachable (1)
                        // and Disconnected (2) count as down. For example, a row with status 3
                        // sets mediaOperational to true.
                        if (objRows[i].dwOperStatus == (uint)OperateStatus.Operational)
                            mediaOperational = true;
                        else if (objRows[i].dwOperStatus == (uint)OperateStatus.NonOperational)
                            mediaOperational = false;
                        else if (objRows[i].dwOperStatus > (uint)OperateStatus.Disconnected)
                            mediaOperational = true;
                        else
                            mediaOperational = false;

                        // Sent is outbound unicast plus non-unicast packets minus outbound errors;
                        // received is inbound unicast packets only. Both are cumulative counters
                        // from the row, computed in unsigned arithmetic.
                        uintSent = objRows[i].dwOutUcastPkts + objRows[i].dwOutNUcastPkts - objRows[i].dwOutErrors;
                        uintRecd = objRows[i].dwInUcastPkts;
                        break;
                    }

                    Marshal.DestroyStructure((IntPtr)intPtr, typeof(MIB_IFROW));
                    intPtr += Marshal.SizeOf(typeof(MIB_IFROW));
                }

                Marshal.FreeHGlobal(ptrIfTable);
                objRows = null;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Same table walk as the overload above, but it returns the matched row's raw operational
        /// status instead of packet counts; getNetworkStatus uses it when OpenDevice runs.
        /// </summary>
        private void getIfTable(string strPattern, out uint uintNetStatus, out bool mediaOperational)
        {
            uint uintLen = 0;
            uintNetStatus = 0;
            mediaOperational = false;
            
            try
            {
                Win32Lib.GetIfTable(IntPtr.Zero, ref uintLen, false);

                IntPtr ptrIfTable;
                ptrIfTable = Marshal.AllocHGlobal((int)uintLen);
                Win32Lib.GetIfTable(ptrIfTable, ref uintLen, false);

                int intCount;
                intCount = Marshal.ReadInt32(ptrIfTable);
                long intPtr;
                intPtr = 4 + (long)ptrIfTable;
                MIB_IFROW[] objRows;
                objRows = new MIB_IFROW[intCount];

                ASCIIEncoding objEncoding;
                objEncoding = new ASCIIEncoding();

                for (int i = 0; i < intCount; i++)
                {
                    objRows[i] = (MIB_IFROW)Marshal.PtrToStructure((IntPtr)intPtr, typeof(MIB_IFROW));

                    if (objEncoding.GetString(objRows[i].bDescr, 0, objRows[i].bDescr.Length).IndexOf(strPattern) >= 0)
                    {
                        uintNetStatus = objRows[i].dwOperStatus;

                        if (objRows[i].dwOperStatus == (uint)OperateStatus.Operational)
                            mediaOperational = true;
                        else if (objRows[i].dwOperStatus == (uint)OperateStatus.NonOperational)
                            mediaOperational = false;
                        else if (objRows[i].dwOperStatus > (uint)OperateStatus.Disconnected)
                            mediaOperational = true;
                        else
                            mediaOperational = false;

                        break;
                    }

                    Marshal.DestroyStructure((IntPtr)intPtr, typeof(MIB_IFROW));
                    intPtr += Marshal.SizeOf(typeof(MIB_IFROW));
                }

                Marshal.FreeHGlobal(ptrIfTable);
                objRows = null;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Matches the interface table against the adapter's DescriptiveName and turns the raw
        /// status number into an OperateStatus through its decimal string. If no row matches, the
        /// status stays 0 and parses as NonOperational.
        /// </summary>
        private void getNetworkStatus(ref OperateStatus newStatus, ref bool mediaOperational)
        {
            try
            {
                uint status = (uint)OperateStatus.NonOperational;

                getIfTable(device.DescriptiveName, out status, out mediaOperational);
                newStatus = (OperateStatus)Enum.Parse(typeof(OperateStatus), status.ToString(), true);
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Polling-side wrapper around getIfTable. On an exception the ref arguments keep the
        /// values the caller passed in, because they are assigned only after the table read
        /// returns.
        /// </summary>
        private void getNetworkTraffic(ref int sent, ref int recd, ref bool isMediaOperational)
        {
            try
            {
                uint uintSent = 0; uint uintRecd = 0;
                bool mediaOperational = false;

                getIfTable(device.DescriptiveName, out uintSent, out uintRecd, out mediaOperational);

                sent = (int)uintSent;
                recd = (int)uintRecd;
                isMediaOperational = mediaOperational;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }
        
        /// <summary>
        /// Builds a device pattern from the Plug and Play ID and asks DevconRun to enable matching
        /// devices.
        /// </summary>
        private void enableLAN()
        {
            try
            {
                int val;
                bugHandler.Log(LogInfoLevel.TRACE, "Enabling LAN...", "CyreZo");
                NetworkAdapter curDevice = (NetworkAdapter)device;

                string pspID = curDevice.PlugNPlayID;
                bugHandler.Log(LogInfoLevel.DEBUG, "Plug Play ID : " + pspID, "CyreZo");

                // Takes the text from "DEV_" up to the next '&' and wraps it in asterisks;
                // "PCI\VEN_1234&DEV_5678&SUBSYS_0001" becomes "*DEV_5678*". Without "DEV_" or a
                // later '&', IndexOf or Substring throws, the exception is logged and DevconRun is
                // not called.
                int start = pspID.IndexOf("DEV_");
                int end = pspID.IndexOf("&", start);
                pspID = "*" + pspID.Substring(start, end - start) + "*";
                
                val = DeviceControlAPI.DevconRun("enable", pspID);
                bugHandler.Log(LogInfoLevel.DEBUG, "Enable return value : " + val.ToString(), "CyreZo");
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Mirror of enableLAN, using the same pattern extraction but passing "disable" to
        /// DevconRun.
        /// </summary>
        private void disableLAN()
        {
            try
            {
                int val;
                bugHandler.Log(LogInfoLevel.TRACE, "Disabling LAN...", "CyreZo");
                NetworkAdapter curDevice = (NetworkAdapter)device;

                string pspID = curDevice.PlugNPlayID;
                bugHandler.Log(LogInfoLevel.DEBUG, "PlugPlayID : " + pspID, "CyreZo");

                int start = pspID.IndexOf("DEV_");
                int end = pspID.IndexOf("&", start);
                pspID = "*" + pspID.Substring(start, end - start) + "*";

                val = DeviceControlAPI.DevconRun("disable", pspID);
                bugHandler.Log(LogInfoLevel.DEBUG, "Disable return value : " + val.ToString(), "CyreZo");
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Applies IP, gateway, DNS and WINS settings through WMI to the first
        /// Win32_NetworkAdapterConfiguration whose Description equals, starts with, or is a prefix
        /// of the adapter's DescriptiveName. InvokeMethod results are not read, so true means only
        /// that an adapter matched and no call threw; false means no match or an exception.
        /// </summary>
        private bool setNetworkSettings(TCPIPInfo tcpip)
        {
            bool val = false;

            try
            {
                ManagementClass objMC;
                ManagementObject objMO = null;

                objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");

                ManagementObjectCollection objMOC = objMC.GetInstances();

                foreach (ManagementObject currentMO in objMOC)
                {
                    if (currentMO.Properties["Description"].Value.ToString() == device.DescriptiveName ||
                        currentMO.Properties["Description"].Value.ToString().StartsWith(device.DescriptiveName) ||
                        device.DescriptiveName.StartsWith(currentMO.Properties["Description"].Value.ToString()))
                    {
                        objMO = currentMO;
                        break;
                    }
                }

                if (objMO != null)
                {
                    ManagementBaseObject enableStatic = objMO.GetMethodParameters("EnableStatic");
                    ManagementBaseObject setGateways = objMO.GetMethodParameters("SetGateways");
                    ManagementBaseObject setDNS = objMO.GetMethodParameters("SetDNSServerSearchOrder");
                    ManagementBaseObject setWINS = objMO.GetMethodParameters("SetWINSServer");

                    // The DHCP path turns on DHCP and then passes nulls to EnableStatic and
                    // SetGateways. The static path sets one address and mask, plus one gateway
                    // with cost metric 1.
                    if (tcpip.IPInformation.DHCPEnabled == true)
                    {
                        ManagementBaseObject enableDHCP = objMO.GetMethodParameters("EnableDHCP");
                        objMO.InvokeMethod("EnableDHCP", enableDHCP, null);

                        enableStatic["IPAddress"] = null;
                        enableStatic["SubnetMask"] = null;
                        objMO.InvokeMethod("EnableStatic", enableStatic, null);

                        setGateways["DefaultIPGateway"] = null;
                        setGateways["GatewayCostMetric"] = null;
                        objMO.InvokeMethod("SetGateways", setGateways, null);
                    }
                    else
                    {
                        enableStatic["IPAddress"] = new string[] { tcpip.IPInformation.IPAddress };
                        enableStatic["SubnetMask"] = new string[] { tcpip.IPInformation.SubnetMask };

                        objMO.InvokeMethod("EnableStatic", enableStatic, null);

                        setGateways["DefaultIPGateway"] = new string[] { tcpip.IPInformation.DefaultGateway };
                        setGateways["GatewayCostMetric"] = new int[] { 1 };
                        objMO.InvokeMethod("SetGateways", setGateways, null);
                    }

                    // A null search order is what the automatic-DNS branch sends, while the manual
                    // branch sends the primary and secondary servers in that order.
                    if (tcpip.DNSInformation.AutoDNSEnabled == true)
                    {
                        setDNS["DNSServerSearchOrder"] = null;
                        objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    }
                    else
                    {
                        setDNS["DNSServerSearchOrder"] = new string[] { tcpip.DNSInformation.PrimaryDNSServer, tcpip.DNSInformation.SecondaryDNSServer };
                        objMO.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
                    }

                    if (tcpip.WINSInformation.AutoWINSEnabled == true)
                    {
                        setWINS["WINSPrimaryServer"] = null;
                        setWINS["WINSSecondaryServer"] = null;
                        objMO.InvokeMethod("SetWINSServer", setWINS, null);
                    }
                    else
                    {
                        setWINS["WINSPrimaryServer"] = tcpip.WINSInformation.PrimaryWINSServer;
                        setWINS["WINSSecondaryServer"] = tcpip.WINSInformation.SecondaryWINSServer;
                        objMO.InvokeMethod("SetWINSServer", setWINS, null);
                    }

                    val = true;
                }

            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }

            return val;
        }

        public void onTrafficOccurred(int sent, int recd)
        {
            try
            {
                if (curConInfo.IPAddress.Length == 0 || curConInfo.IPAddress == "0.0.0.0")
                {
                    bool dhcpEnabled;
                    string ipAddress, subnetMask;

                    DevicesUtil.getDHCPData(device.Name, out dhcpEnabled, out ipAddress, out subnetMask);
                    curConInfo.IPAddress = ipAddress;
                }

                if (TrafficOccurred != null)
                {
                    foreach (TrafficOccurredDelegate d in TrafficOccurred.GetInvocationList())
                        d.BeginInvoke(NetworkType.LAN, sent, recd, null, null); // using BeginInvoke so ThreadAbort on network fast disconnects/reconnects
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Calls each subscriber synchronously on the calling thread, which is the polling thread
        /// or the one calling OpenDevice. If one handler throws, the exception is logged and later
        /// handlers in the list are not called.
        /// </summary>
        public void onMediaStateChanged(int code, string message)
        {
            try
            {
                if (MediaStateChanged != null)
                {
                    foreach (StateChangedDelegate d in MediaStateChanged.GetInvocationList())
                        d(NetworkType.LAN, code, message);
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Invoked by Disconnect; handlers run synchronously in list order, and the first exception
        /// stops the rest and is logged.
        /// </summary>
        public void onNetworkStateChanged(int code, string message, NetworkStateType newState)
        {
            try
            {
                if (NetworkStateChanged != null)
                {
                    foreach (NetworkStateChangedDelegate d in NetworkStateChanged.GetInvocationList())
                        d(NetworkType.LAN, code, message, newState);
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Code 10202, sent by Connect, refreshes the stored IP address from DHCP data. Any other
        /// code, such as Disconnect's 10204, clears the address, profileName and zmProfile before
        /// subscribers are told.
        /// </summary>
        private void onConnectionStateChanged(int code, string message)
        {
            try
            {
                if (code != 10202)
                {
                    curConInfo.IPAddress = "";
                    profileName = "";
                    zmProfile = null;
                }
                else if (code == 10202)
                {
                    bool dhcpEnabled;
                    string ipAddress, subnetMask;

                    DevicesUtil.getDHCPData(device.Name, out dhcpEnabled, out ipAddress, out subnetMask);
                    curConInfo.IPAddress = ipAddress;
                }

                if (ConnectionStateChanged != null)
                {
                    foreach (StateChangedDelegate d in ConnectionStateChanged.GetInvocationList())
                        d(NetworkType.LAN, code, message);
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Opens once per close. It reads the adapter state, raises a first media event with the
        /// matching curNetState, marks the media for re-check and starts a fresh polling thread and
        /// shutdown event. The finally block clears isCriticalActRunning and sets isReady even when
        /// opening fails, and a repeated call skips the setup but still runs that finally.
        /// </summary>
        public override bool OpenDevice()
        {
            mediaOperationCheckOnStart = false;
            bool val = false;

            try
            {
                if (openCalled)
                {
                    bugHandler.Log(LogInfoLevel.TRACE, "Device already opened.", "CyreZo");
                    isReady = true;
                    val = true;
                    return val;
                }
                else
                {
                    lock (this)
                    {
                        isCriticalActRunning = true;
                        openCalled = true;
                    }
                }

                OperateStatus newOperStat = OperateStatus.NonOperational;

                // mediaOperationCheckOnStart is passed by ref and receives the adapter's media
                // state here; if the read throws, it keeps the false set at the top.
                getNetworkStatus(ref newOperStat, ref mediaOperationCheckOnStart);
                curStatus = newOperStat;

                bugHandler.Log(LogInfoLevel.TRACE, "LAN media status :" + mediaOperationCheckOnStart.ToString(), "CyreZo");
                bugHandler.Log(LogInfoLevel.TRACE, "LAN opreation status :" + newOperStat.ToString(), "CyreZo");

                if (mediaOperationCheckOnStart)
                {
                    if (DevicesUtil.isInternetConnected())
                    {
                        curNetState = NetworkStateType.HttpGETSuccessfulMediaOperational;
                        onMediaStateChanged(11402, "Media availability changed. New status: " + mediaOperationCheckOnStart);
                    }
                    else
                    {
                        curNetState = NetworkStateType.ConnectionProblemInternet;
                        onMediaStateChanged(11404, "Internet Unavailable. New status: " + mediaOperationCheckOnStart);
                    }
                }
                else
                {
                    curNetState = NetworkStateType.MediaUnreachable;
                    onMediaStateChanged(11403, "Media availability changed. New status: " + mediaOperationCheckOnStart);
                }

                // Forcing true makes the thread's first pass take the media-change branch and
                // probe reachability itself, whatever the first event above reported.
                mediaOperationCheckOnStart = true;

                enabled = true;

                bugHandler.Log(LogInfoLevel.DEBUG, "Initializing thread...", "CyreZo");
                startThread();
                
                bugHandler.Log(LogInfoLevel.DEBUG, "Beginning thread...", "CyreZo");
                // A new event and thread are created on each open, because a closed event and a
                // finished thread cannot be reused after CloseDevice.
                shutdownDevice = new ManualResetEvent(false);
                thrdLAN = new Thread(new ThreadStart(runLANProcesses));
                thrdLAN.Name = "LANthread";
                thrdLAN.Start();

                isReady = true;
                val = true;
                bugHandler.Log(LogInfoLevel.TRACE, "LAN device successfully opend.", "CyreZo");
                onDeviceInitialized(10004, "Device successfully opened.");
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
                onDeviceInitialized(10002, "Unable to open device.");
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                    isReady = true;
                }
            }

            return val;
        }

        /// <summary>
        /// Disconnects if connected, then stops the thread. Clearing continueThread ends the inner
        /// loop, and signalling shutdownDevice ends the outer wait. A thread still running after
        /// TIMEOUT_VALUE ms is aborted and joined again. The finally block clears openCalled so
        /// OpenDevice can run again.
        /// </summary>
        public override bool CloseDevice()
        {
            bool val = false;

            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }

                try
                {
                    if (isconnected)
                        Disconnect();

                    if ((thrdLAN.ThreadState & System.Threading.ThreadState.Running) == 0)
                        stopThread();

                    // A thread that was never started, as after the constructor without
                    // OpenDevice, is not signalled or joined.
                    if ((thrdLAN.ThreadState & System.Threading.ThreadState.Unstarted) != System.Threading.ThreadState.Unstarted)
                    {
                        shutdownDevice.Set();

                        if (!thrdLAN.Join(TIMEOUT_VALUE))
                        {
                            bugHandler.Log(LogInfoLevel.DEBUG, "Aborting thread...", "CyreZo");
                            thrdLAN.Abort();
                            thrdLAN.Join(TIMEOUT_VALUE);
                        }
                        else
                            bugHandler.Log(LogInfoLevel.DEBUG, "Thread terminated normally...", "CyreZo");
                    }
                }
                catch (Exception ex)
                {
                    bugHandler.Log(ex, "CyreZo");
                }

                if (shutdownDevice != null)
                    shutdownDevice.Close();

                val = true;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                    openCalled = false;
                }
            }

            return val;
        }

        /// <summary>
        /// Has no effect: the try block is empty.
        /// </summary>
        public override void RefreshDeviceData()
        {
            try
            {
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
        }

        /// <summary>
        /// Returns true without touching the polling thread or its flags, so polling continues.
        /// </summary>
        public override bool PauseProcess()
        {
            bool val = false;

            try
            {
                val = true;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }

            return val;
        }

        /// <summary>
        /// Returns true without changing any state, matching PauseProcess.
        /// </summary>
        public override bool ResumeProcess()
        {
            bool val = false;

            try
            {
                val = true;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }

            return val;
        }

        public event TrafficOccurredDelegate TrafficOccurred;

        /// <summary>
        /// Holds the state set by OpenDevice, Disconnect or an outside setter; the polling loop
        /// raises media events but does not update this value.
        /// </summary>
        public NetworkStateType ActiveState
        {
            get
            {
                return curNetState;
            }
            set
            {
                curNetState = value;
            }
        }

        public event NetworkStateChangedDelegate NetworkStateChanged;

        public CurrentConnectionInfo ConnectInfo
        {
            get
            {
                return curConInfo;
            }
        }

        public event StateChangedDelegate ConnectionStateChanged;

        /// <summary>
        /// Makes no network call. While isCriticalActRunning is set, it stores
        /// ConnectionProblemInternet, raises connection code 10204 and network code 10603 with 500
        /// ms pauses around them, and clears isconnected. A polling pass already past its
        /// isCriticalActRunning check keeps running during this.
        /// </summary>
        public bool Disconnect()
        {
            bool val = false;

            try
            {
                lock (this)
                {
                    isCriticalActRunning = true;
                }

                curNetState = NetworkStateType.ConnectionProblemInternet;
                Thread.Sleep(500);

                onConnectionStateChanged(10204, "LAN disconnected.");
                Thread.Sleep(500);

                onNetworkStateChanged(10603, "LAN network unavailable.", curNetState);

                val = true;
                isconnected = false;
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }
            finally
            {
                lock (this)
                {
                    isCriticalActRunning = false;
                }
            }

            return val;
        }

        public bool AbortConnection()
        {
            return this.Disconnect();
        }

        /// <summary>
        /// Makes no network call: it stores the profile, marks the device connected for CloseDevice
        /// and raises code 10202, which reads the current IP address. Failures return false without
        /// logging.
        /// </summary>
        public bool Connect(Profile profile)
        {
            bool val = false;

            try
            {
                zmProfile = profile;
                isconnected = true;
                onConnectionStateChanged(10202, "LAN connected.");
                val = true;
            }
            catch
            {
                val = false;
            }

            return val;
        }

        /// <summary>
        /// Reflects mediaAvailable as last written by the polling thread; it stays false until the
        /// thread's first pass after OpenDevice records the media state.
        /// </summary>
        public bool Available
        {
            get
            {
                return mediaAvailable;
            }
        }

        public event StateChangedDelegate MediaStateChanged;

        /// <summary>
        /// Holds a single TCPIPInfo snapshot for the prevConnection field.
        /// </summary>
        private struct ConnectedNIC
        {
            public TCPIPInfo NetworkData;

            public ConnectedNIC(TCPIPInfo curTCPIP)
            {
                NetworkData = curTCPIP;
            }
        }
    }
}
