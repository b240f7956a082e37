// Stand-in for the ADS library TwinCAT.Ads and its router: one AMS/TCP frame
// (AMS/TCP header, AMS header, data; all little-endian) and the router's fixed facts.
using System.IO;
using System.Threading;

namespace TwinCAT.Ads
{
    internal class AmsFrame
    {
        public const int RouterTcpPort = 48898;
        public const ushort ReadWriteCommand = 9;
        public const ushort RequestFlags = 4;
        public const ushort ResponseFlags = 5;
        /// <summary>
        /// Frames carry this fixed NetId as both target and source, and Read skips the NetIds,
        /// unlike the real router, which uses the NetIds of actual routes.
        /// </summary>
        private static readonly byte[] LocalNetId = { 127, 0, 0, 1, 1, 1 };
        private static int _lastPort = 32767;

        public ushort TargetPort;
        public ushort SourcePort;
        public ushort CommandId;
        public ushort StateFlags;
        public uint InvokeId;
        public byte[] Data;

        // The router hands out an AMS port of its own to each client
        public static ushort NewPort()
        {
            return (ushort)Interlocked.Increment(ref _lastPort);
        }

        public void Write(Stream stream)
        {
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write((ushort)0);
            writer.Write((uint)(32 + Data.Length));
            writer.Write(LocalNetId);
            writer.Write(TargetPort);
            writer.Write(LocalNetId);
            writer.Write(SourcePort);
            writer.Write(CommandId);
            writer.Write(StateFlags);
            writer.Write((uint)Data.Length);
            // The header error code is always 0 here and Read discards it, while the real router
            // can report errors in that field.
            writer.Write((uint)0);
            writer.Write(InvokeId);
            writer.Write(Data);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
            stream.Flush();
        }

        // Returns null when the other side has closed the connection between two frames
        public static AmsFrame Read(Stream stream)
        {
            byte[] tcpHeader = ReadExactly(stream, 6);
            if (tcpHeader == null)
            {
                return null;
            }
            byte[] amsFrame = ReadExactly(stream, (int)System.BitConverter.ToUInt32(tcpHeader, 2));
            if (amsFrame == null)
            {
                throw new EndOfStreamException("AMS frame cut short");
            }
            var reader = new BinaryReader(new MemoryStream(amsFrame));
            reader.ReadBytes(6);
            var frame = new AmsFrame();
            frame.TargetPort = reader.ReadUInt16();
            reader.ReadBytes(6);
            frame.SourcePort = reader.ReadUInt16();
            frame.CommandId = reader.ReadUInt16();
            frame.StateFlags = reader.ReadUInt16();
            int dataLength = (int)reader.ReadUInt32();
            reader.ReadUInt32();
            frame.InvokeId = reader.ReadUInt32();
            frame.Data = reader.ReadBytes(dataLength);
            return frame;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    return null;
                }
                done += read;
            }
            return buffer;
        }
    }
}
