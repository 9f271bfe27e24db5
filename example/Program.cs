/*
 * Runs the example end to end: it builds the HostScene, loads the plugins, then walks the scene
 * through a series of stages. Each stage changes some scene state and runs frames with
 * HostScene.Run, so the plugins' Update methods and coroutines see the change. It then prints
 * shader globals, the scoutmaster's state, heartbeat and breathing sounds, or teammate voices. The
 * stages build on one another: positions, the held item and the segment stay as the previous stage
 * left them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// Starts the plugins as the loader does, then runs the scene through a short climb in which each
/// plugin acts, printing what it did.
/// </summary>
internal static class Program
{
    private static void Main()
    {
        // The scene is built before the plugins load, because its constructor resets the scene,
        // which would destroy the plugins' GameObjects, and it sets the folder that LoadPlugins
        // reads.
        HostScene scene = new HostScene();
        List<BaseUnityPlugin> plugins = LoadPlugins();
        Console.WriteLine("Plugins started from " + Paths.PluginPath + ": " + string.Join(", ", plugins.Select(plugin => plugin.gameObject.name)));
        // Single throws unless exactly one loaded plugin class has that name. The array is taken
        // once, with inactive children included, so audio sources added afterwards are never
        // counted.
        AudioSource[] heartbeatSources = plugins.Single(plugin => plugin.GetType().Name == "NeverAloneHeartbeat").gameObject.GetComponentsInChildren<AudioSource>(true);

        HostScene.Run(2f);
        Console.WriteLine("On the Beach, all together:");
        PrintFog();
        PrintScoutmaster(scene);
        PrintSounds(heartbeatSources);

        scene.LocalPlayer.data.currentItem = scene.HeldBinoculars;
        // Both the held item and the overlay flag are set before the second of frames that runs
        // ahead of the fog readout.
        scene.BinocularOverlay.binocularsActive = true;
        HostScene.Run(1f);
        Console.WriteLine("Looking through the binoculars:");
        PrintFog();
        // A further second runs with no item held before the segment changes.
        scene.LocalPlayer.data.currentItem = null;
        HostScene.Run(1f);

        // Segment 1 is Lonely in HostScene's segment list.
        scene.Map.currentSegment = (Segment)1;
        HostScene.Run(0.5f);
        // Inactive objects are skipped, so the inactive database Compass is never printed.
        foreach (Item compass in UnityEngine.Object.FindObjectsOfType<Item>(false).Where(item => item.itemID == 23))
        {
            Console.WriteLine($"Entering segment 1: a compass at {compass.transform.position}, yaw {compass.transform.eulerAngles.y:0}, beside the Beach campfire at {scene.BeachCampfire.transform.position}, yaw {scene.BeachCampfire.transform.eulerAngles.y:0}");
        }

        // With the local player at the origin, these positions put the teammates 20 and 40 away.
        scene.FirstTeammate.transform.position = new Vector3(20f, 0f, 0f);
        scene.SecondTeammate.transform.position = new Vector3(0f, 0f, 40f);
        HostScene.Run(0.5f);
        Console.WriteLine("Teammates 20 and 40 away:");
        PrintVoices(scene);

        scene.FirstTeammate.transform.position = new Vector3(5f, 0f, 0f);
        scene.SecondTeammate.transform.position = new Vector3(0f, 0f, 5f);
        // Now the first teammate is about 80.2 away (5 along x and 80 along z) and the second is
        // 85 away.
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -80f);
        HostScene.Run(0.5f);
        // The scoutmaster moves only after half a second, to 5 from the local player at z -80.
        scene.ScoutmasterCharacter.transform.position = new Vector3(0f, 0f, -85f);
        HostScene.Run(3f);
        Console.WriteLine("The local player 80 away from the others, the scoutmaster 5 from it:");
        PrintScoutmaster(scene);
        PrintSounds(heartbeatSources);
        PrintVoices(scene);

        // Nothing here involves the scoutmaster: the 0.3 injury is added straight to the local
        // player's afflictions and then read back.
        scene.LocalPlayer.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        Console.WriteLine($"Thrown by the scoutmaster (0.3 injury): injury {scene.LocalPlayer.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury):0.00}");

        scene.LocalPlayer.transform.position = Vector3.zero;
        HostScene.Run(1f);
        Console.WriteLine("Back with the others:");
        PrintScoutmaster(scene);
        PrintSounds(heartbeatSources);
        PrintVoices(scene);
    }

    /// <summary>
    /// Each [BepInPlugin] class in the DLLs of the plugins folder goes onto a GameObject of its own.
    /// </summary>
    private static List<BaseUnityPlugin> LoadPlugins()
    {
        // Every DLL in the folder is loaded, including the example's own if it sits there;
        // GetTypes throws ReflectionTypeLoadException if any type in a DLL cannot be loaded.
        List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll"))
        {
            foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(type => type.IsDefined(typeof(BepInPlugin))))
            {
                BepInPlugin plugin = type.GetCustomAttribute<BepInPlugin>();
                // Each plugin gets its own GameObject, named from the attribute's Name and
                // Version, and its Awake runs inside AddComponent.
                plugins.Add((BaseUnityPlugin)new GameObject(plugin.Name + " " + plugin.Version).AddComponent(type));
            }
        }

        return plugins;
    }

    private static void PrintFog()
    {
        string[] names = { "EXTRAFOG", "FogDensity", "FogStart", "FogEnd", "ExtraFog", "FogHeightDensity", "FogHeightFalloff", "FogTimeEvaluation", "HeightFogHeight", "FogSafeZone", "GloomVisibiltyOffset" };
        // A name that no code has set prints as 0.
        Console.WriteLine("  shader globals: " + string.Join(", ", names.Select(name => $"{name} {HostScene.Global(name):0.###}")));
        Color fogColor = Shader.GetGlobalColor("FogColor");
        Color hazeColor = Shader.GetGlobalColor("HazeColor");
        Console.WriteLine($"  FogColor ({fogColor.r}, {fogColor.g}, {fogColor.b}), HazeColor ({hazeColor.r}, {hazeColor.g}, {hazeColor.b}), FogTexture set: {Shader.GetGlobalTexture(Shader.PropertyToID("FogTexture")) != null}");
    }

    private static void PrintScoutmaster(HostScene scene)
    {
        Character target = scene.Scoutmaster.currentTarget;
        Console.WriteLine($"  scoutmaster: enabled {scene.Scoutmaster.enabled}, at {scene.ScoutmasterCharacter.Center}, target {(target == null ? "none" : target.name)}");
    }

    private static void PrintSounds(AudioSource[] sources)
    {
        // Each entry is a played clip with its volume scale, gathered across all the sources.
        // While no heartbeat has played, LastOrDefault gives the default pair, so the volume
        // prints as 0.00.
        List<(AudioClip Clip, float VolumeScale)> played = sources.SelectMany(source => source.played).ToList();
        List<(AudioClip Clip, float VolumeScale)> beats = played.Where(play => play.Clip.name == "Heartbeat").ToList();
        Console.WriteLine($"  sounds so far: {beats.Count} heartbeats (last at volume {beats.LastOrDefault().VolumeScale:0.00}), "
            + $"{played.Count(play => play.Clip.name == "breathsoundout")} breathing loops (playing now: {sources.Any(source => source.loop && source.isPlaying)}), "
            + $"{played.Count(play => play.Clip.name == "breathsoundin")} breaths in");
    }

    private static void PrintVoices(HostScene scene)
    {
        foreach (Character teammate in new[] { scene.FirstTeammate, scene.SecondTeammate })
        {
            AudioSource voice = teammate.refs.voice.GetComponent<AudioSource>();
            Console.WriteLine($"  {teammate.name}'s voice: volume {voice.volume:0.00}, muted {voice.mute}");
        }
    }
}
