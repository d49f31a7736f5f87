/*
 * Entry point that BepInEx loads. Awake first stores the logger, then binds every setting into
 * static fields that the fog, banner and sound code read directly. After that it starts loading
 * the sound clips from the sounds folder next to the DLL, and last it applies every Harmony patch
 * in the assembly. This order matters because the patched setup and update code reads Log and the
 * config entries, and those are only assigned here. The plugin declares a hard dependency, so
 * BepInEx will not load it without that plugin.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace FogMod
{
    /// <summary>
    /// The same Guid is also used as the Harmony instance id when patching.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("obridor.core", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "obridor.fogmod";
        public const string Name = "FogMod";
        public const string Version = "0.1.1";

        /// <summary>
        /// Assigned in Awake. Every other class logs through it, so none of them may log before
        /// Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        // ---- fog ----
        internal static ConfigEntry<bool> TestFogEveryLevel;
        /// <summary>
        /// FogStart and FogEnd are the targets that ApplyFog blends toward, starting from the
        /// level's own fog start and end distances.
        /// </summary>
        internal static ConfigEntry<float> FogStart;
        internal static ConfigEntry<float> FogEnd;
        /// <summary>
        /// The blend starts from the current RenderSettings fog colour and ends at this colour.
        /// </summary>
        internal static ConfigEntry<Color> FogColor;
        /// <summary>
        /// Sets both the length of the smoothstep fog ramp and the level time after which the
        /// tentacle may be created. A value of 0 or less means full fog at once.
        /// </summary>
        internal static ConfigEntry<float> FadeInSeconds;
        /// <summary>
        /// The per-frame ambient light factor goes from 1 to this value as the fog ramps in.
        /// </summary>
        internal static ConfigEntry<float> AmbientMultiplier;
        /// <summary>
        /// When true on a fog level, the enemy setup postfix empties the enemy list and sets the
        /// total amount to zero.
        /// </summary>
        internal static ConfigEntry<bool> DisableEnemies;

        // ---- tentacle ----
        internal static ConfigEntry<bool> TentacleEnabled;
        /// <summary>
        /// These entries are bound in the Tentacle section. The description in each Bind call gives
        /// the unit or range that entry expects.
        /// </summary>
        internal static ConfigEntry<bool> SmashObjects;
        internal static ConfigEntry<float> AggressionStep;
        internal static ConfigEntry<float> FirstDelayMin;
        internal static ConfigEntry<float> FirstDelayMax;
        internal static ConfigEntry<float> CooldownMin;
        internal static ConfigEntry<float> CooldownMax;
        internal static ConfigEntry<float> StalkSpeed;
        internal static ConfigEntry<float> LungeSpeed;
        internal static ConfigEntry<float> Thickness;
        internal static ConfigEntry<float> DragSpeed;
        internal static ConfigEntry<float> MaxDragSeconds;
        internal static ConfigEntry<float> Clumsiness;
        internal static ConfigEntry<float> SpeedPerSpawn;
        internal static ConfigEntry<float> ClumsinessPerSpawn;
        internal static ConfigEntry<int> RescueGrabbers;
        internal static ConfigEntry<Color> TentacleColor;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> AmbientVolume;
        internal static ConfigEntry<float> AmbientPitch;
        internal static ConfigEntry<float> AmbientLowPass;
        internal static ConfigEntry<float> DragVolume;
        internal static ConfigEntry<float> DragPitch;

        private void Awake()
        {
            // This must be the first step, because the sound loading below already logs warnings.
            Log = Logger;

            // Bind returns the value already saved in the config file if there is one. The
            // defaults here only apply to entries that are new. When true, IsFogLevel reports
            // every level as foggy.
            TestFogEveryLevel = Config.Bind("Debug", "TestFogEveryLevel", false,
                "Endast för test: dimma på varje nivå. Normalt kommer dimman en gång per måncykel (var 5:e nivå), på en slumpad nivå som inte är månbytet.");

            // With the defaults, fog starts at 0 m and is fully dense at 6 m once the ramp ends.
            FogStart = Config.Bind("Fog", "FogStart", 0f,
                "Avstånd (m) där dimman börjar.");
            FogEnd = Config.Bind("Fog", "FogEnd", 6f,
                "Avstånd (m) där dimman är helt tät. Nivåernas normala värde är runt 15.");
            FogColor = Config.Bind("Fog", "FogColor", new Color(0.2f, 0.21f, 0.23f, 1f),
                "Dimmans färg. Mörkare färg = mörkare och mer instängd dimma.");
            // Worked example with 8 s: at level time 2, t = 0.25 and the smoothstep gives 0.25² ×
            // (3 − 0.5) ≈ 0.156. At level time 4, it gives exactly 0.5.
            FadeInSeconds = Config.Bind("Fog", "FadeInSeconds", 8f,
                "Sekunder som dimman tar på sig att rulla in när nivån startar.");
            AmbientMultiplier = Config.Bind("Fog", "AmbientMultiplier", 0.25f,
                "Omgivningsljus under dimma (1 = oförändrat, 0.5 = halva, 0 = kolsvart utanför lampor och ficklampa).");
            DisableEnemies = Config.Bind("Fog", "DisableEnemies", true,
                "Inga vanliga fiender spawnar på dimnivåer, bara tentakeln.");

            // The key is "Enabled" under the Tentacle section, even though the field is named
            // TentacleEnabled.
            TentacleEnabled = Config.Bind("Tentacle", "Enabled", true,
                "Tentakel i dimman som griper och drar iväg spelare.");
            SmashObjects = Config.Bind("Tentacle", "SmashObjects", true,
                "Tentakeln slår sönder dörrar och slår till föremål i vägen (värdesaker kan tappa värde eller gå sönder).");
            AggressionStep = Config.Bind("Tentacle", "AggressionStep", 0.25f,
                "Hur mycket aggressivare tentakeln blir varje gång den undviks (max 1 = full ilska). Nollställs när den tar någon.");
            FirstDelayMin = Config.Bind("Tentacle", "FirstDelayMin", 45f,
                "Minsta tid (s) efter att dimman rullat in innan första attacken.");
            FirstDelayMax = Config.Bind("Tentacle", "FirstDelayMax", 90f,
                "Längsta tid (s) efter att dimman rullat in innan första attacken.");
            CooldownMin = Config.Bind("Tentacle", "CooldownMin", 90f,
                "Minsta tid (s) mellan attacker.");
            CooldownMax = Config.Bind("Tentacle", "CooldownMax", 150f,
                "Längsta tid (s) mellan attacker.");
            StalkSpeed = Config.Bind("Tentacle", "StalkSpeed", 1.5f,
                "Hur snabbt tentakeln smyger mot offret (m/s).");
            LungeSpeed = Config.Bind("Tentacle", "LungeSpeed", 16f,
                "Hastighet (m/s) när offret springer ifrån och tentakeln gör ett utfall.");
            Thickness = Config.Bind("Tentacle", "Thickness", 1f,
                "Tjockleksmultiplikator för tentakeln.");
            DragSpeed = Config.Bind("Tentacle", "DragSpeed", 9f,
                "Hur snabbt offret dras (m/s, ungefär).");
            MaxDragSeconds = Config.Bind("Tentacle", "MaxDragSeconds", 20f,
                "Tentakeln släpper senast efter så här många sekunder.");
            Clumsiness = Config.Bind("Tentacle", "Clumsiness", 10f,
                "Styrka på de slumpmässiga rycken som slår offret mot väggar och tak.");
            SpeedPerSpawn = Config.Bind("Tentacle", "SpeedPerSpawn", 0.25f,
                "Hur mycket snabbare tentakeln blir för varje ny attack på nivån (0.25 = 25 % snabbare per gång, max 2x).");
            ClumsinessPerSpawn = Config.Bind("Tentacle", "ClumsinessPerSpawn", 0.25f,
                "Hur mycket klumpigare (tätare och hårdare ryck) tentakeln blir för varje ny attack på nivån (max 3x).");
            // This is an integer entry, not a float.
            RescueGrabbers = Config.Bind("Tentacle", "RescueGrabbers", 2,
                "Antal lagkamrater som måste hålla i offret (1,5 s) för att tentakeln ska släppa.");
            // Colour entries store a Unity Color, including alpha.
            TentacleColor = Config.Bind("Tentacle", "Color", new Color(0.16f, 0.12f, 0.13f, 1f),
                "Tentakelns färg.");
            SoundVolume = Config.Bind("Tentacle", "SoundVolume", 1f,
                "Volym för tentakelns väsande när den belyses, 0-1.");
            AmbientVolume = Config.Bind("Tentacle", "AmbientVolume", 1f,
                "Volym för morret från tentakelns bas (hörs långt, avtar med avståndet), 0-1.");
            AmbientPitch = Config.Bind("Tentacle", "AmbientPitch", 0.55f,
                "Tonhöjd och tempo för morret (1 = original, lägre = djupare och långsammare andetag).");
            AmbientLowPass = Config.Bind("Tentacle", "AmbientLowPass", 650f,
                "Lågpassfilter för morret i Hz (lägre = mörkare och mer bas). Läses när nivån startar.");
            DragVolume = Config.Bind("Tentacle", "DragVolume", 1f,
                "Volym för ljudet medan tentakeln drar en spelare, 0-1.");
            DragPitch = Config.Bind("Tentacle", "DragPitch", 1.5f,
                "Tonhöjd och tempo för dragljudet (1 = original, 1.5 = högre och snabbare).");

            // Info.Location is the DLL path, so the sounds folder must sit beside the DLL. The
            // clips load asynchronously, so the pools may still be empty after this returns.
            SoundLibrary.Load(Path.GetDirectoryName(Info.Location));

            // Applies every HarmonyPatch class in this assembly, including the environment setup
            // and update postfixes and the enemy amount postfix.
            new Harmony(Guid).PatchAll();
            Log.LogInfo($"{Name} {Version} laddad.");
        }
    }
}
