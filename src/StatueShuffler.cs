/*
 * Drives Run while the mod is active: a new TFA seed resets the decision, TryDecide runs at most
 * once a second, so "settled" means the statue spots stayed the same for several seconds, and once
 * the shuffle is on every statue spot shows and gives the amulet Run chose for it. A spot left
 * without an amulet shows none. While the mod is off nothing is changed.
 */
using UnityEngine;

namespace SevenAmulets;

internal class StatueShuffler : MonoBehaviour
{
    /// <summary>Unscaled time before which no check runs.</summary>
    private float _next;

    private void Update()
    {
        if (!Tfa.ModActive) return;
        if (Tfa.Seed != Run.Seed) Run.Reset(Tfa.Seed);
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        if (!Run.TryDecide() || !Run.On) return;

        foreach (var statue in Object.FindObjectsByType<Peak.PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            int spot = Run.SpotOf(statue.name);
            var fake = statue.GetComponentInChildren<FakeItem>(true);
            if (spot < 0 || fake == null) continue;
            Item item = AmuletCatalog.ItemFor(Run.TypeForSpot(spot));
            // A spot without an amulet hides its fake item; one with an amulet shows and gives it.
            fake.gameObject.SetActive(item != null);
            if (item == null || fake.item == item) continue;
            fake.item = item;
            Looks.CopyLook(fake.gameObject, item);
        }
    }
}
