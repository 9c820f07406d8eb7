// Connects to a DCS-100E (the stand-in in stubs/ will do), sets channel 1 and prints what the device reports.
using System;
using RaldeRia;

// Connects to a device at the address given as the first argument, or to the loopback address if
// there is none, then applies three channel-1 settings and prints the limits each one returns.
// Afterwards it prints the stored configuration and the profile names. The using declaration
// disposes the object when the program ends, after the explicit Disconnect.
var address = args.Length > 0 ? args[0] : "127.0.0.1";
using var dcs = new DCS_100(address);
dcs.Connect();
Console.WriteLine("Name: {0}, lighthead: {1}, firmware version: {2}", dcs.Name, dcs.Lighthead, dcs.FirmwareVersion);

// Each setter below returns the channel's resulting limits, so this one formatter serves all three
// calls.
void Print(string what, ChannelLimits limits) =>
    Console.WriteLine("{0}: maximum {1} mA, minimum off time {2} us, maximum trigger frequency {3:0.0} Hz",
        what, limits.MaxCurrent, limits.MinOffTime, limits.MaxTriggerFrequency);

Print("Strobe mode", dcs.SetMode(DCS_100.Channel.One, DCS_100.Mode.Strobe));
Print("Pulse width 2 ms", dcs.SetPulseWidth(DCS_100.Channel.One, TimeSpan.FromMilliseconds(2)));
Print("Current 3000 mA", dcs.SetCurrent(DCS_100.Channel.One, 3000));

var config = dcs.GetConfiguration();
Console.WriteLine("Profile {0}; trigger map: input {1}, {2} edge", config.ProfileNumber, config.TriggerMap.Input, config.TriggerMap.Edge);
// Pairs each channel with its number so one loop can print all three.
foreach (var (number, channel) in new[] { (1, config.Channel1), (2, config.Channel2), (3, config.Channel3) })
    Console.WriteLine("Channel {0}: {1}, {2} mA, pulse width {3} us, delay {4} us, {5} edge from input {6}", number, channel.OperatingMode,
        channel.OutputCurrent, channel.PulseWidthMicros, channel.PulseDelayMicros, channel.TriggerEdge, channel.TriggerInput);
Console.WriteLine("Profiles: {0}", string.Join(", ", dcs.GetProfileNames()));
dcs.Disconnect();
