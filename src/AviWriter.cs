using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace StreamingClient
{
    /// <summary>
    /// Writes a standard AVI file: RIFF 'AVI ' with LIST 'hdrl' (avih, LIST 'strl' with strh and
    /// strf), LIST 'movi' with one '00dc' chunk per frame, each frame a JPEG (MJPG), and 'idx1'.
    /// Open writes the headers with no frames; Close writes the index and writes the headers again
    /// with the frame count and sizes.
    /// </summary>
    public class AviWriter
    {
        // RIFF, LIST hdrl, avih, LIST strl, strh, strf and LIST movi up to its first chunk.
        const int moviDataStart = 12 + 12 + 64 + 12 + 64 + 48 + 12;

        private BinaryWriter writer = null;
        private int nFrameRate = 0;
        private int nWidth = 0;
        private int nHeight = 0;
        private int nMaxFrameSize = 0;
        private List<int> frameSizes = new List<int>();

        public bool Open(string filename, int frameRate, int width, int height, bool bDisplayDlg)
        {
            try
            {
                writer = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write));
            }
            catch
            {
                writer = null;
                return false;
            }
            nFrameRate = frameRate;
            nWidth = width;
            nHeight = height;
            nMaxFrameSize = 0;
            frameSizes.Clear();

            writeHeaders(moviDataStart);
            return true;
        }
        public void AddFrame(Bitmap image)
        {
            if (writer == null)
                return;

            MemoryStream jpeg = new MemoryStream();
            if (image.Width != nWidth || image.Height != nHeight)
            {
                using (Bitmap scaled = new Bitmap(image, nWidth, nHeight))
                    scaled.Save(jpeg, ImageFormat.Jpeg);
            }
            else
                image.Save(jpeg, ImageFormat.Jpeg);

            int size = (int)jpeg.Length;
            writeFourCC("00dc");
            writer.Write(size);
            writer.Write(jpeg.GetBuffer(), 0, size);
            if (size % 2 == 1)
                writer.Write((byte)0);

            frameSizes.Add(size);
            nMaxFrameSize = Math.Max(nMaxFrameSize, size);
        }
        public void Close()
        {
            if (writer == null)
                return;

            long moviEnd = writer.BaseStream.Position;

            writeFourCC("idx1");
            writer.Write(frameSizes.Count * 16);
            int offset = 4;
            foreach (int size in frameSizes)
            {
                writeFourCC("00dc");
                writer.Write(0x10);     // AVIIF_KEYFRAME
                writer.Write(offset);
                writer.Write(size);
                offset += 8 + size + size % 2;
            }

            writer.Seek(0, SeekOrigin.Begin);
            writeHeaders(moviEnd);
            writer.Close();
            writer = null;
        }
        private void writeFourCC(string fourCC)
        {
            writer.Write(Encoding.ASCII.GetBytes(fourCC));
        }
        private void writeHeaders(long moviEnd)
        {
            int nFrames = frameSizes.Count;

            writeFourCC("RIFF");
            // The file ends with idx1 (8 bytes and 16 a frame); RIFF's size leaves out its own 8.
            writer.Write((int)(moviEnd + nFrames * 16));
            writeFourCC("AVI ");

            writeFourCC("LIST");
            writer.Write(4 + 64 + 12 + 64 + 48);
            writeFourCC("hdrl");

            writeFourCC("avih");
            writer.Write(56);
            writer.Write(1000000 / nFrameRate);     // microseconds per frame
            writer.Write(nMaxFrameSize * nFrameRate);
            writer.Write(0);
            writer.Write(0x10);                     // AVIF_HASINDEX
            writer.Write(nFrames);
            writer.Write(0);
            writer.Write(1);                        // streams
            writer.Write(nMaxFrameSize);
            writer.Write(nWidth);
            writer.Write(nHeight);
            writer.Write(new byte[16]);

            writeFourCC("LIST");
            writer.Write(4 + 64 + 48);
            writeFourCC("strl");

            writeFourCC("strh");
            writer.Write(56);
            writeFourCC("vids");
            writeFourCC("MJPG");
            writer.Write(0);                        // flags
            writer.Write(0);                        // priority and language
            writer.Write(0);                        // initial frames
            writer.Write(1);                        // scale
            writer.Write(nFrameRate);               // rate: frames per second
            writer.Write(0);                        // start
            writer.Write(nFrames);
            writer.Write(nMaxFrameSize);
            writer.Write(-1);                       // quality
            writer.Write(0);                        // sample size
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write((short)nWidth);
            writer.Write((short)nHeight);

            writeFourCC("strf");
            writer.Write(40);
            writer.Write(40);                       // BITMAPINFOHEADER
            writer.Write(nWidth);
            writer.Write(nHeight);
            writer.Write((short)1);
            writer.Write((short)24);
            writeFourCC("MJPG");
            writer.Write(nWidth * nHeight * 3);
            writer.Write(new byte[16]);

            writeFourCC("LIST");
            writer.Write((int)(moviEnd - (moviDataStart - 4)));
            writeFourCC("movi");
        }
    }
}
