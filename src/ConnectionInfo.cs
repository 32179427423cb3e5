/*
 * Plain data holders passed between the plug-in and its host: an empty Profile handed to Connect,
 * the current connection's IP address, and TCP/IP settings grouped into IP, DNS and WINS parts.
 */
using System;

namespace CyreZo
{
    public class Profile
    {
    }

    public class CurrentConnectionInfo
    {
        /// <summary>
        /// Starts empty rather than null, so the host's state printout can concatenate it before
        /// any connection.
        /// </summary>
        public string IPAddress = "";
    }

    public class TCPIPInfo
    {
        public class IPSettings
        {
            public bool DHCPEnabled;
            public string IPAddress;
            public string SubnetMask;
            public string DefaultGateway;
        }

        public class DNSSettings
        {
            public bool AutoDNSEnabled;
            public string PrimaryDNSServer;
            public string SecondaryDNSServer;
        }

        public class WINSSettings
        {
            public bool AutoWINSEnabled;
            public string PrimaryWINSServer;
            public string SecondaryWINSServer;
        }

        /// <summary>
        /// The three groups are created with the object, so callers can set their fields without
        /// null checks.
        /// </summary>
        public IPSettings IPInformation = new IPSettings();
        public DNSSettings DNSInformation = new DNSSettings();
        public WINSSettings WINSInformation = new WINSSettings();
    }
}
