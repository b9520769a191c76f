/*
 * Tests the connection library: importing .rdp files and building them back, parsing host:port
 * addresses, saving and loading the list and noticing when another writer changes the synced file,
 * moving a legacy library into the synced folder, the folder-path helpers, and rebuilding history
 * from log lines. Each test runs in fresh folders from TempFolders. RdpFileWith writes .rdp files
 * under Root, and Stored compares connections without their Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Rensavia.Tests
{
    public class ConnectionLibraryTests : TempFolders
    {
        string RdpFileWith(string name, params string[] lines)
        {
            // The file name without ".rdp" becomes the imported connection's Name.
            string path = Path.Combine(Root, name + ".rdp");
            // TempFolders only names Root, so the folder is created here before anything is
            // written into it.
            Directory.CreateDirectory(Root);
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void ImportedRdpFileBuildsBackToTheSameEntry()
        {
            string path = RdpFileWith("Office PC",
                "full address:s:pc.example.com:3390", "username:s:alice", "domain:s:CORP",
                "redirectclipboard:i:0", "redirectprinters:i:1", "drivestoredirect:s:*", "administrative session:i:1",
                "gatewayhostname:s:gw.example.com", "gatewayusagemethod:i:2", "promptcredentialonce:i:0");

            var c = RdpFile.Parse(path).Conn;

            // The domain and username combine into CORP\alice, and the port 3390 is kept because
            // it is not the default.
            Assert.Equal(("Office PC", "pc.example.com", 3390, @"CORP\alice"), (c.Name, c.Host, c.Port, c.UserName));
            // redirectclipboard 0 turns the clipboard off. redirectprinters 1 and drivestoredirect
            // * turn printers and drives on, and administrative session 1 sets Admin.
            Assert.Equal((false, true, true, true), (c.Clipboard, c.Printers, c.Drives, c.Admin));
            // gatewayusagemethod 2 comes back as GatewayBypassLocal true, and promptcredentialonce
            // 0 comes back as GatewaySameCreds false.
            Assert.Equal(("gw.example.com", true, false), (c.GatewayHost, c.GatewayBypassLocal, c.GatewaySameCreds));

            // Build's text is split on '\n' into lines and written as a new file, so the round
            // trip goes through disk the same way an import does.
            var again = RdpFile.Parse(RdpFileWith("Office PC", RdpFile.Build(c).Split('\n'))).Conn;
            // Each parse makes a new Id, so Stored blanks the Id before comparing.
            Assert.Equal(Stored(c), Stored(again));
        }

        [Fact]
        public void RdpFileWithoutUsableAddressIsRefused()
        {
            // A file with no full address and a file whose port 70000 is above 65535 both throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => RdpFile.Parse(RdpFileWith("none", "username:s:alice")));
            Assert.Throws<InvalidDataException>(() => RdpFile.Parse(RdpFileWith("badport", "full address:s:pc.example.com:70000")));
        }

        [Fact]
        public void AddressesParseAsTheDialogsAndImportTakeThem()
        {
            string host; int port;
            // The address is trimmed, and the two-argument overload gives a bare host the port
            // 3389.
            Assert.True(Connection.TryParseAddress(" srv ", out host, out port));
            Assert.Equal(("srv", 3389), (host, port));
            // The three-argument overload takes the default port as its second argument and strips
            // the brackets from an IPv6 host.
            Assert.True(Connection.TryParseAddress("[fe80::1]:2222", 22, out host, out port));
            Assert.Equal(("fe80::1", 2222), (host, port));
            // An IPv6 address without brackets is taken whole as the host, not split at its last
            // colon, and it gets the default port.
            Assert.True(Connection.TryParseAddress("fe80::1", 22, out host, out port));
            Assert.Equal(("fe80::1", 22), (host, port));
            // A port of 0, a port that is not a number and an empty host are all refused.
            Assert.False(Connection.TryParseAddress("srv:0", out host, out port));
            Assert.False(Connection.TryParseAddress("srv:x", out host, out port));
            Assert.False(Connection.TryParseAddress(":3389", out host, out port));

            // The address written back carries brackets and only a port that is not the default.
            var v6 = new Connection { Protocol = "SSH", Host = "fe80::1", Port = 2222 };
            Assert.Equal("[fe80::1]:2222", v6.Address);
            // With PROXMOX, port 22 is left out of the address, so 22 counts as that protocol's
            // default.
            Assert.Equal("srv", new Connection { Protocol = "PROXMOX", Host = "srv", Port = 22 }.Address);
        }

        [Fact]
        public void LibraryIsSavedLoadedAndNoticesAnotherWriter()
        {
            var a = new Connection { Name = "A", Host = "a.example.com", Group = "Office" };
            var b = new Connection { Name = "B", Protocol = "SSH", Host = "b.example.com", Port = 22, ParentId = a.Id };
            Store.Save(new List<Connection> { a, b });
            // The store's own save does not count as a change on disk.
            Assert.False(Store.ChangedOnDisk);

            var loaded = Store.Load();
            // The list order is kept, and ParentId still links B under A.
            Assert.Equal(new[] { a.Id, b.Id }, loaded.Select(c => c.Id));
            Assert.Equal(("B", "SSH", 22, a.Id), (loaded[1].Name, loaded[1].Protocol, loaded[1].Port, loaded[1].ParentId));
            Assert.False(Store.ChangedOnDisk);

            // Another PC writes the synced file.
            File.WriteAllText(Paths.Connections, "[]");
            // The write time is moved a minute ahead so that it differs from the time the store
            // last saw.
            File.SetLastWriteTimeUtc(Paths.Connections, DateTime.UtcNow.AddMinutes(1));
            Assert.True(Store.ChangedOnDisk);
            // Load picks up the new content and resets ChangedOnDisk.
            Assert.Empty(Store.Load());
            Assert.False(Store.ChangedOnDisk);

            File.WriteAllText(Paths.Connections, "{ not json");
            // Unreadable JSON loads as an empty list instead of throwing.
            Assert.Empty(Store.Load());
        }

        [Fact]
        public void LegacyLibraryMovesToTheSyncedFolderOnce()
        {
            File.WriteAllText(Paths.LegacyConnections, "[{\"Name\":\"Old\",\"Host\":\"old.example.com\"}]");
            Paths.MigrateConnections();
            Assert.Equal("Old", Store.Load().Single().Name);
            Assert.False(File.Exists(Paths.LegacyConnections));
            // The legacy file is renamed with a ".moved-to-documents" suffix rather than deleted.
            Assert.True(File.Exists(Paths.LegacyConnections + ".moved-to-documents"));

            // A second legacy file never overwrites a library that is already synced.
            File.WriteAllText(Paths.LegacyConnections, "[]");
            Paths.MigrateConnections();
            Assert.Equal("Old", Store.Load().Single().Name);
        }

        [Fact]
        public void FolderPathsAsRenameAndDeleteUseThem()
        {
            // Normalize trims each segment and drops the empty ones, so input made only of slashes
            // and spaces becomes "".
            Assert.Equal("Office/Lab", Folders.Normalize("/Office/ Lab /"));
            Assert.Equal("", Folders.Normalize(" / "));
            // A top-level folder has "" as its parent, and the leaf of a single segment is the
            // segment itself.
            Assert.Equal(("A/B", ""), (Folders.Parent("A/B/C"), Folders.Parent("A")));
            Assert.Equal(("B", "A"), (Folders.Leaf("A/B"), Folders.Leaf("A")));
            // IsIn ignores case, counts a folder as inside itself, and matches only whole
            // segments, so "Officer" is not in "Office".
            Assert.True(Folders.IsIn("office/Lab", "Office"));
            Assert.True(Folders.IsIn("Office", "office"));
            Assert.False(Folders.IsIn("Officer", "Office"));

            Folders.Save(new List<string> { "Office/Lab", "Home" });
            // Folders load back in the order they were saved.
            Assert.Equal(new[] { "Office/Lab", "Home" }, Folders.Load());
        }

        [Fact]
        public void HistoryIsBackfilledFromTheLog()
        {
            var rdp = new Connection { Name = "Desk", Host = "desk.example.com", Port = 3390 };
            var ssh = new Connection { Name = "Box", Protocol = "SSH", Host = "box.example.com", Port = 22 };
            // Lines are matched to connections by Address. "started" maps to connected, "exited
            // 255" and "reason=516" map to failed, and "reason=3" maps to ended. The line for
            // gone.example.com matches no connection and adds nothing.
            Log.Write("SSH " + ssh.Address + " started");
            Log.Write("SSH " + ssh.Address + " exited 255");
            Log.Write("Disconnected " + rdp.Address + " reason=3");
            Log.Write("Disconnected " + rdp.Address + " reason=516");
            Log.Write("Disconnected gone.example.com reason=3");

            Activity.BackfillFromLog(new List<Connection> { rdp, ssh });

            // The entries come out in log order.
            Assert.Equal(
                new[] { (ssh.Id, "connected"), (ssh.Id, "failed"), (rdp.Id, "ended"), (rdp.Id, "failed") },
                Activity.All.Select(e => (e.ConnId, e.Kind)));
            // Backfilling also writes history.json into the data folder.
            Assert.True(File.Exists(Path.Combine(Paths.Data, "history.json")));
        }

        // Every stored field but the Id, which each import makes anew.
        static string Stored(Connection c)
        {
            // The Id is blanked on a clone so that the connection passed in stays as it was.
            var copy = c.Clone();
            copy.Id = "";
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(copy);
        }
    }
}
