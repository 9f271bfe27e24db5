/*
 * Each LateUpdate, a boost value ramps toward MaximumVisibilityBoost while the local, living
 * player holds the item whose itemID equals BinocularItemId and its Action_ShowBinocularOverlay
 * reports binocularsActive; otherwise the boost falls back to zero. While the boost is above zero,
 * the global gloom visibility offset is raised to at least the boost, and the global fog values
 * are scaled down in proportion. The fog values are read from the current shader globals and
 * multiplied, so they compound across frames unless something rewrites them each frame.
 * DefaultExecutionOrder 20000 places this after ScoutmasterDarkness (10000), so it adjusts the fog
 * that ScoutmasterDarkness writes.
 */
using BepInEx;
using UnityEngine;

[BepInPlugin("com.obvatra.neveralonebinoculars", "NeverAloneBinoculars", "1.0.3")]
[DefaultExecutionOrder(20000)]
public sealed class Binoculars : BaseUnityPlugin
{
    private const ushort BinocularItemId = 14;
    private const float MaximumVisibilityBoost = 4.5f;
    private const float MaximumFarFogReduction = 0.15f;
    private const float VisibilityRiseSpeed = 5.5f;
    private const float VisibilityFallSpeed = 8f;

    private static readonly int GloomVisibilityOffsetProperty = Shader.PropertyToID("GloomVisibiltyOffset");
    private static readonly int ExtraFogProperty = Shader.PropertyToID("EXTRAFOG");

    /// <summary>
    /// Caches the held binocular item and its overlay action, so the child-component search runs
    /// only when the held item changes or the overlay is lost.
    /// </summary>
    private Item cachedBinocularItem;
    private Action_ShowBinocularOverlay cachedBinocularOverlay;
    /// <summary>
    /// Current boost between 0 and MaximumVisibilityBoost. It rises at 5.5 per second and falls at
    /// 8, so a full ramp up takes about 0.82 s and a full fade about 0.56 s.
    /// </summary>
    private float currentVisibilityBoost;

    private void LateUpdate()
    {
        Character localCharacter = Character.localCharacter;
        if (localCharacter == null || localCharacter.data == null || localCharacter.data.dead)
        {
            ClearState();
            return;
        }

        bool usingBinoculars = IsLocalPlayerUsingBinoculars(localCharacter);
        float targetVisibilityBoost = usingBinoculars ? MaximumVisibilityBoost : 0f;
        float transitionSpeed = usingBinoculars ? VisibilityRiseSpeed : VisibilityFallSpeed;
        currentVisibilityBoost = Mathf.MoveTowards(
            currentVisibilityBoost,
            targetVisibilityBoost,
            Time.deltaTime * transitionSpeed
        );

        // Snapping tiny leftovers to zero and returning leaves the shader globals untouched
        // whenever the binoculars are not in use.
        if (currentVisibilityBoost <= 0.001f)
        {
            currentVisibilityBoost = 0f;
            return;
        }

        float visibilityStrength = Mathf.Clamp01(currentVisibilityBoost / MaximumVisibilityBoost);
        ApplyNearAndMidVisibility();
        ApplyFarSilhouetteVisibility(visibilityStrength);
    }

    private void ApplyNearAndMidVisibility()
    {
        // Taking the maximum never lowers an offset that another script has already set higher.
        float existingVisibilityOffset = Shader.GetGlobalFloat(GloomVisibilityOffsetProperty);
        Shader.SetGlobalFloat(
            GloomVisibilityOffsetProperty,
            Mathf.Max(existingVisibilityOffset, currentVisibilityBoost)
        );
    }

    private void ApplyFarSilhouetteVisibility(float strength)
    {
        // Example: a boost of 2.25 gives strength 0.5, so far fog is multiplied by 1 - 0.15 × 0.5
        // = 0.925 and height fog by 1 - 0.075 × 0.5 = 0.9625.
        float farFogMultiplier = 1f - MaximumFarFogReduction * strength;
        float existingExtraFog = Shader.GetGlobalFloat(ExtraFogProperty);
        Shader.SetGlobalFloat(ExtraFogProperty, existingExtraFog * farFogMultiplier);

        if (DayNightManager.instance == null)
        {
            return;
        }

        string fogDensityShaderName = DayNightManager.instance.getShaderValue(DayNightManager.ShaderParams.FogDensity);
        if (!string.IsNullOrEmpty(fogDensityShaderName))
        {
            int shaderProperty = Shader.PropertyToID(fogDensityShaderName);
            float existingDensity = Shader.GetGlobalFloat(shaderProperty);
            Shader.SetGlobalFloat(shaderProperty, existingDensity * farFogMultiplier);
        }

        string heightFogDensityShaderName = DayNightManager.instance.getShaderValue(DayNightManager.ShaderParams.FogHeightDensity);
        if (!string.IsNullOrEmpty(heightFogDensityShaderName))
        {
            int shaderProperty = Shader.PropertyToID(heightFogDensityShaderName);
            float existingDensity = Shader.GetGlobalFloat(shaderProperty);
            Shader.SetGlobalFloat(shaderProperty, existingDensity * (1f - MaximumFarFogReduction * 0.5f * strength));
        }
    }

    private bool IsLocalPlayerUsingBinoculars(Character localCharacter)
    {
        Item currentItem = localCharacter.data.currentItem;
        if (currentItem == null || currentItem.itemID != BinocularItemId)
        {
            cachedBinocularItem = null;
            cachedBinocularOverlay = null;
            return false;
        }

        // The true argument lets the search find the overlay even on inactive children.
        if (cachedBinocularItem != currentItem || cachedBinocularOverlay == null)
        {
            cachedBinocularItem = currentItem;
            cachedBinocularOverlay = currentItem.GetComponentInChildren<Action_ShowBinocularOverlay>(true);
        }

        return cachedBinocularOverlay != null && cachedBinocularOverlay.binocularsActive;
    }

    private void ClearState()
    {
        cachedBinocularItem = null;
        cachedBinocularOverlay = null;
        currentVisibilityBoost = 0f;
    }

    private void OnDisable()
    {
        ClearState();
    }
}
