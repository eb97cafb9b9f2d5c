using System.Windows.Forms;

namespace StreamingClient
{
    /// <summary>
    /// The picture area: a Panel that paints double-buffered, so the picture redrawn every 10 ms
    /// does not flicker.
    /// </summary>
    public class MyPanel : System.Windows.Forms.Panel
    {
        public MyPanel()
        {
            this.DoubleBuffered = true;
        }
    }
}
