/* Scout's Hospitality (issue 5): own use and feeding a friend, each through the item's use in the
 * game stand-in, then the cap on the hunger removed and the clamp on the petrify charged. */
using Xunit;

namespace SevenAmulets.Tests;

public class HospitalityTests
{
    private const CharacterAfflictions.STATUSTYPE Hunger = CharacterAfflictions.STATUSTYPE.Hunger;

    private static float HungerOf(Character c) => c.refs.afflictions.GetCurrentStatus(Hunger);

    /// <summary>Own use: the holder pays the petrify priced from hunger before removal and loses that hunger.</summary>
    [Fact]
    public void OwnUseChargesFromHungerBeforeRemoval()
    {
        Character scout = World.Map(51);
        scout.refs.afflictions.SetStatus(Hunger, 0.5f);
        scout.GiveItem(World.Item("Scout's Hospitality")).Use();
        Assert.Equal(0f, HungerOf(scout), 3);
        Assert.Equal(20f, scout.data.petrifyAmount, 3);
    }

    /// <summary>Feeding: the friend loses hunger and pays nothing; the feeder pays and keeps its own hunger.</summary>
    [Fact]
    public void FeedingChargesTheFeederForTheFriendsHunger()
    {
        Character scout = World.Map(52), friend = World.Who("Teammate1");
        scout.refs.afflictions.SetStatus(Hunger, 0.4f);
        friend.refs.afflictions.SetStatus(Hunger, 0.5f);
        scout.GiveItem(World.Item("Scout's Hospitality")).Feed(friend);
        Assert.Equal(0f, HungerOf(friend), 3);
        Assert.Equal(0f, friend.data.petrifyAmount, 3);
        Assert.Equal(0.4f, HungerOf(scout), 3);
        Assert.Equal(20f, scout.data.petrifyAmount, 3);
    }

    /// <summary>Hunger removed is capped at MaxHungerRestored; the petrify charged is clamped to MinPetrify..MaxPetrify.</summary>
    [Fact]
    public void CapsHungerAndClampsPetrify()
    {
        Character scout = World.Map(53);
        Item amulet = scout.GiveItem(World.Item("Scout's Hospitality"));
        scout.refs.afflictions.SetStatus(Hunger, 0.9f);
        amulet.Use();
        Assert.Equal(0.3f, HungerOf(scout), 3);
        Assert.Equal(24f, scout.data.petrifyAmount, 3);

        scout.refs.afflictions.SetStatus(Hunger, 0f);
        scout.data.SetPetrify(0f);
        amulet.Use();
        Assert.Equal(5f, scout.data.petrifyAmount, 3);

        Plugin.HospitalityPetrifyPerHunger.Value = 100f;
        try
        {
            scout.refs.afflictions.SetStatus(Hunger, 0.5f);
            scout.data.SetPetrify(0f);
            amulet.Use();
            Assert.Equal(0f, HungerOf(scout), 3);
            Assert.Equal(24f, scout.data.petrifyAmount, 3);
        }
        finally { Plugin.HospitalityPetrifyPerHunger.Value = 40f; }
    }
}
