using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace ClientApp
{
    /// <summary>
    /// The client's main window: the server's components and files, a path or a new component's name,
    /// the requests, and a list where their results show.
    /// </summary>
    public class UserInterface : Form
    {
        internal ListBox complist = new ListBox();
        internal ListBox results = new ListBox();
        internal TextBox path = new TextBox();
        internal Button browse = new Button(), refresh = new Button(), view = new Button(), download = new Button(), upload = new Button(), make = new Button();
        internal Thread recvt = null;
        private ClientSend cs = null;
        private XmlTrans xt = null;
        private Stream ns = null;

        [STAThread]
        static void Main()
        {
            UserInterface f = new UserInterface();
            Application.Run(f);
            // the server closes the first connection once it has the exit message
            f.recvt.Join();
        }

        /**
         * UserInterface()
         * Lays out the window and connects to the server: the server hands over a port, connects to the
         * client there and takes the login name; messages go out on that connection, replies come on the first.
         * */

        public UserInterface()
        {
            Text = "ClientApp";
            ClientSize = new Size(560, 340);
            complist.SelectionMode = SelectionMode.MultiExtended;
            complist.SetBounds(10, 10, 200, 290);
            results.SetBounds(350, 10, 200, 290);
            path.SetBounds(10, 310, 420, 20);
            Controls.AddRange(new Control[] { complist, results, path });
            addbutton(browse, "Browse...", 440, 308, delegate { OpenFileDialog d = new OpenFileDialog(); if (d.ShowDialog() == DialogResult.OK) path.Text = d.FileName; });
            addbutton(refresh, "Refresh", 220, 10, delegate { xt.xmltranslator("", "refresh"); });
            addbutton(view, "View Manifest", 220, 45, delegate { foreach (string c in complist.SelectedItems) xt.xmltranslator(c, "viewmanifest"); });
            addbutton(download, "Download", 220, 80, delegate { foreach (string c in complist.SelectedItems) xt.xmltranslator(c, "download"); });
            addbutton(upload, "Upload", 220, 115, delegate { xt.xmltranslator(path.Text, "upload"); });
            addbutton(make, "Make Manifest", 220, 150, delegate { xt.makemanifest(path.Text, complist.SelectedItems.Cast<string>().ToArray()); });
            FormClosing += delegate { cs.putinQ(cs.stringtobyte("<?xml version='1.0'?><message><exit></exit></message>")); };
            Load += delegate { recvt = new Thread(recvproc); recvt.Start(); };

            TcpClient server = new TcpClient("localhost", 8085);
            ns = new BufferedStream(server.GetStream());
            byte[] buf = new byte[32];
            int port = int.Parse(Encoding.ASCII.GetString(buf, 0, ns.Read(buf, 0, buf.Length)));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Socket sock = listener.AcceptSocket();
            listener.Stop();
            sock.Send(Encoding.ASCII.GetBytes(Environment.UserName));
            readto("Connected");
            cs = new ClientSend(sock);
            Thread sendt = new Thread(cs.sendproc);
            sendt.IsBackground = true;
            sendt.Start();
            xt = new XmlTrans(cs, this);
        }

        private void addbutton(Button b, String text, int x, int y, EventHandler click)
        {
            b.Text = text;
            b.SetBounds(x, y, 110, 25);
            b.Click += click;
            Controls.Add(b);
        }

        /**
         * recvproc()
         * Reads the server's replies off the first connection, on its own thread: the initial view fills the
         * component list; a manifest's entries, an uploaded file's stored name and each downloaded file's name
         * show in the results list, and a downloaded file's bytes go to that file in the working folder.
         * */

        public void recvproc()
        {
            String msg;
            while ((msg = readmessage()) != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(msg);
                XmlElement root = doc.DocumentElement;
                XmlNode first = root.FirstChild;
                ListBox list = results;
                String[] items = null;
                if (root.Name == "viewmanifest")
                    items = root.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                else if (first.Name == "initialview")
                {
                    list = complist;
                    items = first.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
                }
                else if (first.Name == "file")
                {
                    // a downloaded file's header gives its size, and its bytes follow
                    if (first.NextSibling != null)
                        File.WriteAllBytes(first.InnerText, readbytes(int.Parse(first.NextSibling.InnerText)));
                    items = new String[] { first.InnerText };
                }
                if (items != null)
                    BeginInvoke(new MethodInvoker(delegate { if (list == complist) list.Items.Clear(); list.Items.AddRange(items); }));
            }
        }

        /**
         * readmessage()
         * Reads one message: past its XML declaration (and anything before it), then up to the end tag of its
         * root. Null once the server has closed the connection.
         * */

        private String readmessage()
        {
            readto("?>");
            String root = readto(">");
            String body = (root == null) ? null : readto("</" + root.Substring(1));
            return (body == null) ? null : root + body;
        }

        /**
         * readto(String end)
         * Reads the replies up to and including end; null at the end of the stream.
         * */

        private String readto(String end)
        {
            StringBuilder sb = new StringBuilder();
            while (sb.Length < end.Length || sb.ToString(sb.Length - end.Length, end.Length) != end)
            {
                int b = ns.ReadByte();
                if (b < 0) return null;
                sb.Append((char)b);
            }
            return sb.ToString();
        }

        /**
         * readbytes(int size)
         * Reads the next size bytes of the replies, a downloaded file's contents.
         * */

        private byte[] readbytes(int size)
        {
            byte[] data = new byte[size];
            int got = 0, n = 1;
            while (got < size && n > 0)
            {
                n = ns.Read(data, got, size - got);
                got += n;
            }
            return data;
        }
    }
}
