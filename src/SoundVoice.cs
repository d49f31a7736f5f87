/*
 * Each voice owns a host object with two child AudioSources, created through
 * TentacleSounds.CreateSource. The owner must call Update every frame. Update moves a master gain
 * toward 1 or 0 depending on Active, and starts a clip on the other source when the current one
 * ends or nears its end. It also sets the pitch and volume of each playing source. Each source's
 * volume is its own fade in and out ramp, times master, times Volume.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FogMod
{
    /// <summary>
    /// Plays random clips from a pool with two alternating sources, so the next clip
    /// starts while the current one fades out - no hard cut into dead air. An optional
    /// pause between clips gives it a rhythm, and the pitch can be changed every frame.
    /// </summary>
    internal sealed class SoundVoice
    {
        private readonly List<AudioClip> clips;
        private readonly AudioSource[] sources = new AudioSource[2];
        private readonly float fade;
        private readonly float gapMin;
        private readonly float gapMax;

        private int current;
        private float master;
        private float nextStart;

        internal Transform Transform { get; }
        internal float Volume { get; set; } = 1f;
        internal float Pitch { get; set; } = 1f;
        internal bool Active { get; set; }

        internal SoundVoice(Transform parent, string name, List<AudioClip> clips,
            float minDistance, float maxDistance, float fade, float gapMin, float gapMax)
        {
            this.clips = clips;
            this.fade = fade;
            this.gapMin = gapMin;
            this.gapMax = gapMax;

            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            Transform = host.transform;

            for (int i = 0; i < sources.Length; i++)
            {
                GameObject child = new GameObject(name + " " + i);
                child.transform.SetParent(host.transform, false);
                sources[i] = TentacleSounds.CreateSource(child, minDistance, maxDistance, AudioRolloffMode.Logarithmic);
            }
        }

        internal void AddLowPass(float cutoff, float resonance)
        {
            foreach (AudioSource source in sources)
            {
                AudioLowPassFilter filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = cutoff;
                filter.lowpassResonanceQ = resonance;
            }
        }

        internal void Update()
        {
            // Master changes by 1/fade per second. For example, with a fade of 0.5 s it goes from
            // 0 to full in half a second.
            master = Mathf.MoveTowards(master, Active ? 1f : 0f, Time.deltaTime / fade);

            AudioSource currentSource = sources[current];
            if (Active)
            {
                // Remaining time is in real seconds, so clip time is divided by pitch. For
                // example, a 4 s clip at time 1 and pitch 0.5 has 6 s left.
                float remaining = currentSource.isPlaying && currentSource.clip != null
                    ? (currentSource.clip.length - currentSource.time) / Mathf.Max(currentSource.pitch, 0.01f)
                    : 0f;
                // With a gap configured, the next clip waits for the current one to stop and for
                // nextStart to pass. Without a gap, it starts once the remaining time is at most
                // fade, so the two clips overlap.
                if ((!currentSource.isPlaying || (gapMax <= 0f && remaining <= fade)) && Time.time >= nextStart)
                {
                    StartNext();
                }
            }

            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (!source.isPlaying || source.clip == null)
                {
                    continue;
                }
                source.pitch = Pitch;
                // The ramp fades in over the first fade seconds of clip time and out over the
                // last. For example, with fade 1 on a 10 s clip at time 9.5, the ramp is 0.5.
                float ramp = Mathf.Min(1f, source.time / fade, (source.clip.length - source.time) / fade);
                source.volume = Mathf.Clamp01(ramp) * master * Volume;
                // Once master reaches 0, the sources are stopped, so the next activation starts a
                // fresh clip.
                if (master <= 0f)
                {
                    source.Stop();
                }
            }
        }

        private void StartNext()
        {
            AudioClip clip = SoundLibrary.Random(clips);
            if (clip == null)
            {
                return;
            }
            // Switching sources lets the outgoing clip keep playing and fade out on its own
            // source.
            current = 1 - current;
            AudioSource source = sources[current];
            source.clip = clip;
            source.pitch = Pitch;
            // Starts silent so the ramp in Update brings the volume up.
            source.volume = 0f;
            source.Play();
            float length = clip.length / Mathf.Max(Pitch, 0.01f);
            // For example, a 3 s clip at pitch 1.5 lasts 2 s, plus a random gap. Without a gap,
            // nextStart is now, and the remaining check in Update sets the timing.
            nextStart = gapMax > 0f ? Time.time + length + Random.Range(gapMin, gapMax) : Time.time;
        }
    }
}
