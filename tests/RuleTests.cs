/*
 * Checks the edge rules behind each plugin's job, one plugin per test. Each test drives the same
 * HostScene, using HostScene.Run for spans of time or EngineHost.RunFrame when an outcome must
 * show on exactly one frame. A test changes one condition at a time: network ownership, host role,
 * a missing mixer, a dead or bot character, a disabled safe zone or an unreadable sound file. It
 * then asserts both what the plugin does and what it puts back. Plugins are started and their
 * audio read through the JobTests helpers.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules, branches and error paths that the jobs rest on, a plugin's related cases in one
/// scene.
/// </summary>
public sealed class RuleTests
{
    private readonly HostScene scene = new HostScene();

    private static int Compasses()
    {
        // Counts active compass items; itemID 23 is the item JobTests finds named Compass.
        return UnityEngine.Object.FindObjectsOfType<Item>(false).Count(item => item.itemID == 23);
    }

    [Fact]
    public void VoiceRebasesRestoresAndLeavesBotsAlone()
    {
        JobTests.Start<Voice>();
        AudioSource first = JobTests.VoiceOf(scene.FirstTeammate);
        AudioSource second = JobTests.VoiceOf(scene.SecondTeammate);
        scene.FirstTeammate.transform.position = new Vector3(20f, 0f, 0f);
        scene.SecondTeammate.transform.position = new Vector3(0f, 0f, 40f);
        // The second teammate is a bot at 40 units, so it keeps its 0.8 volume and is not muted.
        scene.SecondTeammate.isBot = true;
        HostScene.Run(0.1f);
        Assert.Equal(0.4f, first.volume, 4);
        Assert.False(second.mute);
        Assert.Equal(0.8f, second.volume);

        // A volume changed from outside becomes the new base: 0.6 halved at 20 units gives 0.3.
        first.volume = 0.6f;
        HostScene.Run(0.1f);
        Assert.Equal(0.3f, first.volume, 4);

        // Once it is no longer a bot, the same 40 units mutes it.
        scene.SecondTeammate.isBot = false;
        HostScene.Run(0.1f);
        Assert.True(second.mute);
        // Without a local character every voice goes back to its base: 0.6 for the first, and an
        // unmuted 0.8 for the second.
        Character.localCharacter = null;
        HostScene.Run(0.1f);
        Assert.Equal(0.6f, first.volume, 4);
        Assert.False(second.mute);
        Assert.Equal(0.8f, second.volume);

        Character.localCharacter = scene.LocalPlayer;
        HostScene.Run(0.1f);
        // A character that is destroyed gets its voice restored to the 0.6 base rather than left
        // at the faded 0.3.
        UnityEngine.Object.Destroy(scene.FirstTeammate);
        HostScene.Run(0.1f);
        Assert.Equal(0.6f, first.volume, 4);
    }

    [Fact]
    public void CompassSpawnsOncePerSegmentAsHostAndWaitsForTheCampfire()
    {
        JobTests.Start<Compass>();
        // With the beach ground inactive, the compass lands at y 1 instead of the 0.75 seen in
        // JobTests.
        scene.BeachGround.SetActive(false);
        HostScene.Run(0.2f);
        // A client that is not the host enters segment 1 and spawns nothing.
        PhotonNetwork.IsMasterClient = false;
        scene.Map.currentSegment = (Segment)1;
        HostScene.Run(0.2f);
        Assert.Equal(0, Compasses());

        // Becoming host while still in segment 1 spawns the compass late, on a later frame.
        PhotonNetwork.IsMasterClient = true;
        HostScene.Run(0.2f);
        Item compass = UnityEngine.Object.FindObjectsOfType<Item>(false).Single(item => item.itemID == 23);
        Assert.Equal(1f, compass.transform.position.y, 4);

        // Takes the campfire under segment 1's parent; hiding it makes later segment entries wait
        // for it.
        GameObject lonelyCampfire = scene.Map.segments[1].segmentParent.GetComponentInChildren<Campfire>(true).gameObject;
        lonelyCampfire.SetActive(false);
        // Entering segment 2 while the campfire is hidden, then moving to segment 6 before it
        // returns, yields no new compass.
        scene.Map.currentSegment = (Segment)2;
        HostScene.Run(0.2f);
        scene.Map.currentSegment = (Segment)6;
        lonelyCampfire.SetActive(true);
        HostScene.Run(0.2f);
        Assert.Equal(1, Compasses());

        // Entering segment 2 again with the campfire hidden waits half a second without spawning,
        // then spawns as soon as the campfire reappears.
        lonelyCampfire.SetActive(false);
        scene.Map.currentSegment = (Segment)2;
        HostScene.Run(0.5f);
        Assert.Equal(1, Compasses());
        lonelyCampfire.SetActive(true);
        HostScene.Run(0.1f);
        Assert.Equal(2, Compasses());

        // Leaving segment 2 and entering it again does not spawn a second compass.
        scene.Map.currentSegment = (Segment)1;
        HostScene.Run(0.1f);
        scene.Map.currentSegment = (Segment)2;
        HostScene.Run(0.1f);
        Assert.Equal(2, Compasses());
    }

    [Fact]
    public void ScoutmasterDarknessPicksTheMostIsolatedAndSuppressesOnce()
    {
        ScoutmasterDarkness darkness = JobTests.Start<ScoutmasterDarkness>();
        PhotonView view = scene.Scoutmaster.GetComponent<PhotonView>();
        Transform scoutmaster = scene.ScoutmasterCharacter.transform;
        scoutmaster.position = new Vector3(0f, 0f, 100f);
        // This position is exactly 72 units from the origin, since 30.9² + 65.0322² = 5184.
        scene.SecondTeammate.transform.position = new Vector3(30.9f, 0f, 65.0322f);
        // While the Photon view is not owned here, the plugin leaves the scoutmaster as it is:
        // enabled, in place and without a target.
        view.IsMine = false;
        HostScene.Run(0.1f);
        Assert.True(scene.Scoutmaster.enabled);
        Assert.Equal(100f, scoutmaster.position.z);
        Assert.Null(scene.Scoutmaster.currentTarget);

        // After ownership is taken, one frame is enough to choose the isolated teammate.
        view.IsMine = true;
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.Same(scene.SecondTeammate, scene.Scoutmaster.currentTarget);

        // With the local player moved to x -200, the old target holds for 0.6 seconds and switches
        // within the next 0.25.
        scene.LocalPlayer.transform.position = new Vector3(-200f, 0f, 0f);
        HostScene.Run(0.6f);
        Assert.Same(scene.SecondTeammate, scene.Scoutmaster.currentTarget);
        HostScene.Run(0.25f);
        Assert.Same(scene.LocalPlayer, scene.Scoutmaster.currentTarget);

        // With nobody isolated, suppression switches the scoutmaster off and parks it at z 5000 on
        // that same frame.
        scene.LocalPlayer.transform.position = Vector3.zero;
        scene.SecondTeammate.transform.position = new Vector3(5f, 0f, 60f);
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.False(scene.Scoutmaster.enabled);
        Assert.Equal(5000f, scoutmaster.position.z);
        // Suppression acts once. Moving the scoutmaster back and setting it climbing afterwards is
        // left alone. The old target is cleared only between 0.5 and 0.8 seconds later.
        scoutmaster.position = new Vector3(0f, 0f, 100f);
        scene.ScoutmasterCharacter.data.isClimbing = true;
        scene.SecondTeammate.transform.position = new Vector3(5f, 0f, 50f);
        HostScene.Run(0.5f);
        Assert.Equal(100f, scoutmaster.position.z);
        Assert.True(scene.ScoutmasterCharacter.data.isClimbing);
        Assert.Same(scene.LocalPlayer, scene.Scoutmaster.currentTarget);
        HostScene.Run(0.3f);
        Assert.Null(scene.Scoutmaster.currentTarget);

        // Moving the teammate back out sends the scoutmaster after them again in a single frame.
        scene.SecondTeammate.transform.position = new Vector3(5f, 0f, 60f);
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.True(scene.Scoutmaster.enabled);
        Assert.Same(scene.SecondTeammate, scene.Scoutmaster.currentTarget);

        // With the first teammate dead and the second fully passed out, one frame suppresses the
        // scoutmaster again.
        scene.FirstTeammate.data.dead = true;
        scene.SecondTeammate.data.fullyPassedOut = true;
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.False(scene.Scoutmaster.enabled);
        Assert.Equal(5000f, scoutmaster.position.z);

        // Disabling the plugin hands control back at once: the scoutmaster is enabled and has no
        // target.
        darkness.enabled = false;
        Assert.True(scene.Scoutmaster.enabled);
        Assert.Null(scene.Scoutmaster.currentTarget);
    }

    [Fact]
    public void ScoutMasterDamageTakesOnlyAThrowOnTheCurrentLocalCharacter()
    {
        JobTests.Start<ScoutMasterDamage>();
        CharacterAfflictions local = scene.LocalPlayer.refs.afflictions;
        CharacterAfflictions teammate = scene.FirstTeammate.refs.afflictions;
        HostScene.Run(0.1f);
        // Injury taken while no one targets the local player is added as given.
        local.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        Assert.Equal(0.3f, local.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 4);

        // While targeted, an injury of 0.302 and a poison of 0.3 are added as given. An injury of
        // 0.2995 counts as a throw, so 0.602 + 0.9995 = 1.6015.
        scene.Scoutmaster.currentTarget = scene.LocalPlayer;
        local.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.302f);
        local.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.3f);
        Assert.Equal(0.602f, local.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 4);
        Assert.Equal(0.3f, local.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Poison), 4);
        local.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.2995f);
        Assert.Equal(1.6015f, local.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 4);

        // The plugin follows the new local character. A later injury on the old one leaves the
        // teammate at 0, and the teammate's own 0.3 ends at 1.
        Character.localCharacter = scene.FirstTeammate;
        scene.Scoutmaster.currentTarget = scene.FirstTeammate;
        HostScene.Run(0.2f);
        local.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        Assert.Equal(0f, teammate.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury));
        teammate.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        Assert.Equal(1f, teammate.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 4);
    }

    [Fact]
    public void BinocularsBoostOnlyWithTheOverlayAndKeepALargerOffset()
    {
        JobTests.Start<GloomFog>();
        JobTests.Start<Binoculars>();
        scene.LocalPlayer.data.currentItem = scene.HeldBinoculars;
        // Holding item ID 23, the overlay gives no boost.
        scene.HeldBinoculars.itemID = 23;
        scene.BinocularOverlay.binocularsActive = true;
        HostScene.Run(1f);
        Assert.Equal(0f, HostScene.Global("GloomVisibiltyOffset"));
        // Holding item ID 14 with the overlay off, GloomFog's 0.4 stays unscaled.
        scene.HeldBinoculars.itemID = 14;
        scene.BinocularOverlay.binocularsActive = false;
        HostScene.Run(1f);
        Assert.Equal(0f, HostScene.Global("GloomVisibiltyOffset"));
        Assert.Equal(0.4f, HostScene.Global("EXTRAFOG"), 4);

        // With the overlay on: 0.4 * 0.85 = 0.34, 1 * 0.85 = 0.85, and the offset is 4.5.
        scene.BinocularOverlay.binocularsActive = true;
        HostScene.Run(1f);
        Assert.Equal(4.5f, HostScene.Global("GloomVisibiltyOffset"));
        Assert.Equal(0.34f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(0.85f, HostScene.Global("FogDensity"), 4);

        // With a safe zone present, an offset of 6 set from outside is larger than 4.5 and is
        // kept.
        new GameObject("Safe zone").AddComponent<FogSafeZoneManager>();
        Shader.SetGlobalFloat("GloomVisibiltyOffset", 6f);
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.Equal(6f, HostScene.Global("GloomVisibiltyOffset"));
    }

    [Fact]
    public void FogFindsVariantSegmentsCopiesOnlyItsParametersAndZeroesWithoutASafeZone()
    {
        // Moves every segment but the first into variantSegments, so GloomFog must find its
        // profile there.
        scene.Map.variantSegments = scene.Map.segments.Skip(1).ToArray();
        scene.Map.segments = scene.Map.segments.Take(1).ToArray();
        GloomFog gloomFog = JobTests.Start<GloomFog>();
        FogSafeZoneManager safeZone = new GameObject("Safe zone").AddComponent<FogSafeZoneManager>();
        Shader.SetGlobalFloat("FogSafeZone", 1f);
        Shader.SetGlobalFloat("GloomVisibiltyOffset", 1f);
        EngineHost.RunFrame(HostScene.FrameTime);
        // Only the profile's own parameters are written: EXTRAFOG becomes 0.4 while
        // FogHeightDensity stays 0. The safe zone manager keeps FogSafeZone and the offset at 1.
        Assert.Equal(0.4f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(0f, HostScene.Global("FogHeightDensity"));
        Assert.Equal(1f, HostScene.Global("FogSafeZone"));
        Assert.Equal(1f, HostScene.Global("GloomVisibiltyOffset"));

        // Disabling the manager lets GloomFog zero both globals on the next frame.
        safeZone.enabled = false;
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.Equal(0f, HostScene.Global("FogSafeZone"));
        Assert.Equal(0f, HostScene.Global("GloomVisibiltyOffset"));

        // With GloomFog destroyed, ScoutmasterDarkness writes its own fog on its first frame,
        // including FogHeightDensity.
        UnityEngine.Object.Destroy(gloomFog.gameObject);
        JobTests.Start<ScoutmasterDarkness>();
        EngineHost.RunFrame(HostScene.FrameTime);
        Assert.Equal(0.8f, HostScene.Global("EXTRAFOG"), 4);
        Assert.Equal(3f, HostScene.Global("FogStart"));
        Assert.Equal(1f, HostScene.Global("FogHeightDensity"));
    }

    [Fact]
    public void HeartbeatWaitsForTheMixerAndBreathesInOnlyOnComingBack()
    {
        // No mixer group yet: two seconds alone give no heartbeat and no breathing.
        SFX_Player.instance.defaultMixerGroup = null;
        NeverAloneHeartbeat heartbeat = JobTests.Start<NeverAloneHeartbeat>();
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -70f);
        HostScene.Run(2f);
        Assert.Equal(0, JobTests.Played(heartbeat, "Heartbeat", out _));
        Assert.False(JobTests.Breathing(heartbeat));

        // Once the mixer group exists, one beat and the breathing loop follow within a second.
        SFX_Player.instance.defaultMixerGroup = new UnityEngine.Audio.AudioMixerGroup();
        HostScene.Run(1f);
        Assert.Equal(1, JobTests.Played(heartbeat, "Heartbeat", out _));
        Assert.True(JobTests.Breathing(heartbeat));
        // Passing out stops the breathing.
        scene.LocalPlayer.data.fullyPassedOut = true;
        HostScene.Run(0.1f);
        Assert.False(JobTests.Breathing(heartbeat));
        // Coming back after breathing has already stopped plays no breath-in.
        scene.LocalPlayer.data.fullyPassedOut = false;
        scene.LocalPlayer.transform.position = Vector3.zero;
        HostScene.Run(0.1f);
        Assert.Equal(0, JobTests.Played(heartbeat, "breathsoundin", out _));

        // Leaving and returning while breathing plays exactly one breath-in and stops the loop.
        scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -70f);
        HostScene.Run(0.1f);
        scene.LocalPlayer.transform.position = Vector3.zero;
        HostScene.Run(0.1f);
        Assert.False(JobTests.Breathing(heartbeat));
        Assert.Equal(1, JobTests.Played(heartbeat, "breathsoundin", out _));
    }

    [Fact]
    public void HeartbeatKeepsWorkingWithAMissingOrMalformedSound()
    {
        // The sound files sit beside the plugin assembly. Their bytes are kept so finally can
        // restore them even if an assertion fails.
        string folder = Path.GetDirectoryName(typeof(NeverAloneHeartbeat).Assembly.Location);
        string heartbeatPath = Path.Combine(folder, "Heartbeat.wav");
        string breathInPath = Path.Combine(folder, "breathsoundin.wav");
        byte[] heartbeatSound = File.ReadAllBytes(heartbeatPath);
        byte[] breathInSound = File.ReadAllBytes(breathInPath);
        try
        {
            // Heartbeat.wav is cut to its first 40 bytes, breathsoundin.wav is removed, and
            // BepInEx's plugin path is cleared as well.
            File.WriteAllBytes(heartbeatPath, heartbeatSound.Take(40).ToArray());
            File.Delete(breathInPath);
            BepInEx.Paths.PluginPath = null;
            NeverAloneHeartbeat heartbeat = JobTests.Start<NeverAloneHeartbeat>();
            scene.LocalPlayer.transform.position = new Vector3(0f, 0f, -70f);
            HostScene.Run(2f);
            scene.LocalPlayer.transform.position = Vector3.zero;
            HostScene.Run(1f);

            // Neither the heartbeat nor the breath-in plays, yet the breath-out still plays once,
            // so one bad or missing file does not stop the other sounds.
            Assert.Equal(0, JobTests.Played(heartbeat, "Heartbeat", out _));
            Assert.Equal(1, JobTests.Played(heartbeat, "breathsoundout", out _));
            Assert.Equal(0, JobTests.Played(heartbeat, "breathsoundin", out _));
        }
        finally
        {
            File.WriteAllBytes(heartbeatPath, heartbeatSound);
            File.WriteAllBytes(breathInPath, breathInSound);
        }
    }
}
