/*
 * Raises the injury the local player takes from a hit that is matched to the Scoutmaster by its
 * amount. Update keeps an OnAddedStatus handler attached to the current local character's
 * afflictions and refreshes the primary Scoutmaster each frame. When an Injury of about 0.3 is
 * added while that Scoutmaster targets the local character, the handler adds another 0.7, so such
 * a hit adds 1.0 in total.
 */
using BepInEx;
using UnityEngine;

[BepInPlugin("com.obvatra.scoutmasterdamage", "ScoutMasterDamage", "1.0.3")]
public sealed class ScoutMasterDamage : BaseUnityPlugin
{
    private const float OriginalScoutmasterThrowDamage = 0.3f;
    private const float AdditionalThrowDamage = 0.7f;
    private const float DamageTolerance = 0.001f;

    private Character localCharacter;
    private CharacterAfflictions localAfflictions;
    private Scoutmaster scoutmaster;
    private bool applyingAdditionalDamage;

    private void Update()
    {
        CacheLocalPlayer();
        CacheScoutmaster();
    }

    private void CacheLocalPlayer()
    {
        Character character = Character.localCharacter;
        // Re-subscribes only when the local character changed or no afflictions are cached; the
        // old handler is removed first, so it is never attached twice.
        if (character == localCharacter && localAfflictions != null)
        {
            return;
        }

        UnsubscribeLocalAfflictions();
        localCharacter = character;

        if (localCharacter == null || localCharacter.refs == null || localCharacter.refs.afflictions == null)
        {
            return;
        }

        localAfflictions = localCharacter.refs.afflictions;
        localAfflictions.OnAddedStatus += OnStatusAdded;
    }

    private void CacheScoutmaster()
    {
        Scoutmaster foundScoutmaster;
        if (Scoutmaster.GetPrimaryScoutmaster(out foundScoutmaster))
        {
            scoutmaster = foundScoutmaster;
            return;
        }

        scoutmaster = null;
    }

    private void OnStatusAdded(CharacterAfflictions.STATUSTYPE statusType, float amount)
    {
        if (applyingAdditionalDamage)
        {
            return;
        }
        
        if (statusType != CharacterAfflictions.STATUSTYPE.Injury)
        {
            return;
        }

        // The hit is recognised only by its amount: any Injury addition within 0.001 of 0.3
        // qualifies while the Scoutmaster targets the local character.
        if (Mathf.Abs(amount - OriginalScoutmasterThrowDamage) > DamageTolerance)
        {
            return;
        }

        if (localCharacter == null || localAfflictions == null || scoutmaster == null || scoutmaster.currentTarget != localCharacter)
        {
            return;
        }

        float currentInjury = localAfflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        // The flag makes any OnAddedStatus raised during SetStatus return at once, so the extra
        // 0.7 is not applied on top of itself.
        applyingAdditionalDamage = true;
        localAfflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, currentInjury + AdditionalThrowDamage, true);
        applyingAdditionalDamage = false;
    }

    private void UnsubscribeLocalAfflictions()
    {
        if (localAfflictions != null)
        {
            localAfflictions.OnAddedStatus -= OnStatusAdded;
        }

        localAfflictions = null;
    }

    private void OnDisable()
    {
        // Detaching here keeps the handler from running while the plugin is disabled; Update
        // re-attaches it after the plugin is enabled again.
        UnsubscribeLocalAfflictions();
        localCharacter = null;
        scoutmaster = null;
        applyingAdditionalDamage = false;
    }
}
