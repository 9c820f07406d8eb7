// Starts the stand-in DCS-100E device (StandInDevice.cs) on UDP port 7777:
//   dotnet run --project stubs/DcsStandIn -- [address] [--name N] [--lighthead L] [--firmware F] [--model DCS-103E] [--web]
// Typed lines: "fault N" reports a lighthead fault on channel N; "silent" stops the keep-alives.
using System;
using System.Net;
using System.Threading;
using RaldeRia.Stubs;

string Option(string name, string fallback)
{
    int at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
}

var address = args.Length > 0 && !args[0].StartsWith("--") ? IPAddress.Parse(args[0]) : IPAddress.Loopback;
using var device = new StandInDevice(address, Option("--name", "Unnamed"), Option("--lighthead", "LH-100"),
    Option("--firmware", "004"), Option("--model", "DCS-100E"), Array.IndexOf(args, "--web") >= 0);
Console.WriteLine("Stand-in {0} listening on {1}:7777", device.Model, address);
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 2 && words[0] == "fault" && int.TryParse(words[1], out int channel))
    {
        device.Fault(channel);
        Console.WriteLine("fault on channel {0} reported", channel);
    }
    else if (words.Length == 1 && words[0] == "silent")
    {
        device.Silent = true;
        Console.WriteLine("keep-alives stopped");
    }
    else if (words.Length > 0)
        Console.WriteLine("unknown: type \"fault N\" or \"silent\"");
}
Thread.Sleep(Timeout.Infinite);
