using System;
using System.Net;
using System.Net.Sockets;

namespace Ellalin.Metrology.Can.IxdaRio.Interop
{
    /// <summary>
    /// The bridge's IPv4 address, made from its text, for example "192.168.1.10".
    /// </summary>
    public class IxdaRioBridgeAddress
    {
        public IxdaRioBridgeAddress(string address)
        {
            IPAddress ipAddress = IPAddress.Parse(address);
            if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                throw new ArgumentException(String.Format("{0} is not an IPv4 address.", address), "address");
            }
            byte[] bytes = ipAddress.GetAddressBytes();
            this.address = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        /// <summary>
        /// The address as CAN_Connect takes it: the first byte of the text is the highest.
        /// </summary>
        public uint Address
        {
            get
            {
                return this.address;
            }
        }

        private uint address;
    }
}
