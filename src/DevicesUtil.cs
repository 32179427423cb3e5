/*
 * Helpers for probing the network. isInternetConnected sends an HTTP GET to CheckURL and reports
 * whether it answered 200 OK within five seconds. getDHCPData finds an adapter by its OS interface
 * name and reads its DHCP flag and its first IPv4 address and mask. Both catch every exception,
 * log it through one shared BugsHandler and return false, so callers see only a bool.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CyreZo
{
    public static class DevicesUtil
    {
        // The page the HttpGet asks for to tell whether the internet is reached; the host sets it.
        public static string CheckURL;
        /// <summary>
        /// Milliseconds, given to HttpWebRequest.Timeout.
        /// </summary>
        private const int HTTPGET_TIMEOUT = 5000;
        private static BugsHandler bugHandler = new BugsHandler();

        public static bool isInternetConnected()
        {
            bool val = false;

            try
            {
                // A null or malformed CheckURL throws here and is caught below, giving false.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CheckURL);
                request.Timeout = HTTPGET_TIMEOUT;

                // Error statuses such as 404 make GetResponse throw WebException, so they also end
                // in the catch with false.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    val = response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception ex)
            {
                bugHandler.Log(LogInfoLevel.DEBUG, "HttpGet failed: " + ex.Message, "CyreZo");
            }

            return val;
        }

        public static bool getDHCPData(string adapterName, out bool dhcpEnabled, out string ipAddress, out string subnetMask)
        {
            bool val = false;
            // The outs are set first so that every path, including no matching adapter or an
            // exception, leaves false and empty strings.
            dhcpEnabled = false;
            ipAddress = subnetMask = "";

            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // If names repeat, a later match overwrites an earlier result.
                    if (nic.Name != adapterName)
                        continue;

                    IPInterfaceProperties ipProps = nic.GetIPProperties();
                    dhcpEnabled = ipProps.GetIPv4Properties().IsDhcpEnabled;

                    // Only the first IPv4 address is taken. An interface with only IPv6 leaves val
                    // false, even though dhcpEnabled has already been set.
                    foreach (UnicastIPAddressInformation addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ipAddress = addr.Address.ToString();
                            subnetMask = addr.IPv4Mask.ToString();
                            val = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                bugHandler.Log(ex, "CyreZo");
            }

            return val;
        }
    }
}
