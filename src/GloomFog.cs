/*
 * Every frame, and regardless of which segment is current, this forces the Lonely biome's fog onto
 * Unity's global shader state. It finds the first Lonely segment among the map's regular segments,
 * then among its variant segments. From that segment it caches the day/night profile, plus the fog
 * texture and height-fog sources under the segment parent. It then writes the fog gradient, fog
 * float parameters, texture, height and a fixed fog colour as global shader values. The cache is
 * rebuilt when MapHandler.Instance changes and is cleared whenever the map or DayNightManager is
 * missing.
 */
using BepInEx;
using Peak;
using UnityEngine;

[BepInPlugin("com.obvatra.gloomfog", "GloomFog", "1.0.3")]
public sealed class GloomFog : BaseUnityPlugin
{
    private static readonly int ExtraFogProperty = Shader.PropertyToID("EXTRAFOG");
    private static readonly int FogSafeZoneProperty = Shader.PropertyToID("FogSafeZone");
    private static readonly int GloomVisibilityOffsetProperty = Shader.PropertyToID("GloomVisibiltyOffset");
    private static readonly int HeightFogHeightProperty = Shader.PropertyToID("HeightFogHeight");
    private static readonly int FogTextureProperty = Shader.PropertyToID("FogTexture");
    /// <summary>
    /// Written to the profile's fog colour property every frame, replacing any colour set earlier
    /// in the frame's Update calls.
    /// </summary>
    private static readonly Color LonelyFogColor = new Color(0.38f, 0.42f, 0.41f, 1f);

    private MapHandler cachedMapHandler;
    private DayNightProfile gloomProfile;
    private FogShaderParams gloomFogShaderParams;
    private ForceFogShaderHeight gloomHeightSource;

    /// <summary>
    /// LateUpdate runs after every Update of the frame, so global values written by any Update are
    /// overwritten here.
    /// </summary>
    private void LateUpdate()
    {
        if (!MapHandler.ExistsAndInitialized || DayNightManager.instance == null)
        {
            ClearCache();
            return;
        }

        MapHandler mapHandler = MapHandler.Instance;
        if (mapHandler == null)
        {
            ClearCache();
            return;
        }

        // If no Lonely segment exists, gloomProfile stays null and this search repeats every
        // frame, with nothing written.
        if (cachedMapHandler != mapHandler || gloomProfile == null)
        {
            CacheGloomSources(mapHandler);
        }

        if (gloomProfile == null)
        {
            return;
        }

        ApplyGloomFog();
        ApplyLonelyFogColor();

        // Without an active FogSafeZoneManager, both globals are forced to 0 on every frame.
        if (FogSafeZoneManager.instance == null || !FogSafeZoneManager.instance.isActiveAndEnabled)
        {
            Shader.SetGlobalFloat(FogSafeZoneProperty, 0f);
            Shader.SetGlobalFloat(GloomVisibilityOffsetProperty, 0f);
        }
    }

    private void CacheGloomSources(MapHandler mapHandler)
    {
        cachedMapHandler = mapHandler;
        gloomProfile = null;
        gloomFogShaderParams = null;
        gloomHeightSource = null;

        // Regular segments take precedence; variantSegments are searched only when none of them is
        // Lonely.
        MapHandler.MapSegment segment = FindGloomSegment(mapHandler.segments);
        if (segment == null)
        {
            segment = FindGloomSegment(mapHandler.variantSegments);
        }

        if (segment == null)
        {
            return;
        }

        // The profile is kept even when segmentParent is null, so fog floats and colour still
        // apply without texture or height sources.
        gloomProfile = segment.dayNightProfile;
        GameObject segmentParent = segment.segmentParent;
        if (segmentParent == null)
        {
            return;
        }

        // Passing true includes inactive children, so the sources are found even while the Lonely
        // segment's objects are disabled.
        gloomFogShaderParams = segmentParent.GetComponentInChildren<FogShaderParams>(true);
        ForceFogShaderHeight[] heightSources = segmentParent.GetComponentsInChildren<ForceFogShaderHeight>(true);
        for (int i = 0; i < heightSources.Length; i++)
        {
            ForceFogShaderHeight source = heightSources[i];
            // Only the first ForceFogShaderHeight whose fogType is Height is used; any others
            // under the parent are ignored.
            if (source != null && source.fogType == ForceFogShaderHeight.FogTypes.Height)
            {
                gloomHeightSource = source;
                break;
            }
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
            if (segment != null && segment.biome == Biome.BiomeType.Lonely)
            {
                return segment;
            }
        }

        return null;
    }

