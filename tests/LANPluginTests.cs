using System.Collections.Generic;
using CyreZo;
using Xunit;

public class LANPluginTests
{
    // The plug-in as the host joins it: one NetworkAdapter, named as the OS names it, every event recorded.
    private static LANPlugin Create(string adapterName, List<string> events)
    {
        NetworkAdapter adapter = new NetworkAdapter();
        adapter.Name = adapter.DescriptiveName = adapterName;
        LANPlugin lan = new LANPlugin(adapter);
        lan.DeviceInitialized += delegate(NetworkType t, int code, string m) { lock (events) events.Add("DeviceInitialized " + code); };
        lan.MediaStateChanged += delegate(NetworkType t, int code, string m) { lock (events) events.Add("MediaStateChanged " + code); };
        lan.ConnectionStateChanged += delegate(NetworkType t, int code, string m) { lock (events) events.Add("ConnectionStateChanged " + code); };
        lan.NetworkStateChanged += delegate(NetworkType t, int code, string m, NetworkStateType s) { lock (events) events.Add("NetworkStateChanged " + code + " " + s); };
        return lan;
    }

    [Fact]
    public void FormatMACAddress()
    {
        Assert.Equal("00:11:22:33:44:AA", Create("lo", new List<string>()).formatMACAddress("0011223344aa"));
    }

    [Fact]
    public void OpenDeviceWithoutMediaThenAgain()
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("nosuchif", events);
        DevicesUtil.CheckURL = "http://127.0.0.1:9/";

        Assert.True(lan.OpenDevice());
        Assert.Equal(new[] { "MediaStateChanged 11403", "DeviceInitialized 10004" }, events);
        Assert.Equal(NetworkStateType.MediaUnreachable, lan.ActiveState);

        Assert.True(lan.OpenDevice());
        Assert.Equal(2, events.Count);
        Assert.True(lan.CloseDevice());
    }

    [Fact]
    public void DisconnectAndAbort()
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("nosuchif", events);

        Assert.True(lan.Disconnect());
        Assert.True(lan.AbortConnection());
        string[] once = { "ConnectionStateChanged 10204", "NetworkStateChanged 10603 ConnectionProblemInternet" };
        Assert.Equal(new[] { once[0], once[1], once[0], once[1] }, events);
        Assert.Equal(NetworkStateType.ConnectionProblemInternet, lan.ActiveState);
    }
}
