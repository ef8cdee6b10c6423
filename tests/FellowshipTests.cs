/* Scout's Fellowship (issue 6): the use drains near teammates and pours their stamina into the
 * caster's extra stamina until the duration ends; then the event paths through the stand-in
 * client: requests from other actors, answers, grants and what Net ignores. */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SevenAmulets.Tests;

public class FellowshipTests
{
    /// <summary>Use costs petrify, drains near teammates (not the bot or a far one), fills the caster's extra stamina as room allows over frames and restores it after the duration.</summary>
    [Fact]
    public void DrainsTeammatesAndPoursIntoTheCaster()
    {
        Character scout = World.Map(61), near = World.Who("Teammate1"), far = World.Who("Teammate2"), bot = World.Who("Bot");
        far.transform.position = new Vector3(20, 0, 0);
        near.SetExtraStamina(0.2f);
        scout.SetExtraStamina(0.3f);
        scout.GiveItem(World.Item("Scout's Fellowship")).Use();
        Assert.Equal(20f, scout.data.petrifyAmount, 3);
        Assert.Equal(0f, near.data.currentStamina + near.data.extraStamina);
        Assert.Equal(1f, far.data.currentStamina);
        Assert.Equal(1f, bot.data.currentStamina);

        World.Wait(0.1f);
        Assert.Equal(0.8f, scout.data.extraStamina, 3);
        scout.SetExtraStamina(0.5f);
        World.Wait(0.1f);
        Assert.Equal(0.8f, scout.data.extraStamina, 3);
        scout.SetExtraStamina(0.2f);
        World.Wait(0.1f);
        Assert.Equal(0.6f, scout.data.extraStamina, 3);
        World.Wait(21);
        Assert.Equal(0.3f, scout.data.extraStamina, 3);
    }

    /// <summary>In a room: a 171 drains this client's characters in its radius except the caster's view and is answered with a 172 only when stamina was taken; a 172 counts only for the active caster; other codes and non-array payloads are ignored.</summary>
    [Fact]
    public void AnswersRequestsAndTakesGrantsInARoom()
    {
        Character scout = World.Map(62), near = World.Who("Teammate1"), far = World.Who("Teammate2"), bot = World.Who("Bot");
        far.transform.position = new Vector3(20, 0, 0);
        int view = scout.refs.view.ViewID;
        var got = new List<byte>();
        Action<byte, object[], int> listen = (code, d, sender) => got.Add(code);
        void Deliver(byte code, object data) =>
            PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, CustomData = data, Sender = 2 });
        Net.Received += listen;
        PhotonNetwork.JoinRoom(1, false);
        PhotonNetwork.Sent.Clear();
        try
        {
            object[] request = { view, scout.Center.x, scout.Center.y, scout.Center.z, 8f };
            Deliver(170, request);
            Deliver(175, request);
            Deliver(171, new[] { 1f, 0f, 1f, 0f, 8f });
            Deliver(171, "request");
            Assert.Empty(got);
            Assert.DoesNotContain("Event 171 failed", World.Log);
            Assert.Equal(1f, near.data.currentStamina);

            Deliver(171, request);
            Assert.Equal(0f, near.data.currentStamina);
            Assert.Equal(1f, scout.data.currentStamina);
            Assert.Equal(1f, far.data.currentStamina);
            Assert.Equal(1f, bot.data.currentStamina);
            var reply = Assert.Single(PhotonNetwork.Sent);
            Assert.Equal(172, reply.code);
            Assert.Equal(new[] { 2 }, reply.options.TargetActors);
            Assert.Equal(new object[] { view, 1f }, (object[])reply.data);
            Deliver(171, request);
            Assert.Single(PhotonNetwork.Sent);

            // Teammate1 casts, then Scout does, which ends Teammate1's; both find nothing to drain.
            scout.data.currentStamina = 0f;
            near.GiveItem(World.Item("Scout's Fellowship")).Use();
            scout.GiveItem(World.Item("Scout's Fellowship")).Use();
            Assert.Equal((byte)171, PhotonNetwork.Sent[^1].code);
            Assert.Equal(view, ((object[])PhotonNetwork.Sent[^1].data)[0]);
            Deliver(172, new object[] { near.refs.view.ViewID, 0.5f });
            World.Wait(0.1f);
            Assert.Equal(0f, scout.data.extraStamina);
            Deliver(172, new object[] { view, 0.5f });
            World.Wait(0.1f);
            Assert.Equal(0.5f, scout.data.extraStamina, 3);
            Assert.Equal(new byte[] { 171, 171, 172, 172 }, got);
        }
        finally
        {
            Net.Received -= listen;
            PhotonNetwork.LeaveRoom();
        }
    }
}
