using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PearlCommsComponent;
using Xunit;

namespace PearlComms.Tests
{
    /// <summary>
    /// One test a job of the library, through the serial line to the panel stand-in.
    /// </summary>
    [Collection("panel")]
    public class PanelJobTests
    {
        private readonly PanelFixture panel;

        public PanelJobTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        /// <summary>
        /// Splits the panel's printed text into lines. RemoveEmptyEntries drops the empty piece
        /// that would follow the last newline.
        /// </summary>
        private static string[] Lines(string text)
        {
            return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void IdentityGivesInfoVersionDetailsAndSerial()
        {
            // Builds the link by passing the controller to the PCLink constructor rather than
            // through Connect, so both ways of joining a port are used.
            var stream = new StreamController();
            stream.SetPort(PanelFixture.ComName);
            var pclink = new PCLink(stream);
            string info = "", details = "";
            double version = 0;
            char draft = ' ';
            byte[] serial = null;

            Assert.True(pclink.GetInfo(ref info));
            Assert.Equal("Fire panel stand-in (v1.07A)", info);
            // GetInfo also sets BlockSize: 512 for this panel with no node routing, against 510
            // for a routed node and 256 for a 1.06 panel in the other tests.
            Assert.Equal(512, pclink.BlockSize);
            Assert.True(pclink.GetVersion(ref version, ref draft));
            Assert.Equal(1.07, version);
            Assert.Equal('A', draft);
            Assert.True(pclink.GetDetailedVersionInfo(ref details));
            Assert.Equal("Firmware v1.07A · serial 1000001 · panel 0", details);
            Assert.True(pclink.PanelSerialNumber(ref serial));
            // The serial comes back as four big-endian bytes. For example, 1000001 is 0x000F4241,
            // giving 00 0F 42 41.
            Assert.Equal(new byte[] { 0x00, 0x0F, 0x42, 0x41 }, serial);
        }

        [Fact]
        public void PanelFilesAreReadWrittenListedMovedAndRemoved()
        {
            var pclink = panel.Connect();
            File.WriteAllText(panel.OnDrive("FILES/a.txt"), "alpha");
            File.WriteAllText(panel.OnDrive("FILES/b.txt"), "bravo!");
            bool exists = false;
            var entry = new PCLink.DirEntry();
            byte[] data = null;

            // Opening in "w+" mode creates the file. Writing "EY" at position 1 overwrites 'e' and
            // 'l', so "hello" becomes "hEYlo".
            Assert.True(pclink.FileOpen("0:\\FILES\\e.txt", "w+"));
            Assert.True(pclink.FileWrite(Encoding.ASCII.GetBytes("hello"), 5));
            Assert.True(pclink.FilePos(1));
            Assert.True(pclink.FileWrite(Encoding.ASCII.GetBytes("EY"), 2));
            // The file is opened again for reading without an explicit close first. Reading 10
            // bytes from position 3 returns only the 2 bytes left, "lo".
            Assert.True(pclink.FileOpen("0:\\FILES\\e.txt", "r"));
            Assert.True(pclink.FilePos(3));
            Assert.True(pclink.FileRead(ref data, 10));
            Assert.True(pclink.FileClose());
            Assert.Equal("lo", Encoding.ASCII.GetString(data));
            Assert.Equal("hEYlo", File.ReadAllText(Path.Combine(panel.Drive, "FILES/e.txt")));

            Assert.True(pclink.FileExists("0:\\FILES\\a.txt", ref exists));
            Assert.True(exists);
            Assert.True(pclink.FileExists("0:\\FILES\\none.txt", ref exists));
            Assert.False(exists);
            Assert.True(pclink.FileAttrib("0:\\FILES\\b.txt", "+r"));
            Assert.True(pclink.GetFileStatus("0:\\FILES\\b.txt", ref entry));
            // b.txt holds "bravo!", 6 bytes. The +r attribute shows as 'r' in the first of the six
            // attribute characters.
            Assert.Equal(6, entry.size);
            Assert.Equal("r-----", entry.attrib);

            var listed = new List<string>();
            // Passing true on the first call starts the listing, and later calls continue it. The
            // loop ends when GetDirEntry returns false, and the entries are expected in name
            // order.
            for (bool first = true; pclink.GetDirEntry("0:\\FILES\\*.txt", ref entry, first); first = false)
                listed.Add(entry.filename + " " + entry.size + " " + entry.attrib);
            Assert.Equal(new[] { "a.txt 5 ------", "b.txt 6 r-----", "e.txt 5 ------" }, listed);

            Assert.True(pclink.CreateFolder("0:\\FILES\\SUB"));
            // Traces the steps: a.txt is copied to SUB/c.txt, renamed to d.txt and moved into SUB,
            // and then c.txt is deleted. SUB ends up holding only d.txt, with a.txt's "alpha".
            Assert.True(pclink.Copy("0:\\FILES\\a.txt", "0:\\FILES\\SUB\\c.txt"));
            Assert.True(pclink.FileRename("0:\\FILES\\a.txt", "0:\\FILES\\d.txt"));
            Assert.True(pclink.Move("0:\\FILES\\d.txt", "0:\\FILES\\SUB\\d.txt"));
            Assert.True(pclink.DeleteFile("0:\\FILES\\SUB\\c.txt"));
            Assert.Equal(new[] { "d.txt" }, Directory.GetFiles(Path.Combine(panel.Drive, "FILES/SUB")).Select(Path.GetFileName));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(panel.Drive, "FILES/SUB/d.txt")));
            Assert.False(File.Exists(Path.Combine(panel.Drive, "FILES/a.txt")));

