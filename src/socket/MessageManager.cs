using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using evritra.mivenor.service.common.utilities;
using evritra.mivenor.service.framework.services.Device;

namespace evritra.mivenor.service.framework.socket
{
    public class IPEndPointInfo
    {
        public IPEndPointInfo(string ip, int port)
        {
            IP = ip;
            Port = port;
        }

        public string IP { get; }
        public int Port { get; }
    }

    /// <summary>
    /// One connection to the app; each request and reply is a JSON object on one line.
    /// </summary>
    public class MessageReaderAndWriter : IDisposable
    {
        readonly TcpClient m_Client;
        readonly StreamReader m_Reader;
        readonly StreamWriter m_Writer;

        public MessageReaderAndWriter(TcpClient client, int receiveTimeoutMs)
        {
            m_Client = client;
            m_Client.ReceiveTimeout = receiveTimeoutMs;
            m_Reader = new StreamReader(client.GetStream());
            m_Writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>
        /// False when the connection fails or closes, or no reply comes within the receive timeout.
        /// </summary>
        public bool SendAndReceiveSync(string action, string responseAction, List<string> parameters, long sequence, out string response)
        {
            response = null;
            try
            {
                JObject request = new JObject { ["action"] = action, ["seq"] = sequence };
                if (parameters != null)
                {
                    request["params"] = JArray.FromObject(parameters);
                }
                m_Writer.WriteLine(request.ToString(Formatting.None));
                string line;
                while ((line = m_Reader.ReadLine()) != null)
                {
                    JObject reply = JsonUtils.Parse<JObject>(line);
                    if ((string)reply?["action"] == responseAction && (long?)reply["seq"] == sequence)
                    {
                        response = (string)reply["data"];
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
            return false;
        }

        public void Dispose()
        {
            m_Client.Dispose();
        }
    }

    public class SocketWrapper
    {
        readonly MessageReaderAndWriter m_Channel;

        public SocketWrapper(MessageReaderAndWriter channel)
        {
            m_Channel = channel;
        }

        public bool Connected { get; private set; } = true;
        public bool IsManualClose { get; private set; }

        public void Close(bool manual)
        {
            IsManualClose |= manual;
            Connected = false;
            m_Channel.Dispose();
        }
    }

    public class MessageManager : IMessageManager, IDisposable
    {
        const int RECEIVE_TIMEOUT = 10000;

        readonly IPEndPointInfo m_EndPoint;
        SocketWrapper m_Heartbeat;

        public MessageManager(IPEndPointInfo endPoint)
        {
            m_EndPoint = endPoint;
        }

        public IPEndPointInfo GetRemoteEndPoint() => m_EndPoint;

        public MessageReaderAndWriter CreateMessageReaderAndWriter()
        {
            return new MessageReaderAndWriter(new TcpClient(m_EndPoint.IP, m_EndPoint.Port), RECEIVE_TIMEOUT);
        }

        /// <summary>
        /// Sends heartbeat on its own connection every interval; a failed send, a closed
        /// connection or no reply within the timeout closes the channel.
        /// </summary>
        public void StartHeartbeat(long intervalMs, long timeoutMs)
        {
            MessageReaderAndWriter channel = new MessageReaderAndWriter(new TcpClient(m_EndPoint.IP, m_EndPoint.Port), (int)timeoutMs);
            SocketWrapper heartbeat = new SocketWrapper(channel);
            m_Heartbeat = heartbeat;
            new Thread(() =>
            {
                string response;
                while (heartbeat.Connected && channel.SendAndReceiveSync("heartbeat", "heartbeatResponse", null, Sequence.SingleInstance.New(), out response))
                {
                    Thread.Sleep((int)intervalMs);
                }
                heartbeat.Close(false);
            }) { IsBackground = true }.Start();
        }

        public SocketWrapper GetHeartbeatChannel() => m_Heartbeat;

        public void Dispose()
        {
            m_Heartbeat?.Close(true);
        }
    }

    /// <summary>
    /// Holds the local end of the forward to the app's data port.
    /// </summary>
    public class FileTransferManager
    {
        readonly IPEndPointInfo m_EndPoint;

        public FileTransferManager(IPEndPointInfo endPoint)
        {
            m_EndPoint = endPoint;
        }

        public IPEndPointInfo GetIPEndPointInfo() => m_EndPoint;
    }
}
