/*
 * Converts a file's bytes to a Base64 string and writes such a string back to a file as bytes. The
 * open methods set the shared fs field, which the read or write method then uses and closes. Open
 * failures are swallowed and come back as false or an empty string. Main round-trips srce.txt
 * through Base64 into dest.txt.
 */
using System;
using System.IO;

namespace Project4Helpers
{
  class FileEncoder
  {
    FileStream fs = null;

    public bool OpenForRead(string fileName){
            try{
            fs = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            return true;
            }
            catch(Exception)
                        {
                            return false;
            }
    }
    public string ReadFile(string fileName)
        {
            if (OpenForRead(fileName))
            {
                byte[] buffer = new byte[fs.Length];
                fs.Read(buffer, 0, (int)(fs.Length));
                string EncodedBinary = Convert.ToBase64String(buffer, 0, (int)fs.Length);
                fs.Close();
                return EncodedBinary;
            }
            // An empty file also yields an empty string, so callers cannot tell it from a failed
            // open.
            return "";
        }

      public bool OpenForWrite(string fileName)
        {
          try
          {
              fs = File.Open(fileName, FileMode.Create, FileAccess.Write);
                return true;
          }
          catch (Exception)
          {
              return false;
          }
        }

       public bool WriteFile(string fileName, string EncodedBinary)
        {
          bool result = false;
          // A null string still leaves the file created and truncated by FileMode.Create, and the
          // method returns false.
          if(OpenForWrite(fileName) && EncodedBinary != null)
            {
              // convert the Base64 string back to its bytes
              byte[] buffer = Convert.FromBase64String(EncodedBinary);
              // now write that to file
              fs.Write(buffer, 0, buffer.Length);
                result = true;
            }
            if (fs != null)
              fs.Close();
            return result;
        }
  // test stub declared here
   [STAThread]
    static void Main(string[] args) 
    { 
        // Encoding srce.txt file to EncodedBinary string

        FileEncoder fe1 = new FileEncoder();
        string EncodedBinary = fe1.ReadFile("srce.txt");
        // Base64 turns each 3 bytes into 4 characters, so printing stops once the source nears
        // 7500 bytes.
        if(EncodedBinary.Length < 10000)   // just in case the file is 2 GB !
          Console.Write("\n  {0}\n\n  {1}\n\n", 
                         "Encoded file contents:",
                         EncodedBinary);

        // Decoding EncodedBinary to dest.txt file

        fe1.WriteFile("dest.txt", EncodedBinary);
    }
  }
}
