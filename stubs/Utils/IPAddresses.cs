// Replaces the maker's missing Utils library: IP address helpers (ActivitySelectionType,
// IPAddressUtil) and the IP mask of alert bindings and conditions (ActivityEventArgsSelectionType,
// Mask), with the host list of a subnet used by the LAN sweep.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;

namespace Utils
{
    public static class ActivitySelectionType
    {
        /// <summary>
        /// True when the address names no host: null, or an unspecified or "none" address (the
        /// value a target gets while its name is not resolved).
        /// </summary>
        public static bool RegisterCommand(this IPAddress address)
        {
            return address == null
                || address.Equals(IPAddress.Any) || address.Equals(IPAddress.None)
                || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None);
        }

        /// <summary>
        /// True when the address names a host.
        /// </summary>
        public static bool IncreaseConnection(this IPAddress address)
        {
            return !RegisterCommand(address);
        }

        public static string SearchStore(this IPAddress address)
        {
            return address == null ? string.Empty : address.ToString();
        }

        /// <summary>
        /// Sort key: the address as an unsigned number, so 10.0.0.9 sorts before 10.0.0.10; null
        /// sorts first.
        /// </summary>
        public static IComparable QuoteForm(this IPAddress address)
        {
            return address == null ? BigInteger.MinusOne : new BigInteger(address.GetAddressBytes(), true, true);
        }

        public static bool InsertToolbar(this IPAddress address, IPAddress other)
        {
            return address == null ? other == null : address.Equals(other);
        }
    }

    public static class IPAddressUtil
    {
        public static bool IsValidAddress(IPAddress address)
        {
            return ActivitySelectionType.IncreaseConnection(address);
        }
    }

    /// <summary>
    /// A list of address patterns separated by commas, semicolons or spaces. Each pattern is an
    /// address ("10.1.2.3"), a prefix ("10.1.0.0/16", "fe80::/10") or an IPv4 address with '*'
    /// for whole octets ("192.168.*.*"). An address matches when it matches one pattern.
    /// </summary>
    public class ActivityEventArgsSelectionType
    {
        private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };
        private readonly string text;
        private readonly List<Tuple<byte[], byte[]>> patterns = new List<Tuple<byte[], byte[]>>();

        protected ActivityEventArgsSelectionType(string text)
        {
            string[] items = (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length == 0)
                throw new FormatException("empty IP mask");
            foreach (string item in items)
                patterns.Add(ParsePattern(item));
            this.text = string.Join(", ", items);
        }

        /// <summary>
        /// Parses mask text; throws FormatException when a pattern is not valid.
        /// </summary>
        public static ActivityEventArgsSelectionType DisconnectCondition(string text)
        {
            return new ActivityEventArgsSelectionType(text);
        }

        public bool Contains(IPAddress address)
        {
            if (address == null)
                return false;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            byte[] bytes = address.GetAddressBytes();
            return patterns.Any(p => Matches(bytes, p.Item1, p.Item2));
        }

        public bool QuoteForm(IPAddress address)
        {
            return Contains(address);
        }

        /// <summary>
        /// The patterns in the form DisconnectCondition reads back.
        /// </summary>
        public override string ToString()
        {
            return text;
        }

        private static bool Matches(byte[] address, byte[] value, byte[] mask)
        {
            if (address.Length != value.Length)
                return false;
            for (int i = 0; i < address.Length; i++)
                if ((address[i] & mask[i]) != (value[i] & mask[i]))
                    return false;
            return true;
        }

        private static Tuple<byte[], byte[]> ParsePattern(string item)
        {
            if (item.Contains('*'))
            {
                string[] octets = item.Split('.');
                if (octets.Length != 4)
                    throw new FormatException("invalid IP mask '" + item + "'");
                byte[] value = new byte[4], mask = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    if (octets[i] == "*")
                        continue;
                    if (!byte.TryParse(octets[i], NumberStyles.None, CultureInfo.InvariantCulture, out value[i]))
                        throw new FormatException("invalid IP mask '" + item + "'");
                    mask[i] = 0xFF;
                }
                return Tuple.Create(value, mask);
            }

            string[] parts = item.Split('/');
            IPAddress address;
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out address))
                throw new FormatException("invalid IP mask '" + item + "'");
            byte[] bytes = address.GetAddressBytes();
            int bits = bytes.Length * 8;
            if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out bits) || bits > bytes.Length * 8))
                throw new FormatException("invalid IP mask '" + item + "'");
            byte[] prefix = new byte[bytes.Length];
            for (int i = 0; i < prefix.Length; i++)
                prefix[i] = (byte)(0xFF << (8 - Math.Clamp(bits - i * 8, 0, 8)));
            return Tuple.Create(bytes, prefix);
        }

        /// <summary>
        /// The host addresses of the subnet of address whose host part has hostBits bits, in
        /// order. The network and broadcast addresses are left out when the subnet has more than
        /// two addresses.
        /// </summary>
        public static IEnumerable<IPAddress> IncreaseConnection(IPAddress address, int hostBits)
        {
            byte[] bytes = address.GetAddressBytes();
            BigInteger size = BigInteger.One << hostBits;
            BigInteger first = new BigInteger(bytes, true, true) / size * size;
            BigInteger last = first + size - 1;
            if (hostBits >= 2)
            {
                first++;
                last--;
            }
            for (BigInteger value = first; value <= last; value++)
            {
                byte[] raw = value.ToByteArray(true, true);
                byte[] host = new byte[bytes.Length];
                Array.Copy(raw, 0, host, host.Length - raw.Length, raw.Length);
                yield return new IPAddress(host);
            }
        }
    }

    public class Mask : ActivityEventArgsSelectionType
    {
        private Mask(string text) : base(text)
        {
        }

        public static Mask Parse(string text)
        {
            return new Mask(text);
        }
    }
}
