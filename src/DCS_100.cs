/*
 * Drives a networked DCS-100 lighting controller over UDP with semicolon-terminated text commands,
 * and also discovers or reconfigures units through broadcast or short-lived sockets. Connect opens
 * the socket, identifies the device, then starts a chain of single asynchronous receives. The
 * receive handler raises Fault, Warning and Error events for unsolicited messages and pushes query
 * replies onto a concurrent stack. Setter and query methods write a command and, when they expect
 * an answer, poll that stack through ReceiveString until a reply with the expected prefix appears
 * or the tries run out. A System.Timers watchdog must see a keep-alive message from the device
 * between ticks or it raises Error. Connect has to run before the instance commands, which write
 * through the socket it creates; the static helpers need no instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml;
using Timer = System.Timers.Timer;

namespace RaldeRia
{
    public class DCS_100 : IDisposable
    {
        /// <summary>
        /// Patterns used by ParseMicros, each capturing a decimal number before a unit. The
        /// negative lookahead keeps "micro" from being read as milliseconds, so "3 micros" fails
        /// here and is caught by MicrosMatcher.
        /// </summary>
        private static Regex MillisMatcher = new Regex(@"([0-9]+(?:\.[0-9]+)?)(?:\s+)?m(?!icro)(?:s|sec)?", RegexOptions.Compiled);
        private static Regex MicrosMatcher = new Regex(@"([0-9]+(?:\.[0-9]+)?)(?:\s+)?(?:u|micro)s?", RegexOptions.Compiled);
        private static Regex SecondsMatcher = new Regex(@"([0-9]+(?:\.[0-9]+)?)(?:\s+)?s", RegexOptions.Compiled);
        /// <summary>
        /// Accepts only a whole number with no unit; ParseMicros treats such a value as
        /// milliseconds.
        /// </summary>
        private static Regex DefaultMatcher = new Regex(@"\s*([0-9]+)\s*", RegexOptions.Compiled);
        /// <summary>
        /// Raised from inside the receive callback and, for Error, also from the watchdog's Elapsed
        /// handler, so subscribers may run on a different thread from the caller.
        /// </summary>
        public event FaultEventHandler Fault;
        public event WarningEventHandler Warning;
        public event ErrorEventHandler Error;

        /// <summary>
        /// Derived classes can override this to see or filter faults before subscribers do; the
        /// same applies to OnWarning and OnError.
        /// </summary>
        protected virtual void OnFault(FaultEventArgs e)
        {
            if (Fault != null)
                Fault(this, e);
        }

        protected virtual void OnWarning(WarningEventArgs e)
        {
            if (Warning != null)
                Warning(this, e);
        }

        protected virtual void OnError(ErrorEventArgs e)
        {
            if (Error != null)
                Error(this, e);
        }

        // Private members
        private IPAddress _ip;
        private UdpClient _udpClient;
        /// <summary>
        /// Shared between UDPDataRx, which pushes query replies, and ReceiveString, which pops
        /// them. Being a stack, the newest reply is examined first.
        /// </summary>
        private volatile ConcurrentStack<String> receivedStrings = new ConcurrentStack<string>();
        private bool _connected;
        /// <summary>
        /// _timeout and _readTries are kept in step by the Timeout setter: 30 tries of 50 ms sleeps
        /// gives about the 1500 ms default.
        /// </summary>
        private int _timeout = 1500;
        private int _readTries = 30;
        private UInt16 remotePort = 7777;
        private IDisposable udpObserver; //To dispose of the UDP observer.
        /// <summary>
        /// Watchdog with an 11 s period; TripNotAlive checks the alive flag on each tick.
        /// </summary>
        private Timer keepAliveTimer;
        /// <summary>
        /// Set by the receive callback when a keep-alive arrives and cleared by the timer thread,
        /// hence volatile.
        /// </summary>
        private volatile bool alive;
        private static Random rand = new Random();

        /// <summary>
        /// Validates the address and port but opens no socket. The watchdog starts at once, so its
        /// first tick 11 s later raises Error and stops it unless a keep-alive has arrived; Connect
        /// restarts it.
        /// </summary>
        public DCS_100(string where, UInt16 port = 7777)
        {
            if (!(IPAddress.TryParse(where, out _ip)))
                throw new ArgumentException("The string passed is not a valid IP Address.");
            if (port == 0)
                throw new ArgumentException("The specified remote port is not valid.");

            remotePort = port;
            keepAliveTimer = new Timer(11000);
            keepAliveTimer.Elapsed += TripNotAlive;
            keepAliveTimer.Start();
        }

        /// <summary>
        /// Passes false so only the disposed flag is set; the socket and timer are not touched from
        /// the finalizer.
        /// </summary>
        ~DCS_100()
        {
            Dispose(disposing: false);
        }

        /// <summary>
        /// localPort 0 lets the OS choose the local port. The sequence is: tear down any earlier
        /// receive chain, make sure a socket exists, set the remote endpoint, send *IDN?, wait, and
        /// read the identity reply. Failures surface as IOException.
        /// </summary>
        public void Connect(UInt16 localPort = 0)
        {
            if (udpObserver != null)
            {
                udpObserver.Dispose();
                _udpClient.Close(); //Its receive may still be pending: start on a new socket.
            }
            if (_udpClient == null || _udpClient.Client == null) //None yet, or closed.
            {
                if (localPort != 0)
                {
                    try
                    {
                        _udpClient = new UdpClient(localPort);
                    }
                    catch (SocketException)
                    {
                        // Any SocketException from binding the requested port is reported as an
                        // ArgumentException naming localPort.
                        throw new ArgumentException("The specified port number is already in use.", "localPort");
                    }
                }
                else
                {
                    _udpClient = new UdpClient();
                }
            }
            // For UDP this only fixes the default remote endpoint for later writes and reads; no
            // handshake takes place.
            _udpClient.Connect(_ip, remotePort);
            _udpClient.Write("*IDN?;");
            // The receive chain is not running yet, so the identity reply stays queued on the
            // socket. The fixed one-second pause gives the device time to answer before it is read
            // directly.
            Thread.Sleep(1000);
            try
            {
                //Get Reply
                DCS_Information info = DCS_Information.ReadFromUDP(_udpClient);
                // An IOException thrown here is caught by the outer handler below and rethrown
                // with this one as its inner exception.
                if (info.FirmwareVersion == "002")
                    throw new IOException("The target is running an incompatible firmware version. Please contact Ralderia for an upgrade, or use an earlier version of this software.");
                try
                {
                    // The version may carry a prefix before an underscore: "abc_4" gives 4 and "5"
                    // gives 5. Anything int.Parse rejects falls back to 3, which still enables the
                    // ACK reply in UDPDataRx.
                    var dex = info.FirmwareVersion.IndexOf('_');
                    
                    if(dex != -1)
                    {
                        this.FirmwareVersion = int.Parse(info.FirmwareVersion.Substring(dex + 1));
                    }
                    else
                    {
                        this.FirmwareVersion = int.Parse(info.FirmwareVersion);
                    }

                   
                }
                catch (Exception)
                {
                    this.FirmwareVersion = 3;
                }

                this.Name = info.Name;
                this.Lighthead = info.Lighthead;
                _connected = true;
                // Subscribing only after the identity read keeps that reply from reaching the
                // handler. Each subscription performs one ReceiveAsync, and UDPDataRx subscribes
                // again after every datagram.
                udpObserver = Observable.FromAsync(_udpClient.ReceiveAsync).Subscribe(UDPDataRx);
                keepAliveTimer.Stop(); //Restart the watchdog for this connection.
                keepAliveTimer.Start();
            }
            catch (ArgumentException)
            {
                // An ArgumentException anywhere in the block becomes an IOException with no inner
                // exception.
                throw new IOException("The target device did not respond correctly.");
            }
            catch (IOException ex)
            {
                throw new IOException("Could not communicate with the target device", ex);
            }
        }

        /// <summary>
        /// Sends DISCONNECT only while connected. Each cleanup step is guarded by a null check, so
        /// it also runs before Connect or a second time.
        /// </summary>
        public void Disconnect()
        {
            // Dispose all of our current handlers.
            if(IsConnected)
                SendString("DISCONNECT;");
            if (udpObserver != null)
                udpObserver.Dispose();
            if (_udpClient != null)
                _udpClient.Close();
            if (keepAliveTimer != null)
                keepAliveTimer.Stop();
            
            _connected = false;
        }

        public bool IsConnected
        {
            get
            {
                return _connected;
            }
        }

        /// <summary>
        /// Accepts 0–5000 mA, then waits for a "SIG:" reply carrying the channel limits.
        /// </summary>
        public ChannelLimits SetCurrent(Channel chan, UInt16 val)
        {
            if (val > 5000)
                throw new ArgumentOutOfRangeException("You cannot set a current beyond 5A (5000 mA)");

            SendChannelCommand("SET:LEVEL", chan, val);
            string response = ReceiveString("SIG:");
            ChannelLimits limits = new ChannelLimits();
            limits.Channel = chan;
            // If a pattern is absent, Groups[1].Value is empty and Parse throws FormatException
            // out of the method; only the frequency parse below is guarded.
            var maxCurrent = UInt16.Parse(Regex.Match(response, "([0-9]{1,4})\\smA").Groups[1].Value);
            var minimumTimeOff = UInt32.Parse(Regex.Match(response, "([0-9]*)\\sus").Groups[1].Value);
            double maxFrequency;

            // A zero minimum off-time yields 500 Hz. Otherwise the reply must hold a number with
            // exactly one decimal digit before " Hz", such as "333.3 Hz"; any other form leaves 0.
            if (minimumTimeOff>0)
            {
                try
                {
                    maxFrequency = Double.Parse(Regex.Match(response, "([0-9]*\\.[0-9])\\sHz").Groups[1].Value);
                }
                catch(Exception)
                {
                    maxFrequency = 0.00;
                }
                
            }
            else
                maxFrequency = 500;

            limits.MaxCurrent = maxCurrent;
            limits.MaxTriggerFrequency = maxFrequency;
            limits.MinOffTime = minimumTimeOff;

            return limits;
        }

        /// <summary>
        /// Sends the mode's integer value. Only Strobe waits for a "SIG2:" reply. A timeout or
        /// parse failure there leaves MaxCurrent at 0, and other modes return with only Channel
        /// set.
        /// </summary>
        public ChannelLimits SetMode(Channel chan, Mode m)
        {
            SendChannelCommand("SET:MODE", chan, ((int)m).ToString("d"));
            var lims = new ChannelLimits();
            lims.Channel = chan;

            if (m == Mode.Strobe)
            {
                try
                {
                    //DCS100: V3 We will need to manually get the current limit of the device. This is a lot of work, badly specified, and bandwdith too.
                    string response = ReceiveString("SIG2:");
                    lims.Channel = chan;
                    lims.MaxCurrent = UInt16.Parse(Regex.Match(response, "([0-9]{1,4})\\smA").Groups[1].Value);
                }
                catch (Exception)
                {
                    lims.MaxCurrent = 0;
                }
            }
            return lims;
        }

        public ChannelLimits SetPulseWidth(Channel chan, TimeSpan time)
        {
            // Accepts up to 65.5 ms, then reads the same "SIG:" limits reply as SetCurrent.
            if (time > TimeSpan.FromMilliseconds(65.5))
                throw new ArgumentOutOfRangeException("Cannot enter pulse widths greater than 65.5ms");

            // For example, 1.25 ms becomes 1250; the cast truncates fractional microseconds.
            uint micros = (uint)(time.TotalMilliseconds * 1000); //1ms = 1000us
            SendChannelCommand("SET:PLSWD", chan, micros);
            var response = ReceiveString("SIG:");
            ChannelLimits l = new ChannelLimits();
            l.Channel = chan;
            var maximumCurrent = UInt16.Parse(Regex.Match(response, "([0-9]{1,4})\\smA").Groups[1].Value);
            var minimumTimeOff = UInt32.Parse(Regex.Match(response, "([0-9]*)\\sus").Groups[1].Value);
            double pulseWidthSeconds = time.TotalMilliseconds / 1000;
            // Highest trigger rate is one pulse plus the minimum off-time per period: a 1 ms width
            // with 500 us off gives 1/0.0015 ≈ 666.7 Hz.
            double maximumFrequency = 1.0 / (pulseWidthSeconds + (minimumTimeOff * 1E-6));

            l.MaxCurrent = maximumCurrent;
            l.MaxTriggerFrequency = maximumFrequency;
            l.MinOffTime = minimumTimeOff;
            return l;
        }


        /// <summary>
        /// Same exchange as the TimeSpan overload but takes microseconds directly and caps at
        /// 65000.
        /// </summary>
        public ChannelLimits SetPulseWidth(Channel chan, uint us)
        {
            if (us > 65000)
                throw new ArgumentOutOfRangeException("us", "Cannot enter pulse widths greater than 65.5ms");

            SendChannelCommand("SET:PLSWD", chan, us);
            var response = ReceiveString("SIG:");
            ChannelLimits l = new ChannelLimits();
            l.Channel = chan;
            var maximumCurrent = UInt16.Parse(Regex.Match(response, "([0-9]{1,4})\\smA").Groups[1].Value);
            var minimumTimeOff = UInt32.Parse(Regex.Match(response, "([0-9]*)\\sus").Groups[1].Value);
            // For example, 200 us width plus 800 us off gives 1000 Hz; if both are zero the double
            // division yields infinity.
            double maximumFrequency = 1.0 / ((us*1E-6) + (minimumTimeOff*1E-6));
            l.MaxCurrent = maximumCurrent;
            l.MaxTriggerFrequency = maximumFrequency;
            l.MinOffTime = minimumTimeOff;
            return l;
        }

        /// <summary>
        /// Converts to whole microseconds, so 2.5 ms is sent as 2500; no reply is read.
        /// </summary>
        public void SetPulseDelay(Channel chan, TimeSpan ts)
        {
            if (ts > TimeSpan.FromMilliseconds(10))
                throw new ArgumentOutOfRangeException("ts", "Cannot enter delays greater than 10ms");

            SendChannelCommand("SET:DELAY", chan, (UInt32)(ts.TotalMilliseconds * 1000));
        }

        public void SetPulseDelay(Channel chan, uint us)
        {
            if (us > 10000)
                throw new ArgumentOutOfRangeException("us", "Cannot enter delays greater than 10ms");

            SendChannelCommand("SET:DELAY", chan, us);
        }

        /// <summary>
        /// Changes only _ip. The open socket keeps its old remote endpoint until Connect runs
        /// again.
        /// </summary>
        public void SetCommunicationTarget(string target)
        {
            if (!(IPAddress.TryParse(target, out _ip)))
                throw new ArgumentException(Extensions.format("Specified target ({0}) is not a valid IP address.", target), "target");
        }

        #region console_oddity
        [Obsolete("This method is obsolete; manually finding port numbers is not necessary.")]
        private static UInt16 RandomPortNumber()
        {
            return (UInt16)rand.Next(49152, 65535);
        }
        #endregion

        /// <summary>
        /// Sends the enum value: 1 for Rising, 0 for Falling.
        /// </summary>
        public void SetTriggerEdge(Channel chan, Trigger trig)
        {
            SendChannelCommand("SET:TRIGGER", chan, ((int)trig).ToString("d"));
        }

        /// <summary>
        /// Sends the input channel's number as the argument of MAP:TRIGGER on the target channel.
        /// </summary>
        public void SetTriggerInput(Channel channel, Channel input)
        {
            SendChannelCommand("MAP:TRIGGER", channel, ((int)input).ToString("d"));
        }

        /// <summary>
        /// A null argument produces the bare form, e.g. "TRIGGER:CHAN2;".
        /// </summary>
        public void PulseChannel(Channel chan)
        {
            SendChannelCommand("TRIGGER", chan, null);
        }

        public void SetDeviceName(string name)
        {
            // The limit counts UTF-16 characters of the string as passed; no reply is read.
            if (name.Length > 31)
                throw new ArgumentException("The given device name is too long. Only names of 31 characters or less are allowed.");
            SendCommand("SET:DEV:NAME", name);
        }

        /// <summary>
        /// Only the syntax is checked; the caller's original string is sent, not the parsed
        /// address.
        /// </summary>
        public void SetDeviceStaticIP(string ip)
        {
            IPAddress address;
            if (!(IPAddress.TryParse(ip, out address)))
                throw new ArgumentException("Given IP address is invalid.", "ip");
            else
                SendCommand("SET:STATIC:IP", ip);
        }

        /// <summary>
        /// One "*chan:configs?;" request returns an XML reply beginning "&lt;channel". The root
        /// channelConfig carries a profile attribute, three channel elements keyed by id, and a
        /// trigger_map element.
        /// </summary>
        public DCS100_DeviceConfiguration GetConfiguration()
        {
            DCS100_DeviceConfiguration config = new DCS100_DeviceConfiguration();

            //Request configuration of all channels
            SendRequest("chan:configs");
            string response = ReceiveString("<channel");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            // The profile attribute must fit in a byte, otherwise Parse throws.
            var profileNum = Byte.Parse(doc.SelectSingleNode("channelConfig").Attributes["profile"].InnerText);
            config.ProfileNumber = profileNum;

            // First throws InvalidOperationException when no channel has id "1"; the lookups for
            // ids 2 and 3 behave the same.
            var context = doc.SelectNodes("channelConfig/channel").Cast<XmlNode>().Where(x => x.Attributes["id"].Value == "1").First();
            config.Channel1.PulseDelayMicros = UInt16.Parse(context.Attributes["delay"].Value);
            config.Channel1.PulseWidthMicros = UInt16.Parse(context.Attributes["pulseWidth"].Value);
            config.Channel1.OutputCurrent = UInt16.Parse(context.Attributes["current"].Value);
            string mode = context.Attributes["mode"].Value;
            // The digits match the Mode enum values; any other value throws.
            switch (mode)
            {
                case "0":
                    config.Channel1.OperatingMode = Mode.Off;
                    break;
                case "1":
                    config.Channel1.OperatingMode = Mode.Continuous;
                    break;
                case "2":
                    config.Channel1.OperatingMode = Mode.Strobe;
                    break;
                case "3":
                    config.Channel1.OperatingMode = Mode.Gated;
                    break;
                default:
                    throw new Exception(Extensions.format("DCS Controller returned invalid mode '{0}' on Channel 1.", mode));
            }
            // Missing maxCont or maxStrobe attributes default to 1500 and 5000; present but
            // non-numeric values throw.
            var maxCont = context.Attributes["maxCont"];
            if (maxCont != null)
                config.Channel1.ContinuousMaximum = UInt16.Parse(maxCont.Value);
            else
                config.Channel1.ContinuousMaximum = 1500;

            var maxStrobe = context.Attributes["maxStrobe"];
            if (maxStrobe != null)
                config.Channel1.StrobeMaximum = UInt16.Parse(maxStrobe.Value);
            else
                config.Channel1.StrobeMaximum = 5000;

            string edge = context.Attributes["trigger"].Value;
            // Accepts either the word or the digit; every other value, including "falling" and
            // "0", becomes Falling.
            if (edge == "rising" || edge == "1")
                config.Channel1.TriggerEdge = Trigger.Rising;
            else
                config.Channel1.TriggerEdge = Trigger.Falling;

            var minOff = UInt32.Parse(context.Attributes["minOff"].Value);
            // For example, pulseWidth 100 and minOff 900 give 1/0.001 = 1000 Hz.
            config.Channel1.MaxStrobeFrequency = 1.0 / (config.Channel1.PulseWidthMicros * 1E-6 + minOff*1E-6);
            
            // Cast directly, so a value such as 0 yields a Channel that matches no named member.
            config.Channel1.TriggerInput = (Channel)Int32.Parse(context.Attributes["input"].Value);
            config.Channel1.MinimumCurrent = Int32.Parse(context.Attributes["minCur"].Value);

            // Channels 2 and 3 repeat the channel 1 parsing line for line, so a change to one
            // block belongs in all three.
            var context2 = doc.SelectNodes("channelConfig/channel").Cast<XmlNode>().Where(x => x.Attributes["id"].Value == "2").First();
            config.Channel2.PulseDelayMicros = UInt16.Parse(context2.Attributes["delay"].Value);
            config.Channel2.PulseWidthMicros = UInt16.Parse(context2.Attributes["pulseWidth"].Value);
            config.Channel2.OutputCurrent = UInt16.Parse(context2.Attributes["current"].Value);
            mode = context2.Attributes["mode"].Value;
            switch (mode)
            {
                case "0":
                    config.Channel2.OperatingMode = Mode.Off;
                    break;
                case "1":
                    config.Channel2.OperatingMode = Mode.Continuous;
                    break;
                case "2":
                    config.Channel2.OperatingMode = Mode.Strobe;
                    break;
                case "3":
                    config.Channel2.OperatingMode = Mode.Gated;
                    break;
                default:
                    throw new Exception(Extensions.format("DCS Controller returned invalid mode '{0}' on Channel 2.", mode));
            }
            maxCont = context2.Attributes["maxCont"];
            if (maxCont != null)
                config.Channel2.ContinuousMaximum = UInt16.Parse(maxCont.Value);
            else
                config.Channel2.ContinuousMaximum = 1500;

            maxStrobe = context2.Attributes["maxStrobe"];
            if (maxStrobe != null)
                config.Channel2.StrobeMaximum = UInt16.Parse(maxStrobe.Value);
            else
                config.Channel2.StrobeMaximum = 5000;

            edge = context2.Attributes["trigger"].Value;
            if (edge == "rising" || edge == "1")
                config.Channel2.TriggerEdge = Trigger.Rising;
            else
                config.Channel2.TriggerEdge = Trigger.Falling;

            minOff = UInt32.Parse(context2.Attributes["minOff"].Value);
            config.Channel2.MaxStrobeFrequency = 1.0 / (config.Channel2.PulseWidthMicros * 1E-6 + minOff * 1E-6);

            config.Channel2.TriggerInput = (Channel)Int32.Parse(context2.Attributes["input"].Value);
            config.Channel2.MinimumCurrent = Int32.Parse(context2.Attributes["minCur"].Value);

            var context3 = doc.SelectNodes("channelConfig/channel").Cast<XmlNode>().Where(x => x.Attributes["id"].Value == "3").First();
            config.Channel3.PulseDelayMicros = UInt16.Parse(context3.Attributes["delay"].Value);
            config.Channel3.PulseWidthMicros = UInt16.Parse(context3.Attributes["pulseWidth"].Value);
            config.Channel3.OutputCurrent = UInt16.Parse(context3.Attributes["current"].Value);
            mode = context3.Attributes["mode"].Value;
            switch (mode)
            {
                case "0":
                    config.Channel3.OperatingMode = Mode.Off;
                    break;
                case "1":
                    config.Channel3.OperatingMode = Mode.Continuous;
                    break;
                case "2":
                    config.Channel3.OperatingMode = Mode.Strobe;
                    break;
                case "3":
                    config.Channel3.OperatingMode = Mode.Gated;
                    break;
                default:
                    throw new Exception(Extensions.format("DCS Controller returned invalid mode '{0}' on Channel 3.", mode));
            }
            maxCont = context3.Attributes["maxCont"];
            if (maxCont != null)
                config.Channel3.ContinuousMaximum = UInt16.Parse(maxCont.Value);
            else
                config.Channel3.ContinuousMaximum = 1500;

            maxStrobe = context3.Attributes["maxStrobe"];
            if (maxStrobe != null)
                config.Channel3.StrobeMaximum = UInt16.Parse(maxStrobe.Value);
            else
                config.Channel3.StrobeMaximum = 5000;

            edge = context3.Attributes["trigger"].Value;
            if (edge == "rising" || edge == "1")
                config.Channel3.TriggerEdge = Trigger.Rising;
            else
                config.Channel3.TriggerEdge = Trigger.Falling;

            minOff = UInt32.Parse(context3.Attributes["minOff"].Value);
            config.Channel3.MaxStrobeFrequency = 1.0 / (config.Channel3.PulseWidthMicros * 1E-6 + minOff * 1E-6);

            config.Channel3.TriggerInput = (Channel)Int32.Parse(context3.Attributes["input"].Value);
            config.Channel3.MinimumCurrent = Int32.Parse(context3.Attributes["minCur"].Value);

            //Parse trigger map.
            var ctxTrigger = doc.SelectSingleNode("channelConfig/trigger_map");
            // The trigger map edge uses the same rising/"1" rule as the channels.
            edge = ctxTrigger.Attributes["edge"].Value;
            if (edge == "rising" || edge == "1")
                config.TriggerMap.Edge = Trigger.Rising;
            else
                config.TriggerMap.Edge = Trigger.Falling;

            byte chan = Byte.Parse(ctxTrigger.Attributes["channel"].Value);
            // 0–3 map onto MappedTriggerInput; any other byte throws.
            switch (chan)
            {
                case 0:
                    config.TriggerMap.Input = MappedTriggerInput.None;
                    break;
                case 1:
                    config.TriggerMap.Input = MappedTriggerInput.One;
                    break;
                case 2:
                    config.TriggerMap.Input = MappedTriggerInput.Two;
                    break;
                case 3:
                    config.TriggerMap.Input = MappedTriggerInput.Three;
                    break;
                default:
                    throw new Exception("Controller returned invalid trigger map channel.");
            }

            keepAliveTimer.Stop(); //Restart the watchdog after each read-back.
            keepAliveTimer.Start();

            return config;
        }

        /// <summary>
        /// Returns 25 slots indexed by profile id. Ids the reply omits stay null, and an id above
        /// 24 throws IndexOutOfRangeException. The reply must start with "&lt;prof".
        /// </summary>
        public string[] GetProfileNames()
        {
            SendRequest("PROFILES");
            string response = ReceiveString("<prof");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            string[] ret = new string[25];

            foreach (XmlNode profile in doc.SelectNodes("profiles/profile"))
            {
                ret[int.Parse(profile.Attributes["id"].Value)] = profile.Attributes["name"].Value.Trim()
                    ;
            }

            return ret;
        }

        public void SaveProfile(byte profileNumber)
        {
            // The 0–24 range matches the 25 slots GetProfileNames returns.
            if (profileNumber > 24) throw new ArgumentException(Extensions.format("{0} is not a valid profile number. Only values 0-24 are valid.", profileNumber));
            SendCommand("SAVE:PROFILE", profileNumber);
        }

        public void SetProfileName(string name)
        {
            // Allows at most 15 characters.
            if(name.Length >= 16)
                throw new ArgumentException("Profile name is too long. Length must be no more than 15 characters.");
            SendCommand("SET:PROF:NAME", name);
        }

        public void LoadProfile(byte profileNumber)
        {
            if (profileNumber > 24) throw new ArgumentException(Extensions.format("{0} is not a valid profile number. Only values 0-24 are valid.", profileNumber));
            SendCommand("LOAD:PROFILE", profileNumber);
        }

        /// <summary>
        /// Expects a reply like "INFO: Profile 4 is ...". These are the only INFO lines UDPDataRx
        /// puts on the stack. A number above 255 makes byte.Parse throw.
        /// </summary>
        public byte GetProfileNumber()
        {
            SendRequest("PROFILE:NUM");
            string response = ReceiveString("INFO: Profile");
            if (Regex.IsMatch(response, @"INFO: Profile (\d+) is"))
            {
                return byte.Parse(Regex.Match(response, @"Profile (\d+) is").Groups[1].Value);
            }
            else
                throw new Exception("The DCS-100 did not respond to query properly.");
        }

        public String TargetIP
        {
            get
            {
                return _ip.ToString();
            }
            set
            {
                SetCommunicationTarget(value);
            }
        }

        /// <summary>
        /// The setter derives the poll count: 1000 gives 20 tries of 50 ms, and any value below 100
        /// gives a single try.
        /// </summary>
        public int Timeout
        {
            get { return _timeout; }
            set
            {
                if (value <= 0)
                    throw new ArgumentException("Only positive timeout values are allowed.");

                _timeout = value;
                _readTries = Math.Max(value / 50,1);
            }
        }

        public string Name
        {
            get;
            private set;
        }

        public string Lighthead
        {
            get;
            private set;
        }

        public int FirmwareVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Extracts a three-digit number following "Firmware version", or returns 0 when absent.
        /// </summary>
        private int GetVersion(string id)
        {
            if (Regex.IsMatch(id, @"Firmware version ([0-9]{3})"))
            {
                return int.Parse(Regex.Match(id, @"Firmware version ([0-9]{3})").Groups[1].Value);
            }
            else return 0;
        }

        private void SendString(string msg)
        {
            _udpClient.Write(msg);
        }

        private void SendString(string fmt, params object[] args)
        {
            _udpClient.Write(String.Format(fmt, args));
        }

        private void SendCommand(string command, object arg)
        {
            // For example, SAVE:PROFILE with 3 is sent as "SAVE:PROFILE,3;".
            string msg = string.Format("{0},{1};", command, arg);
            _udpClient.Write(msg);
        }

        /// <summary>
        /// For example, SET:LEVEL on channel Two with 1500 becomes "SET:LEVEL:CHAN2,1500;".
        /// </summary>
        private void SendChannelCommand(string command, Channel chan, object arg)
        {
            string msg;
            if(arg != null)
                msg = string.Format("{0}:CHAN{1},{2};", command, ((int)chan).ToString("d"), arg);
            else msg = string.Format("{0}:CHAN{1};", command, ((int)chan).ToString("d"));

            _udpClient.Write(msg);
        }

        private void SendRequest(string p)
        {
            // For example, "PROFILES" becomes "*PROFILES?;".
            string msg = string.Format("*{0}?;", p);
            _udpClient.Write(msg);
        }

        /// <summary>
        /// Drains datagrams queued on the socket itself and leaves the reply stack alone.
        /// </summary>
        private void FlushResponses()
        {
            while (_udpClient.Available > 0)
                _udpClient.Read();
        }

        /// <summary>
        /// Reads straight from the socket, bypassing the receive chain and stack; returns null when
        /// the text is not an integer. ReceiveDouble does the same for floats.
        /// </summary>
        private int? ReceiveInteger()
        {
            int integer;

            if(int.TryParse(_udpClient.Read(), out integer))
                return integer;
            return null;
        }

        private float? ReceiveDouble()
        {
            float flt;

            if (float.TryParse(_udpClient.Read(), out flt))
                return flt;
            return null;
        }

        /// <summary>
        /// Polls the stack up to _readTries times, sleeping 50 ms whenever it is empty or the
        /// popped reply lacks the prefix. Non-matching replies are discarded, not pushed back, so a
        /// reply meant for another query is lost. The default empty prefix accepts any reply. After
        /// the last try it throws IOException, so the worst case is about _readTries × 50 ms.
        /// </summary>
        private String ReceiveString(string startPattern = "")
        {
            int tries = 0;
            string returnString = "";
            bool successful = false;
            while (tries < _readTries)
            {
                if (receivedStrings.TryPop(out returnString))
                {
                    if (returnString.StartsWith(startPattern))
                    {
                        successful = true;
                        break;
                    }
                    else
                    {
                        tries++;
                        Thread.Sleep(50);
                    }
                }
                else
                {
                    tries++;
                    Thread.Sleep(50);
                }
            }
            if (successful)
                return returnString;
            else throw new IOException("The DCS-100 did not properly respond to the query.");
        }

        /// <summary>
        /// Handles one datagram, classifying it as a fault, warning, error or query reply, then
        /// starts the next receive.
        /// </summary>
        private void UDPDataRx(UdpReceiveResult urr)
        {
            // Bytes below 0x0A, such as NUL and tab, become spaces before decoding; LF and CR are
            // kept.
            string received = Encoding.ASCII.GetString(urr.Buffer.Select(x => x < 0xA ? (byte)' ' : x).ToArray());

            // Matched anywhere in the text and tested before the WARNING prefix, so fault messages
            // never raise Warning.
            if(received.Contains("fault condition"))
            {
                //This is a *fault*: 
                var chanString = Regex.Match(received, "WARNING: Channel ([1-3]) has a fault condition.").Groups[1].Value;
                FaultEventArgs fea = new FaultEventArgs();
                // Only the exact fault sentence with channel 1–3 sets a channel; any other fault
                // text reaches the default branch, which throws.
                switch(chanString)
                {
                    case "1":
                        fea.FaultedChannel = Channel.One;
                        break;
                    case "2":
                        fea.FaultedChannel = Channel.Two;
                        break;
                    case "3":
                        fea.FaultedChannel = Channel.Three;
                        break;
                    default:
                        throw new Exception("The laws of physics are currently invalid.");
                }

                // Call the handler.
                OnFault(fea);
                

            }
            else if (received.StartsWith("WARNING:"))
            {
                //This is a *warning*:
                var chanString = Regex.Match(received, "nel ([1-3])").Groups[1].Value;
                // "nel ([1-3])" matches the end of "Channel N"; with no match, IncidentChannel is
                // null.
                WarningEventArgs warn = new WarningEventArgs();
                switch(chanString)
                {
                    case "1":
                        warn.IncidentChannel = Channel.One;
                        break;
                    case "2":
                        warn.IncidentChannel = Channel.Two;
                        break;
                    case "3":
                        warn.IncidentChannel = Channel.Three;
                        break;
                    default:
                        warn.IncidentChannel = null;
                        break;
                }
                warn.Message = received;
                OnWarning(warn);
            }
            else if (received.StartsWith("ERROR"))
            {
                //This is an *error*:
                var chanString = Regex.Match(received, "nel ([1-3])").Groups[1].Value;
                // Channel extraction is the same as for warnings.
                ErrorEventArgs err = new ErrorEventArgs();
                switch (chanString)
                {
                    case "1":
                        err.IncidentChannel = Channel.One;
                        break;
                    case "2":
                        err.IncidentChannel = Channel.Two;
                        break;
                    case "3":
                        err.IncidentChannel = Channel.Three;
                        break;
                    default:
                        err.IncidentChannel = null;
                        break;
                }

                // Shut it dooown...
                err.Message = received;
                OnError(err);

                // An error ends the session: stop the watchdog, end the receive chain and
                // disconnect. The return skips the resubscription, so no further datagrams are
                // read.
                if (keepAliveTimer.Enabled)
                    keepAliveTimer.Stop();

                udpObserver.Dispose();
                Disconnect();
                return;
            }
            #region comm
            else if (((!received.StartsWith("INFO") || received.StartsWith("INFO: Profile")) &&(!Regex.IsMatch(received,@"DE?BU?G:\s?(.*)"))))
            {
                //this is data in response to a query; add it to a stack for reading.
                
                string last;
                // Reaching this branch takes a message that does not start with INFO, except
                // "INFO: Profile" replies, and has no debug tag such as "DBG:" or "DEBUG:". The
                // duplicate check looks only at the top of the stack, so a repeat is dropped only
                // while the identical reply is still unread there.
                if (receivedStrings.TryPeek(out last))
                {
                    if (last != received)
                        receivedStrings.Push(received); //add if no duplicate
                }
                else
                {
                    receivedStrings.Push(received); //add anyway.
                }
            }
            #endregion

            // Checked separately from the chain above because the keep-alive starts with INFO and
            // is never stacked. The ACK goes out when FirmwareVersion is 3 or more, which includes
            // the fallback value set by Connect.
            if(received == "INFO: This DCS-100E is still alive.")
            {
                alive = true;
                if (FirmwareVersion >= 3)
                {
                    _udpClient.Write("ACK;");
                }
            }

            // FromAsync yields one receive per subscription, so each handled datagram subscribes
            // again. The field is overwritten each time, so Disconnect disposes the latest
            // subscription.
            udpObserver = Observable.FromAsync(_udpClient.ReceiveAsync).Subscribe(UDPDataRx);
        }

        /// <summary>
        /// Two-state watchdog: a tick that finds alive set clears it, and a tick that still finds
        /// it clear raises Error and stops the timer. The device must therefore send a keep-alive
        /// at least once per 11 s interval.
        /// </summary>
        private void TripNotAlive(object sender, ElapsedEventArgs e)
        {
            if (keepAliveTimer != null && keepAliveTimer.Enabled)
            {
                if (!alive)
                {
                    var err = new ErrorEventArgs();
                    err.IncidentChannel = null;
                    err.Message = Extensions.format("The DCS-100E unit timed out at {0} and may have encountered a fault. ", e.SignalTime);
                    OnError(err);
                    keepAliveTimer.Stop();
                }
                else alive = false;
            }
        }

        #region static
        /// <summary>
        /// Patterns are tried in order and may match anywhere in the string. Examples: "2.5ms"
        /// gives 2500, "40 us" gives 40, "0.5 s" gives 500000, and a bare "7" gives 7000.
        /// Fractional microseconds are truncated.
        /// </summary>
        public static uint ParseMicros(string time)
        {
            if(MillisMatcher.IsMatch(time))
            {
                return (uint)(double.Parse(MillisMatcher.Match(time).Groups[1].Value) * 1000);
            }
            else if(MicrosMatcher.IsMatch(time))
            {
                return (uint)double.Parse(MicrosMatcher.Match(time).Groups[1].Value);
            }
            else if(SecondsMatcher.IsMatch(time))
            {
                return (uint)(double.Parse(SecondsMatcher.Match(time).Groups[1].Value) * 1000000);
            }
            else if(DefaultMatcher.IsMatch(time))
            {
                return (uint)double.Parse(DefaultMatcher.Match(time).Groups[1].Value) * 1000;
            }
            else throw new ArgumentException(Extensions.format("The string {0} cannot be interpreted as a number",time));
        }

        /// <summary>
        /// Returns false with micros set to 0 only when ParseMicros throws ArgumentException, which
        /// happens when no pattern matches.
        /// </summary>
        public static bool TryParseMicros(string time, out uint micros)
        {
            try
            {
                micros = ParseMicros(time);
                return true;
            }
            catch(ArgumentException)
            {
                micros = 0;
                return false;
            }
        }
        public static List<DCS_Information> GetActiveDevices(bool useGlobal = false, UInt16 port = 7777)
        {
            UdpClient client = new UdpClient();
            client.EnableBroadcast = true;
            HashSet<DCS_Information> reply = new HashSet<DCS_Information>();
            IPAddress localAddress = null;

            IPEndPoint remote;

            var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback && i.OperationalStatus == OperationalStatus.Up && !i.Name.Contains("Bluetooth")).ToList();

            foreach(var iFace in interfaces)
            {
                // Takes the interface's first IPv4 unicast address; interfaces without one are
                // skipped.
                localAddress = iFace.GetIPProperties().UnicastAddresses.Where(unicastAddress => unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork).FirstOrDefault()?.Address;
                if(localAddress != null)
                {
                    try
                    {
                        if (useGlobal)
                        {
                            remote = new IPEndPoint(IPAddress.Broadcast, port);
                        }
                        else
                        {
                            remote = new IPEndPoint(localAddress.GetSubnetBroadcast(), port);
                        }
                        // Binding to that address with port 0 ties the broadcast and its replies
                        // to this interface.
                        client = new UdpClient(new IPEndPoint(localAddress, 0));
                        
                        
                        client.EnableBroadcast = true;
                        client.Send(ASCIIEncoding.ASCII.GetBytes("*IDN?;"), "*IDN?;".Length, remote);
                        // A one-second wait lets devices answer; everything queued by then is
                        // read.
                        Thread.Sleep(1000);
                        
                        while(client.Available > 0)
                        {
                            // The HashSet drops replies that DCS_Information treats as equal, such
                            // as one unit answering on two interfaces.
                            reply.Add(DCS_Information.ReadFromUDP(client));
                        }
                    }
                    catch(Exception)
                    {
                        // Any exception on an interface moves on to the next one; replies already
                        // collected are kept.
                        continue;
                    }
                    client.Close();
                    localAddress = null;
                }
            }
            // Results are sorted by device Name.
            return reply.OrderBy(device => device.Name).ToList();
            
        }

        /// <summary>
        /// Uses a one-off socket on a random local port in 49152–65534 and the fixed device port
        /// 7777, independent of any instance. Exactly one reply is read before DISCONNECT is sent.
        /// </summary>
        public static void SetAnyDeviceName(string ip, string name)
        {
            IPAddress address;
            if (!(IPAddress.TryParse(ip, out address)))
                throw new ArgumentException("Given IP address is invalid.", "ip");
            if(name.Length > 31)
                throw new ArgumentException("Device name cannot exceed 31 characters in length.", "name");
            Random r = new Random();
            var localPort = r.Next(49152, 65535);
            var client = new UdpClient(localPort);
            IPEndPoint remote = new IPEndPoint(address, 7777);
            client.Connect(remote);
            client.Write(Extensions.format("SET:DEVICE:NAME,{0};",name));
            var resp = client.Read();
            client.Write("DISCONNECT;");
            client.Close();
            
            // A reply without "name set to" throws first; the conflict message is reported only
            // when the reply also contains that confirmation.
            if (!resp.Contains("name set to"))
                throw new IOException("The target device responded incorrectly");
            else if(resp.Contains("conflict"))
            {
                throw new IOException("There is another library instance blocking access to this device.");
            }
        }

        /// <summary>
        /// A null deviceIP returns without doing anything. A null or malformed setIP makes TryParse
        /// return false and throws ArgumentException.
        /// </summary>
        public static void SetAnyDeviceStaticIP(string deviceIP, string setIP)
        {
            if (deviceIP == null)
                return;
            IPAddress address;
            if (!(IPAddress.TryParse(deviceIP, out address)))
                throw new ArgumentException("Device's IP address is not valid.", "deviceIP");
            IPAddress setTarget;

            if (!(IPAddress.TryParse(setIP, out setTarget)))
                throw new ArgumentException("IP address to set to target is not valid", "setIP");

            IPEndPoint remote = new IPEndPoint(address, 7777);
            UdpClient client;
            
            client = new UdpClient();
            
            client.Connect(remote);
            client.Write(Extensions.format("SET:STATIC:IP,{0};", setIP));
            var resp = client.Read();
            client.Write("DISCONNECT;");
            client.Close();
            // The same order applies: the confirmation is checked first, then the conflict text.
            if (!resp.Contains("set to"))
                throw new IOException("The target device responded incorrectly");
            else if (resp.Contains("conflict"))
            {
                throw new IOException("There is another library instance blocking access to this device.");
            }
        }

        /// <summary>
        /// Sends 1 to enable and 0 to disable; only the conflict text in the reply is checked.
        /// </summary>
        public static void SetAnyDeviceWebConfig(string deviceIP, bool enabled)
        {
            int setParameter = enabled ? 1 : 0;
            IPAddress address;
            if (!(IPAddress.TryParse(deviceIP, out address)))
                throw new ArgumentException("Device's IP address is not valid.", "deviceIP");

            IPEndPoint remote = new IPEndPoint(address, 7777);

            UdpClient client = new UdpClient();
            client.Connect(remote);
            client.Write (Extensions.format("SET:WEB:CONFIG,{0};", setParameter));
            var resp = client.Read();
            client.Write("DISCONNECT;");
            client.Close();
            if (resp.Contains("conflict"))
            {
                throw new IOException("There is another library instance blocking access to this device.");
            }
        }

        /// <summary>
        /// Zero maps straight to 0. For example, 2000 gives (2.0/2.736111111 − 0.2)/0.0003 ≈
        /// 1769.9, rounded up to 1770 mA.
        /// </summary>
        private static ushort DACToMilliamps(ushort dac)
        {
            if (dac == 0)
                return 0;
            else
            {
                //I don't know why it is as it is...but this formula yields the correct results.
                return (ushort)Math.Ceiling((((dac / 1000.0) / 2.736111111) - 0.2) / 0.0003);
            }
        }
        #endregion
        #region Disposal
        /// <summary>
        /// disposedValue makes later calls do nothing. Only the disposing path disconnects, which
        /// sends DISCONNECT when connected and stops the socket, receive chain and watchdog.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
        }
        #endregion
        bool disposedValue = false;
        /// <summary>
        /// Values are sent as the SET:MODE argument and match the mode digits in the configuration
        /// XML.
        /// </summary>
        public enum Mode
        {
            Off = 0,
            Continuous = 1,
            Strobe = 2,
            Gated = 3
        }
        /// <summary>
        /// Values become the n in "CHANn" commands and the id of the configuration XML's channel
        /// elements.
        /// </summary>
        public enum Channel
        {
            One = 1, Two = 2, Three = 3
        }
        /// <summary>
        /// Rising is 1, matching the "1" accepted as rising when the configuration is parsed.
        /// </summary>
        public enum Trigger
        {
            Rising = 1, Falling = 0
        }
        /// <summary>
        /// 0 means no mapped input, as read from the trigger_map channel attribute.
        /// </summary>
        public enum MappedTriggerInput
        {
            None = 0, One = 1, Two = 2, Three = 3
        }
    }
}
