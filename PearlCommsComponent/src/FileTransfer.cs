/*
 * Copies whole files to and from the device through PCLink, one bounded chunk at a time, and moves
 * a progress bar and an optional IProgressWorker as it goes. Every PCLink call sits in a loop that
 * repeats it until it succeeds or an abort is seen. FileOpen records the path and mode that
 * FileWrite and FileRead reuse to reopen and reseek after a failed chunk. FileClose also closes
 * the link. file_pos tracks the device-side position, so a seek is sent only when a chunk does not
 * follow the previous one.
 */
using System.IO;
using System.Windows.Forms;

namespace PearlCommsComponent
{
    public class FileTransfer
    {
        /// <summary>
        /// Running byte count across transfers; only ClearTransferred resets it.
        /// </summary>
        private int transferred = 0;
        private int file_pos = 0;
        private PCLink pclink = null;
        private ProgressBar progress = null;
        private IProgressWorker _updater = null;
        private string current_filepath;
        private string current_mode;

        public IProgressWorker Updater
        {
            get
            {
                return _updater;
            }
            set { _updater = value; }
        }

        public FileTransfer(ProgressBar prog_bar,PCLink pclink)
        {
            this.pclink = pclink;
            progress = prog_bar;
        }

        /// <summary>
        /// Returns false when the local file is missing. The whole file is read into memory before
        /// sending.
        /// </summary>
        public bool Send(string srcfilepath,string dstfilepath)
        {
            if (Aborted()) return false;
            if (progress != null)
                progress.Value = 0;
            if (!File.Exists(srcfilepath))
                return false;
            byte[] bytes = File.ReadAllBytes(srcfilepath);
            using (MemoryStream mstream = new MemoryStream(bytes))
            {
                return Send(mstream, dstfilepath);
            }

        }
        public bool Send(Stream stm, string dstfilepath)
        {
            if (Aborted()) return false;
            if (progress!=null)
            {
                progress.Value = 0;
                progress.Maximum = (int)stm.Length;
            }
            bool exists = false;
            // When the target already exists, its read-only attribute is cleared before the file
            // is opened for writing.
            if (FileExists(dstfilepath, ref exists))
            {
                if (exists)
                    FileAttrib(dstfilepath, "-r");
            }
            int cnt = 0;
            if (FileOpen(dstfilepath, "w+"))
            {
                byte[] bfr = new byte[pclink.FileWriteMaxSize];
                int l;
                // Each chunk's device offset is the stream position before the read. With a
                // 512-byte chunk size, the second chunk is written at offset 512.
                while ((l = stm.Read(bfr, 0, bfr.Length)) > 0)
                {
                    if (!FileWrite(bfr, (int)stm.Position-l, l))
                        return false;
                    if (progress != null)
                        progress.Value += l;
                    if (_updater != null)
                    {
                        cnt += l;
                        _updater.UpdateIndeterminateStep("Sending data "+string.Format("{0}/{1}",cnt,stm.Length));
                    }
                }
            }
            // FileClose runs even when the open did not succeed, and its result decides the return
            // value.
            if (!FileClose())
                return false;
            if (progress != null)
                progress.Value = progress.Maximum;
            if (_updater != null)
            {
                _updater.UpdateIndeterminateStep("Data sent " + string.Format("{0}/{1}", cnt, stm.Length));
            }
            return true;
        }

        /// <summary>
        /// The remote size from GetFileStatus only sets the progress maximum. The loop stops on the
        /// first null chunk or the first chunk shorter than FileReadMaxSize. Example: with 200-byte
        /// chunks, a 450-byte file reads 200, 200 and 50. A 400-byte file needs a third read that
        /// comes back empty or null.
        /// </summary>
        public bool Read(string srcfilepath, string dstfilepath)
        {
            if (Aborted()) return false;
            if (progress != null)
                progress.Value = 0;
            PCLink.DirEntry entry;
            entry = new PCLink.DirEntry();
            if (!GetFileStatus(srcfilepath, ref entry))
            {
                return false;
            }
            if (progress != null) progress.Maximum = entry.size;
            // File.Create empties an older local file, so none of its bytes stay behind.
            using (FileStream stm = File.Create(dstfilepath))
            {
                if (FileOpen(srcfilepath, "r"))
                {
                    int l = 0;
                    do
                    {
                        byte[] bfr = null;
                        // The local stream position equals the bytes written so far, and it serves
                        // as the remote offset.
                        if (!FileRead(ref bfr, (int)stm.Position, pclink.FileReadMaxSize))
                            return false;
                        if (bfr == null )
                        {
                            break;
                        }
                        l = bfr.Length;
                        if (l > 0)
                        {
                            stm.Write(bfr, 0, l);
                            if (progress!=null)
                                progress.Value += l;
                        }
                    } while (l==pclink.FileReadMaxSize);
                }
                if (!FileClose())
                    return false;
            }
            if (progress != null) progress.Value = progress.Maximum;
            return true;
        }

