using System;
using System.Collections.Generic;
using System.IO;

namespace PelsaTo.App.Helpers
{
    /// <summary>
    /// Minimal AVI container: an MJPEG video stream (one JPEG per frame — every frame is a keyframe)
    /// plus an optional PCM s16le audio stream, with the index the header pass needs.
    /// </summary>
    public sealed class AviMjpegWriter : IDisposable
    {
        private readonly FileStream _fs;
        private readonly BinaryWriter _w;
        private readonly int _fps;
        private int _frames;
        private bool _finished;

        // Optional audio stream (second strl in the hdrl list).
        private readonly bool _hasAudio;
        /// <summary>
        /// Samples are 16-bit, so block align is channels × 2. Stereo gives 4 bytes per block.
        /// </summary>
        private readonly int _audioRate, _audioChannels, _audioBlockAlign;
        private long _audioBytes;

        // Back-patch positions filled in at Finish().
        private long _riffSizePos, _totalFramesPos, _strhLengthPos, _audioLengthPos, _moviListSizePos, _moviFourccPos;

        public int Width { get; }
        public int Height { get; }
        public int FrameCount => _frames;

        private readonly List<(string id, uint flags, int offset, int size)> _index = new();

        public AviMjpegWriter(string path, int width, int height, int fps,
                              int audioSampleRate = 0, int audioChannels = 0)
        {
            // fps is forced to at least 1 so dwMicroSecPerFrame never divides by zero.
            Width = width; Height = height; _fps = Math.Max(1, fps);
            _hasAudio = audioSampleRate > 0 && audioChannels > 0;
            _audioRate = audioSampleRate; _audioChannels = audioChannels;
            _audioBlockAlign = audioChannels * 2;
            _fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _w = new BinaryWriter(_fs);
            WriteHeaders();
        }

        private void Fourcc(string s) { foreach (char c in s) _w.Write((byte)c); }
        private void U32(uint v) => _w.Write(v);
        private void U16(ushort v) => _w.Write(v);
        private void I16(short v) => _w.Write(v);

        private void WriteHeaders()
        {
            Fourcc("RIFF"); _riffSizePos = _fs.Position; U32(0); Fourcc("AVI ");
            // 192 = 4 ("hdrl") + 64 (avih chunk) + 124 (video strl LIST). Audio adds 8 + 92 = 100.
            // Resizing any header chunk means updating these sizes and the strl LIST sizes.
            uint hdrlSize = (uint)(192 + (_hasAudio ? 100 : 0));
            Fourcc("LIST"); U32(hdrlSize); Fourcc("hdrl");

            // avih — MainAVIHeader (56 bytes)
            Fourcc("avih"); U32(56);
            // Integer division: 30 fps gives 33333 µs, and ReadFps rounds this back to 30.
            U32((uint)(1000000 / _fps));                              // dwMicroSecPerFrame
            U32(0); U32(0);                                           // dwMaxBytesPerSec, dwPaddingGranularity
            U32(0x10);                                                // dwFlags = AVIF_HASINDEX
            _totalFramesPos = _fs.Position; U32(0);                   // dwTotalFrames (patched)
            U32(0);                                                   // dwInitialFrames
            U32((uint)(_hasAudio ? 2 : 1));                           // dwStreams
            U32(0);                                                   // dwSuggestedBufferSize
            U32((uint)Width); U32((uint)Height);                      // dwWidth, dwHeight
            U32(0); U32(0); U32(0); U32(0);                           // reserved

            // strl — video stream (MJPEG)
            Fourcc("LIST"); U32(116); Fourcc("strl");
            Fourcc("strh"); U32(56);
            Fourcc("vids"); Fourcc("MJPG"); U32(0);                   // type, handler, flags
            U16(0); U16(0); U32(0);                                   // priority, language, dwInitialFrames
            U32(1); U32((uint)_fps);                                  // dwScale=1, dwRate=fps
            U32(0);                                                   // start
            _strhLengthPos = _fs.Position; U32(0);                    // dwLength (== frames, patched)
            U32(0); U32(uint.MaxValue); U32(0);                       // suggested buffer, quality, sample size
            I16(0); I16(0); I16((short)Width); I16((short)Height);    // rcFrame
            Fourcc("strf"); U32(40);                                  // BITMAPINFOHEADER
            U32(40); U32((uint)Width); U32((uint)Height);             // biSize, biWidth, biHeight
            U16(1); U16(24);                                          // biPlanes, biBitCount
            Fourcc("MJPG"); U32((uint)(Width * Height * 3));          // biCompression, biSizeImage
            U32(0); U32(0); U32(0); U32(0);

            if (_hasAudio)
            {
                // strl — audio stream (uncompressed PCM s16le, dwScale=1 dwRate=rate)
                Fourcc("LIST"); U32(92); Fourcc("strl");
                Fourcc("strh"); U32(56);
                Fourcc("auds"); U32(0); U32(0);                       // type, handler, flags
                U16(0); U16(0);                                       // priority, language
                U32(0); U32(1); U32((uint)_audioRate); U32(0);        // initial, scale=1, rate, start
                // Counted in blocks, not bytes, to match a sample size equal to the block align.
                _audioLengthPos = _fs.Position; U32(0);               // dwLength (patched, in blocks)
                U32(0);                                               // suggested buffer
                U32(0);                                               // quality
                U32((uint)_audioBlockAlign);                          // sample size
                I16(0); I16(0); I16(0); I16(0);                       // rcFrame (unused for audio)
                Fourcc("strf"); U32(16);                              // WAVEFORMATEX
                U16(1);                                               // PCM
                U16((ushort)_audioChannels);
                U32((uint)_audioRate);
                U32((uint)(_audioRate * _audioBlockAlign));           // avg bytes/sec
                U16((ushort)_audioBlockAlign);
                U16(16);                                              // bits per sample
            }

            // The movi size stays unknown until Finish. idx1 offsets are measured from the "movi"
            // fourcc, so its position is kept.
            Fourcc("LIST"); _moviListSizePos = _fs.Position; U32(0);
            _moviFourccPos = _fs.Position; Fourcc("movi");
        }

