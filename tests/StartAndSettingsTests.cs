/*
 * Checks how the form starts from config.txt: the disconnected window and the start log entry with
 * no file, every setting from a full line, and which defaults survive a short or partly unparsable
 * line.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace StreamingClient.Tests
{
    public class StartAndSettingsTests : FormTestBase
    {
        [Fact]
        public void StartOpensTheDisconnectedWindowAndLogsTheStart()
        {
            FormStreamingClient form = StartForm(null);

            Assert.Equal("Streaming Client (Disconnected)", form.Text);
            // Only the top-level menu items are compared, by their text.
            Assert.Equal(new[] { "Connect", "Settings" }, form.Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
            Assert.Contains("Started Streaming Client Program", Status());
        }
        [Fact]
        public void AFullConfigLineSetsEverySetting()
        {
            // The values follow the order Exit writes: four address bytes, port, fit, date and
            // time, saving, minutes, folder, auto start and reconnection.
            FormStreamingClient form = StartForm("127, 0, 0, 2, 7701, 0, 0, 1, 25, avi, 0, 1,");

            Assert.Equal(new byte[] { 127, 0, 0, 2 }, (byte[])Field(form, "IpAddressNum"));
            Assert.Equal(7701, Field(form, "nServicePort"));
            Assert.False((bool)Field(form, "bFitToWindows"));
            Assert.False((bool)Field(form, "bShowCurrentDateTime"));
            Assert.True((bool)Field(form, "bAviDataSaving"));
            Assert.Equal(25u, Field(form, "nMaxSavingTime"));
            Assert.Equal("avi", Field(form, "sAviDataFolder"));
            Assert.False((bool)Field(form, "bAutoStartFlag"));
            Assert.True((bool)Field(form, "bReconnectionFlag"));
            // A fit flag of 0 leaves the picture panel undocked.
            Assert.Equal(DockStyle.None, ((Control)Field(form, "panel_DrawImage")).Dock);
        }
        [Fact]
        public void AShorterOrPartlyUnreadableConfigKeepsTheRest()
        {
            // Ends after an empty folder: 0 minutes becomes 10, the folder and the flags after it stay.
            FormStreamingClient form = StartForm("127, 0, 0, 1, 7701, 0, 0, 1, 0, , ");
            Assert.Equal(10u, Field(form, "nMaxSavingTime"));
            // The empty folder keeps the default C:\AVI, and both flags after it keep their
            // default of false.
            Assert.Equal("C:\\AVI", Field(form, "sAviDataFolder"));
            Assert.False((bool)Field(form, "bAutoStartFlag"));
            Assert.False((bool)Field(form, "bReconnectionFlag"));

            // A port that does not parse keeps the default; the flags after a short line stay.
            form = StartForm("127, x, 0, 1, port,");
            Assert.Equal(new byte[] { 127, 168, 0, 1 }, (byte[])Field(form, "IpAddressNum"));
            Assert.Equal(7700, Field(form, "nServicePort"));
            Assert.True((bool)Field(form, "bFitToWindows"));
            Assert.False((bool)Field(form, "bAviDataSaving"));

            // StartForm(null) leaves the previous line on disk, so the file is deleted to start
            // from the defaults alone.
            System.IO.File.Delete("config.txt");
            form = StartForm(null);
            Assert.Equal(new byte[] { 192, 168, 1, 100 }, (byte[])Field(form, "IpAddressNum"));
            Assert.Equal(7700, Field(form, "nServicePort"));
            Assert.Equal(10u, Field(form, "nMaxSavingTime"));
        }
    }
}
