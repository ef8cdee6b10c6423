/*
 * Implements the anchoring amulet. A key press, or a held right-click on a wall, broadcasts a
 * start event. Every client's OnEvent then builds the same Anchor record, keyed by the anchorer's
 * view ID, along with an optional ledge collider and a networked climb handle. Tick runs each
 * frame: it expires stale anchors, pins the local anchored character in place with infinite
 * stamina, and for every other anchor lets the local player rest nearby or be caught or pulled in
 * while falling. Harmony patches stop anchored characters from leaving the climb or falling, and
 * turn interaction with them into grabbing their grip. Init must run before events arrive so the
 * handler is registered.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SevenAmulets;

internal static class Discipline
{
    /// <summary>
    /// Per-anchor state kept on every client. Ends and Started are local Time.time values, so each
    /// client measures the duration from when it received the start event.
    /// </summary>
    private class Anchor
    {
        public int View;
        public Vector3 Pos;
        public Vector3 Normal;
        public float Ends;
        public GameObject Ledge;
        public ClimbHandle Handle;
        /// <summary>
        /// Set when OnEvent constructs the record, so it is the receive time. Tick uses it to
        /// ignore let-go input during the first 0.5 seconds.
        /// </summary>
        public float Started = Time.time;
    }

    /// <summary>
    /// Reflection accessor to ClimbHandle's private view field. MakeHandle writes it and the catch
    /// RPC reads it.
    /// </summary>
    private static readonly AccessTools.FieldRef<ClimbHandle, PhotonView> HandleView =
        AccessTools.FieldRefAccess<ClimbHandle, PhotonView>("view");
    /// <summary>
    /// Delegate to ClimbHandle's non-public Break method, called in Remove before the handle object
    /// is destroyed.
    /// </summary>
    private static readonly Action<ClimbHandle> BreakHandle =
        AccessTools.MethodDelegate<Action<ClimbHandle>>(
            AccessTools.Method(typeof(ClimbHandle), "Break"));

    /// <summary>
    /// Keyed by the anchorer's PhotonView ID, so each character holds at most one anchor. A new
    /// start for the same view replaces the old one.
    /// </summary>
    private static readonly Dictionary<int, Anchor> Anchors = new();
    /// <summary>
    /// _restTick and _selfTick throttle the infinite-stamina refresh to once every 0.5 seconds.
    /// </summary>
    private static float _restTick;
    private static float _selfTick;
    /// <summary>
    /// Seconds that right-click has been held while climbing. After a toggle it is set to negative
    /// infinity, so the same hold cannot fire again until releasing resets it to zero.
    /// </summary>
    private static float _hold;
    /// <summary>
    /// Time of the last early-release broadcast. Starting at -10 lets the first release pass the
    /// 0.5 second debounce.
    /// </summary>
    private static float _releaseSent = -10f;
    private const float HoldTime = 0.8f;

    internal static void Init() => Net.Received += OnEvent;

    /// <summary>
    /// True only while the end time has not passed. An entry still kept during the one second grace
    /// period after Ends reports false.
    /// </summary>
    internal static bool IsAnchored(Character c) =>
        c != null && c.refs != null && c.refs.view != null
        && Anchors.TryGetValue(c.refs.view.ViewID, out var a) && Time.time < a.Ends;

    // ---- input ----

    private static int DisciplineItemId =>
        AmuletCatalog.CustomFor(6)?.Item != null ? AmuletCatalog.CustomFor(6).Item.itemID : -1;

    /// <summary>
    /// Scans the player's item slots for the Discipline prefab ID. Returns false when the catalog
    /// has no such item and the ID is -1.
    /// </summary>
    private static bool HasDiscipline(Character c)
    {
        int id = DisciplineItemId;
        if (id < 0 || c.player == null) return false;
        foreach (var s in c.player.itemSlots)
            if (s != null && !s.IsEmpty() && s.prefab != null && s.prefab.itemID == id) return true;
        return false;
    }

    /// <summary>
    /// Parses the configured key name case-insensitively and falls back to G when the name is not a
    /// Key value.
    /// </summary>
    private static Key AnchorKey =>
        Enum.TryParse(Plugin.DisciplineKey.Value, true, out Key k) ? k : Key.G;

    /// <summary>
    /// If already anchored, broadcasts the end. Otherwise it requires a living, conscious character
    /// that is climbing or grounded and not fully petrified, applies the configured petrify cost,
    /// and broadcasts a start carrying position, normal, duration and a newly allocated grip view
    /// ID.
    /// </summary>
    internal static void ToggleLocal()
    {
        var c = Character.localCharacter;
        if (c == null || c.data.dead || c.data.passedOut) return;
        int view = c.refs.view.ViewID;

        if (IsAnchored(c)) { Net.ToAll(Net.AnchorEnd, view); return; }
        if (c.data.petrifyAmount >= 100) return;
        if (!c.data.isClimbingAnything && !c.data.isGrounded) return;

        c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, Plugin.DisciplinePetrify.Value / 100f, false, true, true, false, false);

        // The normal is flattened to the horizontal plane: the wall normal when climbing,
        // otherwise the reverse of the look direction. A near-vertical result, with squared length
        // under 0.01, falls back to world forward so LookRotation gets a usable axis.
        Vector3 normal = c.data.isClimbing ? c.data.climbNormal : -c.data.lookDirection;
        normal.y = 0;
        if (normal.sqrMagnitude < 0.01f) normal = Vector3.forward;
        normal.Normalize();
        Vector3 pos = c.Center;
        // The anchorer allocates the grip's view ID once and sends it with the event, so every
        // client's copy of the handle gets the same ID.
        int handleView = PhotonNetwork.AllocateViewID(c.refs.view.OwnerActorNr);
        Net.ToAll(Net.AnchorStart, view, pos.x, pos.y, pos.z, normal.x, normal.y, normal.z, Plugin.DisciplineDuration.Value, handleView);
    }

    private static void OnEvent(byte code, object[] d, int sender)
    {
        if (code == Net.AnchorStart)
        {
            int view = Net.I(d[0]);
            // Clears any previous anchor for this view first, so its ledge and handle are
            // destroyed instead of being left behind when the entry is overwritten.
            Remove(view);
            var a = new Anchor
            {
                View = view,
                Pos = new Vector3(Net.F(d[1]), Net.F(d[2]), Net.F(d[3])),
                Normal = new Vector3(Net.F(d[4]), Net.F(d[5]), Net.F(d[6])),
                Ends = Time.time + Net.F(d[7]),
            };
            a.Ledge = MakeLedge(a);
            // The handle is built only when the event carries a ninth value.
            if (d.Length > 8) a.Handle = MakeHandle(a, Net.I(d[8]));
            Anchors[view] = a;
            Plugin.Debug($"Anchor start {view}");
        }
        else if (code == Net.AnchorEnd)
        {
            Remove(Net.I(d[0]));
        }
    }

    /// <summary>
    /// Unknown views are ignored, so repeated end events do no harm. Break runs inside a try so
    /// that a failure there still leads to the object being destroyed one second later.
    /// </summary>
    private static void Remove(int view)
    {
        if (Anchors.TryGetValue(view, out var a))
        {
            if (a.Ledge != null) UnityEngine.Object.Destroy(a.Ledge);
            if (a.Handle != null)
            {
                try { BreakHandle(a.Handle); } catch (Exception e) { Plugin.Debug("Handle break: " + e.Message); }
                UnityEngine.Object.Destroy(a.Handle.gameObject, 1f);
            }
            Anchors.Remove(view);
            Plugin.Debug($"Anchor end {view}");
        }
    }

    /// <summary>
    /// Places a box collider on the Map layer, 1.35 above the anchor and 0.35 out from the wall and
    /// facing along the normal, so others can stand on it. Returns null when the ladder option is
    /// off.
    /// </summary>
    private static GameObject MakeLedge(Anchor a)
    {
        if (!Plugin.DisciplineLadder.Value) return null;

        var go = new GameObject("SA_DisciplineLedge")
        {
            layer = LayerMask.NameToLayer("Map"),
            transform =
            {
                position = a.Pos + Vector3.up * 1.35f + a.Normal * 0.35f,
                rotation = Quaternion.LookRotation(a.Normal, Vector3.up)
            }
        };
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(1f, 0.18f, 0.7f);
        return go;
    }

    /// <summary>
    /// Creates the grip 1 below the anchor and 0.25 out, facing the wall. The object stays inactive
    /// while components are added; it is activated before the view ID is assigned and the handle's
    /// private view field is set. Any exception is logged and yields no handle.
    /// </summary>
    private static ClimbHandle MakeHandle(Anchor a, int viewId)
    {
        try
        {
            var go = new GameObject("SA_DisciplineGrip");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("Default");
            go.transform.position = a.Pos + Vector3.down * 1f + a.Normal * 0.25f;
            go.transform.rotation = Quaternion.LookRotation(-a.Normal, Vector3.up);

            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 0.5f;

            var view = go.AddComponent<PhotonView>();
            var h = go.AddComponent<ClimbHandle>();

            go.SetActive(true);
            view.ViewID = viewId;
            HandleView(h) = view;
            return h;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Discipline grip: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Last time each character held or was caught by an anchor's grip. Tick skips belaying that
    /// character for 1.5 seconds afterwards.
    /// </summary>
    private static readonly Dictionary<Character, float> _letGo = new();

    private static readonly Action<Character, Vector3, float> DragTowards =
        AccessTools.MethodDelegate<Action<Character, Vector3, float>>(
            AccessTools.Method(typeof(Character), "DragTowards"));

    private static readonly Action<Character> LimitFalling =
        AccessTools.MethodDelegate<Action<Character>>(
            AccessTools.Method(typeof(Character), "LimitFalling"));

    /// <summary>
    /// Counts as falling only after more than 0.2 seconds off the ground with no climb and no
    /// handle, so short hops never trigger a belay.
    /// </summary>
    private static bool Airborne(Character c) =>
        !c.data.isGrounded && !c.data.isClimbingAnything && c.data.currentClimbHandle == null && c.data.sinceGrounded > 0.2f;

    // ---- UI ----

    internal static void OnGUI()
    {
        // Draws the countdown only for the local anchorer. Seconds are rounded up and clamped at
        // zero, so 3.2 seconds left shows 4. The label is drawn twice, first a dark copy offset by
        // two pixels as a shadow, then the gold text.
        var c = Character.localCharacter;
        if (c == null || !Anchors.TryGetValue(c.refs.view.ViewID, out var a)) return;

        int left = Mathf.Max(0, Mathf.CeilToInt(a.Ends - Time.time));
        int size = Mathf.Max(14, Screen.height / 50);
        var style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = size, fontStyle = FontStyle.Bold };
        var r = new Rect(0f, Screen.height * 0.72f, Screen.width, size * 2f);
        string label = $"ANCHORED  {left}s   -   JUMP, RIGHT-CLICK or {Plugin.DisciplineKey.Value.ToUpperInvariant()} to let go";
        GUI.color = new Color(0f, 0f, 0f, 0.7f);
        GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), label, style);
        GUI.color = new Color(1f, 0.85f, 0.4f);
        GUI.Label(r, label, style);
        GUI.color = Color.white;
    }

    // ---- per-frame ----

    internal static void Tick()
    {
        // Anchors are dropped one second after their end time. Keys are collected first because
        // Remove edits the dictionary being enumerated.
        if (Anchors.Count > 0)
        {
            var gone = new List<int>();
            foreach (var kv in Anchors)
                if (Time.time > kv.Value.Ends + 1f) gone.Add(kv.Key);
            foreach (int expired in gone) Remove(expired);
        }

        var c = Character.localCharacter;
        if (c == null) return;

        int view = c.refs.view.ViewID;

        // The key toggles only during an active run and only while the amulet is carried.
        if (Run.Active && Keyboard.current != null && Keyboard.current[AnchorKey].wasPressedThisFrame
            && HasDiscipline(c))
            ToggleLocal();

        // Holding right-click for HoldTime on a wall also toggles, but only when no pitons are
        // carried, because right-click would place a piton. Otherwise a right-click press on a
        // wall is logged with the reason.
        bool climbing = Run.Active && c.data.isClimbingAnything && c.data.climbingSpikeCount <= 0 && HasDiscipline(c);
        if (c.input.useSecondaryWasPressed && c.data.isClimbingAnything && !climbing && Run.Active)
            Plugin.Log.LogInfo($"Discipline: right-click on a wall ignored - Discipline in pockets: {HasDiscipline(c)}, pitons carried: {c.data.climbingSpikeCount} (a piton takes right-click; use the {Plugin.DisciplineKey.Value} key)");
        if (climbing && c.input.useSecondaryIsPressed)
        {
            _hold += Time.deltaTime;
            if (_hold >= HoldTime) { ToggleLocal(); _hold = float.NegativeInfinity; }
        }
        else _hold = 0f;

        if (Anchors.Count == 0) return;

        // Jump, right-click, or the key without the amulet lets the local anchorer go early; the
        // key with the amulet is handled by ToggleLocal above. Release is blocked during the
        // anchor's first 0.5 seconds and within 0.5 seconds of the last release broadcast. A hold
        // of the right-click that lets go does not count towards anchoring again.
        // Otherwise the owner ends the anchor on timeout or death, and while it lasts keeps
        // infinite stamina and is dragged back whenever more than 0.25 from the anchor point.
        if (Anchors.TryGetValue(view, out var mine))
        {
            bool letGo = (c.input.jumpWasPressed || c.input.useSecondaryWasPressed
                || (Keyboard.current != null && Keyboard.current[AnchorKey].wasPressedThisFrame && !HasDiscipline(c)))
                         && Time.time - mine.Started > 0.5f && Time.time > _releaseSent + 0.5f;
            if (letGo)
            {
                _releaseSent = Time.time;
                _hold = float.NegativeInfinity;
                Net.ToAll(Net.AnchorEnd, view);
                Plugin.Debug("Discipline: let go early");
            }
            else if (Time.time > mine.Ends || c.data.dead)
            {
                Net.ToAll(Net.AnchorEnd, view);
            }
            else
            {
                if (Time.time > _selfTick)
                {
                    _selfTick = Time.time + 0.5f;
                    Effects.Refresh(c, new Affliction_InfiniteStamina(1f));
                }
                if ((mine.Pos - c.Center).magnitude > 0.25f)
                {
                    DragTowards(c, mine.Pos, 80f);
                }
                LimitFalling(c);
            }
        }

        if (c.data.dead) return;

        foreach (var a in Anchors.Values)
        {
            // Considers only other players' anchors that have not yet ended.
            if (a.View == view || Time.time > a.Ends) continue;

            Vector3 to = a.Pos - c.Center;

            // Resting at the anchor.
            if ((c.data.isClimbing || c.data.isRopeClimbing || (c.data.currentClimbHandle == a.Handle && a.Handle != null))
                && to.magnitude <= Plugin.DisciplineRestRadius.Value + 1.5f)
            {
                // The refresh throttle is shared across all anchors, while the regen, configured
                // per second and scaled by deltaTime, is added once for each anchor in range.
                if (Time.time > _restTick)
                {
                    _restTick = Time.time + 0.5f;
                    Effects.Refresh(c, new Affliction_InfiniteStamina(1f));
                }
                c.AddStamina(Plugin.DisciplineRestRegen.Value * Time.deltaTime);
            }

            // Remember a deliberate detach so we don't immediately re-catch.
            if (a.Handle != null && c.data.currentClimbHandle == a.Handle) _letGo[c] = Time.time;

            // Belay: airborne => catch the scout on the anchor's handle when close, else pull them toward it.
            bool fell = Airborne(c);
            // The target is the grip if there is one, else the anchor point. A belay needs a
            // falling player not recently on a grip, within the horizontal belay radius, and
            // between 2 below and 12 above the target. For example, a player 3 above the grip has
            // rise -3 and is skipped.
            Vector3 target = a.Handle != null ? a.Handle.transform.position : a.Pos;
            Vector3 tto = target - c.Center;
            var flat = new Vector3(tto.x, 0, tto.z);
            float rise = target.y - c.Center.y;
            bool recent = _letGo.TryGetValue(c, out float t) && Time.time - t < 1.5f;
            if (!fell || recent
                || flat.magnitude > Plugin.DisciplineBelayRadius.Value || rise <= -2f || rise >= 12f)
                continue;

            // Near a free grip, the catch is sent as an RPC on the grip's view to all clients and
            // recorded in _letGo so the next 1.5 seconds do not re-catch. Otherwise the player is
            // dragged toward the target with the configured pull and has their fall limited.
            if (a.Handle != null && a.Handle.hanger == null && tto.magnitude <= Plugin.DisciplineGrabRadius.Value)
            {
                HandleView(a.Handle).RPC("RPCA_Hang", RpcTarget.All, c.refs.view);
                _letGo[c] = Time.time;
                Plugin.Debug("Discipline: caught onto an anchored scout");
            }
            else
            {
                DragTowards(c, target, Plugin.DisciplineBelayPull.Value);
                LimitFalling(c);
            }
        }
    }

    // ---- patches ----

    [HarmonyPatch]
    private static class Patches
    {
        private static readonly AccessTools.FieldRef<CharacterClimbing, Character> ClimbChar =
            AccessTools.FieldRefAccess<CharacterClimbing, Character>("character");

        /// <summary>
        /// Returning false skips the original method, so an anchored character's climb is never
        /// stopped.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(CharacterClimbing), "StopClimbingRpc")]
        private static bool StopClimbing_Prefix(CharacterClimbing __instance) =>
            !IsAnchored(ClimbChar(__instance));

        // Looking at an anchored scout offers their grip instead, unless the held item is meant for a friend.
        [HarmonyPostfix, HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
        private static void Raycast_Postfix(ref IInteractible interactableResult)
        {
            // Swaps a raycast hit on another anchored character for their free grip, but only
            // while the anchor is live and the local player is not holding an item usable on a
            // friend.
            var target = interactableResult as CharacterInteractible;
            if (target == null || target.character == null) return;
            var local = Character.localCharacter;
            if (local == null || target.character == local) return;
            if (!Anchors.TryGetValue(target.character.refs.view.ViewID, out var a)
                || a.Handle == null || a.Handle.hanger != null || Time.time > a.Ends)
                return;
            var held = local.data.currentItem;
            if (held != null && held.canUseOnFriend) return;
            interactableResult = a.Handle;
        }

        /// <summary>
        /// Returning false skips the fall RPC for anchored characters.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPCA_Fall")]
        private static bool Fall_Prefix(Character __instance) =>
            !IsAnchored(__instance);
    }

    internal static class Effects
    {
        /// Extends an existing affliction of the same type to cover the fresh one's duration, or adds it.
        internal static void Refresh(Character c, Affliction fresh)
        {
            if (c == null || fresh == null) return;

            var afflictions = c.refs.afflictions;
            if (afflictions.HasAfflictionType(fresh.GetAfflictionType(), out var existing)
                && existing != null)
            {
                // Extends rather than restarts the timer. With 2 elapsed of 3 total and a fresh 1,
                // the total stays max(3, 2+1) = 3; at 2.6 elapsed it becomes 3.6.
                existing.totalTime = Mathf.Max(existing.totalTime, existing.timeElapsed + fresh.totalTime);
            }
            else
            {
                afflictions.AddAffliction(fresh, false);
            }
        }
    }
}
