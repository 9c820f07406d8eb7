// Stand-in for a DCS-100E / DCS-103E lighting controller, which can't be had here.
// It answers the RaldeRia library's UDP commands on port 7777 from a simulated device state,
// in the forms that src/DCS_100.cs and src/DCS_Information.cs parse.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RaldeRia.Stubs
{
    public sealed class StandInDevice : IDisposable
    {
        // The limits rule: a channel carries at most ContinuousMaximum mA in every mode but strobe,
        // and StrobeMaximum mA in strobe. In strobe the average current stays within ContinuousMaximum,
        // so the minimum off time is pulse width x (current - ContinuousMaximum) / ContinuousMaximum
        // (0 when that is negative, and in the other modes), and the maximum frequency is
        // 1 / (pulse width + minimum off time).
        public const int ContinuousMaximum = 1500, StrobeMaximum = 5000, MinimumCurrent = 50, Strobe = 2;

        public class ChannelState
        {
            public int Current, Mode, PulseWidth, Delay, Edge = 1, Input, Pulses;

            public int MaxCurrent => Mode == Strobe ? StrobeMaximum : ContinuousMaximum;

            public int MinOffTime => Mode == Strobe ? Math.Max(0, PulseWidth * (Current - ContinuousMaximum) / ContinuousMaximum) : 0;

            public ChannelState Copy() => (ChannelState)MemberwiseClone();
        }

        private readonly UdpClient _udp;
        private readonly Timer _keepAlive;
        private readonly object _lock = new object();
        private readonly ChannelState[][] _profileChannels = new ChannelState[25][];
        private readonly string[] _profileNames = Enumerable.Range(0, 25).Select(i => "Profile " + i).ToArray();
        private IPEndPoint _client;
        private int _profile, _mappedChannel;
        private string _profileName = "";

        public ChannelState[] Channels { get; private set; }
        public string Name { get; private set; }
        public string Lighthead { get; }
        public string Firmware { get; }
        public string Model { get; }
        public bool WebConfig { get; private set; }
        public string StaticIP { get; private set; }
        public bool Silent { get; set; }
        public int KeepAlivesSent { get; private set; }
        public int Acks { get; private set; }

        public StandInDevice(IPAddress address, string name = "Unnamed", string lighthead = "LH-100",
            string firmware = "004", string model = "DCS-100E", bool web = false)
        {
            Name = name;
            Lighthead = lighthead;
            Firmware = firmware;
            Model = model;
            WebConfig = web;
            Channels = NewChannels();
            for (int i = 0; i < 25; i++)
                _profileChannels[i] = NewChannels();
            _udp = new UdpClient(new IPEndPoint(address, 7777));
            new Thread(Serve) { IsBackground = true }.Start();
            _keepAlive = new Timer(_ => SendKeepAlive(), null, 3000, 3000);
        }

        private static ChannelState[] NewChannels() =>
            Enumerable.Range(1, 3).Select(n => new ChannelState { Input = n }).ToArray();

        // A lighthead fault on a channel.
        public void Fault(int channel) => SendToClient(string.Format("WARNING: Channel {0} has a fault condition.", channel));

        private void SendKeepAlive()
        {
            if (Silent || _client == null)
                return;
            SendToClient("INFO: This DCS-100E is still alive.");
            KeepAlivesSent++;
        }

        private void SendToClient(string message)
        {
            var client = _client;
            try
            {
                if (client != null)
                    Send(message, client);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Send(string message, IPEndPoint to)
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            _udp.Send(bytes, bytes.Length, to);
        }

        private void Serve()
        {
            while (true)
            {
                IPEndPoint sender = null;
                string text;
                try
                {
                    text = Encoding.ASCII.GetString(_udp.Receive(ref sender));
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                foreach (var command in text.Split(';').Select(c => c.Trim()).Where(c => c != ""))
                {
                    lock (_lock)
                        Handle(command, sender);
                }
            }
        }

        private void Reply(IPEndPoint to, string command, string message)
        {
            Console.WriteLine("{0} {1} -> {2}", to, command, message.Replace("\n", " "));
            Send(message, to);
        }

        private void Handle(string command, IPEndPoint sender)
        {
            int comma = command.IndexOf(',');
            string verb = comma < 0 ? command : command.Substring(0, comma);
            string arg = comma < 0 ? null : command.Substring(comma + 1);
            switch (verb.ToUpperInvariant())
            {
                case "*IDN?":
                    _client = sender;
                    Reply(sender, command, string.Format("{0}: {1}, {2}\nFirmware version {3}{4}",
                        Model, Name, Lighthead, Firmware, WebConfig ? " (web)" : ""));
                    return;
                case "ACK":
                    Acks++;
                    Console.WriteLine("{0} ACK: keep-alive acknowledged", sender);
                    return;
                case "DISCONNECT":
                    if (sender.Equals(_client))
                        _client = null;
                    Console.WriteLine("{0} DISCONNECT: session ended", sender);
                    return;
                case "SET:DEVICE:NAME":
                case "SET:DEV:NAME":
                    if (arg == null || arg.Length > 31)
                    {
                        Reply(sender, command, "ERROR: A device name must have 1 to 31 characters.");
                        return;
                    }
                    Name = arg;
                    Reply(sender, command, "INFO: Device name set to " + arg + ".");
                    return;
                case "SET:STATIC:IP":
                    if (!IPAddress.TryParse(arg, out _))
                    {
                        Reply(sender, command, "ERROR: '" + arg + "' is not an IP address.");
                        return;
                    }
                    StaticIP = arg;
                    Reply(sender, command, "INFO: Static IP set to " + arg + ".");
                    return;
                case "SET:WEB:CONFIG":
                    WebConfig = arg == "1";
                    Reply(sender, command, "INFO: Web config set to " + (WebConfig ? "on." : "off."));
                    return;
                case "*CHAN:CONFIGS?":
                    Reply(sender, command, ConfigXml());
                    return;
                case "*PROFILES?":
                    Reply(sender, command, "<profiles>" + string.Concat(_profileNames.Select((n, i) =>
                        string.Format("<profile id=\"{0}\" name=\"{1}\"/>", i, System.Security.SecurityElement.Escape(n)))) + "</profiles>");
                    return;
                case "*PROFILE:NUM?":
                    Reply(sender, command, string.Format("INFO: Profile {0} is active.", _profile));
                    return;
                case "SET:PROF:NAME":
                    _profileName = arg ?? "";
                    Reply(sender, command, "INFO: Current profile named " + _profileName + ".");
                    return;
                case "SAVE:PROFILE":
                case "LOAD:PROFILE":
                    if (!int.TryParse(arg, out int slot) || slot < 0 || slot > 24)
                    {
                        Reply(sender, command, "ERROR: '" + arg + "' is not a profile number 0-24.");
                        return;
                    }
                    _profile = slot;
                    bool save = verb.ToUpperInvariant() == "SAVE:PROFILE";
                    if (save)
                    {
                        _profileChannels[slot] = Channels.Select(c => c.Copy()).ToArray();
                        _profileNames[slot] = _profileName;
                    }
                    else
                    {
                        Channels = _profileChannels[slot].Select(c => c.Copy()).ToArray();
                        _profileName = _profileNames[slot];
                    }
                    Reply(sender, command, string.Format("INFO: {0} slot {1}.", save ? "Saved to" : "Loaded from", slot));
                    return;
            }
            HandleChannelCommand(command, verb, arg, sender);
        }

        private void HandleChannelCommand(string command, string verb, string arg, IPEndPoint sender)
        {
            int at = verb.LastIndexOf(":CHAN", StringComparison.OrdinalIgnoreCase);
            if (at < 0 || !int.TryParse(verb.Substring(at + 5), out int n) || n < 1 || n > 3)
            {
                Reply(sender, command, "ERROR: Unknown command '" + command + "'.");
                return;
            }
            var chan = Channels[n - 1];
            int.TryParse(arg, out int value);
            switch (verb.Substring(0, at).ToUpperInvariant())
            {
                case "SET:LEVEL":
                    if (value > chan.MaxCurrent)
                    {
                        Reply(sender, command, string.Format("WARNING: Channel {0} current {1} mA is over its {2} mA maximum; clamped.",
                            n, value, chan.MaxCurrent));
                        value = chan.MaxCurrent;
                    }
                    chan.Current = value;
                    Reply(sender, command, Limits(n, chan));
                    return;
                case "SET:PLSWD":
                    chan.PulseWidth = value;
                    Reply(sender, command, Limits(n, chan));
                    return;
                case "SET:MODE" when value >= 0 && value <= 3:
                    chan.Mode = value;
                    Reply(sender, command, value == Strobe
                        ? string.Format("SIG2: Channel {0} strobe maximum {1} mA", n, chan.MaxCurrent)
                        : string.Format("INFO: Channel {0} mode set to {1}.", n, value));
                    return;
                case "SET:DELAY":
                    chan.Delay = value;
                    Reply(sender, command, string.Format("INFO: Channel {0} delay set to {1} us.", n, value));
                    return;
                case "SET:TRIGGER" when value == 0 || value == 1:
                    chan.Edge = value;
                    Reply(sender, command, string.Format("INFO: Channel {0} trigger edge set to {1}.", n, value));
                    return;
                case "MAP:TRIGGER" when value >= 1 && value <= 3:
                    chan.Input = value;
                    _mappedChannel = n;
                    Reply(sender, command, string.Format("INFO: Channel {0} triggered by input {1}.", n, value));
                    return;
                case "TRIGGER":
                    chan.Pulses++;
                    Reply(sender, command, string.Format("INFO: Channel {0} pulsed ({1} so far).", n, chan.Pulses));
                    return;
            }
            Reply(sender, command, string.Format("ERROR: Channel {0} can't take '{1}'.", n, command));
        }

        private static string Limits(int n, ChannelState chan)
        {
            string text = string.Format("SIG: Channel {0} maximum {1} mA, minimum off time {2} us", n, chan.MaxCurrent, chan.MinOffTime);
            if (chan.MinOffTime > 0)
                text += string.Format(CultureInfo.InvariantCulture, ", maximum frequency {0:0.0} Hz", 1e6 / (chan.PulseWidth + chan.MinOffTime));
            return text;
        }

        private string ConfigXml()
        {
            var text = new StringBuilder(string.Format("<channelConfig profile=\"{0}\">", _profile));
            for (int i = 0; i < 3; i++)
            {
                var c = Channels[i];
                text.AppendFormat("<channel id=\"{0}\" delay=\"{1}\" pulseWidth=\"{2}\" current=\"{3}\" mode=\"{4}\" maxCont=\"{5}\" " +
                    "maxStrobe=\"{6}\" trigger=\"{7}\" minOff=\"{8}\" input=\"{9}\" minCur=\"{10}\"/>",
                    i + 1, c.Delay, c.PulseWidth, c.Current, c.Mode, ContinuousMaximum, StrobeMaximum, c.Edge, c.MinOffTime, c.Input, MinimumCurrent);
            }
            // The trigger map reports the last MAP:TRIGGER: its channel's input and edge (none, rising, before one).
            var mapped = _mappedChannel == 0 ? new ChannelState() : Channels[_mappedChannel - 1];
            return text.AppendFormat("<trigger_map edge=\"{0}\" channel=\"{1}\"/></channelConfig>", mapped.Edge, mapped.Input).ToString();
        }

        public void Dispose()
        {
            _keepAlive.Dispose();
            _udp.Close();
        }
    }
}
