/*
 * Describes one discovered device: its address, name, lighthead, firmware, web-configuration flag
 * and model. ReadFromUDP parses a received discovery reply through ReadFromIDNString and then
 * fills in the sender's address. The public setters for IP_Address, Name and WebConfigEnabled also
 * push changes to the device through DCS_100, while SetIPValue and SetName change only the local
 * record.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace RaldeRia
{
		public class DCS_Information
		{
				//A _name equal to the IP address means the device default name, not set
				internal string _name;
				//_ip is checked against value == "" to determine that this device
				//  was found through detection and has no address assigned yet.
				internal string _ip;
				internal bool _webCfgEnabled;

				public string IP_Address
				{
						get { return _ip; }
						set
						{
								//When the record already has an _ip, assigning to
								//  IP_Address changes the device's static IP address.
								if (_ip != "")
								{
										// Passes the old address to reach the device and the new
										// one to store on it; a record with an empty address is
										// only updated locally.
										DCS_100.SetAnyDeviceStaticIP(_ip, value);
								}
								_ip = value;
						}
				}

				internal void SetIPValue(string ip)
				{
						_ip = ip;
				}


				internal void SetName(string value)
				{
						_name = value;
				}

				public string Name
				{
						get { return _name; }
						set
						{
								// Rejected because the discovery parser ends the name at the first
								// comma, so a comma would cut the name short on the next read.
								if (value.Contains(","))
								{
										throw new Exception("Device name cannot contain commas");
								}

								if (_name != value)
								{
										_name = value;
										// The IP text and "Unnamed" are placeholder names, so they
										// are kept locally and not written to the device.
										if (value != IP_Address && value != "Unnamed")
										{
												DCS_100.SetAnyDeviceName(IP_Address, value);
										}
								}
						}
				}

				public string Lighthead { get;private set; }
				public string FirmwareVersion { get; private set; }

				public bool WebConfigEnabled
				{
						get { return _webCfgEnabled; }
						set
						{
								if (_webCfgEnabled == value)
								{
										return;
								}
								else
								{
										_webCfgEnabled = value;
										DCS_100.SetAnyDeviceWebConfig(_ip, value);
										return;
								}
						}
				}

				public DeviceType Type { get; private set; }

				internal DCS_Information(string ip, string name, string light, string fw_ver, bool web, DeviceType type)
				{
						_ip = ip;
						_name = name;
						Lighthead = light;
						FirmwareVersion = fw_ver;
						_webCfgEnabled = web;
						Type = type;
				}

				public override string ToString()
				{
						return string.Format(
								"{0}: {1}, {2} <{3}>",
								_ip,
								_name,
								Lighthead,
								FirmwareVersion);
				}

				internal static DCS_Information ReadFromUDP(UdpClient udp)
				{
						if (udp.Available == 0)
								throw new System.IO.IOException("Given UDP client has no received data");
						System.Net.IPEndPoint ip = null;
						byte[] bytes = udp.Receive(ref ip);
						var the_data = System.Text.Encoding.ASCII.GetString(bytes);
						DCS_Information result = ReadFromIDNString(the_data);
						// An "Unnamed" device takes its sender's IP text as its name, the same
						// placeholder the Name setter keeps local; SetIPValue then writes the
						// field without any device call.
						if (result.Name == "Unnamed")
								result.SetName(ip.Address.ToString());
						result.SetIPValue(ip.Address.ToString());
						return result;
				}

				private static DCS_Information ReadFromIDNString(string idn)
				{
						// Group 1 is the name up to the first comma and group 2 is the rest of the
						// line: "DCS-100E: Lab, Head version 1_05" gives name "Lab", lighthead
						// "Head version 1_05" and firmware "1_05", and with no version text the
						// firmware is "000".
						const string regexLiteral =
								"DCS-[0-9]{3}E?: ([^,]*), ([^\\n]*)";
						if (!System.Text.RegularExpressions.Regex.IsMatch(idn, regexLiteral))
						{
								throw new ArgumentException("Data on UDP client is not in DCS-100E IDN response format");
						}
						string m_name, m_light, m_fw_ver;
						m_name = System.Text.RegularExpressions.Regex.Match(idn, regexLiteral).Result("$1");
						m_light = System.Text.RegularExpressions.Regex.Match(idn, regexLiteral).Result("$2");
						if (System.Text.RegularExpressions.Regex.IsMatch(
								idn,
								"version ([0-9_]{3,10})"))
						{
								m_fw_ver = System.Text.RegularExpressions.Regex.Match(
										idn,
										"version ([0-9_]{3,10})").Result("$1");
						}
						else
								m_fw_ver = "000";
						DeviceType type;
						if (idn.Contains("DCS-103"))
								type = DeviceType.DCS103;
						else
								type = DeviceType.DCS100;
						// The empty address marks the record as found by detection; the web flag
						// is set only when the text ends with "(web)".
						return new DCS_Information("", m_name, m_light, m_fw_ver, idn.EndsWith("(web)"), type);
				}

				public override int GetHashCode()
				{
						return IP_Address.GetHashCode() ^ Name.GetHashCode();
				}

				public override bool Equals(object arg)
				{
						if (arg == null || !(arg is DCS_Information))
								return false;
						DCS_Information other = (DCS_Information)arg;
						return this.IP_Address == other.IP_Address &&
								this.Name == other.Name;
				}
		}
}