            Assert.True(pclink.CreateFolder("0:\\FILES\\EMPTY"));
            Assert.True(Directory.Exists(Path.Combine(panel.Drive, "FILES/EMPTY")));
            Assert.True(pclink.RemoveFolder("0:\\FILES\\EMPTY"));
            Assert.False(Directory.Exists(Path.Combine(panel.Drive, "FILES/EMPTY")));
            // RemoveBranch deletes FILES even though it still holds files and SUB, unlike
            // RemoveFolder, which is only used here on an empty folder.
            Assert.True(pclink.RemoveBranch("0:\\FILES"));
            Assert.False(Directory.Exists(Path.Combine(panel.Drive, "FILES")));
            Assert.False(pclink.Aborted());
        }

        [Fact]
        public void FileTransferSendsAndReadsBackSeveralBlocksWithProgress()
        {
            var pclink = panel.Connect();
            string info = "";
            Assert.True(pclink.GetInfo(ref info));
            // Three full blocks and a short one, with DLE bytes that the framing must double.
            byte[] data = new byte[3 * pclink.FileWriteMaxSize + 100];
            // The fixed seed makes the data the same on every run.
            new Random(7).NextBytes(data);
            for (int i = 0; i < data.Length; i += 50)
                data[i] = 0x10;
            string src = Path.Combine(panel.Folder, "send.bin"), back = Path.Combine(panel.Folder, "back.bin");
            File.WriteAllBytes(src, data);
            var bar = new ProgressBar();
            var updater = new RecordingUpdater();
            var xfer = new FileTransfer(bar, pclink) { Updater = updater };

            Assert.True(xfer.Send(src, "0:\\UPGRADE\\send.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(panel.Drive, "UPGRADE/send.bin")));
            Assert.Equal(data.Length, bar.Value);
            Assert.Equal("Data sent 1624/1624", updater.Steps.Last());
            // The updater's recorded steps are checked by count and by the last entry only.
            Assert.Equal(5, updater.Steps.Count);

            Assert.True(xfer.Read("0:\\UPGRADE\\send.bin", back));
            Assert.Equal(data, File.ReadAllBytes(back));
            Assert.Equal(data.Length, bar.Maximum);
            // Transferred counts both directions: the send and the read-back each add data.Length.
            Assert.Equal(2 * data.Length, xfer.Transferred());
        }

        [Fact]
        public void ControlCommandsAndConsoleTextReachThePanel()
        {
            var pclink = panel.Connect();
            // Drops text left from earlier tests so only this test's lines are compared.
            panel.TakeOutput();

            Assert.True(pclink.HardReset());
            Assert.True(pclink.NetworkHardReset());
            Assert.True(pclink.ApplyConfigChanges());
            Assert.True(pclink.RefreshLicenceInfo());
            Assert.True(pclink.RefreshLogo());
            Assert.True(pclink.StartLIBUpgrade("0:\\UPGRADE\\lib.hex"));
            Assert.True(pclink.SuspendLoopPolling());
            Assert.True(pclink.ResumeLoopPolling());
            // Each command makes the panel print exactly one line, in the order sent.
            Assert.Equal(new[] { "hard reset", "network hard reset in 4000 ms", "apply config changes", "refresh licence info",
                "refresh logo", "start LIB upgrade 0:\\UPGRADE\\lib.hex", "loop polling suspended", "loop polling resumed" },
                Lines(panel.TakeOutput()));

            pclink.SendConsole("\rFlashULD 0:\\UPGRADE\\lib.hex\r");
            // The panel answers console text without an ACK, so the test polls the printed text
            // until "console" appears.
            Assert.Contains("console FlashULD 0:\\UPGRADE\\lib.hex", panel.WaitForOutput("console"));
        }

        [Fact]
        public void NetworkSyncQueuesReportsAndResetsUnderBothSetsOfNames()
        {
            var pclink = panel.Connect();
            int nodes = 0;
            byte[] map = null, list = null;
            Assert.True(pclink.RefreshNodeList());
            Assert.True(pclink.SyncRefreshNodes());
            Assert.True(pclink.FetchNodeList(ref nodes, ref map));
            Assert.Equal(1, nodes);
            // The fixture adds node 3, so the 16-byte map has bit 3 set in its first byte (1 << 3
            // = 0x08) and zeros elsewhere.
            Assert.Equal(new byte[] { 0x08 }.Concat(new byte[15]), map);
            Assert.True(pclink.SyncNodeList(ref list));
            Assert.Equal(map, list);

            string name = "";
            int status = 0, done = 0, total = 0;
            SyncProgressData data = null;
            // Each query reads the panel's current sync state. The asserts below show the state
            // advancing by one file per progress query.
            Func<string> progress = () =>
            {
                Assert.True(pclink.GetSyncProgress(ref name, ref status, ref done, ref total));
                return string.Format("{0} {1} {2}/{3}", name, status, done, total);
            };
            Assert.True(pclink.NetSyncAdd("0:\\a.cfg"));
            Assert.True(pclink.SyncAddFilePath("0:\\b.cfg"));
            Assert.True(pclink.NetSyncAdd("0:\\c.cfg"));
            // Deleting c.cfg leaves two queued files, a.cfg and b.cfg, which gives the total of 2.
            Assert.True(pclink.NetSyncDelete("0:\\c.cfg"));
            Assert.Equal("0:\\a.cfg 1 0/2", progress());
            Assert.True(pclink.SyncProgress(ref data));
            Assert.Equal("0:\\b.cfg True 1/2", string.Format("{0} {1} {2}/{3}", data.file_path, data.in_progress, data.done, data.total));
            // Once both files are done, the name is empty and the status is 0 while the count
            // reads 2/2.
            Assert.Equal(" 0 2/2", progress());
            Assert.True(pclink.ClearNetSyncStats());
            Assert.Equal("0:\\a.cfg 1 0/2", progress());
            Assert.True(pclink.SyncClearCounters());
            Assert.Equal("0:\\a.cfg 1 0/2", progress());
            // Stopping clears the queue, so the counts drop to 0/0 rather than resetting to 0/2 as
            // the two clear calls do.
            Assert.True(pclink.NetSyncStop());
            Assert.Equal(" 0 0/0", progress());
            Assert.True(pclink.NetSyncAdd("0:\\a.cfg"));
            // Runs the stop again under its other name to show it behaves the same way.
            Assert.True(pclink.SyncStop());
            Assert.Equal(" 0 0/0", progress());
        }

        [Fact]
        public void FrontPanelShowsKeysAndLoopPollingOnDisplayAndLeds()
        {
            var pclink = panel.Connect();
            byte[] leds = null, row = null;
            int height = 0;
            Assert.True(pclink.SendKey(5));
            Assert.True(pclink.SuspendLoopPolling());
            Assert.True(pclink.ReadLEDs(ref leds));
            // Bit 1 of the first LED byte is set while loop polling is suspended and clear after
            // resume. The second LED byte holds the last key.
            Assert.Equal(2, leds[0] & 2);
            Assert.Equal(5, leds[1]);
            // The display rows are fixed-width, so the text is compared after trailing padding is
            // trimmed.
            Assert.True(pclink.ReadBitmapRow(ref row, ref height, 1));
            Assert.Equal(4, height);
            Assert.Equal("Last key 5", Encoding.ASCII.GetString(row).TrimEnd());

            Assert.True(pclink.ResumeLoopPolling());
            Assert.True(pclink.ReadBitmapRow(ref row, ref height, 2));
            Assert.Equal("Loop polling on", Encoding.ASCII.GetString(row).TrimEnd());
            Assert.True(pclink.ReadLEDs(ref leds));
            Assert.Equal(0, leds[0] & 2);
        }

        [Fact]
        public void EventLogReadsBackTheEventsSent()
        {
            var pclink = panel.Connect();
            var info = new LogInfo();
            byte[] record = null;
            Assert.True(pclink.GetLogInfo(ref info));
            // The event log is shared with other tests, so new records are located relative to
            // this count.
            int before = info.TotalRecords;

            Assert.True(pclink.SendZoneEvent(0x0101, 1, 7));
            Assert.True(pclink.SendDeviceEvent(0x0202, 1, 2, 300, 4));
            Assert.True(pclink.GetLogInfo(ref info));
            Assert.Equal(before + 2, info.TotalRecords);
            Assert.Equal(16, info.RecordSize);
            Assert.True(pclink.GetLogEntry(before, ref record));
            // The zone event's fields are laid out big-endian: code 0x0101 as 01 01, 1 as 00 01, 7
            // as 00 07.
            Assert.Equal(new byte[] { 1, 1, 0, 1, 0, 7, 0 }, record.Take(7));
            Assert.True(pclink.SetLogEntryIndex(before + 1));
            Assert.True(pclink.GetNextLogEntry(ref record));
            // The device event packs code 02 02, zone 00 01, a one-byte 2, 300 as 01 2C and a
            // one-byte 4.
            Assert.Equal(new byte[] { 2, 2, 0, 1, 2, 1, 0x2C, 4, 0 }, record.Take(9));
            // Reading past the last record returns false.
            Assert.False(pclink.GetNextLogEntry(ref record));
        }

        [Fact]
        public void ControlEventsCarryTheirFieldsToThePanel()
        {
            var pclink = panel.Connect();
            panel.TakeOutput();
            Assert.True(pclink.SendControlEvent(0x0A0B, new byte[] { 1, 2, 3 }));
            Assert.True(pclink.SendZoneEvent(0x0C, 1, 2, 0x0304));
            Assert.True(pclink.SendCommand(0x0D));
            Assert.True(pclink.SendCommand(0x0E, 1, 2));
            Assert.True(pclink.SendCommand(0x0F, 1, 2, 0x0345, 6));
            // The byte widths depend on the overload. SendCommand with four arguments sends 2 and
            // 6 as single bytes and 0x0345 as two, while SendZoneEvent sends each of 1, 2 and
            // 0x0304 as two bytes.
            Assert.Equal(new[] { "control event 0A 0B 01 02 03", "control event 00 0C 00 01 00 02 03 04", "control event 00 0D",
                "control event 00 0E 00 01 00 02", "control event 00 0F 00 01 02 03 45 06" }, Lines(panel.TakeOutput()));
        }

        [Fact]
        public void RoutingWrapsForANodeOrOneBroadcastAndKeepOpenHoldsThePort()
        {
            var pclink = panel.Connect();
            panel.TakeOutput();
            string info = "";
            // Setting a node routes each call to node 3. The wrapping takes 2 bytes of each block,
            // so BlockSize drops from 512 to 510.
            pclink.NodeID = 3;
            Assert.True(pclink.GetInfo(ref info));
            Assert.Equal("Fire panel stand-in (v1.07A) (Panel 3)", info);
            Assert.Equal(510, pclink.BlockSize);
            Assert.True(pclink.HardReset());
            pclink.NodeID = 0;
            // BroadcastNext applies to one transaction only: the first GetInfo below is broadcast
            // and the second goes out plain.
            pclink.BroadcastNext();
            Assert.True(pclink.GetInfo(ref info));
            Assert.True(pclink.GetInfo(ref info));
            Assert.Equal(new[] { "node 3: get info", "node 3: hard reset", "broadcast: get info", "get info" }, Lines(panel.TakeOutput()));

            pclink.KeepOpen = true;
            // With KeepOpen set, the port stays open after the call. Clearing KeepOpen closes it.
            Assert.True(pclink.GetInfo(ref info));
            Assert.True(pclink.Port.Open);
            pclink.KeepOpen = false;
            Assert.False(pclink.Port.Open);
        }
    }
}
