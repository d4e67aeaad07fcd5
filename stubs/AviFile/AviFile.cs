// Stand-in for the AviFile library, a wrapper over Windows' Video for Windows that no package
// registry here serves. It holds only the members that MainWindow.SaveAsAvi calls and writes a
// real AVI file: one video stream whose compressed frames are JPEG images (Motion-JPEG, MJPG).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace AviFile
{
    public class AviManager
    {
        const int AVIF_HASINDEX = 0x10;
        const int AVIIF_KEYFRAME = 0x10;
        // The rate is stored as a fraction RATE_SCALE * frameRate / RATE_SCALE.
        const int RATE_SCALE = 1000;

        private readonly FileStream _file;
        private VideoStream _stream;

        /// <summary>
        /// Creates fileName for writing, replacing a file that is there; opening an existing file
        /// (open = true) is not part of this stand-in.
        /// </summary>
        public AviManager(string fileName, bool open)
        {
            if (open) throw new NotSupportedException("This stand-in only creates new AVI files.");
            _file = new FileStream(fileName, FileMode.Create);
        }

        /// <summary>
        /// Adds the video stream: firstFrame gives its size and is its first frame, frameRate is in
        /// frames per second.
        /// </summary>
        public VideoStream AddVideoStream(bool isCompressed, double frameRate, Bitmap firstFrame)
        {
            if (!isCompressed) throw new NotSupportedException("This stand-in only writes compressed (MJPG) frames.");
            _stream = new VideoStream(frameRate, firstFrame);
            return _stream;
        }

        /// <summary>
        /// Writes the headers, the frames and the index, and closes the file.
        /// </summary>
        public void Close()
        {
            List<byte[]> frames = _stream.Frames;
            int count = frames.Count;
            int width = _stream.Width;
            int height = _stream.Height;
            double rate = _stream.FrameRate;
            int maxFrame = frames.Max(f => f.Length);
            int strlSize = 4 + (8 + 56) + (8 + 40);
            int hdrlSize = 4 + (8 + 56) + (8 + strlSize);
            int moviSize = 4 + frames.Sum(f => 8 + Padded(f.Length));
            int idx1Size = 16 * count;

            using (var w = new BinaryWriter(_file))
            {
                Chunk(w, "RIFF", 4 + (8 + hdrlSize) + (8 + moviSize) + (8 + idx1Size));
                FourCC(w, "AVI ");
                Chunk(w, "LIST", hdrlSize);
                FourCC(w, "hdrl");

                Chunk(w, "avih", 56);
                w.Write((int)Math.Round(1000000 / rate));   // microseconds per frame
                w.Write((int)Math.Ceiling(maxFrame * rate)); // max bytes per second
                w.Write(0);                                  // padding granularity
                w.Write(AVIF_HASINDEX);
                w.Write(count);
                w.Write(0);                                  // initial frames
                w.Write(1);                                  // streams
                w.Write(maxFrame);                           // suggested buffer size
                w.Write(width);
                w.Write(height);
                w.Write(new byte[16]);                       // reserved

                Chunk(w, "LIST", strlSize);
                FourCC(w, "strl");
                Chunk(w, "strh", 56);
                FourCC(w, "vids");
                FourCC(w, "MJPG");
                w.Write(0);                                  // flags
                w.Write((short)0);                           // priority
                w.Write((short)0);                           // language
                w.Write(0);                                  // initial frames
                w.Write(RATE_SCALE);
                w.Write((int)Math.Round(rate * RATE_SCALE));
                w.Write(0);                                  // start
                w.Write(count);                              // length in frames
                w.Write(maxFrame);                           // suggested buffer size
                w.Write(-1);                                 // quality: the default
                w.Write(0);                                  // sample size: frames differ in size
                w.Write((short)0);
                w.Write((short)0);
                w.Write((short)width);
                w.Write((short)height);

                // BITMAPINFOHEADER of the frames.
                Chunk(w, "strf", 40);
                w.Write(40);
                w.Write(width);
                w.Write(height);
                w.Write((short)1);                           // planes
                w.Write((short)24);                          // bits per pixel
                FourCC(w, "MJPG");
                w.Write(width * height * 3);
                w.Write(new byte[16]);                       // resolution and colour counts

                Chunk(w, "LIST", moviSize);
                FourCC(w, "movi");
                foreach (byte[] frame in frames)
                {
                    Chunk(w, "00dc", frame.Length);
                    w.Write(frame);
                    if (frame.Length % 2 == 1) w.Write((byte)0);
                }

                // Each offset counts from the 'movi' fourcc to the frame's chunk.
                Chunk(w, "idx1", idx1Size);
                int offset = 4;
                foreach (byte[] frame in frames)
                {
                    FourCC(w, "00dc");
                    w.Write(AVIIF_KEYFRAME);
                    w.Write(offset);
                    w.Write(frame.Length);
                    offset += 8 + Padded(frame.Length);
                }
            }
        }

        private static void Chunk(BinaryWriter w, string id, int size)
        {
            FourCC(w, id);
            w.Write(size);
        }

        private static void FourCC(BinaryWriter w, string id)
        {
            w.Write(Encoding.ASCII.GetBytes(id));
        }

        private static int Padded(int length)
        {
            return length + length % 2;
        }
    }

    public class VideoStream
    {
        internal readonly int Width;
        internal readonly int Height;
        internal readonly double FrameRate;
        internal readonly List<byte[]> Frames = new List<byte[]>();

        internal VideoStream(double frameRate, Bitmap firstFrame)
        {
            Width = firstFrame.Width;
            Height = firstFrame.Height;
            FrameRate = frameRate;
            AddFrame(firstFrame);
        }

        /// <summary>
        /// Appends a frame, encoded as JPEG at once, since the caller disposes the bitmap after the call.
        /// </summary>
        public void AddFrame(Bitmap bitmap)
        {
            using (var jpeg = new MemoryStream())
            {
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                Frames.Add(jpeg.ToArray());
            }
        }
    }
}
