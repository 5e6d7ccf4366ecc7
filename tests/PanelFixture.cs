using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PanelStub;
using PearlCommsComponent;
using Xunit;

namespace PearlComms.Tests
{
    /// <summary>
    /// Starts the serial-line and panel stand-ins once for the tests of the "panel" collection.
    /// The line is COM9 in a scratch folder that becomes the current folder, because Mono opens a
    /// port name as a path there.
    /// </summary>
    public class PanelFixture : IDisposable
    {
        public const string ComName = "COM9";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pearlcomms-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Drive;
        public readonly Panel Panel;
        private readonly StringBuilder printed = new StringBuilder();
        private readonly TextWriter output;
        private readonly SerialLine line;

        public PanelFixture()
        {
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
            Drive = Path.Combine(Folder, "drive");
            output = TextWriter.Synchronized(new StringWriter(printed));
            Panel = new Panel(Drive, output);
            Panel.Nodes.Add(3);
            line = new SerialLine(ComName);
            new Thread(() => Panel.Run(line.Input, line.Output)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A PCLink on the port that StreamController picks for the line, as a caller joins them.
        /// </summary>
        public PCLink Connect()
        {
            var pclink = new PCLink();
            pclink.Port = new StreamController().SetPort(ComName);
            return pclink;
        }

        /// <summary>
        /// What the panel printed since the last call.
        /// </summary>
        public string TakeOutput()
        {
            lock (output)
            {
                string text = printed.ToString();
                printed.Clear();
                return text;
            }
        }

        /// <summary>
        /// Waits for the panel to print text, for input it answers without an ACK.
        /// </summary>
        public string WaitForOutput(string text)
        {
            string seen = "";
            for (int tries = 0; tries < 100 && !seen.Contains(text); tries++)
            {
                Thread.Sleep(20);
                seen += TakeOutput();
            }
            return seen;
        }

        public string OnDrive(string path)
        {
            string local = Path.Combine(Drive, path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            return local;
        }

        public void Dispose()
        {
            line.Dispose();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("panel")]
    public class PanelCollection : ICollectionFixture<PanelFixture>
    {
    }

    /// <summary>
    /// Records what a worker reports; IsInterrupted turns true after StopAfter step updates, as
    /// when Stop is pressed during a transfer.
    /// </summary>
    public class RecordingUpdater : IProgressWorker
    {
        public readonly List<string> Steps = new List<string>();
        public int StopAfter = int.MaxValue;

        public void OnFinished() { Steps.Add("finished"); }
        public string GetDialogInfo() { return ""; }
        public void OnUpdateStatusMessage(string message) { Steps.Add(message); }
        public void RecordStepXofY(string label, int stepNo, int totalSteps) { Steps.Add(string.Format("{0} {1}/{2}", label, stepNo, totalSteps)); }
        public void UpdateIndeterminateStep(string description) { Steps.Add(description); }
        public bool IsInterrupted() { return Steps.Count >= StopAfter; }
    }
}
