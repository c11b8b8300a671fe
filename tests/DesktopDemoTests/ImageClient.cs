using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;

namespace DesktopDemoTests
{
    /// <summary>
    /// A client of the screen server on 5555, as the README describes the packets.
    /// </summary>
    public class ImageClient : IDisposable
    {
        public readonly TcpClient Client;
        public readonly NetworkStream Stream;
        public short Monitors, Width, Height;

        /// <summary>
        /// Windows-type settings: png, jpeg quality, bmp, colours, blind update, deflate.
        /// </summary>
        public static byte[] Windows(int png, int jpeg, int bmp, int colours, int blind, int compress)
        {
            return new byte[] { 0, 3, (byte)png, (byte)jpeg, (byte)bmp, (byte)colours, (byte)blind, (byte)compress };
        }

        public static byte[] Linux(int width, int height)
        {
            return new byte[] { 1, (byte)width, (byte)(width >> 8), (byte)height, (byte)(height >> 8), 0, 0, 0 };
        }

        /// <summary>
        /// Connects, sends the settings and, with more than one monitor, the monitor choice, and
        /// reads the monitor count and the resolution.
        /// </summary>
        public ImageClient(byte[] settings, byte monitor = 0)
        {
            Client = new TcpClient("127.0.0.1", 5555);
            Client.ReceiveTimeout = 20000;
            Stream = Client.GetStream();
            Stream.Write(settings, 0, 8);
            Monitors = BitConverter.ToInt16(Read(2), 0);
            if (Monitors > 1 && settings[0] == 0)
                Stream.Write(new byte[] { monitor, 0, 0, 0, 0, 0, 0, 0 }, 0, 8);
            byte[] resolution = Read(4);
            Width = BitConverter.ToInt16(resolution, 0);
            Height = BitConverter.ToInt16(resolution, 2);
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                int read = Stream.Read(bytes, done, count - done);
                if (read == 0)
                    throw new EndOfStreamException();
                done += read;
            }
            return bytes;
        }

        /// <summary>
        /// Reads one image: its position and encoding (0 bmp, 1 png, 2 jpeg) come out.
        /// </summary>
        public Bitmap ReadImage(out Point position, out byte encoding)
        {
            byte[] header = Read(10);
            position = new Point(BitConverter.ToInt16(header, 4), BitConverter.ToInt16(header, 6));
            encoding = header[8];
            Stream data = new MemoryStream(Read(BitConverter.ToInt32(header, 0)));
            if (header[9] == 1)
                data = new DeflateStream(data, CompressionMode.Decompress);
            return new Bitmap(data);
        }

        public Bitmap ReadImage()
        {
            Point position;
            byte encoding;
            return ReadImage(out position, out encoding);
        }

        /// <summary>Reads the images that come until none has come for a second.</summary>
        public void Drain()
        {
            while (Client.Client.Poll(1000000, SelectMode.SelectRead))
                ReadImage();
        }

        public void Dispose()
        {
            Client.Close();
        }
    }
}
