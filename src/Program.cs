/*
 * Hosts the git ADS server as a Windows service. OnStart connects the server and a router client,
 * and the router client's notification disconnects the server when the router is removed. OnStop
 * and that notification share DisconnectServer.
 */
using System.ServiceProcess;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;

namespace TcAdsGitServer
{
    public class Program : ServiceBase
    {
        private TcAdsGitServer _tcServer;
        private TcAdsClient _tcRouter;

        static void Main()
        {
            Run(new Program());
        }


        protected override void OnStart(string[] args)
        {
            
            // The server is registered on ADS port 19600 under its name, and its exceptions go to
            // a handler that does nothing with them.
            _tcServer = new TcAdsGitServer(19600,"TcAdsGitServer");
            _tcServer.AdsServerException += TcServerAdsTcServerException;
            _tcServer.Connect();

            // The router client is created only once, so a restart of the service keeps the
            // existing connection and subscription.
            if (_tcRouter == null)
            {
                _tcRouter = new TcAdsClient();
                var amsadr = new AmsAddress(AmsPort.SystemService);
                _tcRouter.Connect(amsadr);
                _tcRouter.AmsRouterNotification += _tcRouter_AmsRouterNotification;
            }
        }

        protected override void OnStop()
        {
            DisconnectServer(_tcServer);
        }

        private static void TcServerAdsTcServerException(TcAdsServerExEventArgs e)
        {
        }

        void _tcRouter_AmsRouterNotification(object sender, AmsRouterNotificationEventArgs e)
        {
            if (e.State == AmsRouterState.Removed)
            {
                if (_tcServer.IsConnected)
                {
                    DisconnectServer(_tcServer);
                }

            }
        }

        /// <summary>
        /// The handler is unsubscribed even if the server is already disconnected. Disconnect is
        /// called only while it is still connected.
        /// </summary>
        private void DisconnectServer(TcAdsGitServer server)
        {
            server.AdsServerException -= TcServerAdsTcServerException;
            if (server.IsConnected)
            {
                server.Disconnect();
            }
        }

    }
}
