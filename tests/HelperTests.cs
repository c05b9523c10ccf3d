/*
 * Runs the helper assemblies' own entry points and checks their console output and their files.
 * runmain switches the process-wide working folder and Console.Out for the duration of one Main
 * call. The assembly attribute turns off parallel tests, since those switches, and the server's
 * working folder, are shared by every test.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class HelperTests
    {
        /** runs a part's own Main in a fresh working folder and returns what it printed */
        internal static string runmain(string assembly, string folder)
        {
            string cwd = Environment.CurrentDirectory;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Environment.CurrentDirectory = folder;
            Console.SetOut(output);
            try
            {
                // EntryPoint is the assembly's Main; it gets an empty argument array.
                Assembly.Load(assembly).EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restoring inside finally keeps a throwing Main from leaving the console
                // redirected or the folder changed.
                Console.SetOut(stdout);
                Environment.CurrentDirectory = cwd;
            }
            return output.ToString();
        }

        internal static string newfolder()
        {
            // A random name gives each caller a folder of its own.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Theory]
        [InlineData("002_Project4Helpers")]
        [InlineData("004_Project4Helpers")]
        public void FileEncoderCopiesSrceToDest(string assembly)
        {
            string folder = newfolder();
            byte[] srce = new byte[3000];
            new Random(8).NextBytes(srce);
            File.WriteAllBytes(Path.Combine(folder, "srce.txt"), srce);
            string output = runmain(assembly, folder);
            Assert.Contains(Convert.ToBase64String(srce), output);
            Assert.Equal(srce, File.ReadAllBytes(Path.Combine(folder, "dest.txt")));

            // With srce.txt gone, a second run is expected to leave dest.txt empty.
            File.Delete(Path.Combine(folder, "srce.txt"));
            runmain(assembly, folder);
            Assert.Empty(File.ReadAllBytes(Path.Combine(folder, "dest.txt")));
        }

        [Theory]
        [InlineData("003_XMLHandler")]
        [InlineData("005_XMLHandler")]
        public void XMLTestDecodesWhatItEncodes(string assembly)
        {
            string output = runmain(assembly, newfolder());
            Assert.Contains("Node Name: Message", output);
            Assert.Contains("Node Payload: This is the Element String", output);
            Assert.Contains("Attribute Name: Type\tAttribute Value: File Request", output);
            Assert.Contains("Attribute Name: Number\tAttribute Value: 1", output);
        }
    }
}
