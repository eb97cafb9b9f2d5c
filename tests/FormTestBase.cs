using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the working folder, the status file's name and the display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StreamingClient.Tests
{
    /// <summary>
    /// Each test runs the real form, as Program makes it, in a temporary working folder of its own,
    /// and reads the form's private fields by reflection.
    /// </summary>
    public class FormTestBase : IDisposable
    {
        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "StreamingClientTest_" + Guid.NewGuid().ToString("N"));
        private readonly List<Form> forms = new List<Form>();
        private readonly List<Process> servers = new List<Process>();
        /// <summary>
        /// The port of the stand-in server or the test's own listener.
        /// </summary>
        protected readonly int port = FreePort();

        public FormTestBase()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
        }
        public void Dispose()
        {
            foreach (Form form in forms)
            {
                form.Close();
                form.Dispose();
            }
            foreach (Process server in servers)
            {
                if (!server.HasExited)
                    server.Kill();
            }
            Environment.CurrentDirectory = previousFolder;
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
        protected FormStreamingClient StartForm(string config)
        {
            if (config != null)
                File.WriteAllText("config.txt", config);
            FormStreamingClient form = new FormStreamingClient();
            forms.Add(form);
            form.Show();
            return form;
        }
        protected static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
        protected static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
        protected static void Click(object target, string name)
        {
            object item = Field(target, name);
            if (item is MenuItem)
                ((MenuItem)item).PerformClick();
            else
                ((Button)item).PerformClick();
        }
        /// <summary>
        /// Runs the message loop, and so the form's timer, until the condition holds.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            Assert.True(condition(), "the condition did not hold in time");
        }
        /// <summary>
        /// Acts on the option dialog once the menu item has opened it.
        /// </summary>
        protected static void OnOptionDialog(Action<OptionDialog> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                OptionDialog dialog = Application.OpenForms.OfType<OptionDialog>().FirstOrDefault();
                if (dialog == null || !dialog.Visible)
                    return;
                timer.Dispose();
                act(dialog);
            };
            timer.Start();
        }
        protected static string Status()
        {
            string fileName = string.Format("status_{0:yyyyMMdd}.ini", DateTime.Now);
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }
        protected string Config(string rest)
        {
            return string.Format("127, 0, 0, 1, {0}, {1},", port, rest);
        }
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        /// <summary>
        /// Starts the stand-in server from stubs/ and waits until it listens.
        /// </summary>
        protected Process StartServer(params string[] pictures)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingServer.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2}", exe, port, string.Join(" ", pictures)));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process server = Process.Start(info);
            servers.Add(server);
            server.StandardOutput.ReadLine();
            return server;
        }
        /// <summary>
        /// Saves a picture of one colour as a BMP, which keeps every pixel as it is.
        /// </summary>
        protected static string MakePicture(string name, int width, int height, Color color)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(color);
                bitmap.Save(name, ImageFormat.Bmp);
            }
            return Path.GetFullPath(name);
        }
        /// <summary>
        /// Reads an AVI file's chunks: the frame count and size in 'avih', and the '00dc' chunks in
        /// LIST 'movi' and in 'idx1', which must agree.
        /// </summary>
        protected static int[] ReadAvi(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            Func<int, string> fourCC = position => Encoding.ASCII.GetString(data, position, 4);
            Assert.Equal("RIFF", fourCC(0));
            Assert.Equal("AVI ", fourCC(8));
            Assert.Equal(data.Length - 8, BitConverter.ToInt32(data, 4));
            int frames = BitConverter.ToInt32(data, 48);
            int moviChunks = -1;
            int indexEntries = -1;
            for (int position = 12; position < data.Length; position += 8 + BitConverter.ToInt32(data, position + 4))
            {
                if (fourCC(position) == "LIST" && fourCC(position + 8) == "movi")
                {
                    moviChunks = 0;
                    int end = position + 8 + BitConverter.ToInt32(data, position + 4);
                    for (int chunk = position + 12; chunk < end; chunk += 8 + (BitConverter.ToInt32(data, chunk + 4) + 1) / 2 * 2)
                    {
                        Assert.Equal("00dc", fourCC(chunk));
                        moviChunks++;
                    }
                }
                if (fourCC(position) == "idx1")
                    indexEntries = BitConverter.ToInt32(data, position + 4) / 16;
            }
            Assert.Equal(frames, moviChunks);
            Assert.Equal(frames, indexEntries);
            return new int[] { frames, BitConverter.ToInt32(data, 64), BitConverter.ToInt32(data, 68) };
        }
    }
}
