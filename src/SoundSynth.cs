using System;
using UnityEngine;

namespace FogMod
{
    /// <summary>
    /// Procedural sounds generated from pure math.
    /// </summary>
    public static class SoundSynth
    {
        public const int Rate = 44100;
        private const float Pi = 3.14159265f;

        /// <summary>
        /// Hiss: noise through a high-pass and a low-pass, with a slow tremolo and a
        /// wobbling buzz underneath. Mono, [-1, 1].
        /// </summary>
        public static float[] Hiss()
        {
            int n = Rate * 16 / 10;          // 1.6 s
            float[] data = new float[n];
            // Fixed seed: every call returns the same samples.
            System.Random rng = new System.Random(1337);
            float lp = 0f, hp = 0f, lastNoise = 0f;
            float buzzPhase = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);

                // One-pole high-pass from the difference between current and previous noise, then
                // a low-pass with factor 0.35.
                hp = 0.6f * (hp + noise - lastNoise);   // high-pass: keep only high ticks
                lastNoise = noise;
                lp += 0.35f * (hp - lp);         // low-pass: soft "sh"

                // Hiss bursts: slow tremolo.
                float amp = lp * (0.75f + 0.25f * Sin(t * 2f * Pi * 9f));

                // Buzz around 60 Hz, wobbling three times a second.
                buzzPhase += (60f + 15f * Sin(t * 2f * Pi * 3f)) / Rate;
                float hum = (2f * (buzzPhase - (float)Math.Floor(buzzPhase)) - 1f)
                            * (0.5f + 0.5f * Math.Abs(noise)) * 0.45f;

                // 60 ms attack; the fade-out starts 0.7 s before the end at 1.6 s.
                float fade = Clamp01(t / 0.06f) * Clamp01((1.6f - t) / 0.7f);
                // Tanh soft-clips, so with the 0.9 factor output stays within (-0.9, 0.9).
                data[i] = Tanh((amp * 2.2f + hum) * fade * 1.4f) * 0.9f;
            }
            return data;
        }

        private static float Sin(float x) => (float)Math.Sin(x);
        private static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);
        private static float Tanh(float x) => (float)Math.Tanh(x);
    }
}
