/*
 * Builds four sound clips procedurally at runtime, each from a function of time sampled at 44.1
 * kHz mono. Make builds them once, guarded by Hum, and Clip samples each function, clamps it to
 * [-1,1] and fills an AudioClip.
 */
using UnityEngine;

namespace ShipMedbay
{
    internal static class Sounds
    {
        internal static AudioClip Hum, Chime, Buzz, Surge;
        private const int Rate = 44100;

        internal static void Make()
        {
            if (Hum != null) return;
            Hum = Clip("ShipMedbay.Hum", 2.0f, t =>
            {
                // A low hum with a 2 Hz beat and a short tick every half second.
                float beat = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * 2 * t);
                // Tones at 180, 270 and 540 Hz, that is 1x, 1.5x and 3x the base.
                float hiss = 0.55f * Mathf.Sin(2 * Mathf.PI * 180 * t) + 0.3f * Mathf.Sin(2 * Mathf.PI * 270 * t) + 0.12f * Mathf.Sin(2 * Mathf.PI * 540 * t);
                float tick = t % 0.5f;
                // Every 0.5 s, the first 0.03 s carries an 1800 Hz burst that fades linearly from
                // 0.35 to 0.
                float scan = tick < 0.03f ? 0.35f * Mathf.Sin(2 * Mathf.PI * 1800 * t) * (1 - tick / 0.03f) : 0;
                return 0.22f * (hiss * beat + scan);
            });
            Chime = Clip("ShipMedbay.Chime", 1.1f, t =>
            {
                // G5 then D6, struck quickly with the second note ringing on.
                float n1 = t < 0.45f ? Note(t, 784, 0.45f) : 0;
                // The second note's time is shifted so its attack starts at zero, 0.22 s into the
                // clip.
                float n2 = t >= 0.22f ? Note(t - 0.22f, 1175, 0.88f) : 0;
                return 0.35f * (n1 + n2);
            });
            Buzz = Clip("ShipMedbay.Buzz", 0.45f, t =>
            {
                // A 10 ms linear attack and a fade over the last 80 ms before 0.45 s.
                float env = Mathf.Clamp01(t / 0.01f) * Mathf.Clamp01((0.45f - t) / 0.08f);
                // A 110 Hz square wave mixed with a 165 Hz sine.
                float sq = Mathf.Sign(Mathf.Sin(2 * Mathf.PI * 110 * t)) * 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 165 * t);
                return 0.18f * env * sq;
            });
            Surge = Clip("ShipMedbay.Surge", 1.8f, t =>
            {
                float u = t / 1.8f;
                // A 50 ms attack and a fade over the final 15%, starting at 1.53 s.
                float env = Mathf.Clamp01(t / 0.05f) * (u < 0.85f ? 1f : Mathf.Clamp01((1f - u) / 0.15f));
                // A rising, stuttering sweep.
                float p = 2 * Mathf.PI * (120 * t + 900 * t * t * t / (3 * 1.8f * 1.8f));
                // A 9 Hz swing of the gain between 0.2 and 1.0 gives the stutter.
                float body = (Mathf.Sin(p) * 0.7f + 0.3f * Mathf.Sin(2 * p)) * (0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 9 * t));
                return 0.25f * env * body;
            });
        }

        /// <summary>
        /// An 8 ms attack, then exponential decay. At t = len the amplitude is e^-4.5, about 1.1%.
        /// An octave partial at 0.3 is added.
        /// </summary>
        private static float Note(float t, float f, float len)
        {
            return Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-4.5f * t / len) * (Mathf.Sin(2 * Mathf.PI * f * t) + 0.3f * Mathf.Sin(4 * Mathf.PI * f * t));
        }

        private static AudioClip Clip(string name, float seconds, System.Func<float, float> f)
        {
            // For example, 2.0 s gives 88200 samples.
            int n = Mathf.RoundToInt(seconds * Rate);
            var s = new float[n];
            for (int i = 0; i < n; i++) s[i] = Mathf.Clamp(f(i / (float)Rate), -1, 1);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(s, 0);
            return clip;
        }
    }
}
