/*
 * Builds the car's engine loop, horn and starter sounds in code as mono 44.1 kHz AudioClips. Each
 * clip is made on first access through its property and then cached in a static field, so repeated
 * reads return the same clip. The engine loop and the starter sound use fixed-seed random
 * generators, so every run makes identical samples. Only the engine clip is passed through
 * Crossfade so that its end flows into its start when looped.
 */
using UnityEngine;

namespace SonsuzSandik.Car
{
    /// <summary>
    /// AudioClip'ler prosedurel uretilir.
    /// </summary>
    internal static class CarAudio
    {
        private const int Rate = 44100;

        /// <summary>
        /// The ?? assignment creates the clip on the first read only. Later reads return the stored
        /// instance.
        /// </summary>
        public static AudioClip Engine => s_engine ?? (s_engine = MakeEngine());
        public static AudioClip Horn   => s_horn   ?? (s_horn   = MakeHorn());
        public static AudioClip Start  => s_start  ?? (s_start  = MakeStart());

        private static AudioClip s_engine, s_horn, s_start;

        /// <summary>
        /// Motor dongusu: temel ton + harmonikler, genlik modulasyonu ve filtreli gurultu.
        /// </summary>
        private static AudioClip MakeEngine()
        {
            const int len = Rate;                    // 1 sn
            float[] d = new float[len];
            // The fixed seed makes the noise, and so the whole clip, the same on every run.
            System.Random rnd = new System.Random(12345);
            float filt = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / Rate;
                float s = 0f;
                s += 0.55f * Mathf.Sin(2 * Mathf.PI * 60f * t);          // temel
                s += 0.8f  * Mathf.Sin(2 * Mathf.PI * 120f * t + 0.3f);  // 2. harmonik (baskın)
                s += 0.35f * Mathf.Sin(2 * Mathf.PI * 240f * t + 1.1f);
                s += 0.2f  * Mathf.Sin(2 * Mathf.PI * 360f * t + 2.0f);
                s += 0.12f * Mathf.Sin(2 * Mathf.PI * 30f * t);
                // genlik modulasyonu
                float hum = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * 15f * t);
                // dusuk gurultu
                float noise = (float)(rnd.NextDouble() * 2 - 1);
                // A one-pole low-pass filter: each step moves filt 8% of the way toward the new
                // noise sample. This keeps only a low rumble of the white noise.
                filt += (noise - filt) * 0.08f;
                s = s * hum + filt * 0.9f;
                d[i] = s * 0.32f;
            }
            // donguyu yumusat
            d = Crossfade(d, 2000);
            AudioClip c = AudioClip.Create("car_engine", d.Length, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>İki ton (415 Hz + 523 Hz), harmoniklerle. 0.7 sn.</summary>
        private static AudioClip MakeHorn()
        {
            // 0.7 s × 44100 = 30870 samples.
            const int len = 30870;                   // = 700 ms
            float[] d = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / Rate;
                // The first factor ramps from 0 to 1 over the first 20 ms. The second ramps down
                // to 0 over the last 60 ms before 0.7 s, so the clip starts and ends silent.
                float env = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((0.7f - t) / 0.06f);
                float s = 0f;
                float[] notes = { 415f, 523f };
                foreach (float f in notes)
                    s += Mathf.Sin(2 * Mathf.PI * f * t) + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2 * t)
                       + 0.2f * Mathf.Sin(2 * Mathf.PI * f * 3 * t);
                // The sum is scaled and then limited to ±0.9 before the envelope is applied.
                d[i] = Mathf.Clamp(s * 0.28f, -0.9f, 0.9f) * env;
            }
            AudioClip c = AudioClip.Create("car_horn", len, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Mars sesi: once kesik kesik mars motoru, sonra motor tutuyor.
        /// </summary>
        private static AudioClip MakeStart()
        {
            float dur = 1.4f;
            int len = (int)(Rate * dur);
            float[] d = new float[len];
            System.Random rnd = new System.Random(7);
            float ph = 0f, filt = 0f;
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / Rate;
                float s;
                if (t < 0.75f)
                {
                    // mars motoru, kesik kesik
                    float gate = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 9f * t);
                    // The 9 Hz gate swings between 0 and 1, chopping the cranking tones into
                    // pulses.
                    s = 0.35f * Mathf.Sin(2 * Mathf.PI * 180f * t) * gate
                      + 0.25f * Mathf.Sin(2 * Mathf.PI * 60f * t) * gate;
                }
                else
                {
                    // motor tutunca yavas guruldama
                    float e = (t - 0.75f) / (dur - 0.75f);
                    // Over the running phase, frequency starts at 120 Hz when e = 0, rises to 180
                    // Hz at e = 0.5, and falls back to 120 Hz at e = 1.
                    float freq = Mathf.Lerp(60f, 120f, Mathf.Sin(e * Mathf.PI)) + 60f;
                    // Phase is accumulated sample by sample because the frequency changes. Using
                    // freq × t directly would make the waveform jump as freq varies.
                    ph += 2 * Mathf.PI * freq / Rate;
                    float noise = (float)(rnd.NextDouble() * 2 - 1);
                    filt += (noise - filt) * 0.1f;
                    s = 0.7f * Mathf.Sin(ph) + 0.35f * Mathf.Sin(ph * 2 + 0.5f) + filt * 0.6f;
                    // Loudness eases down to 60% by the end of the running phase.
                    s *= (1f - 0.4f * e);
                }
                // Fades in over the first 30 ms and fades out over the last 150 ms.
                float env = Mathf.Clamp01(t / 0.03f) * Mathf.Clamp01((dur - t) / 0.15f);
                d[i] = s * 0.5f * env;
            }
            AudioClip c = AudioClip.Create("car_start", len, 1, Rate, false);
            c.SetData(d, 0);
            return c;
        }

        private static float[] Crossfade(float[] d, int len)
        {
            // The output is len samples shorter than the input. For the engine clip, 44100 − 2000
            // = 42100 samples.
            int n = d.Length - len;
            float[] o = new float[n];
            System.Array.Copy(d, o, n);
            for (int i = 0; i < len; i++)
            {
                float w = (float)i / len;
                // The first len samples blend from the tail toward the head. o[0] equals d[42100],
                // which directly follows o[42099] = d[42099], so the loop point has no jump.
                o[i] = d[i] * w + d[n + i] * (1f - w);
            }
            return o;
        }
    }
}
