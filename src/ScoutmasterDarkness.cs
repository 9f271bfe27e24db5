/*
 * Each frame, the master client decides whether the primary Scoutmaster chases the most isolated
 * player or is sent away and disabled. Every client also overwrites the fog shader globals with
 * the Peak biome segment's day-night profile, so the gloom fog persists everywhere. The chase
 * decision flows from LateUpdate through UpdateScoutmasterCallState into ActivateScoutmaster or
 * SuppressScoutmaster, which share the cached Scoutmaster, its PhotonView and the forced-target
 * timing fields. CacheScoutmasterReference runs first so those fields are current. The fog cache
 * is keyed on the current MapHandler and rebuilt when it changes.
 */
using BepInEx;
using Peak;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

[BepInPlugin("com.obvatra.scoutmasterdarkness", "ScoutmasterDarkness", "1.0.3")]
[DefaultExecutionOrder(10000)]
public sealed class ScoutmasterDarkness : BaseUnityPlugin
{

    /// <summary>
    /// A player is called on when their nearest other player is at least ScoutmasterCallDistance
    /// away, and released once that distance drops to SafeDistance or less. With both set to 60,
    /// the two thresholds coincide.
    /// </summary>
    private const float SafeDistance = 60f;
    private const float ScoutmasterCallDistance = 60f;
    /// <summary>
    /// Each forced chase lasts 0.75 s and is resent every 0.35 s while the same target stays most
    /// isolated, so the chase does not lapse between refreshes.
    /// </summary>
    private const float ForcedChaseDuration = 0.75f;
    private const float ForcedChaseRefreshInterval = 0.35f;

    private static readonly int ExtraFogProperty = Shader.PropertyToID("EXTRAFOG");
    private static readonly int FogSafeZoneProperty = Shader.PropertyToID("FogSafeZone");
    private static readonly int GloomVisibilityOffsetProperty = Shader.PropertyToID("GloomVisibiltyOffset");
    private static readonly int HeightFogHeightProperty = Shader.PropertyToID("HeightFogHeight");
    private static readonly int FogTextureProperty = Shader.PropertyToID("FogTexture");
    private static readonly Color LonelyFogColor = new Color(0.38f, 0.42f, 0.41f, 1f);

    private Scoutmaster controlledScoutmaster;
    private PhotonView controlledScoutmasterView;
    /// <summary>
    /// Becomes true once the Scoutmaster has been warped away and its component disabled, so the
    /// warp and disable happen only once per suppression.
    /// </summary>
    private bool scoutmasterSuppressed;
    private bool scoutmasterCalledByDistance;
    /// <summary>
    /// View ID of the last forced target, or -1 when there is none. Together with
    /// lastForcedTargetTime, it blocks switching targets until the previous forced chase has run
    /// its full duration.
    /// </summary>
    private int lastForcedTargetViewId = -1;
    private float lastForcedTargetTime = -100f;
    private float nextForcedTargetRefreshTime;

    private MapHandler cachedMapHandler;
    private DayNightProfile gloomProfile;
    private FogShaderParams gloomFogShaderParams;
    private ForceFogShaderHeight gloomHeightSource;

    private void LateUpdate()
    {
        CacheScoutmasterReference();

        // Only the master client drives the chase, but every client applies the fog below.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            UpdateScoutmasterCallState();
        }

