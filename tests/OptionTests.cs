using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace StreamingClient.Tests
{
    public class OptionTests : FormTestBase
    {
        [Fact]
        public void OkAppliesEveryChangeAndExitSavesThem()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy));
            Directory.CreateDirectory("avi");
            FormStreamingClient form = StartForm(Config("1, 1, 1, 10, avi, 1, 1"));
            // With auto start and saving both 1, the form connects and records without a click.
            WaitFor(() => (bool)Field(form, "bAviSaveStart"));

            // The handler is armed before the click below, since the assertions right after that
            // click expect the dialog to be closed already.
            OnOptionDialog(dialog =>
            {
                ((NumericUpDown)Field(dialog, "numericUpDown_IpAddress4")).Value = 2;
                ((NumericUpDown)Field(dialog, "numericUpDown_ServicePort")).Value = 7702;
                ((CheckBox)Field(dialog, "checkBox_FitToWindows")).Checked = false;
                ((CheckBox)Field(dialog, "checkBox_ShowCurrentDateTime")).Checked = false;
                ((CheckBox)Field(dialog, "checkBox_AviDataSaving")).Checked = false;
                ((TextBox)Field(dialog, "textBox_AviDataFolder")).Text = "other";
                ((NumericUpDown)Field(dialog, "numericUpDown_MaxSavingTime")).Value = 20;
                ((CheckBox)Field(dialog, "checkBox_AutoStart")).Checked = false;
                ((CheckBox)Field(dialog, "checkBox_Reconnection")).Checked = false;
                Click(dialog, "button_OK");
            });
            Click(form, "menuItem_Option");

            Assert.Equal(DockStyle.None, ((Control)Field(form, "panel_DrawImage")).Dock);
            Assert.False((bool)Field(form, "bAviSaveStart"));
            // Turning saving off closes the open file: ReadAvi only passes when the frame count,
            // the movi chunks and the index entries agree.
            Assert.True(ReadAvi(Directory.GetFiles("avi")[0])[0] > 0);
            Click(form, "menuItem_Exit");

            // Exit writes the settings in the order the config line is read, with a comma and a
            // space after each value and every flag as 0 or 1.
            string saved = "127, 0, 0, 2, 7702, 0, 0, 0, 20, other, 0, 0,";
            Assert.Equal(saved, File.ReadAllText("config.txt"));
            form = StartForm(null);
            Assert.Equal(new byte[] { 127, 0, 0, 2 }, (byte[])Field(form, "IpAddressNum"));
            Assert.Equal("other", Field(form, "sAviDataFolder"));
        }
        [Fact]
        public void CancelOrAnUnchangedOkChangesNothing()
        {
            string line = "127,0,0,1,7701,1,1,0,10,avi,0,0,";
            FormStreamingClient form = StartForm(line);

            OnOptionDialog(dialog =>
            {
                ((CheckBox)Field(dialog, "checkBox_FitToWindows")).Checked = false;
                ((NumericUpDown)Field(dialog, "numericUpDown_ServicePort")).Value = 7702;
                Click(dialog, "button_Cancel");
            });
            Click(form, "menuItem_Option");
            Assert.True((bool)Field(form, "bFitToWindows"));
            Assert.Equal(7701, Field(form, "nServicePort"));

            OnOptionDialog(dialog => Click(dialog, "button_OK"));
            Click(form, "menuItem_Option");
            Click(form, "menuItem_Exit");

            // The original line has no spaces, unlike what Exit writes in the other test, so
            // equality shows the file was not rewritten.
            Assert.Equal(line, File.ReadAllText("config.txt"));
        }
    }
}
