/*
 * Starts the server once, through its own Main, in a fresh folder, then checks it by speaking its
 * protocol directly instead of through the client's window. handshake plays the client's part of
 * connecting, and send mimics the client's fixed-size blocks. The server's folder and the process
 * working folder are shared with ClientTests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ServerApp;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        /** the server's working folder, with its Components tree; the server is started from its own Main once */
        internal static readonly string folder = startserver();

        static string startserver()
        {
            string folder = HelperTests.newfolder();
            // The four category folders must exist before the server starts.
            foreach (string d in new string[] { "Systems", "Programs", "Modules", "Files" })
                Directory.CreateDirectory(Path.Combine(folder, "Components", d));
            // The server resolves Components relative to the working folder, so this must be set
            // before it starts.
            Environment.CurrentDirectory = folder;
            Thread server = new Thread(() => typeof(Communication).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            // A background thread keeps the server's endless Main from holding the test process
            // open.
            server.IsBackground = true;
            server.Start();
            // Nothing signals that the server is listening, so a fixed half second is given.
            Thread.Sleep(500);
            return folder;
        }

        /** waits up to five seconds for what the server does to show, in the client's window too */
        internal static bool waitfor(Func<bool> done)
        {
            // 100 rounds of 50 ms give five seconds; one final check runs after the loop.
            for (int i = 0; i < 100 && !done(); i++)
            {
                // Pumping messages lets the window's BeginInvoke updates run on this thread.
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return done();
        }

        /** the handshake the server expects of a client, listening only after delay, up to "Connected"; returns the connection the server opened */
        static Socket handshake(TcpClient first, int delay)
        {
            byte[] buf = new byte[32];
            // The port arrives as ASCII digits, and this expects all of them in one read.
            int port = int.Parse(Encoding.ASCII.GetString(buf, 0, first.GetStream().Read(buf, 0, buf.Length)));
            // A delay before listening checks that the server keeps trying to connect back.
            Thread.Sleep(delay);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task<Socket> accept = listener.AcceptSocketAsync();
            // An async accept with a timeout fails the test instead of hanging it.
            Assert.True(accept.Wait(5000), "the server did not connect back");
            listener.Stop();
            accept.Result.Send(Encoding.ASCII.GetBytes("tester"));
            // 9 bytes is the length of "Connected".
            Assert.Equal("Connected", Encoding.ASCII.GetString(buf, 0, first.GetStream().Read(buf, 0, 9)));
            return accept.Result;
        }

        static void send(Socket s, string msg)
        {
            byte[] block = new byte[1024];
            Encoding.ASCII.GetBytes(msg).CopyTo(block, 0);
            s.Send(block);
        }

        [Fact]
        public void ServerConnectsBackToAClientThatListensLate()
        {
            handshake(new TcpClient("localhost", 8085), 500);
        }

        [Fact]
        public void RecvprocQueuesWholeBlocksAndEndsWithTheClientsStream()
        {
            // Port 0 lets the system pick a free port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            ServerRecv recv = new ServerRecv(listener.AcceptTcpClient());
            Thread recvt = new Thread(recv.recvproc);
            recvt.Start();
            byte[] block = new byte[1024];
            new Random(1).NextBytes(block);
            // Splitting the block into two halves 200 ms apart checks that recvproc puts the
            // partial reads back together into one queued block.
            client.Client.Send(block, 0, 512, SocketFlags.None);
            Thread.Sleep(200);
            client.Client.Send(block, 512, 512, SocketFlags.None);
            Assert.Equal(block, recv.getfromQ());
            // Closing the client's end should end recvproc.
            client.Close();
            Assert.True(recvt.Join(5000));
        }

        [Fact]
        public void EachManifestListsOnlyWhatItsMessageNames()
        {
            Socket s = handshake(new TcpClient("localhost", 8085), 0);
            send(s, "<?xml version='1.0'?><message><type>newmanifest</type></message>");
            send(s, "<?xml version='1.0'?><message><component>first.mod</component><file>first.1.txt</file></message>");
            send(s, "<?xml version='1.0'?><message><type>newmanifest</type></message>");
            // The second manifest names only the module, so any leftover of the first message's
            // file entry would show up in it.
            send(s, "<?xml version='1.0'?><message><component>second.prg</component><mod>first.1.mod</mod></message>");
            string second = Path.Combine(folder, "Components", "Programs", "second.1.prg.xml");
            Assert.True(waitfor(() => File.Exists(second)));
            // Once the file appears, a short wait allows the server to finish writing it.
            Thread.Sleep(200);
            string manifest = File.ReadAllText(second);
            Assert.Contains("first.1.mod", manifest);
            Assert.DoesNotContain("first.1.txt", manifest);
        }
    }
}