        ApplyPersistentGloomFog();
    }

    private void UpdateScoutmasterCallState()
    {
        if (controlledScoutmaster == null || controlledScoutmasterView == null)
        {
            scoutmasterCalledByDistance = false;
            return;
        }

        // With fewer than two valid players no one can be isolated, so the Scoutmaster is
        // suppressed.
        if (!TryGetMostIsolatedPlayer(out Character target, out float isolatedDistance) || target == null)
        {
            scoutmasterCalledByDistance = false;
            SuppressScoutmaster();
            return;
        }

        // If the Scoutmaster is not yet called, it is called only when the most isolated player
        // reaches the call distance. Example: A and B are 10 apart, while C is 70 from B and 80
        // from A; C's nearest distance is 70, so C is chased.
        if (!scoutmasterCalledByDistance)
        {
            if (isolatedDistance >= ScoutmasterCallDistance)
            {
                scoutmasterCalledByDistance = true;
                ActivateScoutmaster(target);
            }
            else
            {
                SuppressScoutmaster();
            }

            return;
        }

        // Once called, the Scoutmaster keeps chasing whoever is currently most isolated until that
        // player's nearest distance falls to SafeDistance.
        if (isolatedDistance <= SafeDistance)
        {
            scoutmasterCalledByDistance = false;
            SuppressScoutmaster();
            return;
        }

        ActivateScoutmaster(target);
    }

    private void ActivateScoutmaster(Character target)
    {
        // Only the owner of the Scoutmaster's PhotonView acts, so other clients never send these
        // RPCs.
        if (target == null || target.photonView == null || controlledScoutmaster == null || controlledScoutmasterView == null || !controlledScoutmasterView.IsMine)
        {
            return;
        }

        // Re-enabling here undoes the component disable done in SuppressScoutmaster.
        if (scoutmasterSuppressed)
        {
            controlledScoutmaster.enabled = true;
            scoutmasterSuppressed = false;
        }

        int targetViewId = target.photonView.ViewID;
        bool targetChanged = lastForcedTargetViewId != targetViewId;
        bool refreshDue = Time.time >= nextForcedTargetRefreshTime;
        if (!targetChanged && !refreshDue)
        {
            return;
        }

        // A new target waits for the previous forced chase to expire. Example: forced on A at t =
        // 10, B becomes most isolated at t = 10.5, and the switch is skipped until t = 10.75. A
        // lastForcedTargetViewId of -1 skips this wait.
        if (targetChanged && lastForcedTargetViewId != -1 && Time.time < lastForcedTargetTime + ForcedChaseDuration)
        {
            return;
        }

        // Sends the target view ID and chase duration to all clients, then records the time so the
        // next refresh falls 0.35 s later.
        controlledScoutmasterView.RPC("RPCA_SetCurrentTarget", RpcTarget.All, targetViewId, ForcedChaseDuration);
        lastForcedTargetViewId = targetViewId;
        lastForcedTargetTime = Time.time;
        nextForcedTargetRefreshTime = Time.time + ForcedChaseRefreshInterval;
    }

    private void SuppressScoutmaster()
    {
        if (controlledScoutmaster == null || controlledScoutmasterView == null || !controlledScoutmasterView.IsMine)
        {
            return;
        }

        if (!scoutmasterSuppressed)
        {
            // On the first suppression, the Scoutmaster is warped to a fixed distant position,
            // told to stop climbing, and has its component disabled.
            controlledScoutmasterView.RPC(
                "WarpPlayerRPC",
                RpcTarget.All,
                new Vector3(0f, 0f, 5000f),
                false
            );

            controlledScoutmasterView.RPC(
                "StopClimbingRpc",
                RpcTarget.All,
                0f
            );

            controlledScoutmaster.enabled = false;
            scoutmasterSuppressed = true;
        }

        // Once the last forced chase has expired, the target is cleared on all clients and
        // tracking is reset. The next activation then counts as a fresh target with no wait.
        if (Time.time >= lastForcedTargetTime + ForcedChaseDuration)
        {
            controlledScoutmasterView.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
            lastForcedTargetViewId = -1;
            nextForcedTargetRefreshTime = 0f;
        }
    }

    private void CacheScoutmasterReference()
    {
        // The reference is kept until Unity reports the Scoutmaster destroyed, after which a new
        // lookup runs.
        if (controlledScoutmaster != null)
        {
            return;
        }

        if (!Scoutmaster.GetPrimaryScoutmaster(out Scoutmaster detectedScoutmaster) || detectedScoutmaster == null)
        {
            // With no Scoutmaster present, all chase state resets so a later one starts clean.
            controlledScoutmasterView = null;
            scoutmasterSuppressed = false;
            scoutmasterCalledByDistance = false;
            lastForcedTargetViewId = -1;
            lastForcedTargetTime = -100f;
            nextForcedTargetRefreshTime = 0f;
            return;
        }

        controlledScoutmaster = detectedScoutmaster;
        controlledScoutmasterView = controlledScoutmaster.GetComponent<PhotonView>();
        scoutmasterSuppressed = false;
    }

    private static bool TryGetMostIsolatedPlayer(out Character isolatedPlayer, out float isolatedDistance)
    {
        isolatedPlayer = null;
        isolatedDistance = -1f;

        // For each valid player, finds the distance to their nearest other valid player, then
        // keeps the player whose nearest distance is largest. Every pair is compared, so the cost
        // grows with the square of the player count. A player with no other valid player is
        // skipped.
        for (int i = 0; i < Character.AllCharacters.Count; i++)
        {
            Character candidate = Character.AllCharacters[i];
            if (!IsValidPlayer(candidate))
            {
                continue;
            }

            float nearestOtherPlayer = float.MaxValue;
            bool foundOtherPlayer = false;

            for (int j = 0; j < Character.AllCharacters.Count; j++)
            {
                Character other = Character.AllCharacters[j];
                if (!IsValidPlayer(other) || other == candidate)
                {
                    continue;
                }

                float distance = Vector3.Distance(candidate.Center, other.Center);
                if (distance < nearestOtherPlayer)
                {
                    nearestOtherPlayer = distance;
                }

                foundOtherPlayer = true;
            }

            if (!foundOtherPlayer)
            {
                continue;
            }

            // Ties within Mathf.Approximately go to the player standing higher.
            if (isolatedPlayer == null ||
                nearestOtherPlayer > isolatedDistance ||
                (Mathf.Approximately(nearestOtherPlayer, isolatedDistance) && candidate.Center.y > isolatedPlayer.Center.y))
            {
                isolatedPlayer = candidate;
                isolatedDistance = nearestOtherPlayer;
            }
        }

        return isolatedPlayer != null;
    }

    private static bool IsValidPlayer(Character character)
    {
        // Dead, fully passed-out and non-player characters are never chased and do not count as
        // company.
        return character != null &&
               character.IsPlayerControlled &&
               character.data != null &&
               !character.data.dead &&
               !character.data.fullyPassedOut;
    }

    private void ApplyPersistentGloomFog()
    {
        // Without an initialized map or a day-night manager, the cache is dropped and nothing is
        // written.
        if (!MapHandler.ExistsAndInitialized || DayNightManager.instance == null)
        {
            ClearGloomCache();
            return;
        }

        MapHandler currentMapHandler = Singleton<MapHandler>.Instance;
        if (currentMapHandler == null)
        {
            ClearGloomCache();
            return;
        }

        // Because a null profile triggers a recache, a map without a Peak segment is searched
        // again every frame.
        if (cachedMapHandler != currentMapHandler || gloomProfile == null)
        {
            CacheGloomSources(currentMapHandler);
        }

        if (gloomProfile == null)
        {
            return;
        }

        float timeOfDay = DayNightManager.instance.timeOfDayNormalized;

        if (gloomProfile.fogGradient != null)
        {
            // The red channel of the profile's fog gradient at the current normalized time of day
            // becomes EXTRAFOG.
            Shader.SetGlobalFloat(ExtraFogProperty, gloomProfile.fogGradient.Evaluate(timeOfDay).r);
        }

        // Only the four fog float parameters accepted by IsGloomFogFloatParameter are copied from
        // each list.
        ApplyGloomShaderFloats(gloomProfile.globalShaderFloats);
        ApplyGloomShaderFloats(gloomProfile.globalStaticShaderFloats);
        ApplyGloomAnimatedShaderFloats(gloomProfile.animatedGlobalShaderFloats, timeOfDay);

        if (gloomFogShaderParams != null && gloomFogShaderParams.fogTexture != null)
        {
            Shader.SetGlobalTexture(FogTextureProperty, gloomFogShaderParams.fogTexture);
        }

        if (gloomHeightSource != null)
        {
            Shader.SetGlobalFloat(HeightFogHeightProperty, gloomHeightSource.transform.position.y);
        }

        string colorShaderName = DayNightManager.instance.getShaderValue(DayNightManager.ShaderParams.HazeColor);
        if (!string.IsNullOrEmpty(colorShaderName))
        {
            Shader.SetGlobalColor(colorShaderName, LonelyFogColor);
        }

        // Zeroing the safe zone and the visibility offset each frame keeps the fog everywhere.
        // Binoculars, which runs later, raises the offset again while in use.
        Shader.SetGlobalFloat(FogSafeZoneProperty, 0f);
        Shader.SetGlobalFloat(GloomVisibilityOffsetProperty, 0f);
    }

    private void CacheGloomSources(MapHandler mapHandler)
    {
        cachedMapHandler = mapHandler;
        gloomProfile = null;
        gloomFogShaderParams = null;
        gloomHeightSource = null;

        // Regular segments are searched before variant segments, and the first Peak biome segment
        // found supplies the profile.
        MapHandler.MapSegment gloomSegment = FindGloomSegment(mapHandler.segments);
        gloomSegment ??= FindGloomSegment(mapHandler.variantSegments);
        if (gloomSegment == null)
        {
            return;
        }

        gloomProfile = gloomSegment.dayNightProfile;
        GameObject segmentParent = gloomSegment.segmentParent;
        if (segmentParent == null)
        {
            return;
        }

        // Inactive children are included, so the fog texture and height source are found even
        // while that segment is hidden.
        gloomFogShaderParams = segmentParent.GetComponentInChildren<FogShaderParams>(true);

        ForceFogShaderHeight[] heightSources = segmentParent.GetComponentsInChildren<ForceFogShaderHeight>(true);
        for (int i = 0; i < heightSources.Length; i++)
        {
            ForceFogShaderHeight heightSource = heightSources[i];
            // Only a height source of the height-and-direction fog type counts, and the first one
            // found is used.
            if (heightSource == null || heightSource.fogType != ForceFogShaderHeight.FogTypes.HEIGHT_AND_DIRECTION_BASED_FOG)
            {
                continue;
            }

            gloomHeightSource = heightSource;
            break;
        }
    }

    private static MapHandler.MapSegment FindGloomSegment(MapHandler.MapSegment[] segments)
    {
        if (segments == null)
        {
            return null;
        }

        for (int i = 0; i < segments.Length; i++)
        {
            MapHandler.MapSegment segment = segments[i];
            if (segment != null && segment.biome == Biome.BiomeType.Peak)
            {
                return segment;
            }
        }

        return null;
    }

    private static void ApplyGloomShaderFloats(ShaderParameters[] parameters)
    {
        if (parameters == null || DayNightManager.instance == null)
        {
            return;
        }

        for (int i = 0; i < parameters.Length; i++)
        {
            ShaderParameters parameter = parameters[i];
            if (parameter == null || !IsGloomFogFloatParameter(parameter.parameter))
            {
                continue;
            }

            string shaderPropertyName = DayNightManager.instance.getShaderValue(parameter.parameter);
            if (string.IsNullOrEmpty(shaderPropertyName))
            {
                continue;
            }

            Shader.SetGlobalFloat(shaderPropertyName, parameter.paramValue);
        }
    }

    private static void ApplyGloomAnimatedShaderFloats(AnimatedShaderParameters[] parameters, float time)
    {
        if (parameters == null || DayNightManager.instance == null)
        {
            return;
        }

        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatedShaderParameters parameter = parameters[i];
            if (parameter == null || parameter.paramValue == null || !IsGloomFogFloatParameter(parameter.parameter))
            {
                continue;
            }

            string shaderPropertyName = DayNightManager.instance.getShaderValue(parameter.parameter);
            if (string.IsNullOrEmpty(shaderPropertyName))
            {
                continue;
            }

            Shader.SetGlobalFloat(shaderPropertyName, parameter.paramValue.Evaluate(time));
        }
    }

    private static bool IsGloomFogFloatParameter(DayNightManager.ShaderParams parameter)
    {
        return parameter == DayNightManager.ShaderParams.FogDensity ||
               parameter == DayNightManager.ShaderParams.FogHeightDensity ||
               parameter == DayNightManager.ShaderParams.FogHeightFalloff ||
               parameter == DayNightManager.ShaderParams.FogTimeEvaluation;
    }

    private void ClearGloomCache()
    {
        cachedMapHandler = null;
        gloomProfile = null;
        gloomFogShaderParams = null;
        gloomHeightSource = null;
    }

    private void OnDisable()
    {
        // On disable, the owner re-enables a suppressed Scoutmaster and clears its target on all
        // clients, then all state is reset.
        if (controlledScoutmaster != null && controlledScoutmasterView != null && controlledScoutmasterView.IsMine)
        {
            if (scoutmasterSuppressed)
            {
                controlledScoutmaster.enabled = true;
            }

            controlledScoutmasterView.RPC("RPCA_SetCurrentTarget", RpcTarget.All, -1, 0f);
        }

        controlledScoutmaster = null;
        controlledScoutmasterView = null;
        scoutmasterSuppressed = false;
        scoutmasterCalledByDistance = false;
        lastForcedTargetViewId = -1;
        lastForcedTargetTime = -100f;
        nextForcedTargetRefreshTime = 0f;
        ClearGloomCache();
    }
}
