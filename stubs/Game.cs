// Stand-in for the game's own classes that the plugins call (the global namespace, Peak and
// Zorro.Core): only the members the plugins use, holding what the host sets up. A singleton's
// static instance is set when its object wakes, as in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        private void Awake()
        {
            Instance = (T)this;
        }
    }
}

namespace Peak
{
    public static class Biome
    {
        public enum BiomeType
        {
            Beach,
            Lonely,
            Peak
        }
    }
}

/// <summary>
/// The map's segments in the order the players climb them; a number past the last means none.
/// </summary>
public enum Segment
{
    Beach
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();

    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    /// <summary>
    /// Every character but the scoutmaster's.
    /// </summary>
    public bool IsPlayerControlled => GetComponent<Scoutmaster>() == null;

    public Vector3 Center => transform.position;

    public PhotonView photonView => GetComponent<PhotonView>();

    private void Awake()
    {
        AllCharacters.Add(this);
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof)
    {
        transform.position = position;
    }

    [PunRPC]
    public void StopClimbingRpc(float value)
    {
        data.isClimbing = false;
    }
}

public sealed class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public bool isClimbing;
    public Item currentItem;
}

public sealed class CharacterRefs
{
    /// <summary>
    /// Sits beside the character's voice AudioSource.
    /// </summary>
    public Component voice;
    public CharacterAfflictions afflictions;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Poison
    }

    private readonly float[] statuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public event Action<STATUSTYPE, float> OnAddedStatus;

    public float GetCurrentStatus(STATUSTYPE statusType)
    {
        return statuses[(int)statusType];
    }

    /// <summary>
    /// The game would also send the change to the others when pushed; this client is the whole
    /// room.
    /// </summary>
    public void SetStatus(STATUSTYPE statusType, float amount, bool push)
    {
        statuses[(int)statusType] = amount;
    }

    /// <summary>
    /// Adds to the status, as a scoutmaster's throw adds injury, and tells the listeners.
    /// </summary>
    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        statuses[(int)statusType] += amount;
        OnAddedStatus?.Invoke(statusType, amount);
    }
}

public class Scoutmaster : MonoBehaviour
{
    public Character currentTarget;

    /// <summary>
    /// The first scoutmaster in the scene, enabled or not.
    /// </summary>
    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = FindObjectsOfType<Scoutmaster>(true).FirstOrDefault();
        return scoutmaster != null;
    }

    /// <summary>
    /// Chases the character of that view; -1 clears the target.
    /// </summary>
    [PunRPC]
    public void RPCA_SetCurrentTarget(int targetViewID, float forcedChaseTime)
    {
        currentTarget = targetViewID == -1 ? null : PhotonView.Find(targetViewID)?.GetComponent<Character>();
    }
}

public class Item : MonoBehaviour
{
    public ushort itemID;
}

public class Action_ShowBinocularOverlay : MonoBehaviour
{
    public bool binocularsActive;
}

public class Campfire : MonoBehaviour
{
}

public static class ItemDatabase
{
    /// <summary>
    /// The item prefabs, filled by the host.
    /// </summary>
    public static readonly List<Item> Items = new List<Item>();

    public static bool TryGetItem(string name, out Item item)
    {
        item = Items.FirstOrDefault(candidate => candidate != null && candidate.name == name);
        return item != null;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = Items.FirstOrDefault(candidate => candidate != null && candidate.itemID == itemID);
        return item != null;
    }
}

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = new MapSegment[0];
    public MapSegment[] variantSegments = new MapSegment[0];

    /// <summary>
    /// Moved on by the host as the players climb.
    /// </summary>
    public Segment currentSegment;

    public static bool ExistsAndInitialized => Instance != null;

    public static Segment CurrentSegmentNumber => Instance.currentSegment;

    /// <summary>
    /// The campfire among the objects of the segment before the current one, active or not; none
    /// on Beach.
    /// </summary>
    public static Campfire PreviousCampfire
    {
        get
        {
            int previous = (int)CurrentSegmentNumber - 1;
            GameObject segmentParent = previous >= 0 && previous < Instance.segments.Length ? Instance.segments[previous].segmentParent : null;
            return segmentParent == null ? null : segmentParent.GetComponentInChildren<Campfire>(true);
        }
    }

    public sealed class MapSegment
    {
        public Biome.BiomeType biome;
        public DayNightProfile dayNightProfile;
        public GameObject segmentParent;
    }
}

public class DayNightManager : MonoBehaviour
{
    public enum ShaderParams
    {
        FogDensity,
        FogHeightDensity,
        FogHeightFalloff,
        FogTimeEvaluation,
        FogStart,
        FogEnd,
        ExtraFog,
        FogColor,
        HazeColor
    }

    public static DayNightManager instance;

    /// <summary>
    /// 0 to 1 over a day.
    /// </summary>
    public float timeOfDayNormalized;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The name of the shader global that the parameter drives.
    /// </summary>
    public string getShaderValue(ShaderParams parameter)
    {
        return parameter.ToString();
    }
}

public class DayNightProfile
{
    public Gradient fogGradient;
    public ShaderParameters[] globalShaderFloats;
    public ShaderParameters[] globalStaticShaderFloats;
    public AnimatedShaderParameters[] animatedGlobalShaderFloats;
}

public class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}

public class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public AnimationCurve paramValue;
}

public class FogShaderParams : MonoBehaviour
{
    public Texture fogTexture;
}

public class ForceFogShaderHeight : MonoBehaviour
{
    public enum FogTypes
    {
        Height,
        HEIGHT_AND_DIRECTION_BASED_FOG
    }

    public FogTypes fogType;
}

public class FogSafeZoneManager : MonoBehaviour
{
    public static FogSafeZoneManager instance;

    private void Awake()
    {
        instance = this;
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;
    public AudioMixerGroup defaultMixerGroup;

    private void Awake()
    {
        instance = this;
    }
}
