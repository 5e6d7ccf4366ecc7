using System.Collections.Generic;
using System.IO;
using System.Linq;
using PearlCommsComponent;
using Xunit;

namespace PearlComms.Tests
{
    /// <summary>
    /// A port that records what is written and answers each write with the next scripted bytes.
    /// </summary>
    public class ScriptedPort : IPort
    {
        public readonly List<byte> Written = new List<byte>();
        public readonly Queue<byte[]> Replies = new Queue<byte[]>();
        /// <summary>
        /// Holds the current reply. Each Write replaces it with the next reply, if one is queued,
        /// and Read hands it back whole.
        /// </summary>
        private byte[] pending = new byte[0];

        public bool Open { get; set; }
        public int ReadLength { get { return pending.Length; } }

        public void Write(byte[] buffer)
        {
            Written.AddRange(buffer);
            if (Replies.Count > 0)
                pending = Replies.Dequeue();
        }

        /// <summary>
        /// Returns the whole reply at once, whatever count is asked for, and empties it so the next
        /// Read without a new write gets nothing.
        /// </summary>
        public byte[] Read(int qty_bytes)
        {
            byte[] read = pending;
            pending = new byte[0];
            return read;
        }

        public void Flush() { pending = new byte[0]; }
        public void SetReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value) { }
        public void ClearReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value) { }
        public void Close() { Open = false; }
    }

    public class DataLinkRuleTests
    {
        // 01 10 02 framed: DLE STX, the DLE doubled, DLE ETX, CRC-16 (0x1021, seed 0) 0x2755.
        private static readonly byte[] Frame = { 0x10, 0x02, 0x01, 0x10, 0x10, 0x02, 0x10, 0x03, 0x27, 0x55 };
        private static readonly byte[] Ack = { 0x10, 0x06 }, Nak = { 0x10, 0x15 };

        [Fact]
        public void FramesDleBytesAndFailsOnBadCrcNakOrSilence()
        {
            var port = new ScriptedPort();
            var link = new DataLink(null) { Port = port, TimeOut = 200 };
            byte[] payload = { 0x01, 0x10, 0x02 }, resp = null;

            port.Replies.Enqueue(Ack.Concat(Frame).ToArray());
            Assert.True(link.Transact(payload, ref resp));
            // After a reply with a good CRC, the link writes its frame and then an ACK.
            Assert.Equal(Frame.Concat(Ack), port.Written);
            Assert.Equal(payload, resp);

            byte[] badCrc = Frame.ToArray();
            badCrc[9] ^= 1;
            port.Written.Clear();
            port.Replies.Enqueue(Ack.Concat(badCrc).ToArray());
            Assert.False(link.Transact(payload, ref resp));
            // A bad CRC makes the link answer with a NAK, and Transact fails.
            Assert.Equal(Frame.Concat(Nak), port.Written);

            port.Replies.Enqueue(Nak);
            Assert.False(link.Send(payload));
            // The first Send fails on the queued NAK. The second gets no reply at all and fails
            // once TimeOut passes.
            Assert.False(link.Send(payload));
        }
    }

    [Collection("panel")]
    public class PanelRuleTests
    {
        private readonly PanelFixture panel;

        public PanelRuleTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        [Fact]
        public void OldPanelKeepsSmallBlocksAndANodeOffTheNetworkTimesOut()
        {
            var pclink = panel.Connect();
            string info = "", details = "";
            // The version is changed on the shared panel, so the finally block restores 1.07 for
            // the other tests even if an assert fails.
            panel.Panel.Version = "1.06";
            try
            {
                Assert.True(pclink.GetInfo(ref info));
                Assert.Equal(256, pclink.BlockSize);
                Assert.False(pclink.GetDetailedVersionInfo(ref details));
            }
            finally
            {
                panel.Panel.Version = "1.07";
            }

            panel.TakeOutput();
            pclink.NodeID = 9;
            // A short TimeOut limits how long the test waits for an answer that never comes.
            pclink.DataLink.TimeOut = 300;
            Assert.False(pclink.GetInfo(ref info));
            Assert.Contains("node 9: not on the network", panel.TakeOutput());
        }

        [Fact]
        public void FileTransferReplacesAReadOnlyFileAndStopsWhenInterrupted()
        {
            var pclink = panel.Connect();
            string src = Path.Combine(panel.Folder, "new.mot");
            File.WriteAllText(src, "new firmware");
            File.WriteAllText(panel.OnDrive("RO/fw.mot"), "old firmware, longer");
            Assert.True(pclink.FileAttrib("0:\\RO\\fw.mot", "+r"));
            var xfer = new FileTransfer(null, pclink);
            // The target is read-only, yet Send still replaces it. The new content is shorter than
            // the old, so the check also shows nothing of the old tail is left.
            Assert.True(xfer.Send(src, "0:\\RO\\fw.mot"));
            Assert.Equal("new firmware", File.ReadAllText(Path.Combine(panel.Drive, "RO/fw.mot")));

            File.WriteAllBytes(src, new byte[10 * pclink.FileWriteMaxSize]);
            // Once two steps are recorded, IsInterrupted returns true. The send stops with exactly
            // two blocks written and leaves the link marked aborted.
            xfer.Updater = new RecordingUpdater { StopAfter = 2 };
            Assert.False(xfer.Send(src, "0:\\RO\\big.bin"));
            Assert.True(pclink.Aborted());
            Assert.Equal(2 * pclink.FileWriteMaxSize, new FileInfo(Path.Combine(panel.Drive, "RO/big.bin")).Length);
        }
    }
}
