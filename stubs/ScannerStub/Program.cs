// Stand-in for the code reader: entry point of the console stub.
// Parses the options, starts the device and runs until killed.
using System;
using System.IO;
using System.Threading;

namespace ScannerStub
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int tcpPort = 9004;
            int udpPort = 9005;
            string csv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SettingInfo.csv");

            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--tcp" && next != null && int.TryParse(next, out tcpPort))
                {
                    i++;
                }
                else if (args[i] == "--udp" && next != null && int.TryParse(next, out udpPort))
                {
                    i++;
                }
                else if (args[i] == "--csv" && next != null)
                {
                    csv = next;
                    i++;
                }
                else
                {
                    Console.WriteLine("usage: ScannerStub.exe [--tcp PORT] [--udp PORT] [--csv SettingInfo.csv]");
                    return 2;
                }
            }

            var device = new Device(csv, tcpPort, udpPort);
            device.Start();
            Device.Log("stand-in ready: tcp 127.0.0.1:" + device.TcpPort + ", udp 127.0.0.1:" + device.UdpPort);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
