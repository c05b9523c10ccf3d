/*
 * Serves one client's component requests, each an XML message. xmlinterpretor reads the first
 * child of the message root as a command and sends it to manifest viewing, recursive download,
 * upload or new-manifest creation. ComponentHandler maps a name's extension (mod, prg, sys) to a
 * folder under .\Components, and finds the next free version by scanning files named name.N.ext.
 * Replies and file chunks go out through ServerSend.putinQ, and incoming blocks are pulled with
 * ServerRecv.getfromQ. makenewmanifest fills four instance lists that writexmlfile then writes, so
 * both must run in that order on the same Xmlhandler.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Threading;

namespace ServerApp
{
	public class ComponentHandler
	{
		public ComponentHandler()
		{
		}

		public string viewmanifest(string s)
		{
			return searchdirpath(s);
		}

		/// <summary>
		/// Parses leniently. A leading '-' sets the sign and every other non-digit is skipped, so
		/// "1a2" gives 12 and "-7" gives -7. An empty string throws at chars[0].
		/// </summary>
		public int toint(string s)
		{
			int sign = 1;
			int result = 0;
			int digit = 0;
			int i = 0;
			int len = s.Length;
			char[] chars = s.ToCharArray();
			if ('-' == chars[0])
			{
				sign = -1;
				i = 1;
			}
			for (; i < len; i++)
			{
				if (chars[i] >= '0' && chars[i] <= '9')
				{
					digit = chars[i] - '0';
					result = result * 10 + digit;
				}
			}
			return result * sign;
		}

		/// <summary>
		/// The extension is the text after the last dot. With no dot, LastIndexOf gives -1 and the
		/// whole name becomes the extension. An extension that is not mod, prg or sys leaves folder
		/// null, which concatenates as empty. Example: "calc.prg" gives
		/// ".\Components\Programs\calc.prg.xml".
		/// </summary>
		public string searchdirpath(string compname)
		{
			string folder = null;
			int pos = compname.LastIndexOf(".");
			string ext = compname.Substring(pos + 1, compname.Length - pos - 1);
			if (ext.CompareTo("mod") == 0)
				folder = ".\\Components\\Modules\\";
			if (ext.CompareTo("prg") == 0)
				folder = ".\\Components\\Programs\\";
			if (ext.CompareTo("sys") == 0)
				folder = ".\\Components\\Systems\\";
			return folder + compname + ".xml";
		}

		public string getext(string filename)
		{
			int pos = filename.LastIndexOf(".");
			return filename.Substring(pos + 1, filename.Length - pos - 1);
		}

		/// <summary>
		/// The name ends at the first dot. With no dot, IndexOf gives -1 and Substring(0, -1)
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public string getname(string filename)
		{
			int pos = filename.IndexOf(".");
			return filename.Substring(0, pos);
		}

		//Returns the next free version number of the file
		public int getversion(string filename)
		{
			string name = getname(filename);
			string ext = getext(filename);
			string folder = null;
			if (ext == "sys")
				folder = ".\\Components\\Systems";
			else if (ext == "prg")
				folder = ".\\Components\\Programs";
			else if (ext == "mod")
				folder = ".\\Components\\Modules";
			else
				folder = ".\\Components\\Files";
			string[] files = Directory.GetFiles(folder);
			int max = 0;
			foreach (string f in files)
			{
				string fname = Path.GetFileName(f);
				if (getname(fname) == name)
				{
					int first = fname.IndexOf(".");
					int last = fname.LastIndexOf(".");
					// The version is the text between the first and last dot, read by toint, which
					// skips non-digits. For "calc.3.prg.xml" that text is "3.prg", which reads as
					// 3. With calc.1 and calc.3 present, the method returns 4.
					int version = toint(fname.Substring(first + 1, last - first - 1));
					if (version > max)
						max = version;
				}
			}
			return max + 1;
		}
	}

	public class Xmlhandler
	{
		/// <summary>
		/// These hold manifest entry paths by category. makenewmanifest clears and refills them,
		/// and writexmlfile reads them, so they hold only the latest manifest.
		/// </summary>
		private ArrayList prg = null;
		private ArrayList mod = null;
		private ArrayList sys = null;
		private ArrayList file = null;

		public Xmlhandler()
		{
			prg = new ArrayList();
			mod = new ArrayList();
			file = new ArrayList();
			sys = new ArrayList();
		}

		/// <summary>
		/// Same lenient parse as toint, but in long arithmetic, so upload sizes above int range can
		/// be read.
		/// </summary>
		public long stringtolong(string s)
		{
			int sign = 1;
			long result = 0L;
			int digit = 0;
			int i = 0;
			int len = s.Length;
			char[] chars = s.ToCharArray();
			if ('-' == chars[0])
			{
				sign = -1;
				i = 1;
			}
			for (; i < len; i++)
			{
				if (chars[i] >= '0' && chars[i] <= '9')
				{
					digit = chars[i] - '0';
					result = result * 10L + digit;
				}
			}
			return result * sign;
		}

		//This Function Interprets the XML message
		public int xmlinterpretor(string msg, ServerSend ssend, ServerRecv recv)
		{
			// Returns 0 to keep serving, 1 after closing the socket on exit, and 3 to ask the
			// caller to resend the initial view. The command is the InnerText of the root's first
			// child, and its argument is in the second child.
			XmlDocument doc = new XmlDocument();
			// With a null resolver the parser fetches no external resources, such as DTDs.
			doc.XmlResolver = null;
			doc.LoadXml(msg);
			XmlElement root = doc.DocumentElement;
			XmlNodeList lookup = root.ChildNodes;
			string loc = null;

			//View Manifest of a Component
			if (lookup.Item(0).InnerText.Equals("viewmanifest"))
			{
				Console.WriteLine("Client ::{0}\n request for viewing manifest name {1}", recv.username, lookup.Item(1).InnerText);
				ComponentHandler handler = new ComponentHandler();
				loc = handler.viewmanifest(lookup.Item(1).InnerText);
				// The client gets two messages in order: a header naming the component, then the
				// manifest body built by transviewmanifest.
				string reply = "<?xml version ='1.0'?><message><viewmanifest>" + lookup.Item(1).InnerText + "</viewmanifest></message>";
				ssend.putinQ(ssend.stringtobyte(reply));
				Thread.Sleep(100);
				ssend.putinQ(ssend.stringtobyte(transviewmanifest(loc, lookup.Item(1).InnerText)));
			}
			//Sending the Component to the Client
			else if (lookup.Item(0).InnerText.Equals("download"))
			{
				string folder = null;
				ArrayList files = new ArrayList();
				int pos = lookup.Item(1).InnerText.LastIndexOf(".");
				string ext = lookup.Item(1).InnerText.Substring(pos + 1, lookup.Item(1).InnerText.Length - pos - 1);
				if (ext.CompareTo("mod") == 0)
					folder = ".\\Components\\Modules\\";
				if (ext.CompareTo("prg") == 0)
					folder = ".\\Components\\Programs\\";
				if (ext.CompareTo("sys") == 0)
					folder = ".\\Components\\Systems\\";
				// searchfiles appends ".xml" itself, so only the component path is passed here.
				// Example: "calc.prg" gives ".\Components\Programs\calc.prg".
				searchfiles(folder + lookup.Item(1).InnerText, files);
				sendfiles(ssend, files, lookup.Item(1).InnerText);
			}
			//Receiving a file from the Client
			else if (lookup.Item(0).InnerText.Equals("upload"))
			{
				string name = lookup.Item(1).InnerText;
				// The size comes from the third child. The file's raw 1024-byte blocks follow in
				// the receive queue, and addfile consumes them.
				long size = stringtolong(lookup.Item(2).InnerText);
				addfile(name, size, recv, ssend);
			}
			else
			{
				if (lookup.Item(0).InnerText.Equals("refresh"))
					return 3;
				// The manifest body is not in this message. makenewmanifest reads it as the next
				// block from the receive queue.
				if (lookup.Item(0).InnerText.Equals("newmanifest"))
					makenewmanifest(recv);
				else if (lookup.Item(0).Name.Equals("exit"))
				{
					ssend.sock.Close();
					Console.WriteLine("Socket closing");
					return 1;
				}
			}
			return 0;
		}

		public void makenewmanifest(ServerRecv r)
		{
			string msg = r.bytetostring(r.getfromQ());
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(msg);
			XmlElement root = doc.DocumentElement;
			XmlNodeList nodes = root.ChildNodes;
			string manifestname = null;
			string folder = null;
			// All four lists are emptied so that entries from an earlier manifest on this handler
			// are not written again.
			sys.Clear(); prg.Clear(); mod.Clear(); file.Clear();
			foreach (XmlNode node in nodes)
			{
				if (node.Name.CompareTo("component") == 0)
				{
					ComponentHandler handler = new ComponentHandler();
					int version = handler.getversion(node.InnerText);
					string ext = handler.getext(node.InnerText);
					if (ext == "sys")
						folder = ".\\Components\\Systems\\";
					else if (ext == "prg")
						folder = ".\\Components\\Programs\\";
					else if (ext == "mod")
						folder = ".\\Components\\Modules\\";
					else
						folder = ".\\Components\\Files\\";
					// Example: component "calc.prg" with calc.3.prg.xml already present gives
					// ".\Components\Programs\calc.4.prg", and writexmlfile appends ".xml".
					manifestname = folder + handler.getname(node.InnerText) + "." + version.ToString() + "." + ext;
				}
				if (node.Name.CompareTo("sys") == 0)
					sys.Add(".\\\\Components\\\\Systems\\\\" + node.InnerText);
				if (node.Name.CompareTo("prg") == 0)
					prg.Add(".\\\\Components\\\\Programs\\\\" + node.InnerText);
				if (node.Name.CompareTo("mod") == 0)
					mod.Add(".\\\\Components\\\\Modules\\\\" + node.InnerText);
				if (node.Name.CompareTo("file") == 0)
					file.Add(".\\\\Components\\\\Files\\\\" + node.InnerText);
			}
			writexmlfile(manifestname);
		}

		/// <summary>
		/// Writes a MANIFEST root holding an empty RI element, then SYS, PRG and MOD sections of
		/// COMPONENT elements and a FILES section of FILENAME elements. Each section is left out
		/// when its list is empty. searchfiles and transviewmanifest read this layout back. Only
		/// XmlException is caught here, so I/O errors reach the caller.
		/// </summary>
		internal void writexmlfile(string manifestname)
		{
			XmlTextWriter writer = null;
			try
			{
				writer = new XmlTextWriter(manifestname + ".xml", null);
				writer.Formatting = Formatting.Indented;
				writer.WriteStartDocument();
				writer.WriteStartElement("MANIFEST");
				writer.WriteStartElement("RI");
				writer.WriteEndElement();

				int count = sys.Count;
				if (count > 0)
				{
					writer.WriteStartElement("SYS");
					for (int i = 0; i < count; i++)
					{
						writer.WriteStartElement("COMPONENT");
						writer.WriteString((string)sys[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				count = prg.Count;
				if (count > 0)
				{
					writer.WriteStartElement("PRG");
					for (int i = 0; i < count; i++)
					{
						writer.WriteStartElement("COMPONENT");
						writer.WriteString((string)prg[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				count = mod.Count;
				if (count > 0)
				{
					writer.WriteStartElement("MOD");
					for (int i = 0; i < count; i++)
					{
						writer.WriteStartElement("COMPONENT");
						writer.WriteString((string)mod[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				count = file.Count;
				if (count > 0)
				{
					writer.WriteStartElement("FILES");
					for (int i = 0; i < count; i++)
					{
						writer.WriteStartElement("FILENAME");
						writer.WriteString((string)file[i]);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Flush();
				writer.Close();
			}
			catch (XmlException e)
			{
				Console.WriteLine(e.Message);
			}
		}

		/// <summary>
		/// The upload is stored under Files with the next free version, so earlier uploads of the
		/// same name are kept.
		/// </summary>
		public void addfile(string filename, long size, ServerRecv r, ServerSend ssend)
		{
			ComponentHandler handler = new ComponentHandler();
			int version = handler.getversion(filename);
			Console.WriteLine("Uploading File {0} ", filename);
			string name = handler.getname(filename) + "." + version.ToString() + "." + handler.getext(filename);
			FileStream fs = new FileStream(".\\Components\\Files\\" + name, FileMode.Create);
			BinaryWriter sw = new BinaryWriter(fs);
			while (size > 0L)
			{
				// The loop reads one queued block per 1024 bytes and trims the last one. For size
				// 2500, it writes 1024, then 1024, then, at size -572, only -572 + 1024 = 452
				// bytes. A size of 0 writes an empty file.
				size -= 1024L;
				if (size > 0L)
					Console.WriteLine("{0}    still remaining to be uploaded", size.ToString());
				if (size < 0L)
					sw.Write(r.getfromQ(), 0, (int)size + 1024);
				else
					sw.Write(r.getfromQ());
			}
			sw.Close();
			fs.Close();
			// A notification message goes first, then the stored versioned name, so the client
			// learns what the file was saved as.
			ssend.putinQ(ssend.stringtobyte("<?xml version ='1.0'?><message><notification></notification></message>"));
			Thread.Sleep(100);
			ssend.putinQ(ssend.stringtobyte("<?xml version ='1.0'?><message><file>" + name + "</file></message>"));
			Console.WriteLine("File uploaded with filename {0} ", name);
		}

		/// <summary>
		/// Sends a download header, then, for each file, a header with its name and size followed
		/// by raw chunks, and finally downloadcomplete. Any exception stops the loop, so the
		/// remaining files and the completion message are not sent.
		/// </summary>
		public void sendfiles(ServerSend ssend, ArrayList a, string compname)
		{
			ssend.putinQ(ssend.stringtobyte("<?xml version ='1.0'?><message><download>" + compname + "</download></message>"));
			FileStream fs = null;
			BinaryReader sr = null;
			try
			{
				for (int i = 0; i < a.Count; i++)
				{
					FileInfo info = new FileInfo(Path.GetFullPath(a[i].ToString()));
					long size = info.Length;
					Byte[] data;
					string header = "<?xml version='1.0'?><message><file>" + extract(a[i].ToString()) + "</file><size>" + size.ToString() + "</size></message>";
					ssend.putinQ(ssend.stringtobyte(header));
					Console.WriteLine("{0}", a[i].ToString());
					fs = new FileStream(a[i].ToString(), FileMode.Open);
					sr = new BinaryReader(fs);
					while (size > 0L)
					{
						// Mirrors addfile's chunking. For size 2048, it reads 1024 at remaining
						// 1024, then at remaining 0 the else branch reads 0 + 1024 bytes.
						size -= 1024L;
						if (size > 0L)
							Console.WriteLine("Sent : {0} bytes ", size.ToString());
						if (size > 0L)
							data = sr.ReadBytes(1024);
						else
							data = sr.ReadBytes((int)size + 1024);
						ssend.putinQ(data);
					}
					sr.Close();
					fs.Close();
				}
				ssend.putinQ(ssend.stringtobyte("<?xml version ='1.0'?><message><downloadcomplete></downloadcomplete></message>"));
			}
			catch
			{
				Console.WriteLine("Cannot send files to client ");
				if (sr != null)
					sr.Close();
				if (fs != null)
					fs.Close();
			}
		}

		//Collects the files of a component and of all components it depends on
		internal void searchfiles(string path, ArrayList a)
		{
			// Component children are paths without ".xml" and are followed recursively. FILES
			// entries are added once each, as the Contains check skips paths already gathered.
			// Because the catch is empty, a missing or unreadable manifest adds nothing and the
			// walk continues with its siblings.
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load(path + ".xml");
				XmlElement root = doc.DocumentElement;
				XmlNodeList nodes = root.ChildNodes;
				foreach (XmlNode node in nodes)
				{
					if (node.Name == "SYS")
					{
						foreach (XmlNode child in node.ChildNodes)
							searchfiles(child.InnerText, a);
					}
					if (node.Name == "PRG")
					{
						foreach (XmlNode child in node.ChildNodes)
							searchfiles(child.InnerText, a);
					}
					if (node.Name == "MOD")
					{
						foreach (XmlNode child in node.ChildNodes)
							searchfiles(child.InnerText, a);
					}
					if (node.Name == "FILES")
					{
						foreach (XmlNode child in node.ChildNodes)
						{
							string name = child.InnerText;
							if (!a.Contains(name))
								a.Add(name);
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				Console.WriteLine("Invalid Xml message recieved from client ");
			}
		}

		public string extract(string fullpath)
		{
			// With no backslash, pos is -1 and the whole string is returned.
			int pos = fullpath.LastIndexOf("\\");
			return fullpath.Substring(pos + 1, fullpath.Length - pos - 1);
		}

		/// <summary>
		/// Returns null for any other extension. In transviewmanifest's concatenation, null adds
		/// nothing.
		/// </summary>
		public string componenttype(string compname)
		{
			int pos = compname.LastIndexOf(".");
			string ext = compname.Substring(pos + 1, compname.Length - pos - 1);
			if (ext.CompareTo("mod") == 0)
				return "<mod>" + compname + "</mod>";
			else if (ext.CompareTo("prg") == 0)
				return "<prg>" + compname + "</prg>";
			else if (ext.CompareTo("sys") == 0)
				return "<sys>" + compname + "</sys>";
			else
				return null;
		}

		/// <summary>
		/// The reply lists the requested component first, then every SYS, PRG, MOD and FILES entry
		/// of its manifest, each reduced by extract to its bare name. Unlike the other replies,
		/// this body is not wrapped in a message element.
		/// </summary>
		public string transviewmanifest(string loc, string compname)
		{
			string reply = "<?xml version ='1.0'?>";
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(loc);
			XmlElement root = doc.DocumentElement;
			reply += "<viewmanifest>";
			reply += componenttype(compname);
			XmlNodeList nodes = root.ChildNodes;
			foreach (XmlNode node in nodes)
			{
				if (node.Name.CompareTo("SYS") == 0)
				{
					foreach (XmlNode child in node.ChildNodes)
					{
						string name = extract(child.InnerText);
						reply = reply + "<sys>" + name + "</sys>";
					}
				}
				if (node.Name.CompareTo("PRG") == 0)
				{
					foreach (XmlNode child in node.ChildNodes)
					{
						string name = extract(child.InnerText);
						reply = reply + "<prg>" + name + "</prg>";
					}
				}
				if (node.Name.CompareTo("MOD") == 0)
				{
					foreach (XmlNode child in node.ChildNodes)
					{
						string name = extract(child.InnerText);
						reply = reply + "<mod>" + name + "</mod>";
					}
				}
				if (node.Name.CompareTo("FILES") == 0)
				{
					foreach (XmlNode child in node.ChildNodes)
					{
						string name = extract(child.InnerText);
						reply = reply + "<file>" + name + "</file>";
					}
				}
			}
			reply += "</viewmanifest>";
			return reply;
		}
	}
}
