/*
 * Stand-in for the serial cable between the PC and the panel: a null-modem pair of
 * pseudo-terminals made by socat. One end is linked as the COM name (Mono opens "COM7" as
 * ./COM7), the other as the same name with ".panel" added, which the panel stand-in opens by
 * its path. socat keeps the pair up while the PC closes and reopens its end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PanelStub
{
    public class SerialLine : IDisposable
    {
        private readonly Process socat;

        /// <summary>
        /// The panel's end of the line, opened twice: Mono's FileStream keeps one buffer for reads
        /// and writes, and on a stream that can't seek it writes the bytes read back out.
        /// </summary>
        public readonly Stream Input, Output;

        public SerialLine(string comName)
        {
            string panelEnd = comName + ".panel";
            File.Delete(comName);
            File.Delete(panelEnd);
            socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", comName, panelEnd)) { UseShellExecute = false });
            for (int tries = 0; !(File.Exists(comName) && File.Exists(panelEnd)); tries++)
            {
                if (tries == 100 || socat.HasExited)
                    throw new IOException("socat did not make the line " + comName);
                Thread.Sleep(50);
            }
            Input = new FileStream(panelEnd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Output = new FileStream(panelEnd, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }

        public void Dispose()
        {
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit();
            Input.Close();
            Output.Close();
        }
    }
}
