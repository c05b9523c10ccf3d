/*
 * Copies a file by way of Base64: ReadFile loads the whole source file into memory and encodes it,
 * and WriteFile decodes that string into a newly created or truncated file. Both methods use the
 * one shared stream field, which OpenForRead or OpenForWrite sets, so their calls must not
 * overlap. Main runs this for srce.txt into dest.txt.
 */
namespace Project4Helpers
{
    internal class FileEncoder
    {
        public bool OpenForRead(string fileName)
        {
            try
            {
                fs = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        public string ReadFile(string fileName)
        {
            if(OpenForRead(fileName))
            {
                // The buffer is sized to the whole file, and the int casts limit it to
                // int.MaxValue bytes.
                byte[] _bytes = new byte[fs.Length];
                fs.Read(_bytes, 0, (int)fs.Length);
                string EncodedBinary = System.Convert.ToBase64String(_bytes, 0, (int)fs.Length);
                fs.Close();
                return EncodedBinary;
            }
            // An empty result means the open failed; WriteFile then decodes it to zero bytes and
            // leaves dest.txt empty.
            return "";
        }
        public bool OpenForWrite(string fileName)
        {
            try
            {
                fs = System.IO.File.Open(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        public bool WriteFile(string fileName, string EncodedBinary)
        {
            if (OpenForWrite(fileName))
            {
                if (EncodedBinary != null)
                {
                  byte[] _bytes = System.Convert.FromBase64String(EncodedBinary);
                  fs.Write(_bytes, 0, _bytes.Length);
                  fs.Close();
                  return true;
                }
            }
            // A null input still leaves an empty file behind, because OpenForWrite has already
            // created it.
            if (fs != null)
                fs.Close();
            return false;
        }
        [System.STAThread]
        static void Main(string[] args)
        {
            FileEncoder encoder = new FileEncoder();
            string EncodedBinary = encoder.ReadFile("srce.txt");
            // Only encodings under 10000 characters are printed.
            if(EncodedBinary.Length < 10000)
                System.Console.Write("\n  {0}\n\n  {1}\n\n", "Encoded file contents:", EncodedBinary);
            encoder.WriteFile("dest.txt", EncodedBinary);
        }
        System.IO.FileStream fs = null;
    }
}
