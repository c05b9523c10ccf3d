using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace ClientApp
{
    /// <summary>
    /// Every message built here goes out through the ClientSend queue.
    /// </summary>
    public class XmlTrans
    { // translates UI calls into XML messages
        private ClientSend cs = null;
        private UserInterface f = null;
        public XmlTrans(ClientSend cs, UserInterface f)
        {
            this.f = f;
            this.cs = cs;
        }

        /**
         * xmltranslator(String s, String type)
         * Passes to the appropriate translation module depending on type of message to be built.
         * */

        public void xmltranslator(String s, String type)
        {
            String msg = null;
            // The loop always runs once, because the return after the switch ends it on the first
            // pass.
            while (true)
            {
                // An unknown type matches no case, so nothing is queued.
                switch (type)
                {
                    case ("viewmanifest"): msg = vtranslate(s);
                        cs.putinQ(cs.stringtobyte(msg));
                        break;
                    case ("download"): msg = dtranslate(s);
                        cs.putinQ(cs.stringtobyte(msg));
                        break;
                    case ("upload"): uploadtranslate(s);
                        break;
                    case ("refresh"): msg = refresh();
                        cs.putinQ(cs.stringtobyte(msg));
                        break;
                }
              return;
            }
        }

        /**
         * refresh()
         * Creates a message of type 'refresh' to get a full list of components on remote server.
         * */

        public String refresh()
        {
            return "<?xml version='1.0'?>" + "<message>" + "<type>refresh</type>" + "</message>";
        }

        /**
         * dtranslate(String s)
         * Creates a message of type 'download' to get a file from remote server onto local machine.
         * */

        public String dtranslate(String s)
        {
            // The component name is joined into the XML as it is, so a name containing '<' or '&'
            // changes the message structure.
            return "<?xml version='1.0'?>" + "<message>" + "<type>download</type>" + "<component>" + s +"</component></message>";
        }

        /**
         * vtranslate(String s)
         * Creates a message of type viewmanifest to get names of files in the given component.
         * */

        public String vtranslate(String s)
        {
            return "<?xml version='1.0' ?>" + "<message>" + "<type>viewmanifest</type>" + "<component>" + s + "</component></message>";
        }

        /**
         * makemanifest(String name, String[] complist)
         * Creates a message of type newmanifest to make a new manifest file to contain the list of files in the given component to be uploaded to the remote server.
         * */

        public void makemanifest(string name, string[] complist)
        {
            String msg = "<?xml version='1.0' ?>" + "<message>";
            msg = msg + "<component>" + name + "</component>";
            int ndx;
            string ext;
            foreach (string e in complist)
            {
                // A name with no dot gives -1 here, so the whole name becomes the extension and
                // the entry falls through to a plain file element.
                ndx = e.LastIndexOf(".");
                ext = e.Substring(ndx + 1, e.Length - ndx - 1);
                // The extension check is an exact, case-sensitive match, so "MOD" is listed as a
                // plain file.
                if (ext.CompareTo("mod") == 0) msg = msg + "<mod>" + e + "</mod>";
                else if (ext.CompareTo("prg") == 0) msg = msg + "<prg>" + e + "</prg>";
                else if (ext.CompareTo("sys") == 0) msg = msg + "<sys>" + e + "</sys>";
                else msg = msg + "<file>" + e + "</file>";
            }
            msg = msg + "</message>";

            // Send message of type 'newmanifest' followed by the message holding the file list of the new manifest.
            cs.putinQ(cs.stringtobyte("<?xml version='1.0'?>" + "<message>" + "<type>newmanifest</type>" + "</message>"));
            cs.putinQ(cs.stringtobyte(msg));
        }

        /**
         * uploadtranslate(String s)
         * Sends a message of type 'upload' with the name and size of the file at path s, then its binary data in blocks, then an 'uploadcomplete' message.
         * */

        public void uploadtranslate(string s)
        {
            try
            {
                FileInfo fileinfo = new FileInfo(s);
                using (FileStream fs = new FileStream(fileinfo.FullName, FileMode.Open))
                {
                    String fname = fileinfo.Name;
                    long size = fileinfo.Length;
                    // The header carries the byte count before any block is queued, so the server
                    // can check the blocks it receives against it.
                    cs.putinQ(cs.stringtobyte("<?xml version='1.0' ?>" + "<message>" + "<type>upload</type>" + "<file>" + fname + "</file>" + "<size>" + fileinfo.Length.ToString() + "</size>" + "</message>"));
                    BinaryReader br = new BinaryReader(fs);
                    Byte[] block;
                    // A zero-length file sends no data blocks, only the upload header and then the
                    // completion message.
                    while (size > 0)
                    {
                        // Each pass takes 1024 off the remaining count; a 2500-byte file gives
                        // blocks of 1024, 1024 and 452 (the last read asks for size + 1024 = 452).
                        size = size - 1024;
                        if (size > 0) block = (br.ReadBytes(1024));
                        else block = (br.ReadBytes((int)size + 1024));
                        cs.putinQ(block);
                    }
                    cs.putinQ(cs.stringtobyte("<?xml version ='1.0'?>" + "<message>" + "<uploadcomplete>" + "</uploadcomplete>" + "</message>"));
                }
            }
            catch (IOException e) { MessageBox.Show("No file with this name exists !\n Use Browse option.....{0}", e.Message); }
        }
        

    }
}
