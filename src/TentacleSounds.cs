/*
 * Supplies the tentacle hiss clip, taken from SoundLibrary when it has entries and otherwise
 * synthesized once and cached. PlayHiss plays it from a temporary object that destroys itself.
 * CreateSource builds the shared 3D source setup.
 */
using UnityEngine;

namespace FogMod;

internal static class TentacleSounds
{
    internal static float HissLength => HissClip().length;

    internal static void PlayHiss(Vector3 position)
    {
        var clip = HissClip();
        var holder = new GameObject("FogMod Tentacle Hiss") { transform = { position = position } };
        var source = CreateSource(holder, 3f, 35f, AudioRolloffMode.Linear);
        source.clip = clip;
        source.volume = Plugin.SoundVolume.Value;
        source.pitch = Random.Range(0.92f, 1.05f);
        source.Play();
        // A clip plays for length/pitch seconds, so a 2 s clip at pitch 0.92 lasts about 2.17 s.
        // The extra 0.1 s gives a margin before the object is removed.
        Object.Destroy(holder, clip.length / source.pitch + 0.1f);
    }

    /// <summary>
    /// The clip the lit hiss loops: the same one as the one-shot hiss.
    /// </summary>
    internal static AudioClip HissLoopClip() => HissClip();

    private static AudioClip HissClip()
    {
        if (SoundLibrary.Hiss.Count > 0) return SoundLibrary.Hiss[0];
        // Built only on first use, then reused from synthHiss.
        if (synthHiss == null)
        {
            var data = SoundSynth.Hiss();
            synthHiss = AudioClip.Create("FogMod Hiss", data.Length, 1, SoundSynth.Rate, false);
            synthHiss.SetData(data, 0);
        }
        return synthHiss;
    }

    private static AudioClip synthHiss;

    internal static AudioSource CreateSource(GameObject go, float minDistance, float maxDistance, AudioRolloffMode rolloff)
    {
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.rolloffMode = rolloff;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        // Routes to the sound master mixer group only when the manager and group exist. Otherwise
        // the source keeps its default output.
        if (AudioManager.instance != null && AudioManager.instance.SoundMasterGroup != null)
        {
            source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        return source;
    }
}
