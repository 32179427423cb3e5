/*
 * Declares the contract a device plug-in offers its host. DevicePlugin supplies a lifecycle of
 * open, close, pause, resume and refresh. Three interfaces cover network state with traffic
 * counts, connection control and media availability, and each reports through events. Every event
 * carries the NetworkType and an integer code with a message; NetworkStateChanged also carries the
 * new NetworkStateType.
 */
using System;

namespace CyreZo
{
    public enum NetworkType
    {
        LAN,
    }

    public enum NetworkStateType
    {
        HttpGETSuccessfulMediaOperational,
        ConnectionProblemInternet,
        MediaUnreachable,
    }

    public delegate void StateChangedDelegate(NetworkType type, int code, string message);
    /// <summary>
    /// sent and recd are counts chosen by whoever raises the event; the tests wait for both to be
    /// positive.
    /// </summary>
    public delegate void TrafficOccurredDelegate(NetworkType type, int sent, int recd);
    public delegate void NetworkStateChangedDelegate(NetworkType type, int code, string message, NetworkStateType newState);

    public class Device
    {
        public string Name { get; set; }
        public string DescriptiveName { get; set; }
    }

    public class NetworkAdapter : Device
    {
        public string PlugNPlayID { get; set; }
    }

    /// <summary>
    /// Subclasses share these protected fields; the host reaches the plug-in only through the
    /// public abstract members and the interfaces.
    /// </summary>
    public abstract class DevicePlugin
    {
        protected Device device;
        protected bool isReady;
        protected bool enabled;
        protected bool isCriticalActRunning;
        protected string profileName;
        protected Profile zmProfile;

        public abstract event StateChangedDelegate DeviceInitialized;

        /// <summary>
        /// Each lifecycle call reports success as a bool rather than by throwing.
        /// </summary>
        public abstract bool OpenDevice();
        public abstract bool CloseDevice();
        public abstract bool PauseProcess();
        public abstract bool ResumeProcess();
        public abstract void RefreshDeviceData();
    }

    public interface INetworkState
    {
        NetworkStateType ActiveState { get; set; }
        event NetworkStateChangedDelegate NetworkStateChanged;
        event TrafficOccurredDelegate TrafficOccurred;
    }

    public interface IConnection
    {
        CurrentConnectionInfo ConnectInfo { get; }
        event StateChangedDelegate ConnectionStateChanged;
        bool Connect(Profile profile);
        bool Disconnect();
        bool AbortConnection();
    }

    public interface IMediaState
    {
        bool Available { get; }
        event StateChangedDelegate MediaStateChanged;
    }
}
