using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LanmeLio.Inspector
{
    /// <summary>The loudness of one block of sound, each from 0 to 1.</summary>
    internal struct AudioLevel
    {
        public AudioLevel(double peak, double rms) { Peak = peak; Rms = rms; }
        public double Peak { get; private set; }
        public double Rms { get; private set; }
    }

    /// <summary>
    /// Reads the default microphone through waveIn, only to measure how loud it is. No callback:
    /// the caller polls on its own timer, and each buffer the driver has filled is measured and
    /// queued again. Nothing is kept or saved.
    /// </summary>
    internal sealed class WaveRecorder : IDisposable
    {
        const uint WAVE_MAPPER = 0xFFFFFFFF;
        const int CALLBACK_NULL = 0;
        const int WHDR_DONE = 1;
        const int MMSYSERR_NODRIVER = 6;
        const int Rate = 44100;
        const int BufferCount = 4;
        const int BufferBytes = Rate / 20 * 2;      // 50 ms of 16-bit mono

        static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveHeader));

        IntPtr device;
        // The headers live in unmanaged memory as well as the samples: the driver writes the
        // flags and byte count into them while the buffers are queued.
        readonly List<IntPtr> headers = new List<IntPtr>();
        int next;

        /// <summary>0 when recording has started, otherwise the waveIn error (4 = in use).</summary>
        public int Open()
        {
            if (device != IntPtr.Zero) return 0;
            try
            {
                var format = new WaveFormat
                {
                    FormatTag = 1,
                    Channels = 1,
                    SamplesPerSec = Rate,
                    AvgBytesPerSec = Rate * 2,
                    BlockAlign = 2,
                    BitsPerSample = 16,
                };
                int err = waveInOpen(out device, WAVE_MAPPER, ref format, IntPtr.Zero, IntPtr.Zero, CALLBACK_NULL);
                if (err != 0)
                {
                    device = IntPtr.Zero;
                    return err;
                }
                for (int i = 0; i < BufferCount && err == 0; i++)
                {
                    var h = new WaveHeader { Data = Marshal.AllocHGlobal(BufferBytes), BufferLength = BufferBytes };
                    IntPtr p = Marshal.AllocHGlobal(HeaderSize);
                    Marshal.StructureToPtr(h, p, false);
                    headers.Add(p);
                    err = waveInPrepareHeader(device, p, HeaderSize);
                    if (err == 0) err = waveInAddBuffer(device, p, HeaderSize);
                }
                if (err == 0) err = waveInStart(device);
                if (err != 0) Dispose();
                return err;
            }
            catch (DllNotFoundException) { return MMSYSERR_NODRIVER; }
            catch (EntryPointNotFoundException) { return MMSYSERR_NODRIVER; }
        }

        /// <summary>The level of every buffer filled since the last call, oldest first.</summary>
        public IEnumerable<AudioLevel> Poll()
        {
            var levels = new List<AudioLevel>();
            // The driver fills the buffers in the order they were queued, so stopping at the
            // first one not done keeps the blocks in order.
            for (int n = 0; device != IntPtr.Zero && n < headers.Count; n++)
            {
                IntPtr p = headers[next];
                var h = (WaveHeader)Marshal.PtrToStructure(p, typeof(WaveHeader));
                if ((h.Flags & WHDR_DONE) == 0) break;
                levels.Add(Measure(h.Data, h.BytesRecorded / 2));
                h.Flags &= ~WHDR_DONE;
                h.BytesRecorded = 0;
                Marshal.StructureToPtr(h, p, false);
                waveInAddBuffer(device, p, HeaderSize);
                next = (next + 1) % headers.Count;
            }
            return levels;
        }

        static AudioLevel Measure(IntPtr data, int count)
        {
            if (count <= 0) return new AudioLevel(0, 0);
            var samples = new short[count];
            Marshal.Copy(data, samples, 0, count);
            double peak = 0, sum = 0;
            foreach (short s in samples)
            {
                double v = s / 32768.0;
                peak = Math.Max(peak, Math.Abs(v));
                sum += v * v;
            }
            return new AudioLevel(Math.Min(1, peak), Math.Sqrt(sum / count));
        }

        public void Dispose()
        {
            if (device != IntPtr.Zero)
            {
                // Reset hands every queued buffer back, so none is in the driver's hands when it
                // is unprepared and freed.
                waveInReset(device);
                foreach (IntPtr p in headers) waveInUnprepareHeader(device, p, HeaderSize);
                waveInClose(device);
                device = IntPtr.Zero;
            }
            foreach (IntPtr p in headers)
            {
                Marshal.FreeHGlobal(((WaveHeader)Marshal.PtrToStructure(p, typeof(WaveHeader))).Data);
                Marshal.FreeHGlobal(p);
            }
            headers.Clear();
            next = 0;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        struct WaveFormat
        {
            public short FormatTag;
            public short Channels;
            public int SamplesPerSec;
            public int AvgBytesPerSec;
            public short BlockAlign;
            public short BitsPerSample;
            public short Size;
        }

        // WAVEHDR; the pointer-sized fields make it 32 bytes in a 32-bit process and 48 in 64-bit.
        [StructLayout(LayoutKind.Sequential)]
        struct WaveHeader
        {
            public IntPtr Data;
            public int BufferLength;
            public int BytesRecorded;
            public IntPtr User;
            public int Flags;
            public int Loops;
            public IntPtr Next;
            public IntPtr Reserved;
        }

        [DllImport("winmm.dll")]
        static extern int waveInOpen(out IntPtr device, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, int flags);

        [DllImport("winmm.dll")]
        static extern int waveInPrepareHeader(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveInUnprepareHeader(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveInAddBuffer(IntPtr device, IntPtr header, int size);

        [DllImport("winmm.dll")]
        static extern int waveInStart(IntPtr device);

        [DllImport("winmm.dll")]
        static extern int waveInReset(IntPtr device);

        [DllImport("winmm.dll")]
        static extern int waveInClose(IntPtr device);
    }
}
