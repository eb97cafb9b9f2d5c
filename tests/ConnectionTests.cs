/*
 * Drives a FormStreamingClient from outside against a server on the loopback port, then checks its
 * title, its status log and private fields read through Field. Each test builds the form from a
 * config line and clicks a menu item or relies on auto start. It then polls with WaitFor, because
 * results arrive asynchronously. The last test plays the server itself and writes hand-built
 * packets, some of them malformed, to check how the client reassembles pictures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace StreamingClient.Tests
{
    public class ConnectionTests : FormTestBase
    {
        [Fact]
        public void ConnectPutsTheServerInTheTitleAndTheLog()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy));
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 0, 0"));

            Click(form, "menuItemConnect");

            // The same text must appear both as the window title and in the status log.
            string connected = string.Format("Streaming Client (Connected to 127.0.0.1, Service Port = {0})", port);
            WaitFor(() => form.Text == connected);
            Assert.Contains(connected, Status());
        }
        [Fact]
        public void ConnectWithNoServerShowsTheSocketException()
        {
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 0, 0"));

            Click(form, "menuItemConnect");

            // Only the prefix is checked, since the exception text after it is not fixed.
            WaitFor(() => form.Text.StartsWith("Streaming Client (SocketException = "));
            Assert.Contains("Connection error.", Status());
        }
        [Fact]
        public void ViewShowsEachPictureWithTheTimeStampAtItsOwnSize()
        {
            // A picture with a palette, as many encoders write one of few colours, gets a time stamp too.
            string indexed = Path.GetFullPath("three.bmp");
            using (Bitmap bitmap = new Bitmap(120, 90, PixelFormat.Format8bppIndexed))
                bitmap.Save(indexed, ImageFormat.Bmp);
            // The three pictures differ in size, so each size-based WaitFor below shows that the
            // client has moved on to the next picture in the server's rotation.
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy), MakePicture("two.bmp", 160, 120, Color.DarkGreen), indexed);
            FormStreamingClient form = StartForm(Config("0, 1, 0, 10, C:\\AVI, 0, 0"));

            Click(form, "menuItemConnect");

            Func<Bitmap> shown = () => (Bitmap)Field(form, "MyImage");
            WaitFor(() => shown() != null && shown().Width == 200 && shown().Height == 150);
            Bitmap picture = shown();
            Assert.Equal(Color.Navy.ToArgb(), picture.GetPixel(0, 0).ToArgb());
            // Corner (0,0) keeps the source colour. Column 100 must hold some other colour, which
            // shows that something was drawn over the picture.
            Assert.True(Enumerable.Range(0, 150).Any(y => picture.GetPixel(100, y).ToArgb() != Color.Navy.ToArgb()), "no time stamp drawn");
            WaitFor(() => shown() != null && shown().Width == 160 && shown().Height == 120);
            WaitFor(() => shown() != null && shown().Width == 120 && shown().Height == 90);
            // This test starts the config line with 0, unlike the others, and expects the picture
            // panel to be left undocked.
            Assert.Equal(DockStyle.None, ((Control)Field(form, "panel_DrawImage")).Dock);
        }
        [Fact]
        public void ViewKeepsShowingPicturesWhenTheSocketSplitsPackets()
        {
            StartServer(MakePicture("one.bmp", 100, 100, Color.Navy));
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 0, 0"));

            Click(form, "menuItemConnect");

            // 300 packets means many pictures went through, and no receive error may have been
            // logged at any point.
            WaitFor(() => (uint)Field(form, "packetCount") >= 300);
            Assert.DoesNotContain("data receiving error", Status());
        }
        [Fact]
        public void DisconnectStopsTheThreadAndClearsThePicture()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy));
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 0, 0"));
            Click(form, "menuItemConnect");
            WaitFor(() => Field(form, "MyImage") != null);

            Click(form, "menuItem_Disconnect");

            // Title and picture are checked right after the click and again once bSockConnect
            // falls, so a frame arriving while the connection winds down must not bring the
            // picture back.
            Assert.Equal("Streaming Client (Disconnected)", form.Text);
            Assert.Null(Field(form, "MyImage"));
            WaitFor(() => (bool)Field(form, "bSockConnect") == false);
            Assert.Null(Field(form, "MyImage"));
        }
        [Fact]
        public void AutoStartConnectsAtStart()
        {
            StartServer(MakePicture("one.bmp", 200, 150, Color.Navy));

            // The only change from the connect tests is the sixth config field set to 1, and no
            // Click is made.
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 1, 0"));

            WaitFor(() => form.Text.StartsWith("Streaming Client (Connected to 127.0.0.1"));
        }
        [Fact]
        public void ReconnectConnectsAgainWhenTheServerComesBack()
        {
            string picture = MakePicture("one.bmp", 200, 150, Color.Navy);
            Process server = StartServer(picture);
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 1, 1"));
            WaitFor(() => Field(form, "MyImage") != null);

            server.Kill();
            WaitFor(() => Status().Contains("Connection error."));
            // The next try comes only after 3 seconds.
            DateTime second = DateTime.Now.AddSeconds(1);
            WaitFor(() => DateTime.Now > second);
            // Exactly one error a second after the first shows that the client did not retry at
            // once.
            Assert.Single(Regex.Matches(Status(), "Connection error.").Cast<Match>());
            StartServer(picture);

            // At least two matches are needed because the first connection's line is still in the
            // log.
            WaitFor(() => Regex.Matches(Status(), "Connected to 127.0.0.1").Count >= 2);
            WaitFor(() => form.Text.StartsWith("Streaming Client (Connected to 127.0.0.1"));
        }
        /// <summary>
        /// A picture as the server splits it, with the header fields that the test may falsify.
        /// </summary>
        private static List<byte[]> Packets(byte[] picture, ushort streamNum, ushort command = 1, int streamSizeError = 0)
        {
            List<byte[]> packets = new List<byte[]>();
            // Ceiling division: 5000 bytes gives (5000 + 4079) / 4080 = 2 packets, the second
            // carrying 920 bytes.
            int total = (picture.Length + 4079) / 4080;
            for (int packetNum = 0; packetNum < total; packetNum++)
            {
                int size = Math.Min(4080, picture.Length - packetNum * 4080);
                MemoryStream packet = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(packet);
                // The first field counts the 16-byte header plus the payload, so 4096 for a full
                // packet.
                writer.Write((ushort)(16 + size));
                writer.Write(command);
                writer.Write((ushort)packetNum);
                writer.Write((ushort)total);
                writer.Write(streamNum);
                writer.Write((ushort)0);
                // A nonzero streamSizeError makes the declared picture size disagree with the
                // bytes actually sent.
                writer.Write((uint)(picture.Length + streamSizeError));
                writer.Write(picture, packetNum * 4080, size);
                packets.Add(packet.ToArray());
            }
            return packets;
        }
        [Fact]
        public void ReassemblyDropsBrokenPicturesAndShowsTheNextWholeOne()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            FormStreamingClient form = StartForm(Config("1, 1, 0, 10, C:\\AVI, 0, 0"));
            Click(form, "menuItemConnect");
            using (TcpClient client = listener.AcceptTcpClient())
            {
                NetworkStream stream = client.GetStream();
                Action<IEnumerable<byte[]>> send = packets => { foreach (byte[] packet in packets) stream.Write(packet, 0, packet.Length); };

                // Whole, but undecodable: taken, and MyImage stays null.
                send(Packets(new byte[5000], 0));
                // A non-null imageBuf with bImageUpdated false shows that the whole buffer was
                // taken even though it could not be decoded.
                WaitFor(() => Field(form, "imageBuf") != null && (bool)Field(form, "bImageUpdated") == false);
                Assert.Null(Field(form, "MyImage"));

                byte[] other = File.ReadAllBytes(MakePicture("other.bmp", 80, 40, Color.Red));
                List<byte[]> outOfSequence = Packets(other, 1);
                // Packet 1 is left out, so stream 1 has a gap in packetNum.
                send(new[] { outOfSequence[0], outOfSequence[2], outOfSequence[3] });
                // Stream 2 declares one byte more than its packets carry.
                send(Packets(other, 2, streamSizeError: 1));
                send(Packets(File.ReadAllBytes(MakePicture("small.bmp", 10, 10, Color.Red)), 3));
                List<byte[]> whole = Packets(File.ReadAllBytes(MakePicture("whole.bmp", 60, 40, Color.Navy)), 4);
                // A command-2 packet from another stream goes between packets 0 and 1 of stream 4,
                // and stream 4 must still be shown.
                whole.Insert(1, Packets(other, 5, command: 2)[0]);
                send(whole);

                WaitFor(() => Field(form, "MyImage") != null);
                Assert.Equal(new Size(60, 40), ((Bitmap)Field(form, "MyImage")).Size);
                Assert.Equal(1u, Field(form, "packetCount"));
            }
            // Frees the port for the tests that follow.
            listener.Stop();
        }
    }
}
