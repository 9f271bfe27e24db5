/*
 * While this client is master of a Photon room and the map is initialized, this watches the
 * current map segment each frame. On reaching a segment other than Beach that has not yet had a
 * compass, it spawns one compass item for the room beside the previous campfire. Update detects
 * the segment, BeginSpawn allows one pending request per segment, and the coroutine waits for the
 * campfire before spawning. All three state fields are reset whenever those conditions lapse or
 * the plugin is disabled.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

[BepInPlugin("com.obvatra.neveralonecompass", "NeverAloneCompass", "1.0.3")]
public sealed class Compass : BaseUnityPlugin
{
    private const ushort CompassItemId = 23;
    private const string CompassPrefabName = "Compass";
    /// <summary>
    /// Sentinel meaning no observed or pending segment; the spawn checks also reject it as a
    /// segment value.
    /// </summary>
    private const Segment NoSegment = (Segment)6;

    /// <summary>
    /// Segments that already got a compass while this client stayed master; checked so revisiting a
    /// segment does not spawn a second one.
    /// </summary>
    private readonly HashSet<Segment> spawnedSegments = new HashSet<Segment>();
    private Segment lastObservedSegment = NoSegment;
    private Segment pendingSegment = NoSegment;

    private void Update()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || !MapHandler.ExistsAndInitialized)
        {
            lastObservedSegment = NoSegment;
            pendingSegment = NoSegment;
            spawnedSegments.Clear();
            return;
        }

        Segment currentSegment = MapHandler.CurrentSegmentNumber;
        // On the first valid frame the current segment is treated as newly entered, so a session
        // that starts past Beach still spawns for it.
        if (lastObservedSegment == NoSegment)
        {
            lastObservedSegment = currentSegment;
            if (currentSegment != Segment.Beach && currentSegment != NoSegment && !spawnedSegments.Contains(currentSegment))
            {
                BeginSpawn(currentSegment);
            }
            return;
        }

        if (currentSegment == lastObservedSegment)
        {
            return;
        }

        lastObservedSegment = currentSegment;
        if (currentSegment == Segment.Beach || currentSegment == NoSegment || spawnedSegments.Contains(currentSegment))
        {
            return;
        }

        BeginSpawn(currentSegment);
    }

    private void BeginSpawn(Segment segment)
    {
        // A coroutine already waiting for this segment is not started twice.
        if (pendingSegment == segment)
        {
            return;
        }

        pendingSegment = segment;
        StartCoroutine(SpawnCompassAtPreviousCampfire(segment));
    }

    private IEnumerator SpawnCompassAtPreviousCampfire(Segment segment)
    {
        Campfire campfire = null;
        // Polls once per frame until PreviousCampfire is non-null and active; leaving the segment
        // or losing master status ends the wait without spawning.
        while (PhotonNetwork.InRoom
            && PhotonNetwork.IsMasterClient
            && MapHandler.ExistsAndInitialized
            && MapHandler.CurrentSegmentNumber == segment)
        {
            campfire = MapHandler.PreviousCampfire;
            if (campfire != null && campfire.gameObject.activeInHierarchy)
            {
                break;
            }

            yield return null;
        }

        if (!PhotonNetwork.InRoom
            || !PhotonNetwork.IsMasterClient
            || !MapHandler.ExistsAndInitialized
            || MapHandler.CurrentSegmentNumber != segment
            || campfire == null)
        {
            pendingSegment = NoSegment;
            yield break;
        }

        // The prefab is looked up by name first, and by numeric id only if the name lookup fails.
        if (!ItemDatabase.TryGetItem(CompassPrefabName, out Item compassPrefab)
            && !ItemDatabase.TryGetItem(CompassItemId, out compassPrefab))
        {
            pendingSegment = NoSegment;
            yield break;
        }

        Vector3 spawnPosition = GetSpawnPosition(campfire);
        Quaternion spawnRotation = Quaternion.Euler(0f, campfire.transform.eulerAngles.y, 0f);
        PhotonNetwork.InstantiateItemRoom(compassPrefab.name, spawnPosition, spawnRotation);
        // The segment is marked done only after the instantiate call, so an abandoned wait lets a
        // later visit try again.
        spawnedSegments.Add(segment);
        pendingSegment = NoSegment;
    }

    private static Vector3 GetSpawnPosition(Campfire campfire)
    {
        Transform campfireTransform = campfire.transform;
        Vector3 desired = campfireTransform.position
            + campfireTransform.right * 1.5f
            + campfireTransform.forward * 0.6f
            + Vector3.up * 1.5f;

        // The ray starts 1.5 above the offset point and reaches 5 down, so it finds ground down to
        // 3.5 below the campfire origin; the compass then sits 0.25 above the hit. With no hit it
        // falls back to 0.5 above the campfire's height.
        if (Physics.Raycast(desired, Vector3.down, out RaycastHit hit, 5f, ~0, QueryTriggerInteraction.Ignore))
        {
            return hit.point + Vector3.up * 0.25f;
        }

        return campfireTransform.position
            + campfireTransform.right * 1.5f
            + campfireTransform.forward * 0.6f
            + Vector3.up * 0.5f;
    }

    private void OnDisable()
    {
        StopAllCoroutines();
        spawnedSegments.Clear();
        lastObservedSegment = NoSegment;
        pendingSegment = NoSegment;
    }
}
