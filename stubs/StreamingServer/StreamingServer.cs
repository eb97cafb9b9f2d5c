// Stand-in for the camera's streaming server, which this machine lacks; it is not the camera's own
// software. It speaks the wire protocol that FormStreamingClient reads, as shared/PROJECT.md
// describes it, and sends the picture files it is given as they are.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace StreamingClient
{
    /// <summary>
    /// StreamingServer PORT PICTURE...: listens on 127.0.0.1:PORT, serves one client at a time and
    /// sends it the pictures in turn, round and round, each split into 4080-byte payloads behind a
    /// 16-byte header, one packet for each "OK" the client sends.
    /// </summary>
    static class StreamingServer
    {
        const int onePacket = 4080;
        const int headerSize = 16;

        static void Main(string[] args)
        {
            int nPort = int.Parse(args[0]);
            byte[][] pictures = new byte[args.Length - 1][];
            for (int i = 0; i < pictures.Length; i++)
                pictures[i] = File.ReadAllBytes(args[i + 1]);

            TcpListener listener = new TcpListener(IPAddress.Loopback, nPort);
            // Lets a restarted server take the port again while the last connection is in TIME_WAIT.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Console.WriteLine("Streaming server stand-in listening on 127.0.0.1:{0}", nPort);

            UInt16 streamNum = 0;
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        sendPictures(client.GetStream(), pictures, ref streamNum);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Returns when the client goes away.
        /// </summary>
        static void sendPictures(NetworkStream stream, byte[][] pictures, ref UInt16 streamNum)
        {
            byte[] okBuf = new byte[2];
            for (int i = 0; ; i = (i + 1) % pictures.Length, streamNum++)
            {
                byte[] picture = pictures[i];
                int packetTotalSize = (picture.Length + onePacket - 1) / onePacket;
                for (int packetNum = 0; packetNum < packetTotalSize; packetNum++)
                {
                    for (int read = 0; read < okBuf.Length; )
                    {
                        int n = stream.Read(okBuf, read, okBuf.Length - read);
                        if (n <= 0)
                            return;
                        read += n;
                    }

                    int payloadSize = Math.Min(onePacket, picture.Length - packetNum * onePacket);
                    MemoryStream packet = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(packet);
                    writer.Write((UInt16)(headerSize + payloadSize));
                    writer.Write((UInt16)1);
                    writer.Write((UInt16)packetNum);
                    writer.Write((UInt16)packetTotalSize);
                    writer.Write(streamNum);
                    writer.Write((UInt16)0);
                    writer.Write((UInt32)picture.Length);
                    writer.Write(picture, packetNum * onePacket, payloadSize);
                    stream.Write(packet.GetBuffer(), 0, (int)packet.Length);
                }
            }
        }
    }
}