        /// <summary>Append one JPEG frame.</summary>
        public void AddFrame(byte[] jpeg)
        {
            // Once Finish has written idx1, further frames are ignored.
            if (_finished) return;
            int offset = (int)(_fs.Position - _moviFourccPos);
            Fourcc("00dc"); U32((uint)jpeg.Length);
            _w.Write(jpeg);
            // RIFF chunks are word-aligned. An odd payload gets one pad byte that the chunk size
            // does not count.
            if ((jpeg.Length & 1) == 1) _w.Write((byte)0);
            // 0x10 is AVIIF_KEYFRAME, since every MJPEG frame decodes on its own. Audio entries
            // below carry no flags.
            _index.Add(("00dc", 0x10, offset, jpeg.Length));
            _frames++;
        }

        /// <summary>Append a chunk of s16le PCM audio (interleaved per channel).</summary>
        public void AddAudio(byte[] pcm)
        {
            if (_finished || !_hasAudio || pcm.Length == 0) return;
            int offset = (int)(_fs.Position - _moviFourccPos);
            Fourcc("01wb"); U32((uint)pcm.Length);
            _w.Write(pcm);
            if ((pcm.Length & 1) == 1) _w.Write((byte)0);
            _index.Add(("01wb", 0x0, offset, pcm.Length));
            _audioBytes += pcm.Length;
        }

        /// <summary>Write the idx1 index and back-patch all sizes/counts.</summary>
        public void Finish()
        {
            if (_finished) return;
            _finished = true;
            // movi ends before idx1, so the movi LIST size excludes the index.
            long moviEnd = _fs.Position;
            Fourcc("idx1"); U32((uint)(_index.Count * 16));
            foreach (var (id, flags, off, size) in _index)
            {
                Fourcc(id); U32(flags); U32((uint)off); U32((uint)size);
            }
            long end = _fs.Position;
            _w.Flush();
            // The RIFF size excludes its own 8-byte id and size fields.
            Patch(_riffSizePos, (uint)(end - 8));
            // A LIST size counts from just after its size field, starting at the "movi" fourcc.
            Patch(_moviListSizePos, (uint)(moviEnd - (_moviListSizePos + 4)));
            Patch(_totalFramesPos, (uint)_frames);
            Patch(_strhLengthPos, (uint)_frames);
            if (_hasAudio && _audioBlockAlign > 0)
                Patch(_audioLengthPos, (uint)(_audioBytes / _audioBlockAlign));
            // Seeking back to the end keeps a later write from overwriting the patched header
            // fields.
            _fs.Seek(0, SeekOrigin.End);
            _w.Flush();
        }

        private void Patch(long pos, uint value)
        {
            _fs.Seek(pos, SeekOrigin.Begin);
            _w.Write(value);
        }

        public void Dispose()
        {
            // An unfinished file is finished so its headers hold real sizes. Errors are swallowed
            // so both streams still close.
            try { if (!_finished) Finish(); } catch { }
            _w.Dispose(); _fs.Dispose();
        }
    }
}
