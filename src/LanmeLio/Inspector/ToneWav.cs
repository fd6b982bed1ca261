using System;
using System.IO;
using System.Text;

namespace LanmeLio.Inspector
{
    /// <summary>Builds the speaker test sound in memory, so no file ships with the program.</summary>
    internal static class ToneWav
    {
        const int Rate = 44100;
        const double Hz = 660, ToneSeconds = 0.8, GapSeconds = 0.3, FadeSeconds = 0.02;

        /// <summary>
        /// A 16-bit stereo WAV: the tone on the left channel only, a short silence, then the same
        /// tone on the right channel only.
        /// </summary>
        public static byte[] LeftThenRight()
        {
            int tone = (int)(Rate * ToneSeconds);
            int gap = (int)(Rate * GapSeconds);
            int frames = tone * 2 + gap;
            int dataBytes = frames * 4;

            var ms = new MemoryStream(44 + dataBytes);
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + dataBytes);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);              // PCM
            w.Write((short)2);              // channels
            w.Write(Rate);
            w.Write(Rate * 4);              // bytes per second
            w.Write((short)4);              // bytes per frame
            w.Write((short)16);             // bits per sample
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(dataBytes);

            for (int i = 0; i < frames; i++)
            {
                bool right = i >= tone + gap;
                int t = right ? i - tone - gap : i;
                short s = 0;
                if (t < tone)
                {
                    // Short fades at both ends keep the speaker from clicking.
                    double fade = Math.Min(1, Math.Min(t, tone - 1 - t) / (Rate * FadeSeconds));
                    s = (short)(Math.Sin(2 * Math.PI * Hz * t / Rate) * fade * 0.5 * short.MaxValue);
                }
                w.Write(right ? (short)0 : s);
                w.Write(right ? s : (short)0);
            }
            w.Flush();
            return ms.ToArray();
        }
    }
}
