/*
 * Each frame, every valid remote player's voice AudioSource is scaled by distance from the local
 * player: full volume within 10 units, a linear fade to silence at 30, and muted beyond that. Each
 * character keeps a VoiceState holding the volume set elsewhere (BaseVolume) and the last volume
 * written here, so a change made by other code is detected and adopted as the new base. Voices are
 * restored to their base volume and unmuted when a character leaves, when the local player is
 * invalid, or when the component is disabled.
 */
using BepInEx;
using System.Collections.Generic;
using UnityEngine;

[BepInPlugin("com.obvatra.neveralonevoice", "NeverAloneVoice", "1.0.3")]
[DefaultExecutionOrder(10000)]
public sealed class Voice : BaseUnityPlugin
{
    private const float FullVolumeDistance = 10f;
    private const float MuteDistance = 30f;

    /// <summary>
    /// Holds state per remote character; entries are created lazily by GetVoiceState and pruned by
    /// RemoveStaleCharacters.
    /// </summary>
    private readonly Dictionary<Character, VoiceState> voiceStates = new Dictionary<Character, VoiceState>();
    /// <summary>
    /// Reused buffer, needed because entries cannot be removed from the dictionary while it is
    /// being enumerated.
    /// </summary>
    private readonly List<Character> staleCharacters = new List<Character>();

    private void LateUpdate()
    {
        Character localCharacter = Character.localCharacter;
        if (!IsValidPlayer(localCharacter))
        {
            // Restoring without clearing keeps the entries, and HasAppliedVolume becomes false, so
            // the next update rereads BaseVolume from the source.
            RestoreAll();
            return;
        }

        UpdateRemoteVoices(localCharacter);
        RemoveStaleCharacters();
    }

    private void UpdateRemoteVoices(Character localCharacter)
    {
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            Character character = Character.AllCharacters[i];
            if (!IsValidPlayer(character) || character == localCharacter)
            {
                continue;
            }

            VoiceState state = GetVoiceState(character);
            if (state == null || state.Source == null)
            {
                continue;
            }

            AudioSource source = state.Source;
            float distance = Vector3.Distance(localCharacter.Center, character.Center);
            UpdateBaseVolume(state);

            // Beyond MuteDistance the volume is reset to base and the source is only muted, so
            // coming back into range starts from the correct base.
            if (distance >= MuteDistance)
            {
                source.volume = state.BaseVolume;
                source.mute = true;
                state.LastAppliedVolume = state.BaseVolume;
                state.HasAppliedVolume = true;
                continue;
            }

            source.mute = false;
            // Example: at distance 20, InverseLerp(30, 10, 20) gives 0.5, so a base of 0.8 plays
            // at 0.4.
            float volumeMultiplier = distance <= FullVolumeDistance
                ? 1f
                : Mathf.InverseLerp(MuteDistance, FullVolumeDistance, distance);
            float inGameVolume = state.BaseVolume * volumeMultiplier;
            source.volume = inGameVolume;
            state.LastAppliedVolume = inGameVolume;
            state.HasAppliedVolume = true;
        }
    }

    private static void UpdateBaseVolume(VoiceState state)
    {
        if (state == null || state.Source == null)
        {
            return;
        }

        float currentInGameVolume = state.Source.volume;
        // On first use, the current volume becomes the base. Later, if the source volume differs
        // from what was last written, other code changed it, so it becomes the new base; for
        // example, last written 0.4 and now 0.6 makes the base 0.6.
        if (!state.HasAppliedVolume)
        {
            state.BaseVolume = currentInGameVolume;
        }
        else if (!Mathf.Approximately(currentInGameVolume, state.LastAppliedVolume))
        {
            state.BaseVolume = currentInGameVolume;
        }
    }

    private VoiceState GetVoiceState(Character character)
    {
        if (voiceStates.TryGetValue(character, out VoiceState state))
        {
            if (state != null && state.Source != null)
            {
                return state;
            }

            // An entry whose AudioSource was destroyed is dropped and rebuilt from the character's
            // current voice object.
            voiceStates.Remove(character);
        }

        if (character.refs == null || character.refs.voice == null)
        {
            return null;
        }

        AudioSource source = character.refs.voice.GetComponent<AudioSource>();
        if (source == null)
        {
            return null;
        }

        VoiceState newState = new VoiceState
        {
            Source = source,
            BaseVolume = source.volume,
            LastAppliedVolume = source.volume,
            HasAppliedVolume = false
        };
        voiceStates[character] = newState;
        return newState;
    }

    private void RemoveStaleCharacters()
    {
        staleCharacters.Clear();
        foreach (KeyValuePair<Character, VoiceState> pair in voiceStates)
        {
            Character character = pair.Key;
            VoiceState state = pair.Value;
            // A destroyed character compares equal to null under Unity's rules, so its entry is
            // pruned as well.
            if (character == null || !Character.AllCharacters.Contains(character))
            {
                RestoreVoiceState(state);
                staleCharacters.Add(character);
            }
        }

        for (int i = 0; i < staleCharacters.Count; i++)
        {
            voiceStates.Remove(staleCharacters[i]);
        }
    }

    private static bool IsValidPlayer(Character character)
    {
        // Unlike in ScoutmasterDarkness, dead players are not excluded here; only bots and
        // non-player characters are.
        return character != null && character.IsPlayerControlled && !character.isBot;
    }

    private static void RestoreVoiceState(VoiceState state)
    {
        if (state == null || state.Source == null)
        {
            return;
        }

        state.Source.mute = false;
        state.Source.volume = state.BaseVolume;
        state.HasAppliedVolume = false;
    }

    private void RestoreAll()
    {
        foreach (KeyValuePair<Character, VoiceState> pair in voiceStates)
        {
            RestoreVoiceState(pair.Value);
        }
    }

    private void OnDisable()
    {
        RestoreAll();
        voiceStates.Clear();
        staleCharacters.Clear();
    }

    private sealed class VoiceState
    {
        public AudioSource Source;
        public float BaseVolume;
        public float LastAppliedVolume;
        public bool HasAppliedVolume;
    }
}
