using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;

namespace PearlCommsComponent
{
    /// <summary>
    /// All the different types of electrophysiology interfaces we can communicate with.
    /// </summary>
    public enum InterfaceType
    {
        USB,         // A board connected via USB.
        Serial,      // The target board connected via a standard serial line.
        None         // Neither (not attached when we query).
    }

    /// <summary>
    /// Handler class for a COMPort-based serial Port interface with our target hardware.
    /// </summary>
    public class COMPort : IPort
    {
        /// <summary>
        /// Defaults to COM1 at 115200 baud, 8 data bits, no parity, one stop bit; SetPort replaces
        /// the name before use.
        /// </summary>
        private SerialPort port = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);

        public COMPort()
        {
            port.Handshake = Handshake.None;
            // Reads wait up to one second and writes up to five seconds before throwing a
            // TimeoutException.
            port.ReadTimeout = 1000;
            port.WriteTimeout = 5000;
        }

        public bool Open
        {
            get
            {
                return port.IsOpen;
            }
            // Any failure to open or close is swallowed, so callers must read Open back to learn
            // the real state.
            set
            {
                try
                {
                    if (value)
                    {
                        if (!port.IsOpen) port.Open();
                    }
                    else
                    {
                        if (port.IsOpen) port.Close();
                    }
                }
                catch
                {
                    // error (can happen when you retry too quickly).
                    // we'll automatically retry the open, but just swallow this exception
                    // so we don't break prematurely.
                }
            }
        }

        public void Close()
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }
        public int ReadLength
        {
            get
            {
                if (port.IsOpen)
                {
                    return port.BytesToRead;
                }
                else return 0;
            }
        }
        public void Write(byte[] buffer)
        {
            port.Write(buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Issues a single read of up to qty_bytes, so fewer bytes may arrive and the tail of the
        /// array stays zero; a read with no data throws after the one second timeout.
        /// </summary>
        public byte[] Read(int qty_bytes)
        {
            byte[] b = new byte[qty_bytes];

            port.Read(b, 0, b.Length);

            return b;
        }
        public void Flush()
        {
            // Flush opens the port itself, and the discard runs only if that open succeeded.
            Open = true;

            if (Open)
                port.DiscardInBuffer();
        }
        public string PortName
        {
            get
            {
                return port.PortName;
            }
            set
            {
                // Only assigns on a change, because SerialPort throws if PortName is set while the
                // port is open.
                if (port.PortName != value)
                {
                    port.PortName = value;
                }
            }
        }
        public int BaudRate
        {
            get
            {
                return port.BaudRate;
            }
            set
            {
                port.BaudRate = value;
            }
        }
        /// <summary>
        /// Handlers add up, so calling this twice with one delegate runs it twice per event; each
        /// needs a matching Clear call.
        /// </summary>
        public void SetReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value)
        {
            port.DataReceived += value;
        }

        public void ClearReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value)
        {
            port.DataReceived -= value;
        }
    }

    /// <summary>
    /// An interface shared by both our communication classes and their use in packet communication classes.
    /// </summary>
    public interface IPort
    {
        bool Open
        {
            get;
            set;

        }
        int ReadLength
        {
            get;

        }
        void Write(byte[] buffer);
        byte[] Read(int qty_bytes);
        void Flush();
        void SetReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value);

        void ClearReceiveDataHandler(System.IO.Ports.SerialDataReceivedEventHandler value);
        void Close();
    }

    /// <summary>
    /// A stream controller object.  It handles shifting between the serial and USB
    /// modes of operation within itself, and controls the appropriate class and interface
    /// pointers directly from with.  It provides a standardized interface back to its users,
    /// so no matter which type they connected, they can use the same methods and properties.
    /// </summary>
    public class StreamController
    {
        private IPort port = null;
        private COMPort serial_port = new COMPort();
        private USBStream usb_port = new USBStream();
        /// <summary>
        /// Stays None until SetPort matches a COM or "USB " name.
        /// </summary>
        private InterfaceType SelectedInterface = InterfaceType.None;

        public StreamController()
        {
        }

        public IPort Port
        {
            get
            {
                return this.port;
            }
        }


        public InterfaceType InterfaceType
        {
            get
            {
                return SelectedInterface;
            }
        }
        public string Justtesting
        {
            get
            {
                return "Just testing";
            }
        }
        /// <summary>
        /// Returns true only when some current port is missing from the list, and then rebuilds the
        /// whole list with USB devices first. Ports that have gone away are not removed if all
        /// current ones are still present.
        /// </summary>
        private bool UpdateItems(ComboBox.ObjectCollection Items)
        {
            string[] usb_devices = usb_port.GetUSBInterfaceList();
            string[] port_names = SerialPort.GetPortNames();
            string[] all_ports = new string[usb_devices.Length + port_names.Length];

            Array.Copy(usb_devices, all_ports, usb_devices.Length);
            Array.Copy(port_names, 0, all_ports, usb_devices.Length, port_names.Length);

            foreach (string s in all_ports)
            {
                if (!Items.Contains(s))
                {
                    Items.Clear();
                    Items.AddRange(all_ports);

                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns null for an empty name; a name matching neither prefix returns whatever port was
        /// chosen before.
        /// </summary>
        public IPort SetPort(string port_name)
        {
            
            if (port_name == "")
                return null;

           

            // does it start with COM (above the [Enumerated] Serial port)?
            if ( port_name.StartsWith("COM"))
            {
                serial_port.PortName = port_name;
                port = serial_port;
                SelectedInterface = InterfaceType.Serial;
            }
            else
            {
                // is it a USB Device (above the USB Interface)
                if (port_name.StartsWith(USBStream.USBPortNamePrefix))
                {
                    // strip "USB" out before pulling the serial from the end.
                    usb_port.UserRequestedSerialNumber = port_name.Substring(USBStream.USBPortNamePrefix.Length);
                    port = usb_port;
                    SelectedInterface = InterfaceType.USB;
                }
            }
            

            return port;
        }

        /// <summary>
        /// Only the USB link is closed here; an open serial port stays open.
        /// </summary>
        public void Close()
        {
            usb_port.Close();
        }

        public void UpdateComboBox(ComboBox cboCommsPort)
        {
            

            if (UpdateItems(cboCommsPort.Items))
            {
                if (cboCommsPort.Items.Count > 0)
                {
                    // Selects the first entry only when the list was rebuilt, so an unchanged list
                    // keeps the user's choice.
                    cboCommsPort.SelectedIndex = 0;
                }
            }


        }

       

        /// <summary>
        /// The same order as the combo box, USB devices first and then COM ports.
        /// </summary>
        public string[] GetUsbAndComPortNames()
        {
            string[] usb_devices = usb_port.GetUSBInterfaceList();
            string[] port_names = SerialPort.GetPortNames();
            string[] all_ports = new string[usb_devices.Length + port_names.Length];

            Array.Copy(usb_devices, all_ports, usb_devices.Length);
            Array.Copy(port_names, 0, all_ports, usb_devices.Length, port_names.Length);

            return all_ports;

        }
    }
}
