// Stand-in for the tag reader device (see ReaderDevice.cs); it is not the device.
// Usage: ReaderStandIn <records file> [firmware version, such as 1.0]
using System.Collections.Generic;

namespace TsReader_SDK.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                System.Console.WriteLine("usage: ReaderStandIn <records file> [firmware version, such as 1.0]");
                return 1;
            }

            List<byte[]> records = new List<byte[]>();
            foreach (string line in System.IO.File.ReadAllLines(args[0]))
            {
                if (line.Trim().Length > 0)
                    records.Add(System.Convert.FromHexString(line.Replace(" ", "")));
            }

            string[] version = (args.Length > 1 ? args[1] : "1.0").Split('.');
            ReaderDevice device = new ReaderDevice(records, new byte[] { byte.Parse(version[0]), byte.Parse(version[1]) });
            System.Console.WriteLine("reader stand-in on port " + device.Start());
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
