/*
 * Sends each message as one UDP datagram of its UTF-8 bytes to the host and port fixed at
 * construction, opening a new client for every send.
 */
using System.Net.Sockets;
using System.Text;

namespace AlnoLor
{
    /// <summary>
    /// Sends appointments messages as UDP datagrams.
    /// </summary>
    public class MessageSender
    {
        private readonly int portId;
        private readonly string ipAddress;

        public MessageSender(int portId, string ipAddress)
        {
            this.portId = portId;
            this.ipAddress = ipAddress;
        }

        public void SendMessage(string xml)
        {
            byte[] datagram = Encoding.UTF8.GetBytes(xml);
            // The client is opened without a local port and is disposed once the datagram is sent.
            using (UdpClient client = new UdpClient())
            {
                client.Send(datagram, datagram.Length, ipAddress, portId);
            }
        }
    }
}
