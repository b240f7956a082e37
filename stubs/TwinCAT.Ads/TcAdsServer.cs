// Stand-in for the ADS library TwinCAT.Ads and its router: an ADS server that is its own router,
// listening for AMS/TCP on loopback and answering ReadWrite requests, one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TwinCAT.Ads.Server
{
    public delegate void AdsServerExceptionHandler(TcAdsServerExEventArgs e);

    public class TcAdsServerExEventArgs : EventArgs
    {
        public TcAdsServerExEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class TcAdsServer
    {
        private readonly ushort _port;
        private readonly object _requestLock = new object();
        private readonly List<TcpClient> _connections = new List<TcpClient>();
        private readonly Dictionary<int, Stream> _senders = new Dictionary<int, Stream>();
        private TcpListener _listener;

        public event AdsServerExceptionHandler AdsServerException;

        /// <summary>
        /// The port name is ignored here, while the real server registers it with the router.
        /// </summary>
        public TcAdsServer(ushort port, string portName)
        {
            _port = port;
        }

        public TcAdsServer(string portName)
            : this(AmsFrame.NewPort(), portName)
        {
        }

        /// <summary>
        /// useSingleNotificationHandler is ignored in this stub.
        /// </summary>
        public TcAdsServer(ushort port, string portName, bool useSingleNotificationHandler)
            : this(port, portName)
        {
        }

        public bool IsConnected
        {
            get { return _listener != null; }
        }

        /// <summary>
        /// Rather than registering with a TwinCAT router, the stub acts as the router itself,
        /// listening on loopback TCP port 48898, so clients reach it directly.
        /// </summary>
        public void Connect()
        {
            var listener = new TcpListener(IPAddress.Loopback, AmsFrame.RouterTcpPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            new Thread(Accept) { IsBackground = true }.Start(listener);
        }

        public void Disconnect()
        {
            _listener.Stop();
            _listener = null;
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Close();
                }
                _connections.Clear();
            }
        }

        public virtual void AdsReadWriteInd(AmsAddress rAddr, uint invokeId, uint indexGroup, uint indexOffset, uint cbReadLength, uint cbWriteLength, byte[] data)
        {
            AdsReadWriteRes(rAddr, invokeId, AdsErrorCode.DeviceServiceNotSupported, 0, null);
        }

        public void AdsReadWriteRes(AmsAddress rAddr, uint invokeId, AdsErrorCode result, uint cbLength, byte[] data)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            writer.Write((uint)result);
            writer.Write(cbLength);
            writer.Write(data ?? new byte[0], 0, (int)cbLength);
            Stream sender;
            lock (_senders)
            {
                sender = _senders[rAddr.Port];
            }
            var response = new AmsFrame { TargetPort = (ushort)rAddr.Port, SourcePort = _port, CommandId = AmsFrame.ReadWriteCommand, StateFlags = AmsFrame.ResponseFlags, InvokeId = invokeId, Data = body.ToArray() };
            response.Write(sender);
        }

        private void Accept(object state)
        {
            var listener = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    lock (_connections)
                    {
                        _connections.Add(connection);
                    }
                    new Thread(Serve) { IsBackground = true }.Start(connection);
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(object state)
        {
            var connection = (TcpClient)state;
            try
            {
                Stream stream = connection.GetStream();
                AmsFrame request;
                while ((request = AmsFrame.Read(stream)) != null)
                {
                    lock (_requestLock)
                    {
                        lock (_senders)
                        {
                            _senders[request.SourcePort] = stream;
                        }
                        Dispatch(new AmsAddress(request.SourcePort), request);
                    }
                }
            }
            catch (IOException)
            {
                // the client or Disconnect closed the connection
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                connection.Close();
            }
        }

        private void Dispatch(AmsAddress rAddr, AmsFrame request)
        {
            if ((request.CommandId != AmsFrame.ReadWriteCommand) || (request.TargetPort != _port))
            {
                AdsReadWriteRes(rAddr, request.InvokeId, AdsErrorCode.DeviceServiceNotSupported, 0, null);
                return;
            }
            var reader = new BinaryReader(new MemoryStream(request.Data));
            uint indexGroup = reader.ReadUInt32();
            uint indexOffset = reader.ReadUInt32();
            uint cbReadLength = reader.ReadUInt32();
            uint cbWriteLength = reader.ReadUInt32();
            byte[] data = reader.ReadBytes((int)cbWriteLength);
            try
            {
                AdsReadWriteInd(rAddr, request.InvokeId, indexGroup, indexOffset, cbReadLength, cbWriteLength, data);
            }
            catch (Exception ex)
            {
                AdsServerException?.Invoke(new TcAdsServerExEventArgs(ex));
                AdsReadWriteRes(rAddr, request.InvokeId, AdsErrorCode.InternalError, 0, null);
            }
        }
    }
}
