/*
 * Frames byte messages for a port and runs a send-then-reply exchange over it. Send wraps data as
 * DLE STX, then the payload with every DLE doubled, then DLE ETX and a two-byte checksum, high
 * byte first. It writes that frame and then waits for DLE ACK. ReadData parses a reply of the same
 * form and answers it with DLE ACK or DLE NAK. All input goes through Read, which hands out bytes
 * from a cached block and refills it by polling the port until the timeout. A set abort flag makes
 * every waiting step return true at once, so callers use Aborted to tell an abort from a real
 * success.
 */
using System.Diagnostics;

namespace PearlCommsComponent
{
    public class DataLink
    {
        private bool abort = false;
        private IPort port = null;
        private DataLinkClient client = null;
        private int block_size = 256;
        /// <summary>
        /// Milliseconds that Read waits for any byte to arrive before it fails; 5000 gives five
        /// seconds.
        /// </summary>
        private int time_out = 5000;
        /// <summary>
        /// Bytes already taken from the port but not yet handed out. read_buffer_index points at
        /// the next one, and Flush discards the rest by moving the index to the end.
        /// </summary>
        private byte[] read_buffer = new byte[0];
        private int read_buffer_index = 0;
        private Stopwatch sw = new Stopwatch();

        internal IPort Port
        {
            get { return port; }
            set { port = value; }
        }
        internal DataLinkClient Client
        {
            get { return client; }
            set { client = value; }
        }

        public DataLink(DataLinkClient data_link_client)
        {
            Client = data_link_client;
        }

        internal int BlockSize
        {
            get { return block_size; }
            set { block_size = value; }
        }
        internal int TimeOut
        {
            get { return time_out; }
            set { time_out = value; }
        }
        internal void Abort()
        {
            abort = true;
        }
        internal void ClearAbort()
        {
            abort = false;
        }

        /// <summary>
        /// Returns false when the request is not acknowledged or when the reply fails framing or
        /// checksum. resp is replaced only after a good reply.
        /// </summary>
        internal bool Transact(byte[] data, ref byte[] resp)
        {
            if (Send(data))
                return ReadData(ref resp);
            else
                return false;
        }

        enum Ascii
        {
            NUL = 0x00, // Null char
            SOH = 0x01, // Start of Heading
            STX = 0x02, // Start of Text
            ETX = 0x03, // End of Text
            EOT = 0x04, // End of Transmission
            ENQ = 0x05, // Enquiry
            ACK = 0x06, // Acknowledgment
            BEL = 0x07, // Bell
            BS = 0x08,  // Back Space
            TAB = 0x09, // Horizontal Tab
            LF = 0x0A,  // Line Feed
            VT = 0x0B,  // Vertical Tab
            FF = 0x0C,  // Form Feed
            CR = 0x0D,  // Carriage Return
            SO = 0x0E,  // Shift Out
            SI = 0x0F,  // Shift In
            DLE = 0x10, // Data Link Escape
            DC1 = 0x11, // Device Control 1 (oft. XON)
            DC2 = 0x12, // Device Control 2
            DC3 = 0x13, // Device Control 3 (oft. XOFF)
            DC4 = 0x14, // Device Control 4
            NAK = 0x15, // Negative Acknowledgement
            SYN = 0x16, // Synchronous Idle
            ETB = 0x17, // End of Transmit Block
            CAN = 0x18, // Cancel
            EM = 0x19,  // End of Medium
            SUB = 0x1A, // Substitute
            ESC = 0x1B, // Escape
            FS = 0x1C,  // File Separator
            GS = 0x1D,  // Group Separator
            RS = 0x1E,  // Record Separator
            US = 0x1F,  // Unit Separator
            SP = 0x20,  // Space
        }

