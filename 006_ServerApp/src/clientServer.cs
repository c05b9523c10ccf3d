using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Text;
using System.Collections;

namespace ServerApp
{
	//This class hands a connected client over to its own port for bi-directional communication
	public class Communication
	{
		private int port;
		private Socket sock = null;
		private Thread recvt = null;
		
		public Communication(Socket s, int port)
		{
			this.sock = s;
			this.port = port;
		}
		
		//Sends the port assigned to this client, connects on that port and serves the client's requests
		public void Threadproc()
		{
			string uname = null;
			try
			{
				string str = port.ToString();
				Byte[] data = Encoding.ASCII.GetBytes(str.ToCharArray());
				sock.Send(data, data.Length, SocketFlags.None);
				Byte[] buf = new Byte[32];
				TcpClient newSock = null;

				//the client may start listening a little after it reads the port
				for (int tries = 1; newSock == null; tries++)
					try { newSock = new TcpClient("LocalHost", port); }
					catch (SocketException) { if (tries == 20) throw; Thread.Sleep(100); }
				Stream s = newSock.GetStream();
				//Reading the user name
				int count = s.Read(buf, 0, buf.Length);

				// restricting the string up to the length of data received
				uname = Encoding.ASCII.GetString(buf);
				// The 32-byte buffer is decoded whole, so it is cut back to the bytes actually
				// read.
				uname = uname.Remove(count, uname.Length - count);
				Console.WriteLine(" {0} Connected to Server", uname);

				str = "Connected";
				data = Encoding.ASCII.GetBytes(str.ToCharArray());
				sock.Send(data, data.Length, SocketFlags.None);

				ServerRecv recv = new ServerRecv(newSock);
				recvt = new Thread(new ThreadStart(recv.recvproc));
				recvt.Start();

				Xmlhandler xml = new Xmlhandler();
				recv.recievingdata(xml, sock, uname);
			}
			catch
			{
				Console.WriteLine("Server Experiencing Problem ..Recieved incorrect data from client");
			}
			finally
			{
				Console.WriteLine(" Could not connect client to server ");
			}
		}
				
	}
	
	//this class takes the messages put in the queue and passes them to the socket
	//It is an implementation of the producer consumer concept.
	public class ServerSend
	{
		internal Queue sendQ;
		internal ManualResetEvent m_EventDequeue;
		internal Socket sock = null;

		public ServerSend()
		{
		}

		public ServerSend(Socket s)
		{
			this.sock = s;
			sendQ = new Queue();
			m_EventDequeue = new ManualResetEvent(false);
		}

		public byte[] stringtobyte(string msg)
		{
			return Encoding.ASCII.GetBytes(msg.ToCharArray());
		}

		//This function actually does the internal work for the thread which must work seperately
		public void sendproc()
		{
			int a = 0;

			while(true)
			{
				ManualResetEvent[] eve = new ManualResetEvent[1];
				eve[0] = m_EventDequeue;

				a = WaitHandle.WaitAny(eve);
				
				if(a == 0)
				{
					Byte[] sR = new Byte[1024];
					if (sendQ.Count > 0)
						lock(sendQ)
						sR = (Byte[])sendQ.Dequeue();

					if(sendQ.Count == 0)
						m_EventDequeue.Reset();
				
					sock.Send(sR, sR.Length, SocketFlags.None);
				}
			}	//while Ends
		}	//Function Definition 

		public void putinQ(byte[] msg)
		{
			lock(sendQ)
			{
				sendQ.Enqueue(msg);
			}
			// Set after the enqueue so the sender never wakes to an empty queue for this item.
			m_EventDequeue.Set();
		}
		
	}//Class	
	
	
	
	public class ServerRecv
	{
		private TcpClient tcpc;
		internal ManualResetEvent m_EventDequeue;
		private Queue recvQ;
		internal string username = null;

		public ServerRecv()
		{
		}
		
		public ServerRecv(TcpClient tcpc)
		{
			recvQ = new Queue();
			this.tcpc = tcpc;
			m_EventDequeue = new ManualResetEvent(false);
		}

