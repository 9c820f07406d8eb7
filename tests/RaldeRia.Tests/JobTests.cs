using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using RaldeRia;
using RaldeRia.Stubs;
using Xunit;

// Every test binds the stand-in device to UDP port 7777, so they run one at a time (one class).
public class JobTests
{
    private static DCS_100 Connect(string ip = "127.0.0.1")
    {
        var dcs = new DCS_100(ip);
        dcs.Connect();
        return dcs;
    }

    /// <summary>
    /// Polls the condition every 20 ms until it holds or millis pass, then asserts it once more, so
    /// a timeout fails the test as an assertion rather than returning quietly.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int millis = 2000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < millis)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    // GetActiveDevices broadcasts on every non-loopback interface: only inside the test script's namespace.
    private static void AssertInsideTestNamespace()
    {
        // The variable must be exactly "1"; when it is unset the value is null and the assertion
        // fails.
        Assert.Equal("1", Environment.GetEnvironmentVariable("RALDERIA_TEST_NETNS"));
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(i => i.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        // Every non-loopback IPv4 address must be in 10.77.; Assert.All also passes when there are
        // none.
        Assert.All(addresses, a => Assert.StartsWith("10.77.", a.Address.ToString()));
    }

    [Fact]
    public void DiscoveryReadsEachReply()
    {
        AssertInsideTestNamespace();
        // Bound to IPAddress.Any rather than loopback; the model DCS-103E and web: true given here
        // are read back below.
        using var device = new StandInDevice(IPAddress.Any, lighthead: "LH-7", model: "DCS-103E", web: true);

        // Assert.Single fails unless exactly one device answers the discovery.
        var found = Assert.Single(DCS_100.GetActiveDevices());

        Assert.Equal("10.77.0.1", found.IP_Address);
        Assert.Equal("10.77.0.1", found.Name); // "Unnamed" is named by its address
        Assert.Equal("LH-7", found.Lighthead);
        // Discovery keeps the firmware as the text "004", while DCS_100.FirmwareVersion in the
        // next test reads it as the number 4.
        Assert.Equal("004", found.FirmwareVersion);
        Assert.True(found.WebConfigEnabled);
        // The model "DCS-103E" from the *IDN? reply maps to DeviceType.DCS103.
        Assert.Equal(DeviceType.DCS103, found.Type);
    }

    [Fact]
    public void NameAddressAndWebPageAreSetWithAndWithoutAConnection()
    {
        AssertInsideTestNamespace();
        using var device = new StandInDevice(IPAddress.Any, web: true);
        var info = DCS_100.GetActiveDevices().Single();

        // Assert.Throws matches the exact type, so this expects Exception itself, not a subclass,
        // for a name that contains a comma.
        Assert.Throws<Exception>(() => info.Name = "bench,1");
        info.WebConfigEnabled = false;
        info.Name = "Bench";
        info.IP_Address = "10.77.0.9";
        // These are checked without WaitFor, unlike the values set through the connected client
        // below.
        Assert.False(device.WebConfig);
        Assert.Equal("Bench", device.Name);
        Assert.Equal("10.77.0.9", device.StaticIP);

        using var dcs = Connect();
        dcs.SetDeviceName("Lab");
        dcs.SetDeviceStaticIP("10.77.0.10");
        WaitFor(() => device.Name == "Lab" && device.StaticIP == "10.77.0.10");
    }

    [Fact]
    public void ConnectDisconnectReconnectAndRetarget()
    {
        using var alpha = new StandInDevice(IPAddress.Loopback, "Alpha", "LH-1");
        using var beta = new StandInDevice(IPAddress.Parse("127.0.0.2"), "Beta", "LH-2", "1_005");
        var dcs = Connect();
        Assert.True(dcs.IsConnected);
        Assert.Equal(("Alpha", "LH-1", 4), (dcs.Name, dcs.Lighthead, dcs.FirmwareVersion));

        dcs.Disconnect();
        Assert.False(dcs.IsConnected);
        // Reconnecting the same client after Disconnect reaches Alpha again.
        dcs.Connect();
        Assert.True(dcs.IsConnected);
        Assert.Equal("Alpha", dcs.Name);

        // After TargetIP changes, Connect(47777) reaches Beta; SetCommunicationTarget then points
        // the same client back at Alpha.
        dcs.TargetIP = "127.0.0.2";
        dcs.Connect(47777);
        Assert.Equal(("Beta", 5), (dcs.Name, dcs.FirmwareVersion));
        dcs.SetCommunicationTarget("127.0.0.1");
        dcs.Connect(47777);
        Assert.Equal("Alpha", dcs.Name);

        // After Dispose, binding a new UdpClient to 47777 throws SocketException if that port is
        // still held.
        dcs.Dispose();
        Assert.False(dcs.IsConnected);
        new UdpClient(47777).Dispose(); // its socket was closed
    }

    [Fact]
    public void TimeoutBoundsTheWaitForAReply()
    {
        var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();
        dcs.Timeout = 300;
        device.Dispose();

        var watch = Stopwatch.StartNew();
        Assert.Throws<IOException>(() => dcs.GetProfileNames());
        // The 250 to 700 ms window puts the IOException near the 300 ms timeout, with room for
        // scheduling delay.
        Assert.InRange(watch.ElapsedMilliseconds, 250, 700);
    }

    [Fact]
    public void ChannelOutputSettingsReturnTheDeviceLimits()
    {
        using var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();

        Assert.Equal(5000, dcs.SetMode(DCS_100.Channel.One, DCS_100.Mode.Strobe).MaxCurrent);
        var limits = dcs.SetPulseWidth(DCS_100.Channel.One, TimeSpan.FromMilliseconds(1));
        Assert.Equal((5000, 0u, 1000.0), (limits.MaxCurrent, limits.MinOffTime, limits.MaxTriggerFrequency));
        // Strobe at 3000 mA: off time = 1000 us x (3000 - 1500) / 1500
        limits = dcs.SetCurrent(DCS_100.Channel.One, 3000);
        Assert.Equal((DCS_100.Channel.One, 5000, 1000u, 500.0), (limits.Channel, limits.MaxCurrent, limits.MinOffTime, limits.MaxTriggerFrequency));
        // 2000 us at 3000 mA: off time 2000 x 1500 / 1500 = 2000 us, so 1e6 / 4000 = 250 Hz.
        limits = dcs.SetPulseWidth(DCS_100.Channel.One, 2000u);
        Assert.Equal((2000u, 250.0), (limits.MinOffTime, limits.MaxTriggerFrequency));
        // No off time: the library takes 500 Hz
        limits = dcs.SetCurrent(DCS_100.Channel.Two, 1000);
        // Channel two is still in mode 0, so its maximum is the 1500 mA continuous one.
        Assert.Equal((1500, 0u, 500.0), (limits.MaxCurrent, limits.MinOffTime, limits.MaxTriggerFrequency));

        dcs.SetPulseDelay(DCS_100.Channel.One, TimeSpan.FromMilliseconds(2));
        dcs.SetPulseDelay(DCS_100.Channel.Two, 300u);
        WaitFor(() => device.Channels[0].Delay == 2000 && device.Channels[1].Delay == 300);
        // Channel one keeps the 3000 mA current and 2000 us pulse width set above.
        Assert.Equal((3000, 2000), (device.Channels[0].Current, device.Channels[0].PulseWidth));
    }

    [Fact]
    public void TriggerEdgeInputAndPulse()
    {
        using var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();

        dcs.SetTriggerEdge(DCS_100.Channel.Two, DCS_100.Trigger.Falling);
        dcs.SetTriggerInput(DCS_100.Channel.Two, DCS_100.Channel.Three);
        dcs.PulseChannel(DCS_100.Channel.Two);
        dcs.PulseChannel(DCS_100.Channel.Two);

        var two = device.Channels[1];
        WaitFor(() => two.Pulses == 2);
        Assert.Equal((0, 3), (two.Edge, two.Input));
        // Only channel two was pulsed, so channel one's count stays 0.
        Assert.Equal(0, device.Channels[0].Pulses);
    }

    [Fact]
    public void GetConfigurationReadsBackWhatWasSet()
    {
        using var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();
        dcs.SetMode(DCS_100.Channel.One, DCS_100.Mode.Continuous);
        dcs.SetCurrent(DCS_100.Channel.One, 800);
        dcs.SetMode(DCS_100.Channel.Two, DCS_100.Mode.Strobe);
        dcs.SetCurrent(DCS_100.Channel.Two, 2500);
        dcs.SetPulseWidth(DCS_100.Channel.Two, 500u);
        dcs.SetPulseDelay(DCS_100.Channel.Two, 40u);
        dcs.SetTriggerEdge(DCS_100.Channel.Two, DCS_100.Trigger.Falling);
        dcs.SetTriggerInput(DCS_100.Channel.Two, DCS_100.Channel.Three);
        dcs.SetMode(DCS_100.Channel.Three, DCS_100.Mode.Gated);

        var config = dcs.GetConfiguration();

        var one = config.Channel1;
        Assert.Equal((800, DCS_100.Mode.Continuous, DCS_100.Trigger.Rising, DCS_100.Channel.One), (one.OutputCurrent, one.OperatingMode, one.TriggerEdge, one.TriggerInput));
        var two = config.Channel2;
        Assert.Equal((2500, DCS_100.Mode.Strobe, 500u, 40u), (two.OutputCurrent, two.OperatingMode, two.PulseWidthMicros, two.PulseDelayMicros));
        Assert.Equal((DCS_100.Trigger.Falling, DCS_100.Channel.Three), (two.TriggerEdge, two.TriggerInput));
        Assert.Equal((1500, 5000, 50), (two.ContinuousMaximum, two.StrobeMaximum, two.MinimumCurrent));
        Assert.Equal(1e6 / (500 + 333), two.MaxStrobeFrequency, 6); // off time 500 x 1000 / 1500
        Assert.Equal(DCS_100.Mode.Gated, config.Channel3.OperatingMode);
        // The trigger map follows the last MAP:TRIGGER, which was for channel two: input 3, edge
        // Falling.
        Assert.Equal((DCS_100.MappedTriggerInput.Three, DCS_100.Trigger.Falling), (config.TriggerMap.Input, config.TriggerMap.Edge));
        Assert.Equal(0, config.ProfileNumber);
    }

    [Fact]
    public void ProfilesAreNamedSavedLoadedAndListed()
    {
        using var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();
        dcs.SetProfileName("Night");
        dcs.SetCurrent(DCS_100.Channel.One, 700);
        // Saving copies the 700 mA channel state and the name "Night" into slot 12.
        dcs.SaveProfile(12);
        // Slot 0 was never saved, so loading it gives fresh channels at 0 mA.
        dcs.LoadProfile(0);
        Assert.Equal(0, dcs.GetConfiguration().Channel1.OutputCurrent);

        dcs.LoadProfile(12);

        Assert.Equal(12, dcs.GetProfileNumber());
        var config = dcs.GetConfiguration();
        Assert.Equal((12, 700), (config.ProfileNumber, config.Channel1.OutputCurrent));
        var names = dcs.GetProfileNames();
        Assert.Equal(25, names.Length);
        // Slot 0 keeps its initial name, since loading never renames a slot.
        Assert.Equal(("Night", "Profile 0"), (names[12], names[0]));
    }

    [Fact]
    public void DeviceMessagesRaiseWarningFaultAndError()
    {
        using var device = new StandInDevice(IPAddress.Loopback);
        using var dcs = Connect();
        WarningEventArgs warning = null;
        FaultEventArgs fault = null;
        RaldeRia.ErrorEventArgs error = null;
        dcs.Warning += (s, e) => warning = e;
        dcs.Fault += (s, e) => fault = e;
        dcs.Error += (s, e) => error = e;

        Assert.Equal(1500, dcs.SetCurrent(DCS_100.Channel.Two, 2000).MaxCurrent); // over the maximum: clamped
        WaitFor(() => warning != null);
        Assert.Equal(DCS_100.Channel.Two, warning.IncidentChannel);
        // A warning must not raise the Fault event.
        Assert.Null(fault);

        device.Fault(3);
        WaitFor(() => fault != null);
        Assert.Equal(DCS_100.Channel.Three, fault.FaultedChannel);

        dcs.SetMode(DCS_100.Channel.One, (DCS_100.Mode)7); // the device answers ERROR
        WaitFor(() => error != null && !dcs.IsConnected);
        Assert.Equal(DCS_100.Channel.One, error.IncidentChannel);
    }

    [Fact]
    public void FirmwareVersionIsReadAndDecidesKeepAliveAcknowledgement()
    {
        // Firmware "002" makes Connect throw IOException, while "1_002" below connects and reads
        // as 2.
        using (new StandInDevice(IPAddress.Loopback, firmware: "002"))
            Assert.Throws<IOException>(() => new DCS_100("127.0.0.1").Connect());

        using (var old = new StandInDevice(IPAddress.Loopback, firmware: "1_002"))
        using (var dcs = Connect())
        {
            Assert.Equal(2, dcs.FirmwareVersion);
            WaitFor(() => old.KeepAlivesSent > 0, 5000);
            // Gives an acknowledgement time to arrive before asserting that none came: firmware 2
            // must not ACK keep-alives.
            Thread.Sleep(300);
            Assert.Equal(0, old.Acks);
        }

        using (var current = new StandInDevice(IPAddress.Loopback, firmware: "004"))
        using (var dcs = Connect())
        {
            Assert.Equal(4, dcs.FirmwareVersion);
            // Firmware 4 must acknowledge a keep-alive.
            WaitFor(() => current.Acks > 0, 5000);
        }
    }

    [Fact]
    public void SilenceAfterConnectOrGetConfigurationRaisesTimedOutError()
    {
        using var device = new StandInDevice(IPAddress.Loopback) { Silent = true };
        using var dcs = Connect();
        string message = null;
        dcs.Error += (s, e) => message = e.Message;

        // Allows up to 13 s for the client to report the silence.
        WaitFor(() => message != null, 13000); // Connect arms the watchdog
        Assert.Contains("timed out", message);

        // Cleared so that only an Error raised after the read-backs counts.
        message = null;
        dcs.GetConfiguration();
        dcs.GetConfiguration(); // and each read-back arms it again
        WaitFor(() => message != null, 13000);
        Assert.Contains("timed out", message);
    }

    [Fact]
    public void ArgumentChecksRefuseBadValues()
    {
        var dcs = new DCS_100("127.0.0.1");
        // 5001 is one over the 5000 mA strobe maximum.
        Assert.Throws<ArgumentOutOfRangeException>(() => dcs.SetCurrent(DCS_100.Channel.One, 5001));
        // 65.6 ms is 65600 us; with 65001u below, both exceed the pulse-width limit.
        Assert.Throws<ArgumentOutOfRangeException>(() => dcs.SetPulseWidth(DCS_100.Channel.One, TimeSpan.FromMilliseconds(65.6)));
        Assert.Throws<ArgumentOutOfRangeException>(() => dcs.SetPulseWidth(DCS_100.Channel.One, 65001u));
        // 10.1 ms is 10100 us; with 10001u below, both exceed the delay limit.
        Assert.Throws<ArgumentOutOfRangeException>(() => dcs.SetPulseDelay(DCS_100.Channel.One, TimeSpan.FromMilliseconds(10.1)));
        Assert.Throws<ArgumentOutOfRangeException>(() => dcs.SetPulseDelay(DCS_100.Channel.One, 10001u));
        // Profile slots run from 0 to 24.
        Assert.Throws<ArgumentException>(() => dcs.SaveProfile(25));
        Assert.Throws<ArgumentException>(() => dcs.LoadProfile(25));
        Assert.Throws<ArgumentException>(() => dcs.SetProfileName("sixteen chars 16"));
        Assert.Throws<ArgumentException>(() => dcs.SetDeviceName(new string('n', 32)));
        Assert.Throws<ArgumentException>(() => DCS_100.SetAnyDeviceName("127.0.0.1", new string('n', 32)));
        Assert.Throws<ArgumentException>(() => dcs.Timeout = 0);

        // Unparsable or out-of-range addresses, in the constructor, the target or the static-IP
        // and name setters, raise ArgumentException, as does port 0.
        Assert.Throws<ArgumentException>(() => new DCS_100("no address"));
        Assert.Throws<ArgumentException>(() => new DCS_100("127.0.0.1", 0));
        Assert.Throws<ArgumentException>(() => dcs.TargetIP = "300.0.0.1");
        Assert.Throws<ArgumentException>(() => dcs.SetDeviceStaticIP("no address"));
        Assert.Throws<ArgumentException>(() => DCS_100.SetAnyDeviceName("x", "name"));
        Assert.Throws<ArgumentException>(() => DCS_100.SetAnyDeviceStaticIP("x", "127.0.0.1"));
        Assert.Throws<ArgumentException>(() => DCS_100.SetAnyDeviceStaticIP("127.0.0.1", "x"));
        Assert.Throws<ArgumentException>(() => DCS_100.SetAnyDeviceWebConfig("x", true));
    }

    [Fact]
    public void ParseMicrosReadsEachUnit()
    {
        Assert.Equal(2000u, DCS_100.ParseMicros("2ms"));
        Assert.Equal(2000u, DCS_100.ParseMicros("2 msec"));
        Assert.Equal(5u, DCS_100.ParseMicros("5us"));
        Assert.Equal(5u, DCS_100.ParseMicros("5 micros"));
        Assert.Equal(5u, DCS_100.ParseMicros("5 micro"));
        // 1.5 s gives 1500000 us.
        Assert.Equal(1500000u, DCS_100.ParseMicros("1.5 s"));
        // A number with no unit is read as milliseconds: 3 gives 3000 us.
        Assert.Equal(3000u, DCS_100.ParseMicros("3"));
        Assert.True(DCS_100.TryParseMicros("250 us", out uint micros));
        Assert.Equal(250u, micros);
        Assert.False(DCS_100.TryParseMicros("no number", out micros));
        // A failed parse sets the out value to 0.
        Assert.Equal(0u, micros);
    }
}
