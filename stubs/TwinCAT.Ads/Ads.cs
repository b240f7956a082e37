// Stand-in for the ADS library TwinCAT.Ads and its router: the types that src/ uses.
namespace TwinCAT.Ads
{
    public enum AdsErrorCode : uint
    {
        NoError = 0,
        InternalError = 1,
        DeviceServiceNotSupported = 0x701,
        ClientError = 0x740,
        ClientInvalidParameter = 0x741
    }

    public enum AmsPort
    {
        SystemService = 10000
    }

    public class AmsAddress
    {
        public AmsAddress(AmsPort port)
            : this((int)port)
        {
        }

        internal AmsAddress(int port)
        {
            Port = port;
        }

        public int Port { get; }
    }
}
