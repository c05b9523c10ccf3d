/*
 * Drives the client's window against the running server, with both sharing ServerTests.folder as
 * the working folder. Each test first writes component files into the Components tree, then opens
 * a window with connect, which returns once the initial view lists a chosen item. It then presses
 * buttons and waits, through ServerTests.waitfor, for the server's replies to appear in the lists
 * or on disk. Files must exist before connecting, because the component list only fills at connect
 * or on Refresh.
 */
using System;
using System.IO;
using System.Linq;
using ClientApp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's window against the server started from its own Main, both in the
    /// server's working folder, which is the client's working folder too.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Reading ServerTests.folder for the first time runs its initializer, so this is also what
        /// starts the server; for example, components("Files", "a.1.txt") gives
        /// folder\Components\Files\a.1.txt.
        /// </summary>
        static string components(params string[] parts)
        {
            return Path.Combine(ServerTests.folder, "Components", Path.Combine(parts));
        }

        static byte[] addfile(string name)
        {
            // 3000 bytes is more than one 1024-byte block, so a file of this size cannot fit in a
            // single message.
            byte[] data = new byte[3000];
            // Seeding with the name's length makes the content repeatable, and names of the same
            // length get identical bytes.
            new Random(name.Length).NextBytes(data);
            File.WriteAllBytes(components("Files", name), data);
            return data;
        }

        static UserInterface connect(string waitforitem)
        {
            // The constructor does the whole handshake, and Show raises Load, which starts the
            // receiving thread.
            UserInterface ui = new UserInterface();
            ui.Show();
            // Waiting for a known item means the initial view has arrived before the test goes on.
            Assert.True(ServerTests.waitfor(() => ui.complist.Items.Contains(waitforitem)));
            return ui;
        }

        static void select(UserInterface ui, string item)
        {
            // The list allows several selections, so each call adds to the selection; an item that
            // is not listed gives index -1, which SetSelected rejects with an exception.
            ui.complist.SetSelected(ui.complist.Items.IndexOf(item), true);
        }

        [Fact]
        public void ConnectListsTheServersComponentsAndFiles()
        {
            addfile("seen.1.txt");
            File.WriteAllText(components("Systems", "seen.1.sys.xml"), "<MANIFEST />");
            UserInterface ui = connect("seen.1.txt");
            // A manifest file's name shows without its .xml ending.
            Assert.Contains("seen.1.sys", ui.complist.Items.Cast<string>());
            ui.Close();
        }

        [Fact]
        public void RefreshRenewsTheList()
        {
            addfile("before.1.txt");
            UserInterface ui = connect("before.1.txt");
            // The rename happens behind the client's back, so only Refresh can show it.
            File.Move(components("Files", "before.1.txt"), components("Files", "after.1.txt"));
            ui.refresh.PerformClick();
            Assert.True(ServerTests.waitfor(() => ui.complist.Items.Contains("after.1.txt")));
            // This passes only because the receiving thread clears the component list before it
            // adds the new items.
            Assert.DoesNotContain("before.1.txt", ui.complist.Items.Cast<string>());
            ui.Close();
        }

        [Fact]
        public void UploadStoresTheFileUnderItsNextVersion()
        {
            string local = Path.Combine(HelperTests.newfolder(), "up.txt");
            byte[] data = new byte[2500];
            new Random(3).NextBytes(data);
            File.WriteAllBytes(local, data);
            // Because up.1.txt already exists, the upload is expected to be stored as version 2.
            addfile("up.1.txt");
            UserInterface ui = connect("up.1.txt");
            ui.path.Text = local;
            ui.upload.PerformClick();
            Assert.True(ServerTests.waitfor(() => ui.results.Items.Contains("up.2.txt")));
            Assert.Equal(data, File.ReadAllBytes(components("Files", "up.2.txt")));
            ui.Close();
        }

        [Fact]
        public void MakeManifestListsTheSelectedItems()
        {
            addfile("part.1.txt");
            File.WriteAllText(components("Modules", "part.1.mod.xml"), "<MANIFEST />");
            UserInterface ui = connect("part.1.txt");
            select(ui, "part.1.txt");
            select(ui, "part.1.mod");
            // The path box doubles as the new component's name; "whole.prg" comes back as
            // whole.1.prg.
            ui.path.Text = "whole.prg";
            ui.make.PerformClick();
            // The refresh is queued after the make request on the same send queue, so the server
            // gets it second.
            ui.refresh.PerformClick();
            Assert.True(ServerTests.waitfor(() => ui.complist.Items.Contains("whole.1.prg")));
            string manifest = File.ReadAllText(components("Programs", "whole.1.prg.xml"));
            Assert.Contains("part.1.txt", manifest);
            Assert.Contains("part.1.mod", manifest);
            ui.Close();
        }

        [Fact]
        public void ViewManifestShowsItsEntries()
        {
            File.WriteAllText(components("Modules", "shown.1.mod.xml"),
                "<MANIFEST><FILES><FILENAME>.\\\\Components\\\\Files\\\\listed.1.txt</FILENAME></FILES></MANIFEST>");
            UserInterface ui = connect("shown.1.mod");
            select(ui, "shown.1.mod");
            ui.view.PerformClick();
            Assert.True(ServerTests.waitfor(() => ui.results.Items.Contains("listed.1.txt")));
            ui.Close();
        }

        [Fact]
        public void DownloadWritesEveryFileOfTheComponentAndWhatItLists()
        {
            byte[] inner = addfile("inner.1.txt"), outer = addfile("outer.1.txt");
            File.WriteAllText(components("Modules", "inner.1.mod.xml"),
                "<MANIFEST><FILES><FILENAME>.\\\\Components\\\\Files\\\\inner.1.txt</FILENAME></FILES></MANIFEST>");
            File.WriteAllText(components("Programs", "outer.1.prg.xml"),
                "<MANIFEST><MOD><COMPONENT>.\\\\Components\\\\Modules\\\\inner.1.mod</COMPONENT></MOD>" +
                "<FILES><FILENAME>.\\\\Components\\\\Files\\\\outer.1.txt</FILENAME></FILES></MANIFEST>");
            // The program lists a module, which lists its own file, so a download has to follow
            // the nesting.
            UserInterface ui = connect("outer.1.prg");
            select(ui, "outer.1.prg");
            ui.download.PerformClick();
            Assert.True(ServerTests.waitfor(() => ui.results.Items.Contains("outer.1.txt")));
            // Downloads land in the working folder, which is the server's folder.
            Assert.Equal(inner, File.ReadAllBytes(Path.Combine(ServerTests.folder, "inner.1.txt")));
            Assert.Equal(outer, File.ReadAllBytes(Path.Combine(ServerTests.folder, "outer.1.txt")));
            ui.Close();
        }

        [Fact]
        public void ExitClosesTheConnectionAndTheServerGoesOn()
        {
            addfile("stay.1.txt");
            UserInterface ui = connect("stay.1.txt");
            // Closing queues the exit message; the server then closes the first connection, and
            // readmessage returns null, which ends the receiving thread.
            ui.Close();
            Assert.True(ui.recvt.Join(5000));
            // A fresh connect afterwards shows the server still accepts clients.
            connect("stay.1.txt").Close();
        }
    }
}
