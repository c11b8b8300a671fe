using System;
using System.IO;

namespace VOIPPacketLib
{
    /// <summary>
    /// Builds a packet of little-endian 16-bit values; ImageNetworkSender.sendPacket sends it.
    /// </summary>
    public class ImageContainer
    {
        private MemoryStream packet = new MemoryStream();

        public void addNoOfMonitors(short noOfMonitors)
        {
            addShort(noOfMonitors);
        }

        public void addResolution(short x, short y)
        {
            addShort(x);
            addShort(y);
        }

        public void ClearArray()
        {
            // Empties the stream so the same container can build the next packet.
            packet.SetLength(0);
        }

        public byte[] GetArray()
        {
            return packet.ToArray();
        }

        private void addShort(short value)
        {
            // BitConverter uses the machine's byte order, little-endian on x86 and x64; each value
            // takes exactly 2 bytes.
            packet.Write(BitConverter.GetBytes(value), 0, 2);
        }
    }
}
