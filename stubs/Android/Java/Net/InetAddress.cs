// Stand-in for Java.Net.InetAddress: GetByAddress takes 4 (IPv4) or 16 (IPv6) bytes in network order
// and throws for any other length, as Java does; HostAddress is the address as text.
using System;
using System.Net;

namespace Java.Net
{
    public sealed class InetAddress
    {
        private readonly IPAddress address;

        private InetAddress(IPAddress address)
        {
            this.address = address;
        }

        public string HostAddress => address.ToString();

        public static InetAddress GetByAddress(byte[] addr)
        {
            if (addr == null || (addr.Length != 4 && addr.Length != 16))
                throw new ArgumentException("addr is of illegal length");
            return new InetAddress(new IPAddress(addr));
        }
    }
}
