/*
 * Builds one fixed scene for the plugins to act on and steps it in fixed frames. The constructor
 * has to run before anything reads the shared statics, because it first clears the previous scene
 * and then sets the plugin folder, the room flags, the local character and the item database. Run
 * advances the engine frame by frame at FrameTime, and Global reads back a shader float by name. A
 * caller can therefore change a field such as a transform, run some seconds and inspect what the
 * plugins wrote. Profile, Float and Curve fill the day-night profiles with distinct numbered
 * values, so a value read back from a shader global can be traced to the entry it came from.
 */
using System;
using BepInEx;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// The part of the game that the plugins run in, built through the stand-ins: a map whose second
/// segment is Lonely and third Peak, a day-night manager, the SFX mixer group, a local player and
/// two teammates with voices and afflictions, a scoutmaster with its view, a campfire on the ground
/// at the Beach's end, and the Compass and binocular prefabs in the item database, in a room as
/// master client.
/// </summary>
public sealed class HostScene
{
    /// <summary>
    /// Seconds per frame, which is 20 frames a second: Run(2f) steps 40 frames.
    /// </summary>
    public const float FrameTime = 0.05f;

    public readonly MapHandler Map;
    public readonly DayNightProfile LonelyProfile;
    public readonly DayNightProfile PeakProfile;
    /// <summary>
    /// This texture is given to the Lonely fog object below, so a reader can check whether the
    /// global FogTexture was set from it; Program prints only whether that global is non-null.
    /// </summary>
    public readonly Texture LonelyFogTexture = new Texture();
    public readonly Campfire BeachCampfire;
    public readonly GameObject BeachGround;
    public readonly Character LocalPlayer;
    public readonly Character FirstTeammate;
    public readonly Character SecondTeammate;
    public readonly Character ScoutmasterCharacter;
    public readonly Scoutmaster Scoutmaster;
    /// <summary>
    /// This item is active, unlike the two database copies, and is a separate object from them;
    /// Program puts it in the local player's hand.
    /// </summary>
    public readonly Item HeldBinoculars;
    public readonly Action_ShowBinocularOverlay BinocularOverlay;

    /// <summary>
    /// Clears whatever scene was there before.
    /// </summary>
    public HostScene()
    {
        // The reset must come first because it clears the plugin folder, the room flags, the local
        // character and the item database, so anything set before it would be lost; it also
        // destroys every existing GameObject.
        EngineHost.ResetScene();
        // LoadPlugins in Program searches this folder for DLLs.
        Paths.PluginPath = AppContext.BaseDirectory;
        PhotonNetwork.InRoom = true;
        PhotonNetwork.IsMasterClient = true;
        new GameObject("SFX").AddComponent<SFX_Player>().defaultMixerGroup = new AudioMixerGroup();
        // At 0.5 the profiles below give a fog red of 0.4 for Lonely (halfway from 0.2 to 0.6) and
        // 0.8 for Peak. Each curve gives 5.5 times its base value, so a base of 4 becomes 22.
        new GameObject("Day and night").AddComponent<DayNightManager>().timeOfDayNormalized = 0.5f;

        GameObject beach = new GameObject("Beach");
        // The campfire is turned to yaw 90 so that an object's yaw can be compared with the
        // campfire's, as Program does for compasses.
        BeachCampfire = AddChild<Campfire>(beach, "Campfire", new Vector3(10f, 0.5f, 10f));
        BeachCampfire.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        BeachGround = AddChild<BoxCollider>(beach, "Ground", new Vector3(10f, 0f, 10f)).gameObject;
        // The box's centre is at (10, 0, 10), so it spans x and z from -10 to 30 and y from -0.5
        // to 0.5; a ray straight down from above the campfire meets the top face at y 0.5.
        BeachGround.GetComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);

