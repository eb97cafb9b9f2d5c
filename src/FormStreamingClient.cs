/*
 * Receives a stream of encoded still images over TCP, rebuilds each image from numbered packets,
 * shows it in a panel, and can stamp the current time on it and record the frames into AVI files
 * that roll over after a set number of minutes. A background thread runs ThreadLoop, which
 * connects, sends "OK" and calls receivePacket; receivePacket gathers packets through
 * receiveOnePacket and hands a finished image to the UI by storing imageBuf and raising
 * bImageUpdated. The 10 ms UI timer polls the shared flags: it copies connection status into the
 * title, restarts the thread when it has ended and reconnection is on, and passes new images to
 * ShowMyImage, which decodes, draws and records them. Settings are read from a comma-separated
 * config.txt at load and written back on close only after the options dialog changed them, and
 * status lines go to a log file per day.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.Net;
using System.Net.Sockets;

using System.Threading;

using System.IO;
using System.Runtime.InteropServices;

namespace StreamingClient
{
    public class FormStreamingClient : System.Windows.Forms.Form
    {
        /// <summary>
        /// Capacity of the payload buffer in receivePacket; receiveOnePacket reads at most this
        /// many payload bytes of a packet.
        /// </summary>
        uint onePacket = 4080;
        /// <summary>
        /// Bytes read as the fixed header before each payload; STREAM_HEADER is marshalled from a
        /// buffer of its own size that holds these bytes first.
        /// </summary>
        ushort headerSize = 16;
        /// <summary>
        /// Minutes after which checkAndMakeAviData opens a new AVI file; loadConfigSettings turns 0
        /// into 10 and anything above 60000 into 60000.
        /// </summary>
        uint nMaxSavingTime = 10;

        /// <summary>
        /// Written by the packet thread; true only between a successful Connect and the matching
        /// Close.
        /// </summary>
        private bool bSockConnect = false;
        /// <summary>
        /// Handoff flag for imageBuf: the packet thread raises it after storing a new image, the
        /// timer lowers it after showing it, and checkImageUpdatedFlag waits for it to drop before
        /// a newer image may replace the buffer.
        /// </summary>
        private bool bImageUpdated = false;
        /// <summary>
        /// Loop condition of ThreadLoop; PacketThreadUnInit clears it to ask the thread to stop.
        /// </summary>
        private bool bPacketThreadDo = false;
        /// <summary>
        /// Set by ThreadLoop as its last step, so timer1_Tick can tell that the thread has
        /// finished.
        /// </summary>
        private bool bPacketThreadEnd = false;
        /// <summary>
        /// Tells timer1_Tick that connectStatusBuf holds new title text, since the packet thread
        /// never touches the form itself.
        /// </summary>
        private bool bConnectStatusChanged = false;
        /// <summary>
        /// Set only by the options dialog; CurrentSettingSaveToFile writes config.txt only while it
        /// is true.
        /// </summary>
        private bool bSettingChanged = false;

        private bool bFitToWindows = true;
        private bool bShowCurrentDateTime = true;
        private bool bAviDataSaving = false;
        /// <summary>
        /// True while aviWriter1 has an open file that frames are added to.
        /// </summary>
        private bool bAviSaveStart = false;

        private bool bAutoStartFlag = false;
        private bool bReconnectionFlag = false;
        /// <summary>
        /// Set by the Disconnect menu so timer1_Tick does not reconnect on its own; cleared again
        /// by Connect.
        /// </summary>
        private bool bDisconnectedByUser = false;
        
        private int nServicePort = 7700;

        /// <summary>
        /// Latest complete encoded image from the packet thread; null means no image, and the timer
        /// then clears the display.
        /// </summary>
        private byte[] imageBuf = null;
        /// <summary>
        /// Server IPv4 address as four octets in order, fed to IPAddress by socketConnect on each
        /// connect.
        /// </summary>
        private byte[] IpAddressNum = new byte[4];
        private string connectStatusBuf = "";

        string sAviDataFolder = "C:\\AVI";
        string sDateTimeText = "";

        /// <summary>
        /// When the current AVI file was opened; its age decides when checkAndMakeAviData rolls
        /// over.
        /// </summary>
        DateTime dtStartAvi = DateTime.Now;

        System.Net.Sockets.Socket socket;

        /// <summary>
        /// Decoded current frame, drawn by the paint handler and added to the AVI file; ShowMyImage
        /// disposes the previous one before decoding the next.
        /// </summary>
        Bitmap MyImage = null;
        System.Drawing.Font tFont = new System.Drawing.Font("Arial", 12);
        SizeF textStringSize = new SizeF();

        AviWriter aviWriter1 = new AviWriter();
        UInt32 packetCount = 0;

        private System.Windows.Forms.MenuItem menuItem_Disconnect;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.MenuItem menuItemConnect;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem_Exit;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem menuItem_Option;
        private MyPanel panel_DrawImage;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Layout read from the first headerSize bytes of each packet via Marshal.PtrToStructure,
        /// so field order and types must match the sender. With its natural alignment the
        /// structure is 20 bytes, and reserved1 lies past the header and reads 0. packetSize
        /// counts the header too, so payload length is packetSize - headerSize.
        /// </summary>
        public struct STREAM_HEADER
        {
            public UInt16 packetSize;
            /// <summary>
            /// Only packets with command 1 are used by receivePacket; others are skipped.
            /// </summary>
            public UInt16 command;
            /// <summary>
            /// Zero-based index of this packet within one image; receivePacket needs them in order
            /// 0, 1, 2 and so on.
            /// </summary>
            public UInt16 packetNum;
            public UInt16 packetTotalSize;
            public UInt16 streamNum;
            /// <summary>
            /// Byte length of the whole encoded image, checked against the assembled buffer.
            /// </summary>
            public UInt32 streamSize;
            public UInt16 reserved1;
        };
        public FormStreamingClient()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Logs the start, sets the default address, then lets config.txt override settings field
        /// by field; a missing or unreadable file is ignored and the defaults stay.
        /// </summary>
        private void StreamingClient_Load(object sender, EventArgs e)
        {
            saveStatusDataToFile("Started Streaming Client Program");

            IpAddressNum[0] = 192;
            IpAddressNum[1] = 168;
            IpAddressNum[2] = 1;
            IpAddressNum[3] = 100;

            this.Text = string.Format("Streaming Client (Disconnected)");

            try
            {
                string fileString = System.IO.File.ReadAllText("config.txt");
                loadConfigSettings(fileString);
            }
            catch
            {
            }

            setShowImageSizeMode();

            // Auto start goes through the same path as the Connect menu, so a packet thread starts
            // right away.
            if (bAutoStartFlag == true)
            {
                menuItemConnect_Click(sender, e);
            }
        }
        /// <summary>
        /// Fill makes the panel follow the window, so the paint handler scales the image to it;
        /// None leaves the panel size as it is and the image is drawn at its own size.
        /// </summary>
        private void setShowImageSizeMode()
        {
            if (bFitToWindows == true)
                panel_DrawImage.Dock = System.Windows.Forms.DockStyle.Fill;
            else
                panel_DrawImage.Dock = System.Windows.Forms.DockStyle.None;
        }
        /// <summary>
        /// Reads the fields in the order CurrentSettingSaveToFile writes them: four octets, port,
        /// fit, show time, AVI saving, minutes, folder, auto start, reconnect. It stops at the
        /// first end of string, so a short file sets only the leading fields, and any nonzero
        /// number counts as true.
        /// </summary>
        private void loadConfigSettings(string buf)
        {
            CommaBlockString commaBlockString = new CommaBlockString();

            commaBlockString.Set(buf);

            int i = 0;
            // End of string is checked before each octet, so a file holding only two numbers
            // changes only the first two octets.
            for (i = 0; i < 4; i++)
            {
                if (commaBlockString.IsEOS())
                    return;
                commaBlockString.GetBYTE(ref IpAddressNum[i]);
            }

            if (commaBlockString.IsEOS())
                return;

            UInt16 temp;
            // temp is preset before each read, so a read that leaves it untouched yields that
            // preset value.
            temp = 7700;
            commaBlockString.GetWORD(ref temp);
            nServicePort = temp;

            if (commaBlockString.IsEOS())
                return;

            temp = 1;
            commaBlockString.GetWORD(ref temp);
            bFitToWindows = Convert.ToBoolean(temp);

            if (commaBlockString.IsEOS())
                return;

            temp = 1;
            commaBlockString.GetWORD(ref temp);
            bShowCurrentDateTime = Convert.ToBoolean(temp);

            if (commaBlockString.IsEOS())
                return;

            temp = 1;
            commaBlockString.GetWORD(ref temp);
            bAviDataSaving = Convert.ToBoolean(temp);

            if (commaBlockString.IsEOS())
                return;

            // For example a stored 0 becomes 10 and a stored 65000 becomes 60000; 0 is the only
            // value the first test can catch, since temp is unsigned.
            temp = 30;
            commaBlockString.GetWORD(ref temp);
            if (temp <= 0)
                temp = 10;
            if (temp > 60000)
                temp = 60000;
            nMaxSavingTime = temp;

            if (commaBlockString.IsEOS())
                return;

            string sTemp = "C:\\AVI";
            commaBlockString.GetString(ref sTemp);
            // An empty folder field keeps the folder already set.
            if (sTemp.Length > 0)
                sAviDataFolder = sTemp;

            if (commaBlockString.IsEOS())
                return;

            temp = 1;
            commaBlockString.GetWORD(ref temp);
            bAutoStartFlag = Convert.ToBoolean(temp);

            if (commaBlockString.IsEOS())
                return;

            temp = 1;
            commaBlockString.GetWORD(ref temp);
            bReconnectionFlag = Convert.ToBoolean(temp);

            if (commaBlockString.IsEOS())
                return;
        }
        /// <summary>
        /// Runs on the packet thread and makes a new blocking TCP socket on each call. On success
        /// it sets bSockConnect and the status text; on any failure it stores the error text,
        /// closes the socket and logs it, and the timer shows the text through
        /// bConnectStatusChanged.
        /// </summary>
        private void socketConnect()
        {
            // Create a TCP/IP stream socket.
            socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            System.Net.IPAddress newip = new System.Net.IPAddress(IpAddressNum);
            System.Net.IPEndPoint end_point = new System.Net.IPEndPoint(newip, nServicePort);

            // Drops the previous picture, so the timer repaints the panel gray until the first
            // image of this connection arrives.
            imageBuf = null;
            MyImage = null;

            // Connect to a remote device.
            try
            {
                socket.Connect(end_point);
                bSockConnect = true;
            }
            catch( ArgumentNullException ae )
            {
                connectStatusBuf = string.Format("Streaming Client (ArgumentNullException = {0})", ae.ToString() );
                bSockConnect = false;

                bConnectStatusChanged = true;
            }
            catch( SocketException se )
            {
                connectStatusBuf = string.Format("Streaming Client (SocketException = {0})", se.ToString() );
                bSockConnect = false;

                bConnectStatusChanged = true;
            }
            catch
            {
                connectStatusBuf = string.Format("Streaming Client (Connection Error. Unknown)");
                bSockConnect = false;

                bConnectStatusChanged = true;
            }
            if (bSockConnect == true)
            {
                connectStatusBuf = string.Format("Streaming Client (Connected to {0}.{1}.{2}.{3}, Service Port = {4})", IpAddressNum[0], IpAddressNum[1], IpAddressNum[2], IpAddressNum[3], nServicePort);
                bConnectStatusChanged = true;
            }
            if (bSockConnect == true)
                saveStatusDataToFile(connectStatusBuf);
            else
            {
                // The failed socket is closed here because the next attempt always creates a new
                // one.
                socket.Close();
                saveStatusDataToFile("Connection error.");
            }
        }
        /// <summary>
        /// Sends the two ASCII bytes "OK"; ThreadLoop sends it before asking for each image and
        /// receiveOnePacket after each packet. Returns false if Send throws or reports no bytes
        /// sent.
        /// </summary>
        public bool sendOkPacket()
        {
            byte[] sendBuf = System.Text.Encoding.ASCII.GetBytes("OK");

            int retSize = 0;
            try
            {
                retSize = socket.Send(sendBuf);
            }
            catch
            {
                return false;
            }

            if (retSize <= 0)
                return false;

            return true;
        }
        /// <summary>
        /// The array is pinned so the garbage collector cannot move it while PtrToStructure reads
        /// from its address, and it is unpinned right after.
        /// </summary>
        private STREAM_HEADER ByteArrayToNewHeader(byte[] bytes)
        {
            GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            STREAM_HEADER Header = (STREAM_HEADER)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(STREAM_HEADER));
            gch.Free();

            return Header;
        }
        /// <summary>
        /// Reads one header, then its payload into buf, each phase with its own limit from
        /// TimeOutClass, and acknowledges with "OK". Returns the payload byte count, or 0 on
        /// timeout, socket error or a header that cannot be marshalled; a header-only packet
        /// (packetSize 16) also returns 0, which callers treat as failure.
        /// </summary>
        public int receiveOnePacket(ref byte[] buf, ref STREAM_HEADER header)
        {
            int retSize = 0;
            byte[] headerbuf = new byte[Marshal.SizeOf(typeof(STREAM_HEADER))];

            UInt16 bytesRec = 0;

            TimeOutClass timeOut = new TimeOutClass();
            timeOut.Reset();

            // Polls Available instead of blocking in Receive, so the timeout is checked on every
            // pass even when no data comes.
            while (true)
            {
                if (timeOut.IsTimeOut(3))
                {
                    return 0;
                }

                try
                {
                    // Reads the header as it arrives, as the payload below.
                    if (socket.Available > 0)
                        retSize += socket.Receive(headerbuf, retSize, headerSize - retSize, SocketFlags.None);
                    if (retSize >= headerSize)
                        break;
                }
                catch
                {
                    return 0;
                }
            }

            try
            {
                header = ByteArrayToNewHeader(headerbuf);
            }
            catch
            {
                return 0;
            }

            // Payload length is capped at the buffer; for example packetSize 5000 gives 4984
            // bytes, cut to 4080 with the buffer from receivePacket.
            bytesRec = (UInt16)(header.packetSize - headerSize);
            if (bytesRec > buf.Length)
                bytesRec = (UInt16)buf.Length;

            // The payload gets a fresh time limit and retSize restarts at zero, since it now
            // counts payload bytes, not header bytes.
            timeOut.Reset();
            retSize = 0;
            while (true)
            {
                if (timeOut.IsTimeOut(3))
                {
                    return 0;
                }

                try
                {
                    // Reads the payload as it arrives until all of it is in. For example, packetSize
                    // 4096 with a 16-byte header needs 4080 bytes. The socket may take no more while
                    // received bytes lie unread, so waiting until all are buffered can stall.
                    if (socket.Available > 0)
                        retSize += socket.Receive(buf, retSize, bytesRec - retSize, SocketFlags.None);
                    if (retSize >= bytesRec)
                        break;
                }
                catch
                {
                    return 0;
                }
            }

            // The result of this acknowledgement is not checked; the payload count is returned
            // either way.
            sendOkPacket();
            return retSize;
        }
        /// <summary>
        /// Returns a new array holding all of first followed by the first size bytes of second;
        /// with size 0 or less it returns first itself. For example 4080 and 1000 give a 5080-byte
        /// array.
        /// </summary>
        public byte[] Combine(byte[] first, byte[] second, int size)
        {
            if (size <= 0)
                return first;
            byte[] bytes = new byte[first.Length + size];
            System.Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            System.Buffer.BlockCopy(second, 0, bytes, first.Length, size);
            return bytes;
        }
        /// <summary>
        /// Waits in 10 ms steps for the timer to consume the pending image, so imageBuf is not
        /// replaced before it is shown. Returns false if the flag is still up when IsTimeOut(1)
        /// reports true.
        /// </summary>
        public bool checkImageUpdatedFlag()
        {
            if (bImageUpdated == false)
                return true;
            TimeOutClass timeOut = new TimeOutClass();
            timeOut.Reset();
            while (bImageUpdated == true)
            {
                Thread.Sleep(10);
                if (timeOut.IsTimeOut(1))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Collects the packets of one image. Packet 0 starts a new buffer; each later packet must
        /// carry the same stream number, stream size and packet count and follow the previous
        /// number by one, or the partial image is dropped until the next packet 0. The loop ends
        /// after the accepted packet whose number is packetTotalSize - 1, so an image of 3 packets
        /// ends after packet 2.
        /// </summary>
        public bool receivePacket()
        {
            byte[] onePacketBuf = new byte[onePacket];
            byte[] partImageBuf = null;

            STREAM_HEADER header = new STREAM_HEADER();
            STREAM_HEADER tempheader = new STREAM_HEADER();

            int receivedBytes;
            bool bPartImageBufAvailable = false;
            while (true)
            {
                receivedBytes = receiveOnePacket(ref onePacketBuf, ref header);
                if (receivedBytes <= 0)
                    return false;

                if (header.command != 1)
                    continue;

                // Headers announcing more than 1000 packets are ignored.
                if (header.packetTotalSize > 1000)
                    continue;

                if (header.packetNum == 0)
                {
                    partImageBuf = new byte[receivedBytes];
                    System.Buffer.BlockCopy(onePacketBuf, 0, partImageBuf, 0, receivedBytes);

                    bPartImageBufAvailable = true;
                    tempheader = header;
                }
                else
                {
                    if (bPartImageBufAvailable == false)
                        continue;
                    if (partImageBuf == null || header.streamNum != tempheader.streamNum || header.streamSize != tempheader.streamSize || header.packetTotalSize != tempheader.packetTotalSize || header.packetNum != tempheader.packetNum + 1)
                    {
                        bPartImageBufAvailable = false;
                        continue;
                    }

                    partImageBuf = Combine(partImageBuf, onePacketBuf, receivedBytes);
                    tempheader = header;
                }

                if ((header.packetNum + 1) == header.packetTotalSize)
                    break;
            }

            if (bPartImageBufAvailable == false || partImageBuf == null)
                return false;

            // The image is kept only if its length equals streamSize and is over 1000 bytes; for
            // example 4080 + 4080 + 840 bytes match a streamSize of 9000. A mismatch still returns
            // true, so the image is lost but the connection stays.
            if ((header.streamSize == partImageBuf.Length) && (header.streamSize > 1000))
            {
                // Returning false here makes ThreadLoop close the socket and reconnect.
                if (checkImageUpdatedFlag() == false)
                    return false;
                // imageBuf is stored before the flag is raised, which is the order the timer
                // relies on when it reads the buffer after seeing the flag.
                imageBuf = partImageBuf;
                bImageUpdated = true;
            }
            return true;
        }
        /// <summary>
        /// Packet thread. It reconnects whenever the socket drops and waits 3 seconds after a
        /// failure before trying again. A failed connect ends the loop after that wait;
        /// timer1_Tick then sees bPacketThreadEnd and may restart the thread.
        /// </summary>
        private void ThreadLoop()
        {
            // bPacketThreadEnd is cleared at start, so the timer does not take this new thread for
            // an ended one.
            bPacketThreadDo = true;
            bPacketThreadEnd = false;

            while (bPacketThreadDo == true)
            {
                Thread.Sleep(10);
                if (bSockConnect == false)
                    socketConnect();
                if (bSockConnect == true)
                {
                    // Each pass sends "OK" and then reads one whole image; a failure on either
                    // side closes the socket, waits, and lets the next pass reconnect.
                    if (sendOkPacket() == false)
                    {
                        saveStatusDataToFile("Close socket due to data sending error.");
                        socket.Close();
                        bSockConnect = false;
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        if (receivePacket() == false)
                        {
                            saveStatusDataToFile("Close socket due to data receiving error.");
                            socket.Close();
                            bSockConnect = false;
                            Thread.Sleep(3000);
                        }
                    }
                }
                else
                {
                    Thread.Sleep(3000);
                    break;
                }
            }

            // Reached when a stop was requested while connected, so the socket is closed here.
            if (bSockConnect == true)
            {
                socket.Close();
                bSockConnect = false;
            }

            bPacketThreadEnd = true;
        }
        /// <summary>
        /// Asks the packet thread to stop and waits in 10 ms steps until it ends or IsTimeOut(3)
        /// reports true. Returns at once if no thread was started or it has already ended.
        /// </summary>
        private void PacketThreadUnInit()
        {
            if (bPacketThreadDo == false)
                return;

            if (bPacketThreadEnd == true)
                return;

            bPacketThreadDo = false;

            TimeOutClass timeOut = new TimeOutClass();
            timeOut.Reset();
            while (bPacketThreadEnd == false)
            {
                Thread.Sleep(10);
                if (timeOut.IsTimeOut(3))
                    break;
            }

            // Clearing the flag keeps timer1_Tick from reading this requested stop as an ended
            // thread and reconnecting.
            bPacketThreadEnd = false;
        }
        /// <summary>
        /// Runs every 10 ms on the UI thread and does all control work for the packet thread, which
        /// only sets fields and flags.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (bConnectStatusChanged == true)
            {
                this.Text = connectStatusBuf;
                bConnectStatusChanged = false;
            }


            // An ended thread also ends AVI recording; a reconnect follows only when reconnection
            // is on and the user did not disconnect.
            if (bPacketThreadEnd == true)
            {
                checkAndSetAviWriteStop();
                if (bReconnectionFlag == true && bDisconnectedByUser == false)
                {
                    menuItemConnect_Click(sender, e);
                }
            }

            // With no image the panel is repainted gray if MyImage is null, and any pending flag
            // is dropped.
            if (imageBuf == null)
            {
                panel_DrawImage.Invalidate();
                bImageUpdated = false;
                return;
            }
            if (bImageUpdated == true)
            {
                ShowMyImage(imageBuf);
                bImageUpdated = false;
            }
        }
        /// <summary>
        /// Closes the AVI file and stops the thread before settings are saved and the exit is
        /// logged.
        /// </summary>
        private void StreamingClient_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            checkAndSetAviWriteStop();
            PacketThreadUnInit();
            CurrentSettingSaveToFile();

            saveStatusDataToFile("Closed by User");
        }
        /// <summary>
        /// Any running thread is asked to stop before the new one starts, and clearing
        /// bDisconnectedByUser allows automatic reconnection again.
        /// </summary>
        private void menuItemConnect_Click(object sender, EventArgs e)
        {
            PacketThreadUnInit();
            bDisconnectedByUser = false;

            Thread thr = new Thread(new ThreadStart(ThreadLoop));
            thr.Start();
        }
        /// <summary>
        /// Stops recording and the thread, clears both images so the panel paints gray, and blocks
        /// automatic reconnection.
        /// </summary>
        private void menuItem_Disconnect_Click(object sender, EventArgs e)
        {
            checkAndSetAviWriteStop();
            PacketThreadUnInit();
            this.Text = string.Format("Streaming Client (Disconnected)");
            imageBuf = null;
            MyImage = null;
            bDisconnectedByUser = true;
            panel_DrawImage.Invalidate();
            bImageUpdated = false;
        }
        /// <summary>
        /// Writes the settings on one line in the order loadConfigSettings reads them, booleans as
        /// 0 or 1, each followed by a comma. Write errors are ignored and the changed flag is
        /// cleared either way.
        /// </summary>
        private void CurrentSettingSaveToFile()
        {
            if (bSettingChanged == false)
                return;

            try
            {
                string saveString = string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11},", IpAddressNum[0], IpAddressNum[1], IpAddressNum[2], IpAddressNum[3], nServicePort, Convert.ToInt32(bFitToWindows), Convert.ToInt32(bShowCurrentDateTime), Convert.ToInt32(bAviDataSaving), nMaxSavingTime, sAviDataFolder, Convert.ToInt32(bAutoStartFlag), Convert.ToInt32(bReconnectionFlag));
                System.IO.File.WriteAllText("config.txt", saveString);
            }
            catch
            {
            }
            bSettingChanged = false;
        }
        /// <summary>
        /// Adds a line "date_time - text" to status_ plus the date plus .ini in the working
        /// directory, so each day gets its own file; errors are ignored.
        /// </summary>
        private void saveStatusDataToFile(string buf)
        {
            System.DateTime currentDTime = DateTime.Now;

            string fileName = string.Format("status_{0}{1:00}{2:00}.ini", currentDTime.Year, currentDTime.Month, currentDTime.Day);

            string dateString = string.Format("{0}{1:00}{2:00}_{3:00}{4:00}{5:00} - ", currentDTime.Year, currentDTime.Month, currentDTime.Day, currentDTime.Hour, currentDTime.Minute, currentDTime.Second);

            string headString = dateString + buf;

            bool bAppend = false;
            if (System.IO.File.Exists(fileName) == true)
                bAppend = true;
            try
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileName, bAppend))
                {
                    file.WriteLine(headString);
                }
            }
            catch
            {
            }
        }
        private void menuItem_Exit_Click(object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Fills the dialog with the current settings; after OK it returns early if nothing
        /// changed, so nothing is marked for saving. New address and port take effect on the next
        /// connect, since socketConnect reads them then.
        /// </summary>
        private void menuItem_Option_Click(object sender, EventArgs e)
        {
            OptionDialog optionDialog = new OptionDialog();
            int i = 0;
            for (i = 0; i < 4; i++)
                optionDialog.IpAddressNum[i] = IpAddressNum[i];
            optionDialog.nServicePort = nServicePort;
            optionDialog.bFitToWindows = bFitToWindows;
            optionDialog.bShowCurrentDateTime = bShowCurrentDateTime;
            optionDialog.bAviDataSaving = bAviDataSaving;
            optionDialog.sAviDataFolder = sAviDataFolder;
            optionDialog.bAutoStartFlag = bAutoStartFlag;
            optionDialog.bReconnectionFlag = bReconnectionFlag;
            optionDialog.nMaxSavingTime = nMaxSavingTime;

            if (optionDialog.ShowDialog() == DialogResult.OK)
            {
                if (nServicePort == optionDialog.nServicePort && IpAddressNum[0] == optionDialog.IpAddressNum[0] && IpAddressNum[1] == optionDialog.IpAddressNum[1] && IpAddressNum[2] == optionDialog.IpAddressNum[2] && IpAddressNum[3] == optionDialog.IpAddressNum[3] && bFitToWindows == optionDialog.bFitToWindows && optionDialog.bShowCurrentDateTime == bShowCurrentDateTime && bAviDataSaving == optionDialog.bAviDataSaving && optionDialog.bAutoStartFlag == bAutoStartFlag && optionDialog.bReconnectionFlag == bReconnectionFlag && sAviDataFolder == optionDialog.sAviDataFolder && optionDialog.nMaxSavingTime == nMaxSavingTime)
                    return;

                nServicePort = optionDialog.nServicePort;
                // The dialog's array itself is taken over, not copied.
                IpAddressNum = optionDialog.IpAddressNum;
                bFitToWindows = optionDialog.bFitToWindows;
                bShowCurrentDateTime = optionDialog.bShowCurrentDateTime;

                // Turning AVI saving off closes any open file at once; turning it on opens a file
                // with the next shown frame.
                if (bAviDataSaving != optionDialog.bAviDataSaving)
                {
                    bAviDataSaving = optionDialog.bAviDataSaving;
                    if( bAviDataSaving == false )
                        checkAndSetAviWriteStop();
                }

                bAutoStartFlag = optionDialog.bAutoStartFlag;
                bReconnectionFlag = optionDialog.bReconnectionFlag;

                sAviDataFolder = optionDialog.sAviDataFolder;
                nMaxSavingTime = optionDialog.nMaxSavingTime;
                setShowImageSizeMode();

                bSettingChanged = true;
            }
        }
        /// <summary>
        /// Closes any open file, then picks the first unused name from the current time with
        /// suffixes up to 99 and opens the writer with the current frame size, or 720 by 480
        /// without a frame. The title reports which file is written or that opening failed.
        /// </summary>
        private void makeNewAviFile(bool bDisplayDlg)
        {
            DateTime currentDTime;

            if (bAviSaveStart == true)
                aviWriter1.Close();

            currentDTime = DateTime.Now;
            dtStartAvi = currentDTime;

            string filename="";
            int imageWidth = 720;
            int imageHeight = 480;

            if (MyImage != null)
            {
                imageWidth = MyImage.Width;
                imageHeight = MyImage.Height;
            }

            // Cleared before opening, so a failed open leaves recording off and the next frame
            // tries a new file.
            bAviSaveStart = false;

            int i = 0;
            for (i = 0; i < 100; i++)
            {
                filename = "";
                if (getAvailableNewAviFile(ref filename, i) == true)
                    break;
            }

            if (aviWriter1.Open(filename, 4, imageWidth, imageHeight, bDisplayDlg) == false)
            {
                this.Text = string.Format("Streaming Client (Connected to {0}.{1}.{2}.{3}, Service Port = {4}), Avi file open Error. filename = {5}", IpAddressNum[0], IpAddressNum[1], IpAddressNum[2], IpAddressNum[3], nServicePort, filename);
            }
            else
            {
                this.Text = string.Format("Streaming Client (Connected to {0}.{1}.{2}.{3}, Service Port = {4}), Avi data saving. filename = {5}", IpAddressNum[0], IpAddressNum[1], IpAddressNum[2], IpAddressNum[3], nServicePort, filename);

                bAviSaveStart = true;
            }
        }
        /// <summary>
        /// Called for every shown frame while saving is on: opens a file if none is open, or a new
        /// one once the current file is at least nMaxSavingTime minutes old, then adds the frame.
        /// For example with 10 minutes, a file opened 10.5 minutes ago is replaced before this
        /// frame.
        /// </summary>
        private void checkAndMakeAviData()
        {
            if (bAviDataSaving == false)    
                return;
            
            if (bAviSaveStart == true)
            {
                TimeSpan ts = DateTime.Now - dtStartAvi;
                if (ts.TotalMinutes >= nMaxSavingTime)
                    makeNewAviFile(false);
            }
            else
                makeNewAviFile(false);

            addStreamDataToFile();
        }
        /// <summary>
        /// The title is put back to the connection status, since makeNewAviFile replaced it with
        /// the file name.
        /// </summary>
        private void checkAndSetAviWriteStop()
        {
            if (bAviSaveStart == true)
            {
                aviWriter1.Close();
                bAviSaveStart = false;

                this.Text = connectStatusBuf;
            }
        }
        private void addStreamDataToFile()
        {
            aviWriter1.AddFrame(MyImage);
        }
        /// <summary>
        /// Appends the name to filename, so callers pass it in empty. The file goes in
        /// sAviDataFolder if that folder exists, else in the working directory; pos 3 adds "_03"
        /// before ".avi". Returns true when no file of that name exists.
        /// </summary>
        private bool getAvailableNewAviFile(ref string filename, int pos)
        {
            DateTime currentDTime = DateTime.Now;

            if (Directory.Exists(sAviDataFolder) == true)
                filename = sAviDataFolder + "\\";

            if (pos <= 0)
                filename += string.Format("{0}{1:00}{2:00}_{3:00}{4:00}{5:00}.avi", currentDTime.Year, currentDTime.Month, currentDTime.Day, currentDTime.Hour, currentDTime.Minute, currentDTime.Second);
            else
                filename += string.Format("{0}{1:00}{2:00}_{3:00}{4:00}{5:00}_{6:00}.avi", currentDTime.Year, currentDTime.Month, currentDTime.Day, currentDTime.Hour, currentDTime.Minute, currentDTime.Second, pos);

            if (File.Exists(filename) == false)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Disposes the old frame, decodes the new bytes, can stamp the current time on it, then
        /// repaints and records it. If decoding fails MyImage stays null, so the panel paints gray
        /// and no frame is recorded.
        /// </summary>
        public void ShowMyImage(byte[] byteArray)
        {
            if (MyImage != null)
            {
                MyImage.Dispose();
                MyImage = null;
            }

            System.IO.Stream stream = new System.IO.MemoryStream(byteArray);

            try
            {
                // Image.FromStream throws on undecodable data under Mono too, where the Bitmap
                // constructor returns an unusable image instead. The copy is never indexed, so
                // the time stamp can be drawn on it.
                using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(stream))
                    MyImage = new System.Drawing.Bitmap(decoded);
            }
            catch
            {
                return;
            }

            if (bShowCurrentDateTime == true)
            {
                packetCount++;
                Graphics g = Graphics.FromImage(MyImage);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                sDateTimeText = DateTime.Now.ToString();
                textStringSize = g.MeasureString(sDateTimeText, tFont);

                // Centred horizontally, two text heights above the bottom: with a 720 by 480 image
                // and text 200 by 20, it is drawn at 260, 440.
                g.DrawString(sDateTimeText, tFont, Brushes.White, MyImage.Width/2 - textStringSize.Width/2, MyImage.Height - textStringSize.Height*2);
                g.Flush();
                g.Dispose();
            }

            // The stamped frame is what gets recorded, because it is drawn before
            // checkAndMakeAviData runs.
            panel_DrawImage.Invalidate();
            checkAndMakeAviData();
        }
        /// <summary>
        /// Skips a zero-sized panel, paints gray without an image, and otherwise scales the image
        /// to the client area in fit mode or draws it at its own size from the top left.
        /// </summary>
        private void panel_DrawImage_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            if (panel_DrawImage.Width <= 0 || panel_DrawImage.Height <= 0)
                return;

            Graphics canvas = e.Graphics;

            if (MyImage == null)
            {
                canvas.FillRectangle(Brushes.LightGray, panel_DrawImage.ClientRectangle);
            }
            else
            {
                if (bFitToWindows == true)
                {
                    canvas.DrawImage(MyImage, panel_DrawImage.ClientRectangle);
                }
                else
                {
                    canvas.DrawImage(MyImage, 0, 0);
                }
            }
        }
        /// <summary>
        /// Only fit mode needs a repaint on resize, since only then does the drawn size depend on
        /// the panel size.
        /// </summary>
        private void panel_DrawImage_SizeChanged(object sender, System.EventArgs e)
        {
            if (bFitToWindows == true)
                panel_DrawImage.Invalidate();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the Connect and Settings menus, the 10 ms timer that runs from the start, and the
        /// image panel, and wires their events to the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuItem_Disconnect = new System.Windows.Forms.MenuItem();
            this.timer1 = new System.Windows.Forms.Timer( this.components);
            this.menuItemConnect = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem_Exit = new System.Windows.Forms.MenuItem();
            this.menuItem_Option = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.mainMenu1 = new System.Windows.Forms.MainMenu( this.components);
            this.panel_DrawImage = new MyPanel();
            this.SuspendLayout();
            // 
            // menuItem_Disconnect
            // 
            this.menuItem_Disconnect.Index = 1;
            this.menuItem_Disconnect.Text = "Disconnect";
            this.menuItem_Disconnect.Click += new System.EventHandler(this.menuItem_Disconnect_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // menuItemConnect
            // 
            this.menuItemConnect.Index = 0;
            this.menuItemConnect.Text = "Connect";
            this.menuItemConnect.Click += new System.EventHandler(this.menuItemConnect_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 0;
            this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItemConnect,
            this.menuItem_Disconnect,
            this.menuItem_Exit});
            this.menuItem1.Text = "Connect";
            // 
            // menuItem_Exit
            // 
            this.menuItem_Exit.Index = 2;
            this.menuItem_Exit.Text = "Exit";
            this.menuItem_Exit.Click += new System.EventHandler(this.menuItem_Exit_Click);
            // 
            // menuItem_Option
            // 
            this.menuItem_Option.Index = 0;
            this.menuItem_Option.Text = "Option";
            this.menuItem_Option.Click += new System.EventHandler(this.menuItem_Option_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 1;
            this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem_Option});
            this.menuItem4.Text = "Settings";
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem4});
            // 
            // panel_DrawImage
            // 
            this.panel_DrawImage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel_DrawImage.Location = new System.Drawing.Point(0, 0);
            this.panel_DrawImage.Name = "panel_DrawImage";
            this.panel_DrawImage.Size = new System.Drawing.Size(720, 480);
            this.panel_DrawImage.TabIndex = 0;
            this.panel_DrawImage.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_DrawImage_Paint);
            this.panel_DrawImage.SizeChanged += new System.EventHandler(this.panel_DrawImage_SizeChanged);
            // 
            // FormStreamingClient
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(720, 480);
            this.Controls.Add(this.panel_DrawImage);
            this.Menu = this.mainMenu1;
            this.Name = "FormStreamingClient";
            this.Load += new System.EventHandler(this.StreamingClient_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StreamingClient_FormClosing);
            this.ResumeLayout(false);

        }
    }
}
