using System.IO;
using System.Reflection;
using PearlCommsComponent;
using WpfUpgradeTool;
using Xunit;

namespace PearlComms.Tests
{
    /// <summary>
    /// The upgrade program's jobs below its WPF windows, which don't run here: the workers that its
    /// progress dialog starts (Start, StartLIB) are called as the dialog's thread calls them.
    /// </summary>
    [Collection("panel")]
    public class UpgradeToolTests
    {
        private readonly PanelFixture panel;

        public UpgradeToolTests(PanelFixture panel)
        {
            this.panel = panel;
        }

        private PanelUpgradeManager Connected()
        {
            var manager = new PanelUpgradeManager();
            manager.Port = new StreamController().SetPort(PanelFixture.ComName);
            // Connecting asserts GetInfo, which sets up the link before any transfer.
            Assert.Equal("Fire panel stand-in (v1.07A)", manager.GetInfo());
            return manager;
        }

        private static bool Run(PanelUpgradeManager manager, string worker, string path, IProgressWorker updater)
        {
            MethodInfo method = typeof(PanelUpgradeManager).GetMethod(worker, BindingFlags.NonPublic | BindingFlags.Instance);
            // Invoke wraps exceptions thrown by the worker, and its boolean result is unboxed
            // here.
            return (bool)method.Invoke(manager, new object[] { path, updater });
        }

        private string Folder(string name)
        {
            string folder = Path.Combine(panel.Folder, name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void ReadyNeedsLanguageFilesOrBothFirmwareFiles()
        {
            var manager = new PanelUpgradeManager();
            string languages = Folder("ready-languages"), firmware = Folder("ready-firmware");
            File.WriteAllText(Path.Combine(languages, "en.dat"), "en");
            File.WriteAllText(Path.Combine(firmware, "FlashApplication.mot"), "app");

            Assert.True(manager.Ready(languages));
            Assert.False(manager.Ready(firmware));
            File.WriteAllText(Path.Combine(firmware, "I28F640J3FlashDriver.mot"), "driver");
            Assert.True(manager.Ready(firmware));
            // A folder that does not exist is reported as not ready, with no exception.
            Assert.False(manager.Ready(Path.Combine(panel.Folder, "no-such-folder")));
        }

        [Fact]
        public void PanelFirmwareUpgradeSendsApplicationLanguagesAndDriverThenRestarts()
        {
            var manager = Connected();
            string folder = Folder("firmware");
            File.WriteAllBytes(Path.Combine(folder, "FlashApplication.mot"), new byte[1500]);
            File.WriteAllBytes(Path.Combine(folder, "I28F640J3FlashDriver.mot"), new byte[700]);
            File.WriteAllText(Path.Combine(folder, "en.dat"), "english");
            File.WriteAllText(panel.OnDrive("Languages/old.dat"), "old");

            Assert.True(Run(manager, "Start", folder, new RecordingUpdater()));
            Assert.Equal(1500, new FileInfo(Path.Combine(panel.Drive, "UPGRADE/FlashApplication.mot")).Length);
            Assert.Equal(700, new FileInfo(Path.Combine(panel.Drive, "UPGRADE/I28F640J3FlashDriver.mot")).Length);
            // Start replaces the Languages folder's contents, so old.dat is gone and only en.dat
            // remains.
            Assert.Equal(new[] { Path.Combine(panel.Drive, "Languages/en.dat") }, Directory.GetFiles(Path.Combine(panel.Drive, "Languages")));
            // The total is 1500 + 700 + 7, the 7 being the bytes of "english" in en.dat.
            Assert.Equal(2207, manager.Total());
            Assert.Equal(2207, manager.Transferred());

            panel.TakeOutput();
            Assert.True(manager.RestartPanel());
            Assert.Contains("hard reset", panel.TakeOutput());
        }

        [Fact]
        public void LibFirmwareUpgradeSendsTheFileThenFlashesIt()
        {
            var manager = Connected();
            string lib = Path.Combine(Folder("lib"), "lib_v1_05.hex");
            File.WriteAllText(lib, ":00000001FF");

            Assert.True(Run(manager, "StartLIB", lib, new RecordingUpdater()));
            Assert.Equal(":00000001FF", File.ReadAllText(Path.Combine(panel.Drive, "UPGRADE/lib_v1_05.hex")));
            // FlashLIB takes the bare file name and sends a FlashULD console command with the path
            // under 0:\UPGRADE.
            manager.FlashLIB("lib_v1_05.hex");
            // Console text gets no ACK, so the test polls the panel's output until it appears.
            Assert.Contains("console FlashULD 0:\\UPGRADE\\lib_v1_05.hex", panel.WaitForOutput("console"));
        }
    }
}