    private void ApplyGloomFog()
    {
        // One normalized time of day drives both the gradient and the animated curves, keeping
        // them in step with the running day cycle.
        float time = DayNightManager.instance.timeOfDayNormalized;
        if (gloomProfile.fogGradient != null)
        {
            // Only the red channel of the gradient colour is used, as a single EXTRAFOG amount.
            Shader.SetGlobalFloat(ExtraFogProperty, gloomProfile.fogGradient.Evaluate(time).r);
        }

        // Order matters: later arrays overwrite earlier ones for the same property, so animated
        // values beat static ones, which beat plain floats.
        ApplyShaderFloats(gloomProfile.globalShaderFloats);
        ApplyShaderFloats(gloomProfile.globalStaticShaderFloats);
        ApplyAnimatedShaderFloats(gloomProfile.animatedGlobalShaderFloats, time);

        if (gloomFogShaderParams != null && gloomFogShaderParams.fogTexture != null)
        {
            Shader.SetGlobalTexture(FogTextureProperty, gloomFogShaderParams.fogTexture);
        }

        if (gloomHeightSource != null)
        {
            Shader.SetGlobalFloat(HeightFogHeightProperty, gloomHeightSource.transform.position.y);
        }
    }

    private static void ApplyLonelyFogColor()
    {
        // getShaderValue maps the enum to a property name; a null or empty name means nothing is
        // written.
        string colorProperty = DayNightManager.instance.getShaderValue(DayNightManager.ShaderParams.FogColor);
        if (!string.IsNullOrEmpty(colorProperty))
        {
            Shader.SetGlobalColor(colorProperty, LonelyFogColor);
        }
    }

    private static void ApplyShaderFloats(ShaderParameters[] parameters)
    {
        if (parameters == null || DayNightManager.instance == null)
        {
            return;
        }

        for (int i = 0; i < parameters.Length; i++)
        {
            ShaderParameters parameter = parameters[i];
            // Only density, start, end and extra-fog entries are copied, so other profile entries
            // leave their current global values untouched.
            if (parameter == null || !IsFogFloatParameter(parameter.parameter))
            {
                continue;
            }

            string shaderProperty = DayNightManager.instance.getShaderValue(parameter.parameter);
            if (!string.IsNullOrEmpty(shaderProperty))
            {
                Shader.SetGlobalFloat(shaderProperty, parameter.paramValue);
            }
        }
    }

    private static void ApplyAnimatedShaderFloats(AnimatedShaderParameters[] parameters, float time)
    {
        if (parameters == null || DayNightManager.instance == null)
        {
            return;
        }

        for (int i = 0; i < parameters.Length; i++)
        {
            AnimatedShaderParameters parameter = parameters[i];
            if (parameter == null || parameter.paramValue == null || !IsFogFloatParameter(parameter.parameter))
            {
                continue;
            }

            string shaderProperty = DayNightManager.instance.getShaderValue(parameter.parameter);
            if (!string.IsNullOrEmpty(shaderProperty))
            {
                Shader.SetGlobalFloat(shaderProperty, parameter.paramValue.Evaluate(time));
            }
        }
    }

    private static bool IsFogFloatParameter(DayNightManager.ShaderParams parameter)
    {
        return parameter == DayNightManager.ShaderParams.FogDensity
            || parameter == DayNightManager.ShaderParams.FogStart
            || parameter == DayNightManager.ShaderParams.FogEnd
            || parameter == DayNightManager.ShaderParams.ExtraFog;
    }

    private void ClearCache()
    {
        // Clearing cachedMapHandler forces CacheGloomSources on the next valid frame.
        cachedMapHandler = null;
        gloomProfile = null;
        gloomFogShaderParams = null;
        gloomHeightSource = null;
    }
}
