/*
 * Fills three clip pools from mp3 files in a sounds folder. Each file is requested through
 * UnityWebRequest, and the clip is added only in that request's completion callback. Because of
 * this, the pools fill in after Load has returned, and they stay short when a file is missing or
 * fails to decode. Random picks a clip from a pool and returns null when the pool is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace FogMod
{
    /// <summary>Sound files shipped with the mod, loaded once at startup.</summary>
    internal static class SoundLibrary
    {
        /// <summary>
        /// Consumers must handle these lists being empty or partly filled, as Random does.
        /// </summary>
        internal static readonly List<AudioClip> Ambient = new List<AudioClip>();
        internal static readonly List<AudioClip> Drag = new List<AudioClip>();
        internal static readonly List<AudioClip> Hiss = new List<AudioClip>();

        internal static void Load(string pluginDirectory)
        {
            string folder = Path.Combine(pluginDirectory, "sounds");
            LoadInto(Path.Combine(folder, "ambient_1.mp3"), Ambient);
            LoadInto(Path.Combine(folder, "ambient_2.mp3"), Ambient);
            LoadInto(Path.Combine(folder, "drag_1.mp3"), Drag);
            LoadInto(Path.Combine(folder, "drag_2.mp3"), Drag);
            LoadInto(Path.Combine(folder, "hiss.mp3"), Hiss);
        }

        /// <summary>A random clip, or null if there are none to choose from.</summary>
        internal static AudioClip Random(List<AudioClip> clips)
        {
            // The integer Range excludes its upper bound, so the index runs from 0 to Count − 1.
            return clips.Count > 0 ? clips[UnityEngine.Random.Range(0, clips.Count)] : null;
        }

        private static void LoadInto(string path, List<AudioClip> target)
        {
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("Ljudfil saknas: " + path);
                return;
            }
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
            // Nothing waits on the request here. The callback runs later, when the request
            // completes.
            request.SendWebRequest().completed += _ =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    UnityEngine.Object.DontDestroyOnLoad(clip);
                    target.Add(clip);
                }
                else
                {
                    Plugin.Log.LogWarning("Kunde inte läsa " + Path.GetFileName(path) + ": " + request.error);
                }
                // The request is disposed after both success and failure.
                request.Dispose();
            };
        }
    }
}
