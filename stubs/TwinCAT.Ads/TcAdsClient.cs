// Stand-in for the ADS library TwinCAT.Ads and its router: an ADS client over AMS/TCP on loopback.
// This stand-in's router never goes away, so AmsRouterNotification is never raised.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TwinCAT.Ads
{
    public enum AmsRouterState
    {
        Removed
    }

    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterState State { get; }
    }

    public class TcAdsClient
    {
        private readonly ushort _port = AmsFrame.NewPort();
        private AmsAddress _target;
        private TcpClient _connection;
        private uint _lastInvokeId;

#pragma warning disable 67
        public event EventHandler<AmsRouterNotificationEventArgs> AmsRouterNotification;
#pragma warning restore 67

        /// <summary>
        /// Only stores the target, unlike the real client, which attaches to the local router here;
        /// this stub opens its TCP connection on the first ReadWrite, so an absent server shows
        /// only then.
        /// </summary>
        public void Connect(AmsAddress address)
        {
            _target = address;
        }

        // Sends one ReadWrite request and returns the result code of its answer, and the answer's data
        public AdsErrorCode ReadWrite(uint indexGroup, uint indexOffset, int readLength, byte[] writeData, out byte[] readData)
        {
            if (_connection == null)
            {
                _connection = new TcpClient();
                _connection.Connect(IPAddress.Loopback, AmsFrame.RouterTcpPort);
            }
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            writer.Write(indexGroup);
            writer.Write(indexOffset);
            writer.Write(readLength);
            writer.Write(writeData.Length);
            writer.Write(writeData);
            uint invokeId = ++_lastInvokeId;
            var request = new AmsFrame { TargetPort = (ushort)_target.Port, SourcePort = _port, CommandId = AmsFrame.ReadWriteCommand, StateFlags = AmsFrame.RequestFlags, InvokeId = invokeId, Data = body.ToArray() };
            request.Write(_connection.GetStream());

            AmsFrame response;
            do
            {
                response = AmsFrame.Read(_connection.GetStream());
                if (response == null)
                {
                    throw new IOException("The ADS router closed the connection.");
                }
            }
            while (response.InvokeId != invokeId);

            var reader = new BinaryReader(new MemoryStream(response.Data));
            var result = (AdsErrorCode)reader.ReadUInt32();
            readData = reader.ReadBytes((int)reader.ReadUInt32());
            return result;
        }
    }
}
