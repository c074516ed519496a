using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace evritra.mivenor.service.common.utilities
{
    public static class JsonUtils
    {
        /// <summary>
        /// Returns default(T) when the text is not JSON of that shape.
        /// </summary>
        public static T Parse<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return default(T);
            }
        }
    }

    public class PropItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Numbers the requests sent to the app, so each reply can be matched to its request.
    /// </summary>
    public class Sequence
    {
        public static Sequence SingleInstance { get; } = new Sequence();

        long m_Current;

        public long New() => Interlocked.Increment(ref m_Current);
    }

    public static class NetworkUtility
    {
        /// <summary>
        /// The first port in [min, max] that can be bound on 127.0.0.1 now.
        /// </summary>
        public static int GetAvailablePort(int min, int max)
        {
            for (int port = min; port <= max; port++)
            {
                try
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
            throw new SocketException((int)SocketError.AddressAlreadyInUse);
        }
    }

    public static class Configurations
    {
        /// <summary>
        /// The versionCode of the companion app shipped as apk/lmsa.apk.
        /// </summary>
        public const int AppVersionCode = 3;
    }
}
