/*
 * Once a second, Update checks the run and the seed. The master client, or a client outside any
 * room, picks one statue per tier and a spot near it, then stores x, y, z and yaw in the flat
 * _mine array. It shares a copy of that array with the seed in the room properties, and other
 * clients build from that copy only when the seed matches theirs. Build clones an onsen found in
 * the scene, regilds it through the GoldOf and Goldify helpers, and adds monkeys, glow, beam,
 * light and a PurifyZone. The material caches are static and so outlive every scene reload, while
 * the per-tier arrays are cleared by ResetAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Rendering = UnityEngine.Rendering;

namespace SevenAmulets;

/// <summary>
/// Three purifying springs, each near an amulet statue of its tier. They copy the game's own onsen
/// instead of inventing a pool: the water turns gold, the steam turns gold, the capybaras become
/// snow monkeys, and a statue glow, a beam and a light mark the spot.
/// </summary>
internal class Springs : MonoBehaviour
{
    /// <summary>
    /// Built spring per tier, indexed like the tiers; null means not built yet on this client.
    /// </summary>
    readonly GameObject[] _spawned = new GameObject[TierCount];
    /// <summary>
    /// Four floats per tier, so tier t uses indices t*4 to t*4+3 (tier 2 uses 8 to 11). NaN in the
    /// x slot means no spot has been chosen for that tier.
    /// </summary>
    readonly float[] _mine = Enumerable.Repeat(float.NaN, TierCount * 4).ToArray(); // x,y,z,yaw per spring
    /// <summary>
    /// Seed the current placements belong to; int.MinValue after a scene load makes the next Update
    /// see a change and reset.
    /// </summary>
    int _seed = int.MinValue;
    /// <summary>
    /// Unscaled time before which Update does nothing, so the work runs at most once a second even
    /// while the game is paused.
    /// </summary>
    float _next;
    const string RoomKey = "SA_Springs";
    const int TierCount = 3;
    /// <summary>
    /// Beam, light and tint colour; Build copies it and sets its alpha for the beam fade.
    /// </summary>
    static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
    /// <summary>Three tiers that each hide one of the three springs, drawn from the seed.</summary>
    static readonly string[][] Tiers = new[]
    {
        new[] { "Tropics", "Roots" },
        new[] { "Alpine", "Mesa" },
        new[] { "Caldera", "Gloom" },
    };
    /// <summary>
    /// Shader colour properties that GoldWater rewrites; names missing from a material are skipped.
    /// </summary>
    static readonly string[] WaterColors =
    {
        "_WaterColor", "_WaterColorPrimary", "_WaterColorSecodary", "_WaterColorShallow",
        "_WaterTint", "_WaterTintPreFoam", "_BaseColor", "_Color", "_Tint",
    };
    /// <summary>
    /// Created on first use and then reused by every spring, across scenes.
    /// </summary>
    static Material _water, _steam, _monkey;

    /// <summary>
    /// The handler is removed again on disable so that a disabled component gets no scene
    /// callbacks.
    /// </summary>
    void OnEnable() => SceneManager.sceneLoaded += OnScene;
    void OnDisable() => SceneManager.sceneLoaded -= OnScene;
    /// <summary>
    /// A new scene clears everything and forgets the seed, so the springs are placed again for that
    /// scene.
    /// </summary>
    void OnScene(Scene s, LoadSceneMode m) => ResetAll(int.MinValue);

    /// <summary>
    /// Destroys the built springs and forgets every chosen spot, but keeps the given seed as the
    /// current one.
    /// </summary>
    void ResetAll(int seed)
    {
        for (int i = 0; i < TierCount; i++)
        {
            if (_spawned[i] != null) Destroy(_spawned[i]);
            _spawned[i] = null;
        }
        // NaN marks each slot as unchosen, which makes the master pick again on its next pass.
        for (int i = 0; i < _mine.Length; i++) _mine[i] = float.NaN;
        _seed = seed;
    }

    void Update()
    {
        // Throttle: one pass per second of real time.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 1f;
        // When no run is active or the option is off, the springs are torn down once. The seed is
        // kept, so switching back on re-picks from that same seed.
        if (!Run.Active || !Plugin.SpringsEnabled.Value)
        {
            if (_spawned.Any(g => g != null)) ResetAll(_seed);
            return;
        }
        // Any change of Tfa.Seed throws away the old springs before anything is placed for the new
        // value.
        var seed = Tfa.Seed;
        if (seed != _seed) ResetAll(seed);

        // One client decides where the springs go and shares it through the room properties.
        bool master = PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom;
        // Offline play counts as master, so single player places its own springs and never touches
        // room properties.
        if (master)
        {
            bool any = false;
            for (int tier = 0; tier < TierCount; tier++)
            {
                // A tier whose spot is already chosen is left alone; only unplaced tiers are
                // retried each second.
                if (!float.IsNaN(_mine[tier * 4])) continue;
                var statue = StatueFor(tier, seed);
                // The statue must be active and have a child, because TryPick measures from
                // GetChild(0). Statues that are not spawned yet are simply retried on a later
                // pass.
                if (statue == null || !statue.gameObject.activeInHierarchy || statue.transform.childCount == 0) continue;
                // Each tier gets its own placement seed by offsetting the run seed, so the three
                // tiers draw different samples.
                if (!TryPick(statue, seed + tier * 7919, out var pos, out var yaw)) continue;
                _mine[tier * 4] = pos.x; _mine[tier * 4 + 1] = pos.y; _mine[tier * 4 + 2] = pos.z; _mine[tier * 4 + 3] = yaw;
                any = true;
                Plugin.Log.LogInfo($"Purifying Spring {tier + 1}/{TierCount} placed near {statue.name} at {pos}");
            }
            // The table is sent only when this pass placed something new, not every second.
            if (any && PhotonNetwork.InRoom)
            {
                var room = PhotonNetwork.CurrentRoom;
                var table = new Hashtable();
                // The array is cloned so that later resets of _mine cannot change the object
                // handed to Photon.
                table.Add(RoomKey, new object[] { seed, (float[])_mine.Clone() });
                room.SetCustomProperties(table);
            }
        }
        // The master builds from its own array; everyone else starts from nothing.
        var values = master ? _mine : null;
        // A non-master accepts the shared table only when it has the expected shape and its seed
        // equals the local seed. This stops placements from an earlier run being built in this
        // one.
        if (!master && PhotonNetwork.CurrentRoom != null &&
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey, out var raw) &&
            raw is object[] boxed && boxed.Length == 2 && Net.I(boxed[0]) == seed && boxed[1] is float[] theirs)
        {
            values = theirs;
        }
        // A non-master with no matching table yet waits for a later pass.
        if (values == null) return;

        // Something may switch a spring off; switch it back on.
        foreach (var g in _spawned)
        {
            // A built spring found inactive is reactivated on every pass.
            if (g != null && !g.activeSelf) { g.SetActive(true); Plugin.Debug("Purifying Spring was switched off by something - switched back on"); }
        }
        GameObject template = null;
        // The bound check guards against a shared array shorter than three tiers.
        for (int t = 0; t < TierCount && t * 4 + 3 < values.Length; t++)
        {
            if (_spawned[t] != null || float.IsNaN(values[t * 4])) continue;
            // The template is searched for only once per pass, and only if some tier still needs
            // building.
            if (template == null) template = Template();
            // Without a template nothing can be built; the pass ends and the warning comes again
            // on the next pass.
            if (template == null) { Plugin.Log.LogWarning("Purifying Springs: no onsen in this map to copy."); return; }
            _spawned[t] = Build(template, new Vector3(values[t * 4], values[t * 4 + 1], values[t * 4 + 2]), values[t * 4 + 3]);
        }
    }

    /// <summary>
    /// One amulet statue of the tier, drawn from the seed. The candidates are sorted by name first so
    /// every client gets the same one.
    /// </summary>
    static PropSpawner_AmuletStatues StatueFor(int tier, int seed)
    {
        // The tier's biome names, matched as substrings after "ScoutStatueSpawner_".
        var names = Tiers[tier];
        var all = UnityEngine.Object.FindObjectsByType<PropSpawner_AmuletStatues>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(s => s.transform.childCount > 0 && names.Any(n => s.name.Contains("ScoutStatueSpawner_" + n)))
            .OrderBy(s => s.name)
            .ToList();
        if (all.Count == 0) return null;
        // Addition binds before ^, so the seed is XORed with the constant plus the tier. The same
        // seed and the same candidate list pick the same statue on every client.
        return all[new System.Random(seed ^ 0x5B12E5 + tier).Next(all.Count)];
    }

    /// <summary>
    /// A flat spot near the statue, clear of campfires and away from lava, water, tar and spikes.
    /// Failing that, the best looser ground that was hit at all.
    /// </summary>
    static bool TryPick(PropSpawner_AmuletStatues statue, int seed, out Vector3 best, out float yaw)
    {
        // All random draws come from this one generator, so the same seed and the same ground hits
        // give the same spot and yaw.
        var rng = new System.Random(seed);
        // Only active campfires count; inactive ones add no distance penalty.
        var fires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .Select(f => f.transform.position).ToList();
        int mask = LayerMask.GetMask("Terrain", "Map");
        // The statue's first child is the centre the samples are taken around.
        Vector3 c = statue.transform.GetChild(0).position;
        best = Vector3.zero;
        yaw = 0f;
        float bestScore = float.MinValue, looseScore = float.MinValue;
        Vector3 looseBest = Vector3.zero;
        // Up to 160 random samples; each either misses, is rejected, or updates the strict best,
        // the loose fallback, or both.
        for (int i = 0; i < 160; i++)
        {
            // Angle is uniform around the centre; distance is uniform between the configured
            // minimum and maximum.
            float a = (float)(rng.NextDouble() * Mathf.PI * 2), d = Mathf.Lerp(Plugin.SpringMinDistance.Value, Plugin.SpringMaxDistance.Value, (float)rng.NextDouble());
            // The ray starts 60 m above the sample and travels 140 m, so it finds ground from 60 m
            // above to 80 m below the statue's height.
            if (!Physics.Raycast(c + new Vector3(Mathf.Cos(a) * d, 60, Mathf.Sin(a) * d), Vector3.down, out var hit, 140, mask)) continue;
            // Steep ground (normal.y below 0.75) and named hazards are never used, not even as the
            // fallback.
            if (hit.normal.y < 0.75f || BadSurface(hit.collider)) continue;
            // Distance to the nearest active campfire; with no campfires it is 999, which the
            // score then caps at 120.
            float fireDistance = fires.Count > 0 ? fires.Min(f => Vector3.Distance(f, hit.point)) : 999f;

            // Score: fire distance capped at 120, plus 0.8 per metre of height relative to the
            // statue (clamped to −20..40), plus up to 25 random. For example, 50 m from a fire and
            // 10 m higher gives 50 + 8 + a random 0–25.
            float score = Mathf.Min(fireDistance, 120f) + Mathf.Clamp(hit.point.y - c.y, -20, 40) * 0.8f + (float)rng.NextDouble() * 25;
            // Every hit that passed the slope and surface tests competes for the loose fallback,
            // whatever its fire distance.
            if (score > looseScore) { looseScore = score; looseBest = hit.point; }

            // The strict spot also needs flatter ground (normal.y of 0.85 or more) and at least 25
            // m to the nearest fire.
            if (hit.normal.y < 0.85f || fireDistance < 25) continue;
            if (!Flat(hit.point, 3.5f, mask)) continue;
            if (score > bestScore) { bestScore = score; best = hit.point; }
        }
        // Yaw is drawn after the loop, so it depends on how many samples hit ground and used the
        // extra draw.
        yaw = (float)rng.NextDouble() * 360;
        // bestScore rises above float.MinValue only when some sample passed every strict test.
        if (bestScore > float.MinValue) return true;
        // With no strict spot, the highest-scoring loose hit is used instead.
        if (looseScore > float.MinValue) { best = looseBest; Plugin.Debug($"Spring near {statue.name}: no ideal spot, using a looser one"); return true; }
        Plugin.Debug($"Spring near {statue.name}: no ground found yet");
        return false;
    }

    /// <summary>Not walkable: lava, water, tar or spikes.</summary>
    static bool BadSurface(Collider col)
    {
        // Collider and parent names are joined and lowercased, so a hazard word in either one
        // rejects the hit.
        string n = (col.name + " " + (col.transform.parent ? col.transform.parent.name : "")).ToLowerInvariant();
        return n.Contains("lava") || n.Contains("water") || n.Contains("tar") || n.Contains("spike");
    }

    static bool Flat(Vector3 p, float r, int mask)
    {
        // Six rays at 60° steps on a circle of radius r around p.
        for (int i = 0; i < 6; i++)
        {
            float a = i * Mathf.PI / 3;
            // A ray that finds no ground within 14 m below a start 6 m above the circle makes the
            // spot not flat.
            if (!Physics.Raycast(p + new Vector3(Mathf.Cos(a) * r, 6, Mathf.Sin(a) * r), Vector3.down, out var h, 14, mask)) return false;
            // Any of the six points more than 2 m above or below p rejects the spot.
            if (Mathf.Abs(h.point.y - p.y) > 2) return false;
        }
        return true;
    }

    /// <summary>The water with its own colour separated out, so gold replaces it instead of being
    /// multiplied into it.</summary>
    static Material GoldWater(Material original)
    {
        // gold is a tinted clone from Looks.Tinted; a null result means there is no material to
        // change.
        var gold = Looks.Tinted(original, Gold, "_SA_Pure");
        if (gold == null) return null;
        foreach (string p in WaterColors)
        {
            if (!gold.HasProperty(p)) continue;
            var c = gold.GetColor(p);
            // Only the brightest channel of the old colour is kept, clamped to 0.35–1.2. A colour
            // of (0.2, 0.4, 0.6) gives 0.6 and becomes gold (0.6, 0.468, 0.15).
            float luminance = Mathf.Clamp(Mathf.Max(c.r, c.g, c.b), 0.35f, 1.2f);
            var g = new Color(1f, 0.78f, 0.25f) * luminance; // the luminance keeps its layering, the hue becomes gold
            g.a = c.a;
            gold.SetColor(p, g);
        }
        // Foam goes pale gold but keeps its own alpha.
        if (gold.HasProperty("_FoamTint")) gold.SetColor("_FoamTint", new Color(1f, 0.93f, 0.6f, gold.GetColor("_FoamTint").a));
        // The emission keyword is switched on as well, so the gold emission colour is used.
        if (gold.HasProperty("_EmissionColor")) { gold.EnableKeyword("_EMISSION"); gold.SetColor("_EmissionColor", new Color(0.55f, 0.38f, 0.08f)); }
        return gold;
    }

    /// <summary>
    /// Lerps a colour toward gold of equal brightness (never below 0.2), keeping alpha. Grey 0.5 at
    /// amount 0.55 becomes (0.5, 0.445, 0.3075).
    /// </summary>
    static Color GoldOf(Color c, float amount)
    {
        float l = Mathf.Max(c.r, c.g, c.b);
        Color g = new Color(1f, 0.8f, 0.3f) * Mathf.Max(l, 0.2f);
        Color r = Color.Lerp(c, g, amount);
        r.a = c.a;
        return r;
    }

    /// <summary>
    /// Each colour key is gilded at its own time; alpha keys and mode are kept.
    /// </summary>
    static Gradient GoldOf(Gradient src, float amount)
    {
        if (src == null) return null;
        var g = new Gradient { mode = src.mode };
        // A null gradient yields null rather than an empty gradient.
        g.SetKeys(src.colorKeys.Select(k => new GradientColorKey(GoldOf(k.color, amount), k.time)).ToArray(), src.alphaKeys);
        return g;
    }

    /// <summary>
    /// The fallback case covers the remaining modes, gilding the single gradient and restoring the
    /// original mode.
    /// </summary>
    static ParticleSystem.MinMaxGradient GoldOf(ParticleSystem.MinMaxGradient m, float amount) => m.mode switch
    {
        ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(GoldOf(m.color, amount)),
        ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(GoldOf(m.colorMin, amount), GoldOf(m.colorMax, amount)),
        ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(GoldOf(m.gradientMin, amount), GoldOf(m.gradientMax, amount)),
        _ => new ParticleSystem.MinMaxGradient(GoldOf(m.gradient, amount)) { mode = m.mode },
    };

    /// <summary>0 = the pool's own steam, 1 = fully gold.</summary>
    static void Goldify(ParticleSystem ps, float amount)
    {
        // Module structs act on the particle system itself, so these assignments change it
        // directly.
        var main = ps.main;
        main.startColor = GoldOf(main.startColor, amount);
        var col = ps.colorOverLifetime;
        if (col.enabled) col.color = GoldOf(col.color, amount);
        var bySpeed = ps.colorBySpeed;
        if (bySpeed.enabled) bySpeed.color = GoldOf(bySpeed.color, amount);
        var r = ps.GetComponent<ParticleSystemRenderer>();
        // Only near-full gold (0.9 or more) swaps the particle material, so steam at 0.55 keeps
        // its own material while glow copies at 1 get a gold one.
        if (r != null && r.sharedMaterial != null && amount >= 0.9f)
        {
            // One tinted clone per original material, shared by every renderer that uses it.
            if (!_goldMats.TryGetValue(r.sharedMaterial, out var m)) _goldMats[r.sharedMaterial] = m = Looks.Tinted(r.sharedMaterial, Gold, "_SA_Gold");
            r.sharedMaterial = m;
        }
    }

    /// <summary>
    /// Keyed by the original material; it is static and never cleared.
    /// </summary>
    static readonly Dictionary<Material, Material> _goldMats = new Dictionary<Material, Material>();
    /// <summary>
    /// Replaces each capybara in the spring with a snow monkey of about the same height.
    /// </summary>
    static void AddMonkeys(GameObject spring)
    {
        // Without the model no monkeys are added, and the capybaras stay visible.
        var mesh = Assets.Obj("SnowMonkey.obj", true);
        if (mesh == null) { Plugin.Log.LogWarning("Purifying Spring: snow monkey model missing"); return; }

        int n = 0;
        foreach (var cap in spring.GetComponentsInChildren<Capybara>(includeInactive: true))
        {
            // Its world bounds, read before it is hidden, give the monkey's size and place.
            var capyRenderer = cap.GetComponentInChildren<MeshRenderer>(includeInactive: true);
            if (capyRenderer == null) continue;
            var bounds = capyRenderer.bounds;
            // The capybara's material - but onto a clone, so the original keeps its texture.
            _monkey ??= Looks.Retextured(capyRenderer.sharedMaterial, Assets.Png("SnowMonkey_atlas.png"), "_SA_Monkey");
            // The capybara is only hidden, so its object and behaviour stay in the scene.
            capyRenderer.enabled = false;
            var mk = new GameObject("SnowMonkey");
            mk.transform.SetParent(cap.transform, worldPositionStays: true);
            mk.AddComponent<MeshFilter>().sharedMesh = mesh;
            mk.AddComponent<MeshRenderer>().sharedMaterial = _monkey;
            // Target height is 1.3 times the capybara's height, at least 1.4 m, divided by the
            // mesh height. A 1 m capybara and a 0.7 m mesh give 1.4 / 0.7 = 2.
            float s = Mathf.Max(bounds.size.y * 1.3f, 1.4f) / Mathf.Max(mesh.bounds.size.y, 0.01f);
            // Yaw varies with the monkey's count and its x position, so monkeys do not all face
            // one way.
            mk.transform.rotation = Quaternion.Euler(0, (n * 137f + cap.transform.position.x * 10) % 360, 0);
            // Local scale is reset first, so the lossy scale read next is the parent scale alone.
            // Dividing by it gives a uniform world size s under a scaled parent.
            mk.transform.localScale = Vector3.one;
            var ls = mk.transform.lossyScale;
            mk.transform.localScale = new Vector3(s / ls.x, s / ls.y, s / ls.z);
            // Feet on the capybara's lowest point: the mesh's own lowest y, scaled by s, is
            // subtracted.
            mk.transform.position = new Vector3(bounds.center.x, bounds.min.y - mesh.bounds.min.y * s, bounds.center.z);
            n++;
        }
        Plugin.Log.LogInfo($"Purifying Spring: {n} snow monkey(s)");
    }

    /// <summary>
    /// An onsen to copy: the "Onsen" ancestor of a capybara, else the nearest ancestor holding water,
    /// else the capybara's parent.
    /// </summary>
    static GameObject Template()
    {
        // Capybaras under one of our own copies (any "SA_" ancestor) are skipped.
        foreach (var cap in UnityEngine.Object.FindObjectsByType<Capybara>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Without this check a later search could find a capybara inside a built copy and copy
            // that copy.
            bool ours = false;
            for (var o = cap.transform; o != null; o = o.parent) if (o.name.StartsWith("SA_")) { ours = true; break; }
            if (ours) continue;
            // The first choice is the nearest ancestor whose name starts with "Onsen".
            for (var t = cap.transform.parent; t != null; t = t.parent)
            {
                if (t.name.StartsWith("Onsen")) return t.gameObject;
            }
            // Otherwise, the nearest ancestor that contains any water renderer.
            for (var t = cap.transform.parent; t != null; t = t.parent)
            {
                if (FindWater(t.gameObject) != null) return t.gameObject;
            }
            // A capybara with no parent is skipped, and the search moves on to the next one.
            if (cap.transform.parent != null) return cap.transform.parent.gameObject;
        }
        return null;
    }

    /// <summary>
    /// A non-particle renderer counts as water when its own name or its material's name contains
    /// "Water", ignoring case.
    /// </summary>
    private static bool IsWater(Renderer r) =>
        r is not ParticleSystemRenderer && (r.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0 ||
        r.sharedMaterial != null && r.sharedMaterial.name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// The widest water in plan view (x times z) wins when there are several.
    /// </summary>
    static Renderer FindWater(GameObject go) => go.GetComponentsInChildren<Renderer>(true)
        .Where(IsWater).OrderByDescending(r => r.bounds.size.x * r.bounds.size.z).FirstOrDefault();

    /// <summary>The basin itself: an "Onsen" mesh if there is one, else the biggest mesh that is
    /// neither water nor part of a capybara.</summary>
    static Renderer FindBasin(GameObject go)
    {
        // A mesh named "Onsen…" wins outright, whatever its size.
        var starts = go.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.StartsWith("Onsen") && r is MeshRenderer);
        if (starts != null) return starts;
        // Otherwise the largest mesh by bounding volume, leaving out water and anything under a
        // capybara.
        return go.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => !IsWater(r) && r.GetComponentInParent<Capybara>() == null)
            .OrderByDescending(r => r.bounds.size.x * r.bounds.size.y * r.bounds.size.z).FirstOrDefault();
    }

    /// <summary>The biome's surface rock around this spring.</summary>
    static Material BiomeRock(Vector3 ground, GameObject spring)
    {
        // Materials are gathered from terrain and map colliders only.
        int mask = LayerMask.GetMask("Terrain", "Map");
        var score = new Dictionary<Material, float>();
        // Adds weight w to each material of r, skipping the spring's own renderers and particles.
        void Add(Renderer r, float w)
        {
            if (r == null || r.transform.IsChildOf(spring.transform) || r is ParticleSystemRenderer) return;
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                string n = m.name.ToLowerInvariant();
                // && binds before ||, so snow materials are excluded unless their name also
                // contains "rock".
                if (n.Contains("water") || n.Contains("lava") || n.Contains("leaf") || n.Contains("leaves") ||
                    n.Contains("grass") || n.Contains("bush") || n.Contains("tree") || n.Contains("snow") && !n.Contains("rock")) continue;
                // Bonus: +3 for "rock", and +2 for "cliff" or "stone". A "CliffRock" material
                // under the spring scores 2 + 3 + 2 = 7.
                float bonus = (n.Contains("rock") ? 3 : 0) + (n.Contains("cliff") || n.Contains("stone") ? 2 : 0);
                score[m] = (score.TryGetValue(m, out var s) ? s : 0) + w + bonus;
            }
        }
        // The ground under the spring itself counts double.
        if (Physics.Raycast(ground + Vector3.up * 4f, Vector3.down, out var hit, 12f, mask))
            Add(hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>(), 2f);
        // Every collider within 45 m adds weight 1.
        foreach (var col in Physics.OverlapSphere(ground, 45f, mask))
            Add(col.GetComponent<Renderer>() ?? col.GetComponentInParent<Renderer>(), 1f);
        // Hard surface wins whenever the site has one nearby, whatever its summed score.
        var pick = score.Where(k => k.Key.name.ToLowerInvariant().Contains("rock") || k.Key.name.ToLowerInvariant().Contains("cliff") || k.Key.name.ToLowerInvariant().Contains("stone")).OrderByDescending(k => k.Value).Select(k => k.Key).FirstOrDefault()
            ?? score.OrderByDescending(k => k.Value).Select(k => k.Key).FirstOrDefault();
        Plugin.Debug("Purifying Spring rock candidates: " + string.Join(", ", score.OrderByDescending(k => k.Value).Take(6).Select(k => $"{k.Key.name}={k.Value:0}")));
        return pick;
    }

    /// <summary>
    /// The copy is renamed with an "SA_" prefix, which is what Template uses to skip its own copies
    /// later.
    /// </summary>
    static GameObject Build(GameObject template, Vector3 ground, float yaw)
    {
        var spring = UnityEngine.Object.Instantiate(template);
        spring.name = "SA_PurifyingSpring";
        // The copy has no parent, so taking the template's world scale times SpringScale keeps its
        // world size relative to the original.
        spring.transform.localScale = template.transform.lossyScale * Plugin.SpringScale.Value;
        spring.transform.rotation = Quaternion.Euler(0, yaw, 0);

        // Script components, berry bushes, item spawners and the "Spine" child are removed from
        // the copy before it is placed.
        foreach (var comp in spring.GetComponents<MonoBehaviour>()) if (comp != null && comp.GetType().Name == "SpineCheck") UnityEngine.Object.Destroy(comp);
        foreach (var bush in spring.GetComponentsInChildren<BerryBush>(true)) UnityEngine.Object.Destroy(bush.gameObject);
        foreach (var bag in spring.GetComponentsInChildren<SingleItemSpawner>(true)) UnityEngine.Object.Destroy(bag.gameObject);
        {
            var spine = spring.transform.Find("Spine");
            if (spine) UnityEngine.Object.Destroy(spine.gameObject);
        }

        // Whatever state the copied onsen was in, every part is switched on.
        foreach (var t in spring.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
        foreach (var r in spring.GetComponentsInChildren<Renderer>(true)) { r.enabled = true; r.forceRenderingOff = false; }
        // LOD groups are disabled so the renderers switched on above are not turned off again.
        foreach (var lod in spring.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
        foreach (var col in spring.GetComponentsInChildren<Collider>(true)) col.enabled = true;

        // The bath is there to be walked into. Only the water's solid colliders go: its triggers stay.
        var water = FindWater(spring);
        var basin = FindBasin(spring);
        int solid = 0;
        // Only non-trigger colliders under the water are disabled; a water object with none is
        // left as it is.
        if (water != null) foreach (var col in water.GetComponentsInChildren<Collider>(true))
        {
            if (col.isTrigger) continue;
            col.enabled = false;
            solid++;
        }
        if (solid > 0) Plugin.Log.LogInfo($"Purifying Spring: removed {solid} solid collider(s) from the water so you can walk in");
        spring.SetActive(true);
        // Placed at the ground point first, then moved. If the basin's bottom sits 0.5 m above the
        // ground, the shift is −1.3 m in y, and x and z are centred on the point.
        spring.transform.position = ground;
        // Seat the basin on the ground, sunk in by 0.8 m.
        if (basin != null) { var b = basin.bounds; spring.transform.position += new Vector3(ground.x - b.center.x, ground.y - b.min.y - 0.8f, ground.z - b.center.z); }
        // Measured after placement, so the ground and overlap checks sample this site.
        var rock = BiomeRock(ground, spring);
        // Every material slot of the basin becomes the chosen rock; the basin keeps its materials
        // when no rock was found.
        if (basin != null && rock != null) { var bm = basin.sharedMaterials; for (int i = 0; i < bm.Length; i++) bm[i] = rock; basin.sharedMaterials = bm; }
        // The first built spring's gold water material is kept and reused for every later spring.
        if (water != null) { _water ??= GoldWater(water.sharedMaterial); water.sharedMaterial = _water; }

        // Existing steam is pushed 55% toward gold and keeps its material.
        foreach (var ps in spring.GetComponentsInChildren<ParticleSystem>(true))
        {
            Goldify(ps, 0.55f);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // The first particle material met becomes the base for the beam material.
            if (r != null && _steam == null) _steam = r.sharedMaterial;
        }
        AddMonkeys(spring);
        // Beam, glow and light are anchored at the water's centre, or 2 m above the spring's
        // origin when there is no water.
        var beamBase = water != null ? water.bounds.center : spring.transform.position + Vector3.up * 2;
        // Returns how many glow effects were copied, used only in the log.
        var glows = AddStatueGlow(spring.transform, beamBase);

        // A beam marks the spring from afar.
        var beamGo = new GameObject("SA_SpringBeam");
        beamGo.transform.SetParent(spring.transform, false);
        var beam = beamGo.AddComponent<LineRenderer>();
        beam.useWorldSpace = true;
        beam.SetPositions(new[] { beamBase, beamBase + Vector3.up * 400 });
        beam.startWidth = 2.2f; beam.endWidth = 0.8f;
        // Alpha goes from 0.85 at the base to 0 at the top, so the beam fades out.
        var bright = Gold; bright.a = 0.85f; var fade = Gold; fade.a = 0;
        beam.startColor = bright; beam.endColor = fade;
        // Without a steam material the line keeps its default material.
        if (_steam != null) beam.sharedMaterial = Looks.Tinted(_steam, Gold, "_SA_Beam");
        beam.shadowCastingMode = Rendering.ShadowCastingMode.Off;

        var lightGo = new GameObject("SA_SpringLight");
        lightGo.transform.SetParent(spring.transform, false);
        lightGo.transform.position = beamBase + Vector3.up * 2.5f;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point; light.color = Gold; light.range = 30f; light.intensity = 6f;
        light.shadows = LightShadows.None;

        // PurifyZone gets the water renderer, or the basin if there is no water, plus the beam
        // base as a fallback point.
        var zone = spring.AddComponent<PurifyZone>();
        zone.Water = water ?? basin;
        zone.Fallback = beamBase;

        Plugin.Log.LogInfo($"Purifying Spring look: rock '{(rock ? rock.name : "unchanged")}', {glows} statue glow effect(s)");
        // Counts enabled renderers in active objects, for the log.
        int vis = spring.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled && r.gameObject.activeInHierarchy);
        Plugin.Log.LogInfo($"Purifying Spring built at {spring.transform.position} (asked {ground}), active={spring.activeInHierarchy}, " +
            $"{vis} visible parts, basin={(basin != null ? basin.bounds.size.ToString() : "none")}, water={(water != null ? water.bounds.center.ToString() : "none")}, " +
            $"template '{template.name}' under '{(template.transform.parent ? template.transform.parent.name : "-")}'");
        return spring;
    }

    /// <summary>
    /// Copies of the statue's own glow effects, placed over the spring's water. Each child's offset
    /// from the emblem is measured at runtime.
    /// </summary>
    static int AddStatueGlow(Transform spring, Vector3 waterCenter)
    {
        // Take the first statue child that carries particle systems.
        Transform emblem = null;
        // The first statue with a suitable child is used, whichever tier it belongs to.
        foreach (var statue in UnityEngine.Object.FindObjectsByType<PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            for (int i = 0; i < statue.transform.childCount && emblem == null; i++)
            {
                var child = statue.transform.GetChild(i);
                // A child qualifies when one of its direct children is named "Particle System…"
                // and has a ParticleSystem.
                if (child.Cast<Transform>().Any(c => c.name.StartsWith("Particle System") && c.GetComponent<ParticleSystem>())) emblem = child;
            }
            if (emblem != null) break;
        }
        // With no such statue in the scene, the spring gets no glow and 0 is returned.
        if (emblem == null) { Plugin.Debug("Purifying Spring: no amulet statue to copy the glow from"); return 0; }
        int n = 0;
        foreach (Transform child in emblem)
        {
            if (!child.name.StartsWith("Particle System") || !child.GetComponent<ParticleSystem>()) continue;
            // Copied under the spring with its world transform, and then moved.
            var copy = UnityEngine.Object.Instantiate(child.gameObject, spring, worldPositionStays: true);
            copy.name = "SA_Glow_" + child.name;
            copy.SetActive(true);
            // Only the height of the child above or below the emblem is used. A child 2 m above it
            // rises to 2 × 1.5 + 2 = 5 m over the water.
            var rel = child.position - emblem.position;
            // Effects above the emblem rise over the water; the others sit just above it.
            copy.transform.position = waterCenter + new Vector3(0f, rel.y > 0 ? rel.y * 1.5f + 2f : 0.3f, 0f);
            copy.transform.rotation = child.rotation;
            copy.transform.localScale = Vector3.one;
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Hierarchy scaling lets the transform scale set below resize the particles too.
                var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                Goldify(ps, 1f);
                // Restarts the copy so it starts from no particles and plays at once.
                ps.Clear(); ps.Play();
            }
            // A fixed size of 2 in world space, whatever the spring's scale.
            var ls = copy.transform.lossyScale;
            // Local scale is set to 2 divided by the current world scale, with a 0.01 floor. Under
            // a 3× spring this gives 2/3 locally and 2 in the world.
            copy.transform.localScale = new Vector3(2f / Mathf.Max(ls.x, 0.01f), 2f / Mathf.Max(ls.y, 0.01f), 2f / Mathf.Max(ls.z, 0.01f));
            n++;
        }
        return n;
    }

}