        /// <summary>
        /// Repeats the status query until it succeeds; only an abort ends the loop early.
        /// </summary>
        private bool GetFileStatus(string filepath, ref PCLink.DirEntry entry)
        {
            if (Aborted()) return false;
            while (!pclink.GetFileStatus(filepath, ref entry))
            {
                if (Aborted()) return false;
            }
            if (Aborted()) return false;
            return true;
        }

        /// <summary>
        /// The path and mode are stored before the abort check, so a later reopen in FileWrite or
        /// FileRead uses them. A successful open resets file_pos to 0.
        /// </summary>
        public bool FileOpen(string filepath, string mode)
        {
            current_filepath = filepath;
            current_mode = mode;
            if (Aborted()) return false;
            while (!pclink.FileOpen(filepath, mode))
            {
                if (Aborted()) return false;
            }
            if (Aborted()) return false;
            file_pos = 0;
            return true;
        }

        private bool FileExists(string filepath, ref bool exists)
        {
            if (Aborted()) return false;
            while (!pclink.FileExists(filepath, ref exists))
            {
                if (Aborted()) return false;
            }
            if (Aborted()) return false;
            return true;
        }

        public bool FileAttrib(string filepath, string mode)
        {
            if (Aborted()) return false;
            while (!pclink.FileAttrib(filepath, mode))
            {
                if (Aborted()) return false;
            }
            if (Aborted()) return false;
            return true;
        }

        /// <summary>
        /// Seeks only when pos differs from file_pos. When a write fails, it reopens the file,
        /// turning w+ into w and keeping any other mode, seeks back to pos and retries the same
        /// chunk. file_pos advances by the whole buffer length, while transferred advances by len.
        /// </summary>
        public bool FileWrite(byte[] b,int pos, int len)
        {
            if (Aborted()) return false;
            if (pos != file_pos)
            {
                while (!pclink.FilePos(pos))
                {
                    if (Aborted()) return false;
                }
                file_pos = pos;
            }
            if (Aborted()) return false;
            while (!pclink.FileWrite(b, len))
            {
                if (Aborted()) return false;
                // Reopen file to avoid write failures that occur 4 times in 100
                if (!FileOpen(current_filepath, current_mode == "w+" ? "w" : current_mode))
                {
                    return false;
                }
                while (!pclink.FilePos(pos))
                {
                    if (Aborted()) return false;
                }
            }
            if (Aborted()) return false;
            file_pos += b.Length;
            transferred += len;
            return true;
        }
        /// <summary>
        /// Uses the same retry scheme as FileWrite but reopens with the mode unchanged. b is
        /// replaced by the chunk PCLink returns, and both counters advance by its length.
        /// </summary>
        public bool FileRead(ref byte[] b, int pos, int len)
        {
             if (Aborted()) return false;
             if (pos != file_pos)
            {
                while (!pclink.FilePos(pos))
                {
                    if (Aborted()) return false;
                }
                file_pos = pos;
            }
             if (Aborted()) return false;
            while (!pclink.FileRead(ref b, len))
            {
                if (Aborted()) return false;
                // Reopen file to avoid read failures
                if (!FileOpen(current_filepath, current_mode))
                {
                    return false;
                }
                while (!pclink.FilePos(pos))
                {
                    if (Aborted()) return false;
                }
            }
            if (Aborted()) return false;
            file_pos += b.Length;
            transferred += b.Length;
            return true;
        }

        /// <summary>
        /// pclink.Close runs only after the device confirms the close.
        /// </summary>
        public bool FileClose()
        {
            if (Aborted()) return false;
            while (!pclink.FileClose())
            {
                if (Aborted()) return false;
            }
            if (Aborted()) return false;
            pclink.Close();
            return true;
        }

        public int Transferred()
        {
            return transferred;
        }

        public void ClearTransferred()
        {
            transferred = 0;
        }
        /// <summary>
        /// Closes the link as soon as an abort is seen, so no later step leaves the port open. A
        /// Stop pressed on the Updater aborts the link here.
        /// </summary>
        private bool Aborted()
        {
            if (_updater != null && _updater.IsInterrupted())
                pclink.Abort();
            if (pclink.Aborted())
            {
                pclink.Close();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Clears the abort flag on the link, so later steps are not cut short at their first
        /// Aborted check.
        /// </summary>
        private void ClearAbort()
        {
            pclink.ClearAbort();
        }
    }
}
