/*
 * Implements the draining amulet. Using the item calls Activate on the holder's client, which
 * empties nearby teammates it controls into a reservoir and asks other clients to do the same for
 * theirs. Each of those clients drains its own characters and sends the total back to the caster,
 * who adds it to the reservoir. Tick pours the reservoir into the caster's extra stamina until the
 * duration ends. End then lowers extra stamina back to its value at activation. Only one caster is
 * tracked at a time.
 */
using Photon.Pun;
using UnityEngine;

namespace SevenAmulets;

public class Action_Fellowship : ItemAction
{
    /// <summary>
    /// Runs only on the holder's own client and only when the character is the item's true holder.
    /// </summary>
    public override void RunAction()
    {
        var c = base.character;
        if (c == null || !c.refs.view.IsMine || item.trueHolderCharacter != c) return;
        Fellowship.Activate(c);
    }
}

internal static class Fellowship
{
    private static Character _user;
    private static float _reservoir;
    private static float _endTime;
    private static float _extraAtStart;

    internal static void Init() => Net.Received += OnEvent;

    internal static void Activate(Character user)
    {
        // A different active caster is ended first. Reactivating by the same user restarts the
        // timer and discards any unpoured reservoir, but keeps the extra stamina of the first
        // activation, so End still removes what was poured.
        if (_user != null && _user != user) End();

        user.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Petrify, Plugin.FellowshipPetrify.Value / 100f, false, true, true, false, false);

        if (_user != user) _extraAtStart = user.data.extraStamina;
        _user = user;
        _reservoir = 0f;
        _endTime = Time.time + Plugin.FellowshipDuration.Value;

        Vector3 center = user.Center;
        float radius = Plugin.FellowshipRadius.Value;
        int affected = 0;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c == user || !c.refs.view.IsMine || c.isBot) continue;
            if (Vector3.Distance(c.Center, center) > radius) continue;
            float taken = Drain(c);
            if (taken > 0f) { _reservoir += taken; affected++; }
        }

        if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            Net.ToOthers(Net.FellowshipRequest, user.refs.view.ViewID, center.x, center.y, center.z, radius);
        Plugin.Log.LogInfo($"Fellowship activated by {user.characterName}: {affected} local teammate(s) drained, reservoir {_reservoir:0.00}");
    }

    /// <summary>Empties a teammate's current and extra stamina and returns the amount taken.</summary>
    private static float Drain(Character c)
    {
        if (c.data.dead || c.data.fullyPassedOut || c.infiniteStam) return 0f;

        float taken = c.data.currentStamina + c.data.extraStamina;
        if (taken <= 0.001f) return 0f;

        c.AddStamina(-c.data.currentStamina);
        c.SetExtraStamina(0f);
        return taken;
    }

    /// <summary>
    /// Other clients drain their own non-bot characters inside the sent radius, excluding the
    /// caster's view, and reply to the sender only when more than 0.001 was taken.
    /// </summary>
    private static void OnEvent(byte code, object[] d, int sender)
    {
        if (code == Net.FellowshipRequest)
        {
            int userView = Net.I(d[0]);
            Vector3 center = new(Net.F(d[1]), Net.F(d[2]), Net.F(d[3]));
            float radius = Net.F(d[4]);
            float sent = 0f;
            foreach (var c in Character.AllCharacters)
            {
                if (c == null || !c.refs.view.IsMine || c.isBot || c.refs.view.ViewID == userView) continue;
                if (Vector3.Distance(c.Center, center) > radius) continue;
                sent += Drain(c);
            }
            if (sent <= 0.001f) return;
            Net.ToActor(sender, Net.FellowshipGive, userView, sent);
            Plugin.Debug($"Fellowship: gave {sent:0.00} stamina");
        }
        else if (code == Net.FellowshipGive)
        {
            // Grants are ignored unless they match the current caster, so replies arriving after
            // End are dropped.
            if (_user == null || _user.refs.view.ViewID != Net.I(d[0])) return;
            _reservoir += Net.F(d[1]);
            Plugin.Debug($"Fellowship: received, reservoir {_reservoir:0.00}");
        }
    }

    internal static void Tick()
    {
        if (_user == null) return;
        if (_user.data.dead || Time.time > _endTime) { End(); return; }
        if (_reservoir <= 0f) return;

        // Free room is one minus the petrify fraction minus current extra stamina. For example, 20
        // petrify and 0.3 extra leave 0.5, so at most 0.5 is poured this frame.
        float free = 1f - _user.data.petrifyAmount * 0.01f - _user.data.extraStamina;
        if (free <= 0.001f) return;

        float poured = Mathf.Min(free, _reservoir);
        _user.AddExtraStamina(poured);
        _reservoir -= poured;
    }

    private static void End()
    {
        var user = _user;
        _user = null;
        _reservoir = 0f;
        // Remove the reservoir but never dip below what the caster had before the Fellowship.
        if (user != null && user.data.extraStamina > _extraAtStart) user.SetExtraStamina(_extraAtStart);
        Plugin.Debug("Fellowship ended");
    }
}
