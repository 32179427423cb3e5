/*
 * Exercises LANPlugin with xUnit the way the host would, on the loopback interface "lo" and on a
 * nonexistent "nosuchif". Create attaches recorders that append "Name code" strings for four
 * events. Serve points DevicesUtil.CheckURL at a local HttpListener, so the internet check
 * succeeds, or fails once the listener is closed. The tests then pin the event sequences and
 * ActiveState expected from OpenDevice, reopening after CloseDevice, traffic reports, Connect,
 * Disconnect and AbortConnection.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
        // The lock guards the shared list in case events arrive from a thread other than the
        // test's.
        lan.DeviceInitialized += delegate(NetworkType t, int code, string m) { lock (events) events.Add("DeviceInitialized " + code); };
        lan.MediaStateChanged += delegate(NetworkType t, int code, string m) { lock (events) events.Add("MediaStateChanged " + code); };
        lan.ConnectionStateChanged += delegate(NetworkType t, int code, string m) { lock (events) events.Add("ConnectionStateChanged " + code); };
        lan.NetworkStateChanged += delegate(NetworkType t, int code, string m, NetworkStateType s) { lock (events) events.Add("NetworkStateChanged " + code + " " + s); };
        return lan;
    }

    // A local HTTP server standing in for the internet: answers 200 to every GET until it is closed.
    private static HttpListener Serve()
    {
        TcpListener port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        DevicesUtil.CheckURL = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();

        HttpListener http = new HttpListener();
        http.Prefixes.Add(DevicesUtil.CheckURL);
        http.Start();
        // Answers each request with an empty 200 by closing the response. Closing the listener
        // makes GetContext throw, which ends this background thread.
        new Thread(delegate()
        {
            try
            {
                while (true)
                    http.GetContext().Response.Close();
            }
            catch (HttpListenerException)
            {
            }
            catch (System.ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
        return http;
    }

    /// <summary>
    /// With the listener up, the media event is expected to carry 11402 and ActiveState
    /// HttpGETSuccessfulMediaOperational. With it closed before opening, the expected values are
    /// 11404 and ConnectionProblemInternet. Both events must already be recorded when OpenDevice
    /// returns, media event first.
    /// </summary>
    [Theory]
    [InlineData(true, "MediaStateChanged 11402", NetworkStateType.HttpGETSuccessfulMediaOperational)]
    [InlineData(false, "MediaStateChanged 11404", NetworkStateType.ConnectionProblemInternet)]
    public void OpenDeviceOnLoopback(bool httpGetAnswers, string mediaEvent, NetworkStateType state)
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("lo", events);
        HttpListener http = Serve();
        if (!httpGetAnswers)
            http.Close();

        Assert.True(lan.OpenDevice());
        Assert.Equal(new[] { mediaEvent, "DeviceInitialized 10004" }, events);
        Assert.Equal(state, lan.ActiveState);
        Assert.True(lan.CloseDevice());
        http.Close();
    }

    [Fact]
    public void ThreadRaisesTraffic()
    {
        LANPlugin lan = Create("lo", new List<string>());
        HttpListener http = Serve();
        // Set only once a TrafficOccurred report has both counts above zero; the test allows 15
        // seconds for it.
        ManualResetEvent traffic = new ManualResetEvent(false);
        lan.TrafficOccurred += delegate(NetworkType t, int sent, int recd)
        {
            if (sent > 0 && recd > 0)
                traffic.Set();
        };

        lan.OpenDevice();
        Assert.True(traffic.WaitOne(15000));
        // After traffic is reported, ConnectInfo is expected to hold the loopback address.
        Assert.Equal("127.0.0.1", lan.ConnectInfo.IPAddress);
        Assert.True(lan.CloseDevice());
        http.Close();
    }

    [Fact]
    public void FormatMACAddress()
    {
        // Lower-case hex comes back upper-case, with a colon between each of the six byte pairs.
        Assert.Equal("00:11:22:33:44:AA", Create("lo", new List<string>()).formatMACAddress("0011223344aa"));
    }

    [Fact]
    public void OpenDeviceWithoutMediaThenAgain()
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("nosuchif", events);
        // Nothing in the test listens on port 9, so the internet check has no server to reach.
        DevicesUtil.CheckURL = "http://127.0.0.1:9/";

        Assert.True(lan.OpenDevice());
        Assert.Equal(new[] { "MediaStateChanged 11403", "DeviceInitialized 10004" }, events);
        Assert.Equal(NetworkStateType.MediaUnreachable, lan.ActiveState);

        // A second OpenDevice while already open is expected to return true and raise no further
        // events.
        Assert.True(lan.OpenDevice());
        Assert.Equal(2, events.Count);
        Assert.True(lan.CloseDevice());

        // Opened again after it was closed: a new thread, the same events.
        Assert.True(lan.OpenDevice());
        Assert.Equal(new[] { events[0], events[1], events[0], events[1] }, events);
        Assert.True(lan.CloseDevice());
    }

    [Fact]
    public void ConnectThenCloseDevice()
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("lo", events);

        // Connect is expected to succeed without OpenDevice first, raising a single
        // ConnectionStateChanged 10202, with the address taken from loopback.
        Assert.True(lan.Connect(new Profile()));
        Assert.Equal(new[] { "ConnectionStateChanged 10202" }, events);
        Assert.Equal("127.0.0.1", lan.ConnectInfo.IPAddress);

        // Closing after Connect is expected to add ConnectionStateChanged 10204 as the second
        // event.
        Assert.True(lan.CloseDevice());
        Assert.Equal("ConnectionStateChanged 10204", events[1]);
    }

    [Fact]
    public void DisconnectAndAbort()
    {
        List<string> events = new List<string>();
        LANPlugin lan = Create("nosuchif", events);

        // Disconnect and AbortConnection are each expected to raise the same pair, even on an
        // adapter that does not exist and was never opened. The pair is ConnectionStateChanged
        // 10204, then NetworkStateChanged 10603 with ConnectionProblemInternet.
        Assert.True(lan.Disconnect());
        Assert.True(lan.AbortConnection());
        string[] once = { "ConnectionStateChanged 10204", "NetworkStateChanged 10603 ConnectionProblemInternet" };
        Assert.Equal(new[] { once[0], once[1], once[0], once[1] }, events);
        Assert.Equal(NetworkStateType.ConnectionProblemInternet, lan.ActiveState);
    }
}
