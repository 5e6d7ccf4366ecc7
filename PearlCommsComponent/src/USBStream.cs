/*
 * Carries the IPort byte stream over a HID device chosen by serial number. The constructor lists
 * matching devices with their product ID and serial. The Open setter then finds the device whose
 * serial equals UserRequestedSerialNumber, opens a read handle and a write handle, and starts a
 * one-shot poll timer. Each timer tick runs ReadUSB on a thread-pool thread, which moves input
 * reports into RxQueue and restarts the timer, while the caller's thread drains RxQueue through
 * ReadLength and Read. Write cuts outgoing bytes into 63-byte pieces and sends each as an output
 * report, holding the TxQueue lock that CloseUSBInterface also takes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Timers;
using System.IO;

namespace PearlCommsComponent
{
    /// <summary>
    /// One listed device: its product ID and the serial string read when the list was built.
    /// </summary>
    class PearlDevice
    {
        public int ProductID;
        public string SerialNo;
    }

    public class USBStream : IPort
    {
        /// <summary>
        /// Serial that both open methods must match exactly. It also picks the product ID they look
        /// for, through ConnectedPearls.
        /// </summary>
        public string UserRequestedSerialNumber { get; set; }

        readonly DeviceManagement MyDeviceManagement = new DeviceManagement();
        Hid MyHid = new Hid();

        private bool myReadDeviceDetected;
        private bool myWriteDeviceDetected;
        /// <summary>
        /// Set by Close and cleared by StartTimers; while it is set, ReadUSB does not restart the
        /// poll timer.
        /// </summary>
        private bool myClosed;
        private string myDevicePathName;

        private SafeFileHandle ReadhidHandle;
        private SafeFileHandle WritehidHandle;
        private FileStream ReadfileStreamDeviceData;
        /// <summary>
        /// Elapsed runs on a thread-pool thread because no SynchronizingObject is set, so ReadUSB
        /// runs apart from the caller.
        /// </summary>
        private System.Timers.Timer USBPollingTimer;

        private const int HONEYWELL_VENDOR_ID = 0x10AC;

        private const int HID_REPORT_SIZE = 65;	// Includes report ID byte
        private byte[] inputReportBuffer;
        private byte[] outputReportBuffer;
        private Queue<byte[]> TxQueue;
        /// <summary>
        /// Filled on the timer thread and emptied on the caller's thread, which is why it is a
        /// concurrent queue.
        /// </summary>
        private ConcurrentQueue<byte> RxQueue;
        /// <summary>
        /// Filled only from the constructor, so a device plugged in later is not listed and cannot
        /// be matched by serial.
        /// </summary>
        private List<PearlDevice> ConnectedPearls;

        public const string USBPortNamePrefix = "USB ";

        public USBStream()
        {
            inputReportBuffer = new byte[HID_REPORT_SIZE];
            outputReportBuffer = new byte[HID_REPORT_SIZE];
            TxQueue = new Queue<byte[]>();
            RxQueue = new ConcurrentQueue<byte>();
            ConnectedPearls = new List<PearlDevice>();
            this.myReadDeviceDetected = false;
            this.myWriteDeviceDetected = false;
            USBPollingTimer = new System.Timers.Timer(1);
            USBPollingTimer.Elapsed += new ElapsedEventHandler(USBPollingTimer_Elapsed);
            // Fires once per Start, so ReadUSB never runs twice at once; ReadUSB starts it again.
            USBPollingTimer.AutoReset = false;
            USBPollingTimer.Enabled = false;
            FindConnectedPearls();
        }

        /// <summary>
        /// Names each listed device as the prefix followed by its serial. Empty serials and serials
        /// holding the failure text from GetIndexedString are left out.
        /// </summary>
        public string[] GetUSBInterfaceList()
        {
            List<string> PortList = new List<string>();
            foreach (PearlDevice Pearl in ConnectedPearls)
            {
                if (!Pearl.SerialNo.Equals(string.Empty))
                {
                    if (!Pearl.SerialNo.Contains("Failed to get string"))
                    {
                        PortList.Add(USBPortNamePrefix + Pearl.SerialNo);
                    }
                }
            }
            return PortList.ToArray();
        }

        /// <summary>
        /// Reports open only when both handles were found. Setting true reruns the whole device
        /// search when either handle is missing. Setting false does nothing; closing goes through
        /// Close.
        /// </summary>
        public bool Open
        {
            get
            {
                if (myReadDeviceDetected && myWriteDeviceDetected)
                {
                    return true;
                }
                else
                    return false;
            }
            set
            {
                if (value)
                {
                    //Try to reopen
                    if (!myReadDeviceDetected || !myWriteDeviceDetected)
                    {
                        StartUSBInterface();
                    }
                }
                else
                {
                    //do nothing, just rely on Close();
                }
            }
        }

        public void Close()
        {
            myClosed = true;
            CloseUSBInterface();
        }

        /// <summary>
        /// Counts bytes received and not yet read; DataLink polls this before calling Read.
        /// </summary>
        public int ReadLength
        {
            get { return RxQueue.Count; }
        }

        /// <summary>
        /// A 130-byte buffer gives pieces of 63, 63 and 4 bytes, and a 126-byte buffer gives
        /// exactly two pieces of 63. An empty buffer queues nothing.
        /// </summary>
        public void Write(byte[] buffer)
        {
            byte[] temp = null;

            // Holds TxQueue until the reports are sent, so the timer thread's CloseUSBInterface
            // waits instead of closing the handle or clearing the queue mid-transmit.
            lock (TxQueue)
            {
                //need to break into 63 byte packets but must not exceed - HID_REPORT_SIZE = 65 bytes 
                //(2 report ID bytes + Max of 63 data bytes).
                for (int j = 0; j < buffer.Length; j += 63)
                {
                    if (j + 63 < buffer.Length)
                    {
                        temp = new byte[63];
                        Buffer.BlockCopy(buffer, j, temp, 0, 63);
                    }
                    else
                    {
                        temp = new byte[(buffer.Length - j)];
                        Buffer.BlockCopy(buffer, j, temp, 0, (buffer.Length - j));
                    }
                    TxQueue.Enqueue(temp);
                }
                TransmitBytes();
            }
        }

        /// <summary>
        /// Spins with no wait and no timeout until qty_bytes have been taken from RxQueue. DataLink
        /// passes ReadLength, so that many bytes are already queued.
        /// </summary>
        public byte[] Read(int qty_bytes)
        {
            byte[] rsp = new byte[qty_bytes];
            int i = 0;
            do
            {
                byte d;
                if (RxQueue.TryDequeue(out d))
                {
                    rsp[i] = d;
                    i++;
                }
            }
            while (i < qty_bytes);
            return rsp;
        }

        /// <summary>
        /// Leaves RxQueue untouched; only DataLink's own cache is discarded by its Flush.
        /// </summary>
        public void Flush()
        {

        }

        /// <summary>
        /// Received data comes from the poll timer, not from a serial event, so the handler is not
        /// stored.
        /// </summary>
        public void SetReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value)
        {
        }

        public void ClearReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value)
        {

        }

        /// <summary>
        /// Returns 0 when the serial is not listed. In that case the open methods match only a
        /// device whose product ID is 0.
        /// </summary>
        private int GetPIDFromSerialNumber(string SerialNumber)
        {
            foreach (var Pearl in ConnectedPearls)
                if (Pearl.SerialNo == SerialNumber)
                    return Pearl.ProductID;

            return 0;
        }
        /// <summary>
        /// Keeps printable characters and turns control characters into an empty string.
        /// </summary>
        private string ConvertByteToString(byte ByteToConvert)
        {
            char character = (char)ByteToConvert;
            if (Char.IsControl(character) != true)
                return character.ToString();
            else
                return "";
        }

        /// <summary>
        /// Runs under the TxQueue lock, so it never overlaps a Write. It stops polling before
        /// closing the handles, then empties both queues, dropping unread input and unsent pieces.
        /// </summary>
        private void CloseUSBInterface()
        {
            Debug.WriteLine("CloseUSBInterface");
            lock (TxQueue)
            {
                StopTimers();
                CloseReadCommunications();
                CloseWriteCommunications();
                // Drains at most the number of bytes that were queued when it started, and stops
                // early when a Read on the caller's thread has taken some. The poll timer is
                // already stopped, so none are added meanwhile.
                int qty = RxQueue.Count;
                int n = 0;
                do
                {
                    byte d;
                    if (RxQueue.TryDequeue(out d))
                        n++;
                    else
                        break;
                }
                while (n < qty);
                TxQueue.Clear();
            }
        }

        /// <summary>
        /// Opens the read side first. OpenReadFileHandle begins with CloseUSBInterface, which also
        /// closes the write handle, so the write side has to be opened after it. Polling starts
        /// only when both opens succeed.
        /// </summary>
        private bool StartUSBInterface()
        {
            Debug.WriteLine("StartUSBInterface");
            if (OpenReadFileHandle() && OpenWriteFileHandle())
            {
                StartTimers();
                return true;
            }
            else
                return false;
        }

        private void StopTimers()
        {
            USBPollingTimer.Stop();
        }

        private void StartTimers()
        {
            myClosed = false;
            USBPollingTimer.Start();
        }

        private void USBPollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ReadUSB();
        }

        private void ReadUSB()
        {
            // Stops the timer while reading, so elapsed events do not overlap. It restarts only
            // after the read loop ends, and not once Close has been called.
            USBPollingTimer.Stop();

            int BytesRead;
            StringBuilder DeviceData = new StringBuilder();
            for (int i = 0; i < inputReportBuffer.Length; i++) inputReportBuffer[i] = 0;

            // A read handle lost to an earlier error is reopened here. This runs the full device
            // search and also closes the write side, which TransmitBytes reopens on demand.
            if (!myReadDeviceDetected)
            {
                myReadDeviceDetected = OpenReadFileHandle();
            }
            if (myReadDeviceDetected)
            {
                if (ReadfileStreamDeviceData.CanRead)
                {
                    do
                    {
                        try
                        {
                            // A synchronous read of a HID handle returns one input report per
                            // call, so this loop keeps the timer thread reading until an exception
                            // or a zero-byte read.
                            BytesRead = ReadfileStreamDeviceData.Read(inputReportBuffer, 0, inputReportBuffer.Length);
                        }
                        catch (Exception Ex)
                        {
                            // On a read error the read side is closed and the loop ends. The next
                            // tick reopens it unless Close has been called.
                            Debug.WriteLine("StatusMsg", "Error in ReadUSB(). Message:- " + Ex.Message);
                            CloseReadCommunications();
                            break;
                        }
                        // Byte 1 holds the payload length and the payload starts at byte 3. The
                        // count is capped at 62 (65 − 3), so the copy stays inside the buffer.
                        // Example: a report with byte 1 = 5 enqueues bytes 3 to 7.
                        int count = Math.Min((int)inputReportBuffer[1], inputReportBuffer.Length - 3);
                        for (int i = 0; i < count; i++)
                        {
                            RxQueue.Enqueue(inputReportBuffer[i + 3]);
                        }
                    }
                    while (BytesRead > 0);
                }
                else
                {
                    CloseReadCommunications();
                }
            }

            if (!myClosed)
                USBPollingTimer.Start();

        }

        /// <summary>
        /// Called with the TxQueue lock held. Each piece becomes one 65-byte output report: byte 0
        /// is report ID 0, byte 1 holds the piece length, the piece starts at byte 2 and zeros
        /// follow. Example: a 4-byte piece fills bytes 2 to 5 and leaves bytes 6 to 64 zero.
        /// </summary>
        private void TransmitBytes()
        {
            //Bytes are contained in a queue after being passed here from a client. This data needs transmitting
            //via the USB interface.
            byte[] TempBytes;
            byte[] MessageToSend = new byte[HID_REPORT_SIZE];
            bool TransferSuccessful;
            for (int i = 0; i < HID_REPORT_SIZE; i++) MessageToSend[i] = 0;
            // When the write handle cannot be opened, the queued reports are dropped, so only the
            // missing ACK shows the failure.
            while (TxQueue.Count > 0)
            {
                if (!myWriteDeviceDetected)
                {
                    myWriteDeviceDetected = OpenWriteFileHandle();
                }
                if (myWriteDeviceDetected)
                {
                    TempBytes = TxQueue.Dequeue();
                    outputReportBuffer[0] = 0;
                    outputReportBuffer[1] = Convert.ToByte(TempBytes.Length);
                    Buffer.BlockCopy(TempBytes, 0, outputReportBuffer, 2, TempBytes.Length); 
                    for (int j = TempBytes.Length + 2; j < outputReportBuffer.Length; j++)
                        outputReportBuffer[j] = 0;

                    TransferSuccessful = MyHid.SendOutputReportViaControlTransfer(WritehidHandle, outputReportBuffer);
                }
                else
                {
                    TxQueue.Clear();
                }
            }
        }

        /// <summary>
        /// Walks the HID interface paths and records each device that has the vendor ID constant.
        /// For each one it reopens the path with the second OpenHandle argument true, reads the
        /// serial string and trims null characters. Each handle it opens is closed again. Any
        /// exception ends the scan and closes the interface.
        /// </summary>
        private void FindConnectedPearls()
        {
            string[] functionClassDeviceInterfacePathNames = new string[128];
            try
            {
                CloseUSBInterface();

                bool success;
                // **************************************************************
                // id for the HID Interface Class GUID
                // {4D1E55B2-F16F-11CF-88CB-001111000030}
                // **************************************************************
                Guid classGuid = new Guid(0x4D1E55B2, 0xF16F, 0x11CF, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

                // FindDeviceFromGuid takes the path array by ref, so the loop below is bounded by
                // the array it hands back.
                bool DeviceWasFound = MyDeviceManagement.FindDeviceFromGuid(classGuid, ref functionClassDeviceInterfacePathNames);

                if (DeviceWasFound)
                {
                    int MemberIndex = 0;
                    do
                    {
                        ReadhidHandle = MyHid.OpenHandle(functionClassDeviceInterfacePathNames[MemberIndex], false);
                        if (!ReadhidHandle.IsInvalid)
                        {
                            // The returned handle is valid, 
                            //so continue gathering information about the device.

                            MyHid.DeviceAttributes.Size = Marshal.SizeOf(MyHid.DeviceAttributes);
                            success = MyHid.GetAttributes(ReadhidHandle, ref MyHid.DeviceAttributes);
                            if (success)
                            {
                                if (MyHid.DeviceAttributes.VendorID == HONEYWELL_VENDOR_ID)
                                {
                                    myDevicePathName = functionClassDeviceInterfacePathNames[MemberIndex];
                                    PearlDevice pb = new PearlDevice();
                                    pb.ProductID = MyHid.DeviceAttributes.ProductID;

                                    ReadhidHandle.Close();
                                    ReadhidHandle = MyHid.OpenHandle(myDevicePathName, true);

                                    //Get the serial number
                                    string SerialNumber = GetIndexedString(ReadhidHandle, 3);
                                    ReadhidHandle.Close();

                                    //Removed characters from start and end of string
                                    SerialNumber = SerialNumber.Trim('\0');
                                    pb.SerialNo = SerialNumber;
                                    pb.ProductID = MyHid.DeviceAttributes.ProductID;
                                    ConnectedPearls.Add(pb);

                                }
                                else
                                {
                                    ReadhidHandle.Close();
                                }
                            }
                            else
                            {
                                ReadhidHandle.Close();
                            }
                        }
                        MemberIndex = MemberIndex + 1;
                    } while (!(MemberIndex == functionClassDeviceInterfacePathNames.Length));
                }
            }
            catch (Exception)
            {
                CloseUSBInterface();
            }
            return;
        }

        /// <summary>
        /// Closes everything first, then walks the interface paths for a device with the vendor ID
        /// constant, the product ID listed for UserRequestedSerialNumber and that exact serial. On
        /// a match it keeps the handle and wraps it in a synchronous FileStream of report size for
        /// ReadUSB; handles that do not match are closed. The search stops at the first match, and
        /// an exception closes the interface and returns false.
        /// </summary>
        private bool OpenReadFileHandle()
        {
            string[] functionClassDeviceInterfacePathNames = new string[128];
            try
            {
                myReadDeviceDetected = false;
                CloseUSBInterface();
                bool success;
                // **************************************************************
                // id for the HID Interface Class GUID
                // {4D1E55B2-F16F-11CF-88CB-001111000030}
                // **************************************************************
                Guid classGuid = new Guid(0x4D1E55B2, 0xF16F, 0x11CF, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

                bool DeviceWasFound = MyDeviceManagement.FindDeviceFromGuid(classGuid, ref functionClassDeviceInterfacePathNames);

                if (DeviceWasFound)
                {
                    int MemberIndex = 0;
                    do
                    {
                        ReadhidHandle = MyHid.OpenHandle(functionClassDeviceInterfacePathNames[MemberIndex], false);
                        if (!ReadhidHandle.IsInvalid)
                        {
                            // The returned handle is is valid, 
                            //so continue gathering information about the device.
                            
                            MyHid.DeviceAttributes.Size = Marshal.SizeOf(MyHid.DeviceAttributes);
                            success = MyHid.GetAttributes(ReadhidHandle, ref MyHid.DeviceAttributes);
                            if (success)
                            {
                                if (MyHid.DeviceAttributes.VendorID == HONEYWELL_VENDOR_ID &&
                                    MyHid.DeviceAttributes.ProductID == GetPIDFromSerialNumber(UserRequestedSerialNumber))
                                {
                                    // Reopens the matched path with the second argument true
                                    // before asking for its serial.
                                    ReadhidHandle.Close();
                                    ReadhidHandle = MyHid.OpenHandle(functionClassDeviceInterfacePathNames[MemberIndex], true);
                                    //Get the serial number
                                    string NewSerialNumber = GetIndexedString(ReadhidHandle, 3);
                                    //Removed characters from start and end of string
                                    NewSerialNumber = NewSerialNumber.Trim('\0');

                                    // A matching product ID alone does not pick a unit; only an
                                    // exact serial match keeps this handle.
                                    if (NewSerialNumber == UserRequestedSerialNumber)
                                    {
                                        Debug.WriteLine("Found Read device");
                                        myReadDeviceDetected = true;
                                        myDevicePathName = functionClassDeviceInterfacePathNames[MemberIndex];
                                        ReadfileStreamDeviceData = new System.IO.FileStream(ReadhidHandle, FileAccess.ReadWrite,
                                            HID_REPORT_SIZE, false);
                                        MyHid.FlushQueue(ReadhidHandle);
                                    }
                                    else
                                    {
                                        ReadhidHandle.Close();
                                    }
                                }
                                else
                                {
                                    myReadDeviceDetected = false;
                                    ReadhidHandle.Close();
                                }
                            }
                            else
                            {
                                ReadhidHandle.Close();
                            }
                        }
                        MemberIndex = MemberIndex + 1;
                    } while (!myReadDeviceDetected && !(MemberIndex == functionClassDeviceInterfacePathNames.Length));
                }
            }
            catch (Exception Ex)
            {
                Debug.WriteLine("OpenReadFileHandle() - " + Ex.Message);
                CloseUSBInterface();
                return false;
            }
            return myReadDeviceDetected;
        }

        /// <summary>
        /// Runs the same search as OpenReadFileHandle, but closes only the write side beforehand,
        /// so an open read side and its stream stay in place. The matched handle is kept for output
        /// reports and no stream is made.
        /// </summary>
        private bool OpenWriteFileHandle()
        {
            string[] functionClassDeviceInterfacePathNames = new string[128];
            try
            {
                myWriteDeviceDetected = false;
                CloseWriteCommunications();
                bool success;
                // **************************************************************
                // id for the HID Interface Class GUID
                // {4D1E55B2-F16F-11CF-88CB-001111000030}
                // **************************************************************
                Guid classGuid = new Guid(0x4D1E55B2, 0xF16F, 0x11CF, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30);

                bool DeviceWasFound = MyDeviceManagement.FindDeviceFromGuid(classGuid, ref functionClassDeviceInterfacePathNames);

                if (DeviceWasFound)
                {
                    int MemberIndex = 0;
                    do
                    {
                        WritehidHandle = MyHid.OpenHandle(functionClassDeviceInterfacePathNames[MemberIndex], false);
                        if (!WritehidHandle.IsInvalid)
                        {
                            // The returned handle is is valid, 
                            //so continue gathering information about the device.

                            MyHid.DeviceAttributes.Size = Marshal.SizeOf(MyHid.DeviceAttributes);
                            success = MyHid.GetAttributes(WritehidHandle, ref MyHid.DeviceAttributes);
                            if (success)
                            {
                                if (MyHid.DeviceAttributes.VendorID == HONEYWELL_VENDOR_ID &&
                                    MyHid.DeviceAttributes.ProductID == GetPIDFromSerialNumber(UserRequestedSerialNumber))
                                {
                                    WritehidHandle.Close();
                                    WritehidHandle = MyHid.OpenHandle(functionClassDeviceInterfacePathNames[MemberIndex], true);
                                    //Get the serial number
                                    string NewSerialNumber = GetIndexedString(WritehidHandle, 3);
                                    //Removed characters from start and end of string
                                    NewSerialNumber = NewSerialNumber.Trim('\0');

                                    if (NewSerialNumber == UserRequestedSerialNumber)
                                    {
                                        Debug.WriteLine("Found Write device");
                                        myWriteDeviceDetected = true;
                                        myDevicePathName = functionClassDeviceInterfacePathNames[MemberIndex];
                                        MyHid.FlushQueue(WritehidHandle);
                                    }
                                    else
                                    {
                                        WritehidHandle.Close();
                                    }
                                }
                                else
                                {
                                    myWriteDeviceDetected = false;
                                    WritehidHandle.Close();
                                }
                            }
                            else
                            {
                                WritehidHandle.Close();
                            }
                        }
                        MemberIndex = MemberIndex + 1;
                    } while (!myWriteDeviceDetected && !(MemberIndex == functionClassDeviceInterfacePathNames.Length));
                }
            }
            catch (Exception Ex)
            {
                Debug.WriteLine("OpenWriteFileHandle() - " + Ex.Message);
                CloseWriteCommunications();
                return false;
            }
            return myWriteDeviceDetected;
        }

        /// <summary>
        /// Closes the stream before the handle it wraps. The flag is cleared even when nothing was
        /// open, so ReadUSB and Open treat the read side as gone.
        /// </summary>
        private void CloseReadCommunications()
        {
            Debug.WriteLine("CloseReadCommunications");
            if (ReadfileStreamDeviceData != null)
            {
                ReadfileStreamDeviceData.Close();
            }

            if ((ReadhidHandle != null) && (!ReadhidHandle.IsInvalid))
            {
                ReadhidHandle.Close();
            }

            myReadDeviceDetected = false;
        }
        /// <summary>
        /// Clears the write flag whether or not a handle was open, so TransmitBytes reopens the
        /// write side on its next piece.
        /// </summary>
        private void CloseWriteCommunications()
        {
            Debug.WriteLine("CloseWriteCommunications");
            if ((WritehidHandle != null) && (!WritehidHandle.IsInvalid))
            {
                WritehidHandle.Close();
            }

            myWriteDeviceDetected = false;
        }

        /// <summary>
        /// Reads the string at index with a 50-character limit. On failure it returns a fixed text,
        /// which GetUSBInterfaceList filters out.
        /// </summary>
        private string GetIndexedString(SafeFileHandle hidHandle, int index)
        {
            bool success = false;
            string indexedString = null;
            int stringMaxLength = 50;

            // Get a String from the device based on its index.			

            success = MyHid.GetIndexedString(hidHandle, index, ref indexedString, stringMaxLength);

            if (success)
            {
                return indexedString;
            }
            else return "Failed to get string";



        }

    }
}
