using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;

namespace ClientApp
{
    /// <summary>
    /// Sends XmlTrans's messages, in order, on the connection the server opened to the client.
    /// </summary>
    public class ClientSend
    {
        private BlockingCollection<byte[]> sendQ = new BlockingCollection<byte[]>();
        private Socket sock = null;
        public ClientSend(Socket sock)
        {
            this.sock = sock;
        }

        /**
         * stringtobyte(String msg)
         * Gives the ASCII bytes of a message.
         * */

        public byte[] stringtobyte(String msg)
        {
            return Encoding.ASCII.GetBytes(msg);
        }

        /**
         * putinQ(byte[] msg)
         * Queues a message, or a block of a file being uploaded, for the sending thread.
         * */

        public void putinQ(byte[] msg)
        {
            sendQ.Add(msg);
        }

        /**
         * sendproc()
         * The sending thread: each queued item goes out as one 1024-byte block, zero-padded, since the
         * server takes each block it reads as one message or one block of an uploaded file.
         * */

        public void sendproc()
        {
            foreach (byte[] msg in sendQ.GetConsumingEnumerable())
            {
                byte[] block = new byte[1024];
                msg.CopyTo(block, 0);
                sock.Send(block);
            }
        }
    }
}
