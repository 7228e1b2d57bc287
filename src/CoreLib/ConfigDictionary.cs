using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace CoreLib
{
    /// <summary>
    /// The libc socket calls of ToolbarDesigner (Linux numbering): socket, close, setsockopt,
    /// sendto, recvfrom, and the reply header offsets. Failures return -1 with errno as the last
    /// error.
    /// </summary>
    internal static class ConfigDictionary
    {
        private const int AF_INET = 2;
        private const int AF_INET6 = 10;
        private const int IPPROTO_IP = 0;
        private const int IPPROTO_IPV6 = 41;

        [DllImport("libc", SetLastError = true, EntryPoint = "socket")]
        private static extern int Socket(int domain, int type, int protocol);

        [DllImport("libc", SetLastError = true, EntryPoint = "close")]
        private static extern int Close(int fd);

        [DllImport("libc", SetLastError = true, EntryPoint = "setsockopt")]
        private static extern int SetSockOpt(int fd, int level, int name, ref int value, int length);

        [DllImport("libc", SetLastError = true, EntryPoint = "sendto")]
        private static extern nint SendTo(int fd, byte[] buffer, nint length, int flags, byte[] address, int addressLength);

        [DllImport("libc", SetLastError = true, EntryPoint = "recvfrom")]
        private static extern nint RecvFrom(int fd, byte[] buffer, nint length, int flags, byte[] address, ref int addressLength);

        private static int Family(AddressFamily family)
        {
            return family == AddressFamily.InterNetwork ? AF_INET : family == AddressFamily.InterNetworkV6 ? AF_INET6 : (int)family;
        }

        /// <summary>
        /// socket(); -1 when it cannot be opened.
        /// </summary>
        public static IntPtr CloseNode(AddressFamily family, SocketType type, ProtocolType protocol)
        {
            return (IntPtr)Socket(Family(family), (int)type, (int)protocol);
        }

        /// <summary>
        /// ICMP socket of the given type.
        /// </summary>
        public static IntPtr PublishImage(SocketType type)
        {
            return CloseNode(AddressFamily.InterNetwork, type, ProtocolType.Icmp);
        }

        /// <summary>
        /// ICMPv6 socket of the given type.
        /// </summary>
        public static IntPtr QuoteVector(SocketType type)
        {
            return CloseNode(AddressFamily.InterNetworkV6, type, ProtocolType.IcmpV6);
        }

        public static int FreeFunction(IntPtr socket)
        {
            return socket == IntPtr.Zero || socket == (IntPtr)(-1) ? 0 : Close((int)socket);
        }

        /// <summary>
        /// setsockopt with the .NET option id translated: at IP level 4 (TTL) is IP_TTL, TypeOfService
        /// IP_TOS, DontFragment IP_MTU_DISCOVER (do / don't); at IPv6 level 4 (hop limit) is
        /// IPV6_UNICAST_HOPS.
        /// </summary>
        public static int RebuildBuilder(IntPtr socket, SocketOptionLevel level, SocketOptionName name, ref int value, int length)
        {
            int optionLevel = level == SocketOptionLevel.IPv6 ? IPPROTO_IPV6 : IPPROTO_IP;
            int option;
            int optionValue = value;
            if (level == SocketOptionLevel.IPv6)
            {
                option = (int)name == 4 ? 16 : (int)name;
            }
            else if (name == SocketOptionName.DontFragment)
            {
                option = 10;
                optionValue = value != 0 ? 2 : 0;
            }
            else
            {
                option = (int)name == 4 ? 2 : name == SocketOptionName.TypeOfService ? 1 : (int)name;
            }
            return SetSockOpt((int)socket, optionLevel, option, ref optionValue, length);
        }

        /// <summary>
        /// sendto the address; bytes sent or -1.
        /// </summary>
        public static int DetachActivator(IntPtr socket, byte[] packet, IPAddress address, AddressFamily family)
        {
            byte[] sockaddr = ToSockaddr(address);
            return (int)SendTo((int)socket, packet, packet.Length, 0, sockaddr, sockaddr.Length);
        }

        /// <summary>
        /// Blocking recvfrom into buffer; bytes received or -1, with the sender's address.
        /// </summary>
        public static int DetachTreeNode(IntPtr socket, AddressFamily family, byte[] buffer, out IPAddress address, out ushort port)
        {
            byte[] sockaddr = new byte[128];
            int length = sockaddr.Length;
            int received = (int)RecvFrom((int)socket, buffer, buffer.Length, 0, sockaddr, ref length);
            port = (ushort)((sockaddr[2] << 8) | sockaddr[3]);
            if (received < 0)
            {
                address = family == AddressFamily.InterNetwork ? IPAddress.None : IPAddress.IPv6None;
                return received;
            }
            address = BitConverter.ToUInt16(sockaddr, 0) == AF_INET6
                ? new IPAddress(new ReadOnlySpan<byte>(sockaddr, 8, 16), BitConverter.ToUInt32(sockaddr, 24))
                : new IPAddress(new ReadOnlySpan<byte>(sockaddr, 4, 4));
            return received;
        }

        /// <summary>
        /// Offset of the echo header in an IPv4 reply behind a 20-byte IP header: an echo reply
        /// carries it first, an error message after its own header and the quoted IP header.
        /// </summary>
        public static short DisableFunction(PartitionAttribute.ActionEventArgs type)
        {
            return type == PartitionAttribute.ActionEventArgs.reasonEnabled ? (short)20 : (short)48;
        }

        /// <summary>
        /// Offset of the echo header in an ICMPv6 reply (no IP header on the socket): 0 for echo
        /// messages, 48 for error messages (own header and the quoted IPv6 header).
        /// </summary>
        public static short ReplaceAssistant(PartitionAttribute.DeploymentTable type)
        {
            byte value = (byte)type;
            return value == 128 || value == 129 ? (short)0 : (short)48;
        }

        private static byte[] ToSockaddr(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                byte[] sin6 = new byte[28];
                BitConverter.GetBytes((ushort)AF_INET6).CopyTo(sin6, 0);
                bytes.CopyTo(sin6, 8);
                BitConverter.GetBytes((uint)address.ScopeId).CopyTo(sin6, 24);
                return sin6;
            }
            byte[] sin = new byte[16];
            BitConverter.GetBytes((ushort)AF_INET).CopyTo(sin, 0);
            bytes.CopyTo(sin, 4);
            return sin;
        }
    }
}
