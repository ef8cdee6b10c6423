/* Scout's Ambition (issue 8): in a run the game's infinite-stamina amulet costs the configured
 * petrify and its aura gives the local character the Energy Drink's speed; then the rules: other
 * status actions, outside a run, refresh without stacking and the radius. */
using System.Linq;
using Peak.Afflictions;
using UnityEngine;
using Xunit;

namespace SevenAmulets.Tests;

public class AmbitionTests
{
    private static Affliction_FasterBoi[] Boosts(Character c) =>
        c.refs.afflictions.afflictionList.OfType<Affliction_FasterBoi>().ToArray();

    /// <summary>In a run a use costs 35 petrify and leaves the amulet's own 0.30; the local character near the aura gets the Energy Drink's speed without drowsiness.</summary>
    [Fact]
    public void CostsConfiguredPetrifyAndBoostsNearTheAura()
    {
        Character scout = World.MapInRun(81), mate = World.Who("Teammate1");
        Item amulet = mate.GiveItem(World.Item("Amulet_InfiniteStamina"));
        amulet.Use();
        Assert.Equal(35f, mate.data.petrifyAmount, 3);
        Assert.Equal(0.3f, amulet.GetComponent<Action_ModifyStatus>().changeAmount);

        World.Wait(1);
        var boost = Assert.Single(Boosts(scout));
        Assert.Equal(1.4f, boost.moveSpeedMod);
        Assert.Equal(1.25f, boost.climbSpeedMod);
        Assert.Equal(0f, boost.drowsyOnEnd);
    }

    /// <summary>In a run a petrify action without the aura beside it keeps its 30; the boost goes to the local character only, is extended rather than stacked, and runs out outside the radius.</summary>
    [Fact]
    public void BoostIsRefreshedOnceAndOnlyInsideTheRadius()
    {
        Character scout = World.MapInRun(82), mate = World.Who("Teammate1");
        scout.GiveItem(World.Item("Amulet_SuperJump")).Use();
        Assert.Equal(30f, scout.data.petrifyAmount, 3);
        Item drink = Object.Instantiate(World.Item("Energy Drink"));
        var cost = drink.gameObject.AddComponent<Action_ModifyStatus>();
        (cost.statusType, cost.changeAmount, cost.OnCastFinished) = (CharacterAfflictions.STATUSTYPE.Petrify, 0.3f, true);
        mate.GiveItem(drink).Use();
        Assert.Equal(30f, mate.data.petrifyAmount, 3);

        mate.GiveItem(World.Item("Amulet_InfiniteStamina")).Use();
        World.Wait(2);
        Assert.True(Assert.Single(Boosts(scout)).totalTime > 2f);
        Assert.Empty(Boosts(World.Who("Teammate2")));

        scout.transform.position = new Vector3(30, 0, 0);
        World.Wait(1.5f);
        Assert.Empty(Boosts(scout));
    }

    /// <summary>Outside a run (four statue spots) the amulet costs its own 30 and gives no boost.</summary>
    [Fact]
    public void OutsideARunCostsThirtyAndGivesNoBoost()
    {
        Character scout = World.Map(83, new[] { "Beach", "Tropics", "Alpine", "Caldera" });
        World.Wait(6);
        Assert.True(Run.Decided && !Run.Active);
        Character mate = World.Who("Teammate1");
        mate.GiveItem(World.Item("Amulet_InfiniteStamina")).Use();
        Assert.Equal(30f, mate.data.petrifyAmount, 3);
        World.Wait(1);
        Assert.Empty(Boosts(scout));
    }
}
