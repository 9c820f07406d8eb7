/*
 * Declares the device model enumeration and internal extension helpers: ASCII send and receive
 * over UDP and TCP, a string.Format shortcut, and classful IPv4 mask and broadcast calculation for
 * addressing a local subnet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace RaldeRia
{
		public enum DeviceType
		{
				DCS100, DCS103
		}
}

namespace RaldeRia
{
		internal static class Extensions
		{
				public static void Write(this UdpClient me, string msg)
				{
						var bytes = Encoding.ASCII.GetBytes(msg);
						me.Send(bytes, bytes.Length);
				}

				public static void Write(this TcpClient me, string msg)
				{
						var bytes = Encoding.ASCII.GetBytes(msg);
						me.GetStream().Write(bytes, 0, bytes.Length);
				}

				public static void WriteLine(this UdpClient me, string msg)
				{
						List<byte> bytes = Encoding.ASCII.GetBytes(msg).ToList();
						// Appends CR and LF to end the line.
						bytes.Add(13);
						bytes.Add(10);
						me.Send(bytes.ToArray(), bytes.Count);
				}

				public static string Read(this UdpClient me)
				{
						//Use a timeout here to allow this method to perform synchronously
						//  while still returning instead of holding until data becomes available.
						//  Wait before receiving, so that no receive is left pending to take a later reply.
						if (!me.Client.Poll(800000, SelectMode.SelectRead))
						{
								throw new IOException(
										"The target did not respond over UDP within 0.5 seconds.");
						}
						var t = me.ReceiveAsync();
						return Encoding.ASCII.GetString(t.Result.Buffer);
				}

				public static string Read(this TcpClient me)
				{
						byte[] bytes = new byte[1024];
						// One Read call returns at most 1024 bytes and only what has arrived so
						// far, so a longer reply needs further calls.
						int num_read = me.GetStream().Read(bytes, 0, 1024);
						return Encoding.ASCII.GetString(bytes, 0, num_read);
				}

				public static string format(this string me, params object[] args)
				{
						return string.Format(me, args);
				}

				public static System.Net.IPAddress GetSubnetMask(this System.Net.IPAddress me)
				{
						byte b1 = me.GetAddressBytes()[0];
						if (b1 >= 0 && b1 <= 127)
								return System.Net.IPAddress.Parse("255.0.0.0");
						if (b1 >= 128 && b1 <= 191)
								return System.Net.IPAddress.Parse("255.255.0.0");
						if (b1 >= 192 && b1 <= 223)
								return System.Net.IPAddress.Parse("255.255.255.0");
						return System.Net.IPAddress.Parse("0.0.0.0");
				}

				public static System.Net.IPAddress GetSubnetBroadcast(this System.Net.IPAddress me)
				{
						var octets = me.GetAddressBytes();
						var subnetMask = me.GetSubnetMask().GetAddressBytes();
						var broadcast = new byte[4];
						for (int i = 0; i < 4; i++)
						{
								broadcast[i] = (byte)(octets[i] | (subnetMask[i] ^ 0xFF));
						}

						return new System.Net.IPAddress(broadcast);
				}
		}
}