        GameObject lonely = new GameObject("Lonely");
        AddChild<Campfire>(lonely, "Campfire", new Vector3(0f, 50f, 200f));
        AddChild<FogShaderParams>(lonely, "Fog", Vector3.zero).fogTexture = LonelyFogTexture;
        // Peak adds its two fog objects in the reverse order, with the height fog first.
        AddChild<ForceFogShaderHeight>(lonely, "Directed fog", new Vector3(0f, 40f, 0f)).fogType = ForceFogShaderHeight.FogTypes.HEIGHT_AND_DIRECTION_BASED_FOG;
        AddChild<ForceFogShaderHeight>(lonely, "Fog height", new Vector3(0f, 12f, 0f)).fogType = ForceFogShaderHeight.FogTypes.Height;
        // Lonely gets FogDensity 1 and FogHeightDensity 2 as floats, FogStart 3 as a static float,
        // and curves for FogEnd (4 to 40) and ExtraFog (5 to 50).
        LonelyProfile = Profile(0.2f, 0.6f, DayNightManager.ShaderParams.FogDensity, DayNightManager.ShaderParams.FogHeightDensity, DayNightManager.ShaderParams.FogStart, DayNightManager.ShaderParams.FogEnd, DayNightManager.ShaderParams.ExtraFog);

        GameObject peak = new GameObject("Peak");
        AddChild<ForceFogShaderHeight>(peak, "Fog height", new Vector3(0f, 90f, 0f)).fogType = ForceFogShaderHeight.FogTypes.Height;
        AddChild<ForceFogShaderHeight>(peak, "Directed fog", new Vector3(0f, 30f, 0f)).fogType = ForceFogShaderHeight.FogTypes.HEIGHT_AND_DIRECTION_BASED_FOG;
        // Peak gets FogHeightDensity 1 and FogStart 2 as floats, FogHeightFalloff 3 as a static
        // float, and curves for FogTimeEvaluation (4 to 40) and FogDensity (5 to 50).
        PeakProfile = Profile(0.7f, 0.9f, DayNightManager.ShaderParams.FogHeightDensity, DayNightManager.ShaderParams.FogStart, DayNightManager.ShaderParams.FogHeightFalloff, DayNightManager.ShaderParams.FogTimeEvaluation, DayNightManager.ShaderParams.FogDensity);

        Map = new GameObject("Map").AddComponent<MapHandler>();
        // The index order matters, because Program sets currentSegment to 1 to enter Lonely. Beach
        // has no day-night profile.
        Map.segments = new[]
        {
            new MapHandler.MapSegment { biome = Biome.BiomeType.Beach, segmentParent = beach },
            new MapHandler.MapSegment { biome = Biome.BiomeType.Lonely, dayNightProfile = LonelyProfile, segmentParent = lonely },
            new MapHandler.MapSegment { biome = Biome.BiomeType.Peak, dayNightProfile = PeakProfile, segmentParent = peak }
        };

        // The teammates start 5 from the local player and the scoutmaster 5000 away; the second
        // argument becomes each PhotonView's ViewID, and every character gets a different one.
        LocalPlayer = AddCharacter("Local player", 1, Vector3.zero);
        FirstTeammate = AddCharacter("First teammate", 2, new Vector3(5f, 0f, 0f));
        SecondTeammate = AddCharacter("Second teammate", 3, new Vector3(0f, 0f, 5f));
        Character.localCharacter = LocalPlayer;
        ScoutmasterCharacter = AddCharacter("Scoutmaster", 100, new Vector3(0f, 0f, 5000f));
        Scoutmaster = ScoutmasterCharacter.gameObject.AddComponent<Scoutmaster>();