        /// <summary>
        /// Skips bytes until a DLE, requires STX next, then unescapes the payload into a 512-byte
        /// buffer until DLE ETX. The checksum starts from STX and takes each payload byte once,
        /// unescaped, plus ETX, the same way CreateMessage builds it. Passing 512 bytes, a read
        /// timeout or a bad checksum returns false. A DLE followed by any byte other than DLE or
        /// ETX drops that byte without adding it to the checksum.
        /// </summary>
        private bool ReadData(ref byte[] resp)
        {
            if (abort) return true;
            byte c=0;
            do
            {
                if (!Read(ref c)) return false;
                if (abort) return true;
            } while (c != (byte)Ascii.DLE);

            if (!Read(ref c)) return false;
            if (c!=(byte)Ascii.STX) {
                return false;
            }
            if (abort) return true;
            bool eot_reached=false;
            ushort checksum;
            byte[] resp_buffer = new byte[512];
            int resp_len = 0;
            checksum = crc_16((byte)Ascii.STX, 0);
            while (!eot_reached)
            {
                if (!Read(ref c))
                    return false;
                if (abort) return true;
                if (c == (byte)Ascii.DLE)
                {
                    if (!Read(ref c)) return false;
                    if (abort) return true;
                    switch (c)
                    {
                        case (byte)Ascii.DLE:
                            if (resp_len >= resp_buffer.Length) return false;
                            resp_buffer[resp_len++] = c;
                            checksum = crc_16(c, checksum);
                            break;
                        case (byte)Ascii.ETX:
                            checksum = crc_16(c, checksum);
                            eot_reached = true;
                            break;
                    }
                }
                else
                {
                    if (resp_len >= resp_buffer.Length) return false;
                    resp_buffer[resp_len++] = c;
                    checksum = crc_16(c, checksum);
                }
            }
            byte crc1, crc2;
            if (!Read(ref c)) return false;
            crc1 = c;
            if (!Read(ref c)) return false;
            crc2 = c;
            if (abort) return true;
            // The two trailing bytes are compared high byte first, as CreateMessage writes them. A
            // mismatch is answered with NAK and the read fails.
            if ((crc1 << 8 | crc2) == checksum)
            {
                SendAck();
            }
            else
            {
                SendNak();
                return false;
            }
            if (abort) return true;
            // Copies only the resp_len bytes received, so resp has exactly the payload length; the
            // frame DLE STX DLE ETX gives an empty array.
            resp = new byte[resp_len];
            while (resp_len > 0)
            {
                resp[resp_len - 1] = resp_buffer[resp_len - 1];
                resp_len--;

            }
            return true;
        }
        private void SendNak()
        {
            byte[] b = new byte[2] { (byte)Ascii.DLE, (byte)Ascii.NAK };
            Write(b);
            Flush();
        }

        private void Write(byte[] buffer)
        {
            port.Open = true;
            port.Write(buffer);
        }

        private void SendAck()
        {
            byte[] b = new byte[2] { (byte)Ascii.DLE, (byte)Ascii.ACK };
            Write(b);
            Flush();
        }

        /// <summary>
        /// Folds one byte into the running 16-bit checksum. Both directions seed it with 0 and feed
        /// STX first, so sender and receiver compute the same value over STX, the unescaped payload
        /// and ETX.
        /// </summary>
        private ushort crc_16(byte c, ushort checksum)
        {
            ushort a = c;
            a ^= (ushort)(checksum >> 8);
            ushort b = (ushort)(a >> 4);
            a ^= b;
            b = (ushort)(a << 4);
            b ^= checksum;
            ushort d = (ushort)((a >> 3) ^ (b & 0xff));
            b = (ushort)(a << 5);
            a ^= b;
            return (ushort)((a & 0xff) | (d<<8));
        }

