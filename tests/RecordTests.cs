using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace StreamingClient.Tests
{
    public class RecordTests : FormTestBase
    {
        [Fact]
        public void RecordingWritesEveryShownPictureIntoAnAviFile()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy), MakePicture("two.bmp", 160, 120, Color.DarkGreen));
            Directory.CreateDirectory("avi");
            FormStreamingClient form = StartForm(Config("1, 1, 1, 10, avi, 0, 0"));

            Click(form, "menuItemConnect");
            WaitFor(() => form.Text.Contains("), Avi data saving. filename = avi\\"));
            WaitFor(() => (uint)Field(form, "packetCount") >= 5);
            Click(form, "menuItem_Disconnect");

            string[] files = Directory.GetFiles("avi");
            Assert.Single(files);
            Assert.Matches(@"^\d{8}_\d{6}\.avi$", Path.GetFileName(files[0]));
            // The frame count equals packetCount, and the header keeps one.bmp's 200 by 150
            // although two.bmp is 160 by 120.
            Assert.Equal(new[] { (int)(uint)Field(form, "packetCount"), 200, 150 }, ReadAvi(files[0]));
        }
        [Fact]
        public void ANewFileStartsAfterTheSetMinutesAndExitClosesIt()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy));
            // The folder does not exist, so the files land in the working folder.
            FormStreamingClient form = StartForm(Config("1, 1, 1, 10, missing, 1, 0"));
            WaitFor(() => (bool)Field(form, "bAviSaveStart"));

            // Moving the start ten minutes back passes the one-minute limit, so the form's timer
            // closes the file and opens a second one.
            SetField(form, "dtStartAvi", DateTime.Now.AddMinutes(-10));
            WaitFor(() => Directory.GetFiles(".", "*.avi").Length == 2);
            Click(form, "menuItem_Exit");

            foreach (string file in Directory.GetFiles(".", "*.avi"))
                Assert.True(ReadAvi(file)[0] > 0);
            // Exit logs its reason in the day's status file.
            Assert.Contains("Closed by User", Status());
        }
    }
}
