using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;

namespace CoreLib
{
    /// <summary>
    /// The ARP scanner LAN discovery uses (BitmapProvider): the complete entries of the system's
    /// neighbour table, /proc/net/arp.
    /// </summary>
    public sealed class ArpScanner : BitmapProvider
    {
        private readonly string tablePath;

        public ArpScanner(string tablePath = "/proc/net/arp")
        {
            this.tablePath = tablePath;
        }

        public IList<DeviceSettings> RegisterCommand()
        {
            List<DeviceSettings> devices = new List<DeviceSettings>();
            if (!File.Exists(tablePath))
            {
                return devices;
            }
            // Columns: IP address, HW type, Flags, HW address, Mask, Device; the first line is the heading.
            foreach (string line in File.ReadLines(tablePath))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 4 || !IPAddress.TryParse(fields[0], out IPAddress ip))
                {
                    continue;
                }
                // Flag 0x2 marks a complete entry; incomplete ones carry a zero address.
                if ((Convert.ToInt32(fields[2], 16) & 0x2) == 0 || !PhysicalAddress.TryParse(fields[3], out PhysicalAddress mac))
                {
                    continue;
                }
                devices.Add(new DeviceSettings(ip, mac));
            }
            return devices;
        }
    }
}