        /// <summary>
        /// Serves a cached byte when one is left. Otherwise it polls port.ReadLength and calls
        /// client.DoEvents on each pass. It fails when time_out ms pass, and returns true with data
        /// 0 when abort is set. When data arrives, every available byte becomes the new cache.
        /// </summary>
        private bool Read(ref byte data)
        {
            if (read_buffer_index < read_buffer.Length)
                data = read_buffer[read_buffer_index++];
            else
            {
                try
                {
                    sw.Restart();
                    data = 0;
                    while (port.ReadLength == 0)
                    {
                        if (sw.ElapsedMilliseconds > time_out)
                            return false;
                        if (abort) return true;
                        if (client!=null)
                            client.DoEvents();
                    }
                    read_buffer = port.Read(port.ReadLength);
                    read_buffer_index = 0;
                    data = read_buffer[read_buffer_index++];
                }
                finally
                {
                    sw.Stop();
                }
            }
            return true;
        }

        /// <summary>
        /// Flush first drops stale cached and port input, so WaitAck cannot match an old ACK. Flush
        /// also sets port.Open, which gives a closed port a chance to reopen before the Open check.
        /// </summary>
        internal bool Send(byte[] data)
        {
            if (port == null)
                return false;
            Flush();
            if (!port.Open) return false;
            WriteData(data);
            return WaitAck();
        }

        /// <summary>
        /// Bytes before the first DLE are skipped. Any byte after the DLE other than ACK, NAK
        /// included, counts as failure.
        /// </summary>
        private bool WaitAck()
        {
            byte c = 0;
            do
            {
                if (!Read(ref c)) return false;
                if (abort) return true;
            } while (c != (byte)Ascii.DLE);
            if (!Read(ref c)) return false;
            if (abort) return true;
            switch (c)
            {
                case (byte)Ascii.ACK:
                    return true;
                case (byte)Ascii.NAK:
                    break;
            }
            return false;
        }

        private void WriteData(byte[] buffer)
        {
            byte[] msg = CreateMessage(buffer);
            Write(msg);
        }

        /// <summary>
        /// The length is 2 for DLE STX, plus the payload, plus one per DLE, plus 2 for DLE ETX and
        /// 2 for the checksum. Example: payload 41 10 gives 6 + 2 + 1 = 9 bytes: 10 02 41 10 10 10
        /// 03, then the checksum's high and low bytes.
        /// </summary>
        private byte[] CreateMessage(byte[] buffer)
        {
            // Minimum length of message
            int length = 6 + buffer.Length;
            // Allow for special chars that need escape
            foreach (byte c in buffer)
                if (c == (byte)Ascii.DLE) length += 1;


            ushort checksum;

            byte[] result = new byte[length];

            result[0] = (byte)Ascii.DLE;
            result[1] = (byte)Ascii.STX;
            checksum = crc_16((byte)Ascii.STX, 0);
            int n = 2;
            foreach (byte c in buffer)
            {
                if (c == (byte)Ascii.DLE)
                {
                    result[n++] = (byte)Ascii.DLE;
                }
                result[n++] = c;
                checksum = crc_16(c, checksum);
            }
            result[n++] = (byte)Ascii.DLE;
            result[n++] = (byte)Ascii.ETX;
            checksum = crc_16((byte)Ascii.ETX, checksum);
            result[n++] = (byte)(checksum >> 8);
            result[n++] = (byte)(checksum & 0xff);

            return result;
        }

        /// <summary>
        /// Moving read_buffer_index to the end empties the cache without reallocating, so the next
        /// Read goes to the port.
        /// </summary>
        private void Flush()
        {
            if (port == null) return;
            port.Open = true;
            if (port.Open)
            {
                read_buffer_index = read_buffer.Length;
                port.Flush();
            }
        }

        internal void Close()
        {
            if (port == null) return;
            port.Open = false;
        }

        internal bool Aborted()
        {
            return abort;
        }

        /// <summary>
        /// Sends the text as ASCII bytes with no framing and no wait for an ACK.
        /// </summary>
        internal void Write(string data)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(data);
            Write( bytes);
        }
    }
}
