using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlnoLor
{
    /// <summary>
    /// Listens for appointments messages sent as UDP datagrams and raises each one's text.
    /// </summary>
    public class MessageReceiver
    {
        private readonly int portId;
        private readonly IPAddress appServerAddress;
        private UdpClient client;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public MessageReceiver(int portId, string ipAddress)
        {
            this.portId = portId;
            this.appServerAddress = IPAddress.Parse(ipAddress);
        }

        /// <summary>
        /// When false, only datagrams sent from the application server's address are raised.
        /// </summary>
        public bool IgnoreAppServerChecks { get; set; }

        /// <summary>
        /// Starts listening on a background thread.
        /// </summary>
        public void Start()
        {
            client = new UdpClient(portId);
            Thread listener = new Thread(Listen);
            listener.IsBackground = true;
            listener.Start();
        }

        private void Listen()
        {
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] datagram = client.Receive(ref sender);
                if (IgnoreAppServerChecks || sender.Address.Equals(appServerAddress))
                {
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs(Encoding.UTF8.GetString(datagram)));
                }
            }
        }
    }
}
