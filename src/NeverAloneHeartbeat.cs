/*
 * Plays local, non-spatial audio for the local player. A heartbeat quickens and grows louder as
 * the primary Scoutmaster targeting that player draws closer. A breath-out sound loops while every
 * other valid player is more than SafeDistance away, and a single breath-in sound plays on coming
 * back within range. The three WAV clips load asynchronously from the plugin folders at Awake, and
 * nothing plays until all three sources output through SFX_Player's default mixer group. Each
 * Update routes the sources, then either silences and resets everything when gameplay is inactive,
 * or refreshes the Scoutmaster, the distance state and the eased bpm and volume, and fires a beat
 * when due. All timing uses unscaled time.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using BepInEx;

/// <summary>
/// DefaultExecutionOrder(10000) makes this component's Update run after components with a lower
/// order value in the same frame.
/// </summary>
[BepInPlugin("com.obvatra.neveraloneheartbeat", "NeverAloneHeartbeat", "1.0.3")]
[DefaultExecutionOrder(10000)]
public sealed class NeverAloneHeartbeat : BaseUnityPlugin
{
    /// <summary>
    /// Breathing starts once the nearest living teammate is farther than this.
    /// </summary>
    private const float SafeDistance = 60f;
    private const float SecondsPerMinute = 60f;
    private const float BaseBpm = 52f;
    /// <summary>
    /// While targeted, bpm runs from ScoutmasterFarBpm at 50 units or more up to ScoutmasterNearBpm
    /// at 5 units or less; untargeted, it eases back to BaseBpm.
    /// </summary>
    private const float ScoutmasterFarBpm = 72f;
    private const float ScoutmasterNearBpm = 240f;
    private const float BaseHeartbeatVolume = 1f;
    private const float MaximumHeartbeatVolume = 2f;
    private const float BreathOutVolume = 1f;
    private const float BreathInVolume = 1f;
    private const float ScoutmasterEffectStartDistance = 50f;
    private const float ScoutmasterMaximumEffectDistance = 5f;

    private AudioSource heartbeatSource;
    private AudioSource breathOutSource;
    private AudioSource breathInSource;
    private AudioClip heartbeatClip;
    private AudioClip breathOutClip;
    private AudioClip breathInClip;
    private Scoutmaster scoutmaster;
    private Character scoutmasterCharacter;
    private float currentBpm = BaseBpm;
    /// <summary>
    /// Unscaled time at which the next beat may fire.
    /// </summary>
    private float nextBeatTime;
    private float currentHeartbeatVolume = BaseHeartbeatVolume;
    /// <summary>
    /// False until the first valid distance reading after a reset, so that reading can start the
    /// loop but never triggers breath-in.
    /// </summary>
    private bool hasDistanceState;
    private bool wasOutsideSafeZone;
    private bool wasGameplayActive;
    private bool mixerReady;

    private void Awake()
    {
        // Only the breath-out source loops; heartbeat and breath-in are fired with PlayOneShot.
        heartbeatSource = CreateLocalAudioSource(false);
        breathOutSource = CreateLocalAudioSource(true);
        breathInSource = CreateLocalAudioSource(false);
        StartCoroutine(LoadAllAudio());
        nextBeatTime = Time.unscaledTime + 0.5f;
    }

    private AudioSource CreateLocalAudioSource(bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        // spatialBlend 0 makes the sound fully 2D, so its position relative to the listener does
        // not change it.
        source.spatialBlend = 0f;
        source.dopplerLevel = 0f;
        source.priority = 32;
        source.ignoreListenerPause = false;
        source.ignoreListenerVolume = false;
        source.bypassEffects = false;
        source.bypassListenerEffects = false;
        source.bypassReverbZones = true;
        // No mixer group yet; UpdateSfxMixer assigns SFX_Player's group once that group exists.
        source.outputAudioMixerGroup = null;
        return source;
    }

    /// <summary>
    /// Clips load one after another; a clip that is not found or fails to load stays null, and the
    /// methods that would play it then do nothing.
    /// </summary>
    private IEnumerator LoadAllAudio()
    {
        string heartbeatPath = FindAudioFile("Heartbeat.wav");
        string breathOutPath = FindAudioFile("breathsoundout.wav");
        string breathInPath = FindAudioFile("breathsoundin.wav");

        if (!string.IsNullOrEmpty(heartbeatPath))
        {
            yield return LoadWav(heartbeatPath, delegate(AudioClip clip)
            {
                heartbeatClip = clip;
            });
        }

        if (!string.IsNullOrEmpty(breathOutPath))
        {
            yield return LoadWav(breathOutPath, delegate(AudioClip clip)
            {
                breathOutClip = clip;
                if (breathOutSource != null)
                {
                    // The loop source also gets its clip directly, so StartOutsideBreathing finds
                    // it already set.
                    breathOutSource.clip = clip;
                }
            });
        }

        if (!string.IsNullOrEmpty(breathInPath))
        {
            yield return LoadWav(breathInPath, delegate(AudioClip clip)
            {
                breathInClip = clip;
            });
        }
    }

    /// <summary>
    /// Search order: next to this plugin's DLL, then the BepInEx plugins root, then a recursive
    /// search under that root taking the first result returned. Any exception from the recursive
    /// search results in null.
    /// </summary>
    private string FindAudioFile(string fileName)
    {
        string pluginDirectory = Path.GetDirectoryName(Info.Location);
        if (!string.IsNullOrEmpty(pluginDirectory))
        {
            string nextToPluginPath = Path.Combine(pluginDirectory, fileName);
            if (File.Exists(nextToPluginPath))
            {
                return nextToPluginPath;
            }
        }

        string pluginRoot = Paths.PluginPath;
        if (string.IsNullOrEmpty(pluginRoot) || !Directory.Exists(pluginRoot))
        {
            return null;
        }

        string directPath = Path.Combine(pluginRoot, fileName);
        if (File.Exists(directPath))
        {
            return directPath;
        }

        try
        {
            string[] paths = Directory.GetFiles(pluginRoot, fileName, SearchOption.AllDirectories);
            if (paths != null && paths.Length > 0)
            {
                return paths[0];
            }
        }
        catch
        {
        }

        return null;
    }

    private static IEnumerator LoadWav(string path, Action<AudioClip> onLoaded)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            yield break;
        }

        // UnityWebRequest is given a file URI built from the absolute path.
        string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
        using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.WAV))
        {
            DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
            if (handler != null)
            {
                // Asks for the whole clip to be loaded uncompressed rather than streamed.
                handler.streamAudio = false;
                handler.compressed = false;
            }

            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                // On failure the callback is never invoked, so the clip field keeps its previous
                // value.
                yield break;
            }

            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip != null)
            {
                onLoaded(clip);
            }
        }
    }

    private void Update()
    {
        // Runs even while inactive, so the sources are routed as soon as SFX_Player's group
        // appears.
        UpdateSfxMixer();

        if (!IsGameplayActive() || !mixerReady)
        {
            // Repeats on every inactive frame, keeping all sound stopped and the state at its
            // defaults.
            DisableGameplayAudio();
            return;
        }
        
        // First active frame after a reset: the first beat comes 0.25 s later and the distance
        // state starts fresh.
        if (!wasGameplayActive)
        {
            wasGameplayActive = true;
            currentBpm = BaseBpm;
            currentHeartbeatVolume = BaseHeartbeatVolume;
            nextBeatTime = Time.unscaledTime + 0.25f;
            hasDistanceState = false;
            wasOutsideSafeZone = false;
        }

        CacheScoutmaster();
        UpdateDistanceAudio();
        UpdateHeartbeatState();
        PlayHeartbeatWhenReady();
    }

    private void UpdateSfxMixer()
    {
        if (SFX_Player.instance == null || SFX_Player.instance.defaultMixerGroup == null)
        {
            mixerReady = false;
            return;
        }

        AudioMixerGroup sfxMixerGroup = SFX_Player.instance.defaultMixerGroup;
        if (heartbeatSource != null && heartbeatSource.outputAudioMixerGroup != sfxMixerGroup)
        {
            heartbeatSource.outputAudioMixerGroup = sfxMixerGroup;
        }

        if (breathOutSource != null && breathOutSource.outputAudioMixerGroup != sfxMixerGroup)
        {
            breathOutSource.outputAudioMixerGroup = sfxMixerGroup;
        }

        if (breathInSource != null && breathInSource.outputAudioMixerGroup != sfxMixerGroup)
        {
            breathInSource.outputAudioMixerGroup = sfxMixerGroup;
        }

        // Ready only when all three sources exist and use the current group; a replaced group is
        // reassigned by the checks above on the next frame.
        mixerReady = heartbeatSource != null
            && breathOutSource != null
            && breathInSource != null
            && heartbeatSource.outputAudioMixerGroup == sfxMixerGroup
            && breathOutSource.outputAudioMixerGroup == sfxMixerGroup
            && breathInSource.outputAudioMixerGroup == sfxMixerGroup;
    }

    private bool IsGameplayActive()
    {
        if (!MapHandler.ExistsAndInitialized)
        {
            return false;
        }

        Character character = Character.localCharacter;
        // Unlike IsValidPlayer, this ignores fullyPassedOut. A passed-out local player therefore
        // keeps the heartbeat, while GetNearestPlayerDistance returns -1 and breathing stops.
        return character != null && character.IsPlayerControlled && character.data != null && !character.data.dead;
    }

    private void UpdateDistanceAudio()
    {
        float nearestDistance = GetNearestPlayerDistance(Character.localCharacter);
        // A negative value means the local player is not valid or no other valid player exists;
        // breathing stops, and the next valid reading counts as the first.
        if (nearestDistance < 0f)
        {
            StopOutsideBreathing();
            hasDistanceState = false;
            wasOutsideSafeZone = false;
            return;
        }

        // The comparison is strict, so a teammate at exactly 60 units counts as in range.
        bool isOutsideSafeZone = nearestDistance > SafeDistance;
        if (!hasDistanceState)
        {
            hasDistanceState = true;
            wasOutsideSafeZone = isOutsideSafeZone;
            if (isOutsideSafeZone)
            {
                StartOutsideBreathing();
            }
            return;
        }

        // StartOutsideBreathing may be called every frame because it only calls Play when the
        // source is not playing. For example, readings of 70 then 50 first start the loop, then
        // stop it and play breath-in once; a further reading of 40 plays nothing new.
        if (isOutsideSafeZone)
        {
            StartOutsideBreathing();
        }
        else
        {
            StopOutsideBreathing();
            if (wasOutsideSafeZone)
            {
                PlayInsideBreathingOnce();
            }
        }

        wasOutsideSafeZone = isOutsideSafeZone;
    }

    private void StartOutsideBreathing()
    {
        if (breathOutSource == null || breathOutClip == null)
        {
            return;
        }

        if (breathOutSource.clip != breathOutClip)
        {
            breathOutSource.clip = breathOutClip;
        }

        breathOutSource.volume = BreathOutVolume;
        if (!breathOutSource.isPlaying)
        {
            breathOutSource.Play();
        }
    }

    private void StopOutsideBreathing()
    {
        if (breathOutSource != null && breathOutSource.isPlaying)
        {
            breathOutSource.Stop();
        }
    }

    private void PlayInsideBreathingOnce()
    {
        if (breathInSource == null || breathInClip == null)
        {
            return;
        }

        breathInSource.Stop();
        breathInSource.volume = BreathInVolume;
        breathInSource.pitch = 1f;
        breathInSource.PlayOneShot(breathInClip, BreathInVolume);
    }

    private void PlayHeartbeatWhenReady()
    {
        if (heartbeatSource == null || heartbeatClip == null || Time.unscaledTime < nextBeatTime)
        {
            return;
        }

        // Source volume stays at 1, and loudness comes from the one-shot scale
        // currentHeartbeatVolume, which ranges from 1 to 2.
        heartbeatSource.pitch = 1f;
        heartbeatSource.volume = BaseHeartbeatVolume;
        heartbeatSource.PlayOneShot(heartbeatClip, currentHeartbeatVolume);
        // The interval uses the bpm at this beat: 52 bpm gives about 1.15 s and 240 bpm gives 0.25
        // s. Max(1, …) keeps the interval finite for a bpm at or below zero.
        float interval = SecondsPerMinute / Mathf.Max(1f, currentBpm);
        nextBeatTime = Time.unscaledTime + interval;
    }

    private void UpdateHeartbeatState()
    {
        float targetBpm = BaseBpm;
        float targetHeartbeatVolume = BaseHeartbeatVolume;

        Character localCharacter = Character.localCharacter;
        if (localCharacter != null && scoutmaster != null && scoutmasterCharacter != null && scoutmaster.currentTarget == localCharacter)
        {
            float scoutmasterDistance = Vector3.Distance(scoutmasterCharacter.Center, localCharacter.Center);
            // The reversed bounds give 0 at 50 units or more and 1 at 5 units or less, clamped in
            // between.
            float linearT = Mathf.InverseLerp(ScoutmasterEffectStartDistance, ScoutmasterMaximumEffectDistance, scoutmasterDistance);
            // The curve stays slower until close. At 27.5, linearT 0.5 becomes t about 0.44, giving
            // about 146 bpm and volume about 1.55.
            float t = Mathf.Pow(linearT, 1.18f);
            targetBpm = Mathf.Lerp(ScoutmasterFarBpm, ScoutmasterNearBpm, t);
            // Even at the far edge, being targeted lifts the target volume to 1.2 and the target
            // bpm to 72.
            targetHeartbeatVolume = Mathf.Lerp(BaseHeartbeatVolume * 1.2f, MaximumHeartbeatVolume, t);
        }

        // Changes are rate-limited. Bpm moves at most 95 per second, so going from 52 to 240 takes
        // about 2 s. Volume moves at most 1.2 per second, so going from 1 to 2 takes about 0.83 s.
        currentBpm = Mathf.MoveTowards(currentBpm, targetBpm, Time.unscaledDeltaTime * 95f);
        currentHeartbeatVolume = Mathf.MoveTowards(currentHeartbeatVolume, targetHeartbeatVolume, Time.unscaledDeltaTime * 1.2f);
    }

    private void CacheScoutmaster()
    {
        // A destroyed Unity object compares equal to null, so the lookup below runs again once the
        // cached Scoutmaster is gone.
        if (scoutmaster != null)
        {
            if (scoutmasterCharacter == null)
            {
                scoutmasterCharacter = scoutmaster.GetComponent<Character>();
            }
            return;
        }

        Scoutmaster foundScoutmaster;
        // Queried every frame until a Scoutmaster is found.
        if (Scoutmaster.GetPrimaryScoutmaster(out foundScoutmaster) && foundScoutmaster != null)
        {
            scoutmaster = foundScoutmaster;
            scoutmasterCharacter = scoutmaster.GetComponent<Character>();
            return;
        }

        scoutmaster = null;
        scoutmasterCharacter = null;
    }

    private static float GetNearestPlayerDistance(Character source)
    {
        if (!IsValidPlayer(source))
        {
            return -1f;
        }

        float nearest = float.MaxValue;
        // found records whether any other valid player was seen, which is what decides between
        // returning a distance and returning -1.
        bool found = false;
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            Character other = Character.AllCharacters[i];
            if (!IsValidPlayer(other) || other == source)
            {
                continue;
            }

            float distance = Vector3.Distance(source.Center, other.Center);
            if (distance < nearest)
            {
                nearest = distance;
            }
            found = true;
        }

        return found ? nearest : -1f;
    }

    private static bool IsValidPlayer(Character character)
    {
        // Dead or fully passed-out characters count neither as the source nor as company.
        return character != null && character.IsPlayerControlled && character.data != null && !character.data.dead && !character.data.fullyPassedOut;
    }

    private void DisableGameplayAudio()
    {
        if (heartbeatSource != null)
        {
            heartbeatSource.Stop();
        }

        StopOutsideBreathing();

        if (breathInSource != null)
        {
            breathInSource.Stop();
        }

        currentBpm = BaseBpm;
        currentHeartbeatVolume = BaseHeartbeatVolume;
        // Pushes the first beat 0.5 s ahead; clearing the Scoutmaster cache forces a fresh lookup
        // when gameplay resumes.
        nextBeatTime = Time.unscaledTime + 0.5f;
        hasDistanceState = false;
        wasOutsideSafeZone = false;
        wasGameplayActive = false;
        scoutmaster = null;
        scoutmasterCharacter = null;
    }

    private void OnDisable()
    {
        DisableGameplayAudio();
    }
}
