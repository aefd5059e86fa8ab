/*
 * Loads a whole AVI file into memory, finds the first occurrence of the ASCII bytes "movi", and
 * walks the chunks after it, copying each "00dc" payload out as one JPEG frame. ReadFps reads only
 * the first 256 bytes and turns the "avih" header's microseconds-per-frame value into a frame
 * rate. Both locate their starting point with the private byte search.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelsaTo.App.Helpers
{
    /// <summary>Reads the JPEG frames out of a PELSATO .avi (scans the movi LIST for 00dc chunks).</summary>
    public static class AviMjpegReader
    {
        public static List<byte[]> ReadFrames(string path)
        {
            var frames = new List<byte[]>();
            byte[] data = File.ReadAllBytes(path);
            int movi = IndexOf(data, "movi", 0);
            if (movi < 0) return frames;
            // Step past the 4-byte "movi" tag; each chunk from here is a 4-byte id followed by a
            // 4-byte payload size.
            int pos = movi + 4;
            while (pos + 8 <= data.Length)
            {
                string fcc = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (fcc == "00dc" && size > 0 && pos + 8 + size <= data.Length)
                {
                    var jpg = new byte[size];
                    Array.Copy(data, pos + 8, jpg, 0, size);
                    frames.Add(jpg);
                    // Chunk payloads are padded to an even length, so an odd size skips one extra
                    // byte: size 1001 advances 8 + 1001 + 1 = 1010.
                    pos += 8 + size + (size & 1);
                }
                else if (fcc == "idx1" || fcc == "LIST" || fcc == "RIFF" || size <= 0 || pos + 8 + size > data.Length)
                {
                    // Any of these conditions ends the scan, and the frames gathered so far are
                    // returned.
                    break;   // end of frame data
                }
                else
                {
                    // Other chunks, such as "01wb" audio, are skipped with the same even padding.
                    pos += 8 + size + (size & 1);
                }
            }
            return frames;
        }

        /// <summary>Frame rate recorded in the avih header (microseconds per frame), clamped to 1–60;
        ///  12 when it can't be read.</summary>
        public static int ReadFps(string path)
        {
            try
            {
                var head = new byte[256];
                // A file shorter than 256 bytes leaves the rest of the buffer zeroed.
                using (var fs = File.OpenRead(path)) fs.Read(head, 0, head.Length);
                int avih = IndexOf(head, "avih", 0);
                if (avih >= 0 && avih + 12 <= head.Length)
                {
                    // The frame duration sits 8 bytes after the tag, past its 4-byte size; 83333
                    // µs gives 12 fps, and 10000 µs gives 100, which is clamped to 60.
                    uint microSec = BitConverter.ToUInt32(head, avih + 8);
                    if (microSec > 0) return Math.Clamp((int)Math.Round(1_000_000.0 / microSec), 1, 60);
                }
            }
            catch { }
            // Reached on a missing header, a zero duration or any read error.
            return 12;
        }

        private static int IndexOf(byte[] hay, string needle, int start)
        {
            var n = System.Text.Encoding.ASCII.GetBytes(needle);
            // A plain byte-by-byte comparison that returns -1 when the needle is absent or longer
            // than the buffer.
            for (int i = start; i <= hay.Length - n.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < n.Length; j++)
                    if (hay[i + j] != n[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }
    }
}
