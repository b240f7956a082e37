/*
 * Records one git transport session: the client port that owns it, the transport object serving
 * it, and when it was created.
 */
using System;

namespace TcAdsGitServer
{
    internal struct GitTransportLogicStruct
    {
        public int Address;
        public GitTransportLogic TransportLogic;
        public DateTime Time;

        public GitTransportLogicStruct(int address, GitTransportLogic transportLogic, DateTime time)
        {
            this.Address = address;
            this.TransportLogic = transportLogic;
            this.Time = time;
        }
    }
}