        // Both database copies are inactive, so FindObjectsOfType with includeInactive false never
        // returns them; Program's search for items with ID 23 therefore finds only other, active
        // compasses.
        ItemDatabase.Items.Add(AddItem("Compass", 23, false));
        ItemDatabase.Items.Add(AddItem("Binoculars", 14, false));
        HeldBinoculars = AddItem("Binoculars", 14, true);
        GameObject overlay = new GameObject("Overlay");
        overlay.transform.parent = HeldBinoculars.transform;
        // The overlay object is switched off before its component goes on, so it starts hidden;
        // Program sets binocularsActive directly and never activates the object.
        overlay.SetActive(false);
        BinocularOverlay = overlay.AddComponent<Action_ShowBinocularOverlay>();
    }

    public static void Run(float seconds)
    {
        // The frame count is rounded so that float error in the quotient cannot drop or add a
        // frame: 0.5 s gives 10 frames, and durations shorter than 0.025 s run no frame.
        for (int frame = 0; frame < Math.Round(seconds / FrameTime); frame++)
        {
            EngineHost.RunFrame(FrameTime);
        }
    }

    /// <summary>
    /// A name that was never set reads as 0, the same as a global that was set to 0.
    /// </summary>
    public static float Global(string name)
    {
        return Shader.GetGlobalFloat(Shader.PropertyToID(name));
    }

    /// <summary>
    /// Gradient red from the first value at time of day 0 to the second at 1. The five parameters get
    /// 1 to 5 in turn: the first two as plain floats, the third as a static float, the last two as
    /// curves from that value at 0 to ten times it at 1.
    /// </summary>
    private static DayNightProfile Profile(float dawnFog, float duskFog, params DayNightManager.ShaderParams[] parameters)
    {
        // The parameters array needs at least five entries: a shorter one throws
        // IndexOutOfRangeException, and any extra entries are ignored.
        return new DayNightProfile
        {
            fogGradient = new Gradient { colorKeys = new[] { new GradientColorKey(new Color(dawnFog, 0f, 0f, 1f), 0f), new GradientColorKey(new Color(duskFog, 0f, 0f, 1f), 1f) } },
            globalShaderFloats = new[] { Float(parameters[0], 1f), Float(parameters[1], 2f) },
            globalStaticShaderFloats = new[] { Float(parameters[2], 3f) },
            animatedGlobalShaderFloats = new[] { Curve(parameters[3], 4f), Curve(parameters[4], 5f) }
        };
    }

    private static ShaderParameters Float(DayNightManager.ShaderParams parameter, float value)
    {
        return new ShaderParameters { parameter = parameter, paramValue = value };
    }

    private static AnimatedShaderParameters Curve(DayNightManager.ShaderParams parameter, float value)
    {
        // The curve is a straight line from the value at time 0 to ten times it at time 1; for 4
        // it gives 4 at 0, 22 at 0.5 and 40 at 1.
        return new AnimatedShaderParameters { parameter = parameter, paramValue = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, value * 10f)) };
    }

    private static T AddChild<T>(GameObject parent, string name, Vector3 position) where T : Component
    {
        GameObject child = new GameObject(name);
        // The position is set as a world position, so the parent's position plays no part in it.
        child.transform.parent = parent.transform;
        child.transform.position = position;
        return child.AddComponent<T>();
    }

    private static Character AddCharacter(string name, int viewID, Vector3 position)
    {
        GameObject gameObject = new GameObject(name);
        gameObject.transform.position = position;
        // The PhotonView goes on before the Character, whose Awake runs inside AddComponent, so
        // the view already exists when that Awake runs.
        gameObject.AddComponent<PhotonView>().ViewID = viewID;
        Character character = gameObject.AddComponent<Character>();
        character.refs.voice = gameObject.AddComponent<AudioSource>();
        // This is the same source as refs.voice; Program prints its volume, so any value other
        // than 0.8 shows that it was changed.
        gameObject.GetComponent<AudioSource>().volume = 0.8f;
        character.refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        return character;
    }

    private static Item AddItem(string name, ushort itemID, bool active)
    {
        GameObject gameObject = new GameObject(name);
        // The active state is set before the Item is added, so when active is false the item is
        // inactive from the start.
        gameObject.SetActive(active);
        Item item = gameObject.AddComponent<Item>();
        item.itemID = itemID;
        return item;
    }
}
