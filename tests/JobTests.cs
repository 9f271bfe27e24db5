/*
 * Runs each plugin through its main job from start to finish. Each test gets a fresh HostScene and
 * starts one or more plugins with Start. It then changes the scene, advances time with
 * HostScene.Run and reads back shader globals, transforms or recorded audio plays. Played,
 * Breathing and VoiceOf are shared with RuleTests and only read what the plugins left on their own
 * GameObjects or on a character's voice. Tests run one at a time because plugins and scene share
 * static state such as shader globals and Character.localCharacter.
 */
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a plugin: it starts on a GameObject of its own, as the loader starts it, in the host's
/// scene, and the stand-in engine runs it frame by frame.
/// </summary>
public sealed class JobTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from its own fresh
    /// HostScene.
    /// </summary>
    private readonly HostScene scene = new HostScene();

    /// <summary>
    /// Names the GameObject after the plugin type and returns the added component, so a test can
    /// later disable it or look through its children.
    /// </summary>
    internal static T Start<T>() where T : BaseUnityPlugin
    {
        return new GameObject(typeof(T).Name).AddComponent<T>();
    }

    /// <summary>
    /// Counts every recorded play of a clip, matched by name, across all AudioSources under the
    /// plugin, inactive ones included. With no plays, LastOrDefault yields the default tuple, so
    /// lastVolumeScale is 0 and the count is 0.
    /// </summary>
    internal static int Played(BaseUnityPlugin plugin, string clipName, out float lastVolumeScale)
    {
        (AudioClip Clip, float VolumeScale)[] plays = plugin.gameObject.GetComponentsInChildren<AudioSource>(true)
            .SelectMany(source => source.played)
            .Where(play => play.Clip.name == clipName)
            .ToArray();
        lastVolumeScale = plays.LastOrDefault().VolumeScale;
        return plays.Length;
    }

    /// <summary>
    /// True while any looping source under the plugin is playing, which is how the tests tell that
    /// breathing is on.
    /// </summary>
    internal static bool Breathing(BaseUnityPlugin plugin)
    {
        return plugin.gameObject.GetComponentsInChildren<AudioSource>(true).Any(source => source.loop && source.isPlaying);
    }

    /// <summary>
    /// Reads the AudioSource on the character's voice object, the one whose volume and mute Voice
    /// changes.
    /// </summary>
    internal static AudioSource VoiceOf(Character character)
    {
        return character.refs.voice.GetComponent<AudioSource>();
    }

    [Fact]
    public void BinocularsClearTheFogThatTheFogPluginsWrite()
    {
        // Both fog plugins start before Binoculars, so the boost is checked against the values
        // they write. EXTRAFOG's base here is the 0.8 that ScoutmasterDarkness writes on its own,
        // not GloomFog's 0.4.
        Start<GloomFog>();
        Start<ScoutmasterDarkness>();
        Start<Binoculars>();
        scene.LocalPlayer.data.currentItem = scene.HeldBinoculars;
        scene.BinocularOverlay.binocularsActive = true;
        HostScene.Run(1f);

        // Boosted values: 0.8 * 0.85 = 0.68 for EXTRAFOG and 27.5 * 0.85 = 23.375 for FogDensity,
        // with the visibility offset at 4.5.
        Assert.Equal(4.5f, HostScene.Global("GloomVisibiltyOffset"));
        Assert.Equal(0.8f * 0.85f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(27.5f * 0.85f, HostScene.Global("FogDensity"), 4);
        Assert.Equal(0.925f, HostScene.Global("FogHeightDensity"), 4);

        // Putting the item away hands the fog back: the offset returns to 0 and EXTRAFOG to the
        // unscaled 0.8.
        scene.LocalPlayer.data.currentItem = null;
        HostScene.Run(1f);
        Assert.Equal(0f, HostScene.Global("GloomVisibiltyOffset"));
        Assert.Equal(0.8f, HostScene.Global("EXTRAFOG"), 4);
    }

    [Fact]
    public void CompassSpawnsBesideThePreviousCampfireOnEnteringASegment()
    {
        Start<Compass>();
        // Half a second on the starting segment first, so the switch to segment 1 is seen as a
        // change between frames.
        HostScene.Run(0.5f);
        scene.Map.currentSegment = (Segment)1;
        HostScene.Run(0.5f);

        // Single throws if there are zero or several compasses, so this also checks that exactly
        // one spawned.
        Item compass = Object.FindObjectsOfType<Item>(false).Single(item => item.itemID == 23);
        Assert.Equal("Compass", compass.name);
        Assert.Equal(10.6f, compass.transform.position.x, 4);
        Assert.Equal(0.75f, compass.transform.position.y, 4);
        Assert.Equal(8.5f, compass.transform.position.z, 4);
        Assert.Equal(90f, compass.transform.eulerAngles.y, 3);
    }

    [Fact]
    public void GloomFogWritesTheLonelyProfilesFog()
    {
        Start<GloomFog>();
        // Both globals are set to 1 before the first frame; with no FogSafeZoneManager in the
        // scene, GloomFog writes them back to 0.
        Shader.SetGlobalFloat("FogSafeZone", 1f);
        Shader.SetGlobalFloat("GloomVisibiltyOffset", 1f);
        HostScene.Run(0.1f);

        Assert.Equal(0.4f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(1f, HostScene.Global("FogDensity"));
        Assert.Equal(3f, HostScene.Global("FogStart"));
        Assert.Equal(22f, HostScene.Global("FogEnd"), 4);
        Assert.Equal(27.5f, HostScene.Global("ExtraFog"), 4);
        Assert.Equal(12f, HostScene.Global("HeightFogHeight"));
        Assert.Same(scene.LonelyFogTexture, Shader.GetGlobalTexture(Shader.PropertyToID("FogTexture")));
        Assert.Equal(0.42f, Shader.GetGlobalColor("FogColor").g);
        Assert.Equal(0f, HostScene.Global("FogSafeZone"));
        Assert.Equal(0f, HostScene.Global("GloomVisibiltyOffset"));
    }

    [Fact]
    public void HeartbeatQuickensWhileChasedAndBreathingStartsWhenAlone()
    {
        NeverAloneHeartbeat heartbeat = Start<NeverAloneHeartbeat>();
        // Calm: one beat a second, so 3 beats in 3 seconds at volume scale 1.
        HostScene.Run(3f);
        Assert.Equal(3, Played(heartbeat, "Heartbeat", out float calmVolume));
        Assert.Equal(1f, calmVolume);

        // Targeted from 5 units away: at least 7 more beats in the next 3 seconds at volume scale
        // 2, and no breathing yet.
        scene.Scoutmaster.currentTarget = scene.LocalPlayer;
        scene.ScoutmasterCharacter.transform.position = new Vector3(0f, 0f, -5f);
        HostScene.Run(3f);
        Assert.True(Played(heartbeat, "Heartbeat", out float chasedVolume) >= 3 + 7);
        Assert.Equal(2f, chasedVolume);
        Assert.False(Breathing(heartbeat));

        // Moving the player to z -70 starts the breathing loop within a tenth of a second.
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -70f);
        HostScene.Run(0.1f);
        Assert.True(Breathing(heartbeat));
    }

    [Fact]
    public void ScoutmasterThrowInjuresInFull()
    {
        Start<ScoutMasterDamage>();
        scene.Scoutmaster.currentTarget = scene.LocalPlayer;
        CharacterAfflictions afflictions = scene.LocalPlayer.refs.afflictions;
        // Afflictions are missing for the first frame, so the plugin must cope with a null
        // reference and pick up the component once it is back.
        scene.LocalPlayer.refs.afflictions = null;
        HostScene.Run(0.1f);
        scene.LocalPlayer.refs.afflictions = afflictions;
        HostScene.Run(0.1f);
        // A 0.3 injury while the scoutmaster targets the local player counts in full and ends at
        // 1.
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);

        Assert.Equal(1f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 4);
    }

    [Fact]
    public void ScoutmasterDarknessSendsTheScoutmasterAfterAnIsolatedPlayerAndKeepsThePeakFog()
    {
        Start<ScoutmasterDarkness>();
        HostScene.Run(0.1f);
        // Before anyone is isolated, the scoutmaster is switched off and parked at z 5000.
        Assert.False(scene.Scoutmaster.enabled);
        Assert.Equal(5000f, scene.ScoutmasterCharacter.Center.z);

        // At z -80 the local player is isolated, so the scoutmaster is switched on and sent after
        // them.
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -80f);
        HostScene.Run(0.1f);
        Assert.True(scene.Scoutmaster.enabled);
        Assert.Same(scene.LocalPlayer, scene.Scoutmaster.currentTarget);

        // Back at the origin with the scoutmaster 5 units away, a second of frames switches it
        // off, parks it again and clears its target.
        scene.LocalPlayer.transform.position = Vector3.zero;
        scene.ScoutmasterCharacter.transform.position = new Vector3(0f, 0f, -5f);
        HostScene.Run(1f);
        Assert.False(scene.Scoutmaster.enabled);
        Assert.Equal(5000f, scene.ScoutmasterCharacter.Center.z);
        Assert.Null(scene.Scoutmaster.currentTarget);

        // The fog ScoutmasterDarkness writes stays in place after the chase has ended.
        Assert.Equal(0.8f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(1f, HostScene.Global("FogHeightDensity"));
        Assert.Equal(3f, HostScene.Global("FogHeightFalloff"));
        Assert.Equal(22f, HostScene.Global("FogTimeEvaluation"), 4);
        Assert.Equal(27.5f, HostScene.Global("FogDensity"), 4);
        Assert.Equal(30f, HostScene.Global("HeightFogHeight"));
        Assert.Equal(0.38f, Shader.GetGlobalColor("HazeColor").r);
    }

    [Fact]
    public void VoicesFadeWithDistanceAndComeBackOnDisable()
    {
        Voice voice = Start<Voice>();
        // The first teammate at 20 units plays at half the 0.8 base volume. The second, at 30
        // units, is muted with its volume left untouched.
        scene.FirstTeammate.transform.position = new Vector3(20f, 0f, 0f);
        scene.SecondTeammate.transform.position = new Vector3(0f, 0f, 30f);
        HostScene.Run(0.1f);
        Assert.Equal(0.4f, VoiceOf(scene.FirstTeammate).volume, 4);
        Assert.False(VoiceOf(scene.FirstTeammate).mute);
        Assert.True(VoiceOf(scene.SecondTeammate).mute);
        Assert.Equal(0.8f, VoiceOf(scene.SecondTeammate).volume);

        // Disabling the plugin restores volume and mute at once, without running another frame.
        voice.enabled = false;
        Assert.Equal(0.8f, VoiceOf(scene.FirstTeammate).volume);
        Assert.False(VoiceOf(scene.SecondTeammate).mute);
    }
}
