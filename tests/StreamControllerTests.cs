using System.IO.Ports;
using System.Threading;
using PearlCommsComponent;
using Xunit;

namespace PearlComms.Tests
{
    public class StreamControllerTests
    {
        [Fact]
        public void SetPortPicksTheLinkByNameAndListsNoUsbHere()
        {
            var stream = new StreamController();

            Assert.Equal(SerialPort.GetPortNames(), stream.GetUsbAndComPortNames());
            Assert.Null(stream.SetPort(""));

            var com = Assert.IsType<COMPort>(stream.SetPort("COM7"));
            Assert.Equal("COM7", com.PortName);
            Assert.Equal(InterfaceType.Serial, stream.InterfaceType);

            var usb = Assert.IsType<USBStream>(stream.SetPort("USB 1234"));
            Assert.Equal("1234", usb.UserRequestedSerialNumber);
            Assert.Equal(InterfaceType.USB, stream.InterfaceType);
            // A typed name too short for the COM prefix keeps the port chosen before.
            Assert.Same(usb, stream.SetPort("CO"));
            // With no device to write to, the reports are dropped and Write returns.
            var writer = new Thread(() => usb.Write(new byte[] { 0x10, 0x02 })) { IsBackground = true };
            writer.Start();
            Assert.True(writer.Join(5000));
        }
    }
}
