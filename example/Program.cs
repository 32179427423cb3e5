/*
 * Runs the LAN plug-in for one named adapter as a console program. It checks for two arguments,
 * sends trace output to the console, builds the NetworkAdapter and LANPlugin, prints the adapter's
 * MAC, attaches a printer to each of the plug-in's five events, and then opens the device. Each
 * line from standard input then maps to Connect, Disconnect, AbortConnection or a state printout
 * until input ends. After that the device is closed and 0 is returned.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace CyreZo
{
    // The host's part: creates the plug-in for one adapter, opens it, drives it from standard input.
    // Usage: LANExample.exe <adapter name, as the OS names it> <check URL>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than two prints the usage and exits with 2, before anything
            // is created or opened.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: LANExample.exe <adapter> <check URL>");
                return 2;
            }

            // BugsHandler writes through Trace, so without this listener its log lines would not
            // reach the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            // DevicesUtil.isInternetConnected builds its request from this static, so it is set
            // before the plug-in is created or opened.
            DevicesUtil.CheckURL = args[1];

            NetworkAdapter adapter = new NetworkAdapter();
            adapter.Name = adapter.DescriptiveName = args[0];
            LANPlugin lan = new LANPlugin(adapter);

            // Stays empty if no interface carries that name. If several do, the last one's address
            // is kept.
            string mac = "";
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.Name == args[0])
                    mac = nic.GetPhysicalAddress().ToString();
            }
            Console.WriteLine("MAC: " + lan.formatMACAddress(mac));

            // Handlers are attached before OpenDevice so that the events it raises while opening
            // are printed.
            lan.DeviceInitialized += delegate(NetworkType type, int code, string message) { Console.WriteLine("DeviceInitialized " + code + " " + message); };
            lan.MediaStateChanged += delegate(NetworkType type, int code, string message) { Console.WriteLine("MediaStateChanged " + code + " " + message); };
            lan.ConnectionStateChanged += delegate(NetworkType type, int code, string message) { Console.WriteLine("ConnectionStateChanged " + code + " " + message); };
            lan.NetworkStateChanged += delegate(NetworkType type, int code, string message, NetworkStateType newState) { Console.WriteLine("NetworkStateChanged " + code + " " + message + " " + newState); };
            lan.TrafficOccurred += delegate(NetworkType type, int sent, int recd) { Console.WriteLine("TrafficOccurred sent " + sent + " recd " + recd); };

            lan.OpenDevice();

            string line;
            // ReadLine returns null at end of input, which ends the loop and leads to CloseDevice.
            while ((line = Console.ReadLine()) != null)
            {
                switch (line.Trim())
                {
                    case "connect":
                        // Each connect passes a new, empty Profile.
                        lan.Connect(new Profile());
                        break;
                    case "disconnect":
                        lan.Disconnect();
                        break;
                    case "abort":
                        lan.AbortConnection();
                        break;
                    case "state":
                        Console.WriteLine("ActiveState " + lan.ActiveState + ", Available " + lan.Available + ", IPAddress " + lan.ConnectInfo.IPAddress);
                        break;
                    default:
                        Console.WriteLine("commands: connect, disconnect, abort, state");
                        break;
                }
            }

            lan.CloseDevice();
            return 0;
        }
    }
}