		//Sends the list of available components and files
		public void initialview(ServerSend ssend)
		{
			string[] files = Directory.GetFiles(".\\Components\\Systems\\", "*.sys.xml");
			string reply = "<?xml version ='1.0'?><message><initialview>";
			string name;
			foreach (string f in files)
			{
				name = Path.GetFileNameWithoutExtension(f);
				reply = reply + "<sys>" + name + "</sys>";
			}
			files = Directory.GetFiles(".\\Components\\Programs\\", "*.prg.xml");
			foreach (string f in files)
			{
				name = Path.GetFileNameWithoutExtension(f);
				reply = reply + "<prg>" + name + "</prg>";
			}
			files = Directory.GetFiles(".\\Components\\Modules\\", "*.mod.xml");
			foreach (string f in files)
			{
				name = Path.GetFileNameWithoutExtension(f);
				reply = reply + "<mod>" + name + "</mod>";
			}
			files = Directory.GetFiles(".\\Components\\Files\\", "*.*");
			foreach (string f in files)
			{
				name = Path.GetFileName(f);
				reply = reply + "<file>" + name + "</file>";
			}
			reply += "</initialview></message>";
			ssend.putinQ(ssend.stringtobyte(reply));
		}

		public void recievingdata(Xmlhandler xml, Socket sock, string uname)
		{
		  try
		  {
			ServerSend ssend = new ServerSend(sock);
			Thread sendt = new Thread(new ThreadStart(ssend.sendproc));
			sendt.Start();
			username = uname;
			initialview(ssend);
			while (true)
			{
				Byte[] msg = getfromQ();
				int result = xml.xmlinterpretor(bytetostring(msg), ssend, this);
				// The codes come from xmlinterpretor: 1 means exit, 3 means refresh.
				if (result == 1)
				{
					Console.WriteLine("disconnecting client {0} from server  ", uname);
					sendt.Abort();
					break;
				}
				if (result == 3)
					initialview(ssend);
			}
		  }
		  catch
		  {
			Console.WriteLine("Server recieved incorrect data from client ");
		  }
		}

		//This function reads the data from the client and enqueues it in an internal Queue
		public void recvproc()
		{
		  try
		  {			
			while(true)
			{
				Byte[] tData = new Byte[1024];
				Stream sR = tcpc.GetStream();
				int bytesRead = sR.Read(tData, 0, tData.Length);
				if (bytesRead == 0)
					break;
				//a block may come in parts when the client sends faster than the server reads
				for (int n = 1; bytesRead < tData.Length && n > 0; bytesRead += n)
					n = sR.Read(tData, bytesRead, tData.Length - bytesRead);
				lock(recvQ)
				{
					recvQ.Enqueue(tData);
				}
				m_EventDequeue.Set();
			}
		  }
		  catch
		  {
			Console.WriteLine("Server Experiencing Problem");
		  }
		}

		public string bytetostring(byte[] bytemsg)
		{
			return Encoding.ASCII.GetString(bytemsg);
		}
	
		/// <summary>
		/// Blocks until a block is available and returns one 1024-byte block per call.
		/// </summary>
		public byte[] getfromQ()
		{
			Byte[] Readdata = new Byte[1024];
			while(true)
			{
				ManualResetEvent[] ev = new ManualResetEvent[1];
				ev[0] = m_EventDequeue;
				int a = WaitHandle.WaitAny(ev);

				if(a == 0)
				{
					if(recvQ.Count > 0)
						lock(recvQ)
						{
							Readdata = (Byte[])recvQ.Dequeue();
						}
					if(recvQ.Count == 0)
						m_EventDequeue.Reset();
					break;
				}
			}
			return Readdata;
		}
	}//End of Class

	internal class mtServer
	{
		private Thread t;

		internal void Serveract()
		{
			try
			{
				TcpListener listener = new TcpListener(8085);
				listener.Start();
				Console.WriteLine("Waiting for Clients to get Connected ");
				// Per-client ports cycle through 4000 to 4999, so the 1001st client reuses port
				// 4000.
				int port = 4000;
				while(true)
				{
					Socket s = listener.AcceptSocket();
					Communication comm = new Communication(s, port);
					t = new Thread(new ThreadStart(comm.Threadproc));
					t.Start();
					port++;
					if (port == 5000)
						port = 4000;
				}
			}
			catch(SocketException e)
			{
				if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
					Console.WriteLine("Connection to this port failed ");
			}
			finally
			{
				Console.WriteLine("Could not establish a connection ");
				// Only the most recently started client thread is tracked, so only that one is
				// aborted.
				if (t != null)
					t.Abort();
			}
		}

		[STAThread]
		private static void Main(string[] args)
		{
			mtServer server = new mtServer();
			server.Serveract();
		}

		public mtServer()
		{
		}
	}

}//End of Namespace
