/*
 * The purifying part of a spring. While the local, living character stands in the water (inside
 * the water's bounds in plan and near its height; with no water, within a few metres of the
 * fallback point), every SecondsPerTick seconds it removes PetrifyRemoved petrify, never below 0,
 * as Cleansing Salt does.
 */
using UnityEngine;

namespace SevenAmulets;

internal class PurifyZone : MonoBehaviour
{
    /// <summary>The spring's water (or its basin); its bounds are the zone.</summary>
    public Renderer Water;
    /// <summary>The zone's centre when there is no water.</summary>
    public Vector3 Fallback;
    /// <summary>Seconds spent in the water since the last tick.</summary>
    private float _inside;

    private void Update()
    {
        var c = Character.localCharacter;
        if (c == null || c.data.dead || !Contains(c.transform.position)) { _inside = 0f; return; }
        _inside += Time.deltaTime;
        if (_inside < Plugin.SpringInterval.Value) return;
        _inside -= Plugin.SpringInterval.Value;
        c.data.SetPetrify(Mathf.Max(0, c.data.petrifyAmount - Plugin.SpringPetrifyPerTick.Value));
        Plugin.Debug($"Purifying Spring: petrify -> {c.data.petrifyAmount}");
    }

    /// <summary>Whether feet at p stand in the water.</summary>
    private bool Contains(Vector3 p)
    {
        if (Water == null) return Vector3.Distance(p, Fallback) <= 3f;
        var b = Water.bounds;
        return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z
            && p.y >= b.min.y - 1f && p.y <= b.max.y + 1f;
    }
}
