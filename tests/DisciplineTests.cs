/* Scout's Discipline: anchoring through the item's use, the key and a held right-click (only in a
 * run), letting go and its debounce, expiry with the ledge and grip removed, teammates resting,
 * caught on the grip or grabbing it, and the climbing, fall and interaction patches. Anchors are
 * static, so every test ends with none left. */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SevenAmulets.Tests;

public class DisciplineTests
{
    private static int Count(string name) =>
        Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Count(t => t.name == name);

    /// <summary>Makes the named character the local one, on a wall at a place.</summary>
    private static Character OnWall(string name, Vector3 at)
    {
        Character c = World.Who(name);
        Character.localCharacter = c;
        c.transform.position = at;
        c.data.isClimbing = true;
        c.data.isGrounded = false;
        return c;
    }

    /// <summary>The named character, on a wall at a place, anchors by using the amulet.</summary>
    private static Character Anchor(string name, Vector3 at)
    {
        Character c = OnWall(name, at);
        c.GiveItem(World.Item("Scout's Discipline")).Use();
        return c;
    }

    /// <summary>Lets the character fall from a place for half a second; returns the grip it hangs on.</summary>
    private static ClimbHandle Drop(Character c, Vector3 at)
    {
        c.transform.position = at;
        c.velocity = Vector3.zero;
        c.data.isClimbing = false;
        c.RPCA_Fall();
        World.Wait(0.5f);
        return c.data.currentClimbHandle;
    }

    private static void Interact(Character c, Character with)
    {
        c.data.lookDirection = (with.Center - c.Center).normalized;
        Interaction.instance.Interact();
    }

    /// <summary>The job: using the amulet neither climbing nor grounded does nothing; on a wall it costs
    /// 10 petrify and anchors (ledge, grip, countdown label); the anchorer cannot fall; a jump after 0.5 s lets go and removes ledge and grip.</summary>
    [Fact]
    public void UsingTheAmuletAnchorsUntilAJump()
    {
        World.Map(70);
        Character scout = OnWall("Scout", Vector3.zero);
        Item amulet = scout.GiveItem(World.Item("Scout's Discipline"));
        scout.RPCA_Fall();
        amulet.Use();
        Assert.False(Discipline.IsAnchored(scout));
        scout.data.isClimbing = true;
        amulet.Use();
        World.Wait(0);
        Assert.Equal(10f, scout.data.petrifyAmount, 3);
        Assert.Contains(GUI.Drawn, l => l.StartsWith("ANCHORED  30s"));
        Assert.Equal(1, Count("SA_DisciplineLedge"));
        Assert.Equal(1, Count("SA_DisciplineGrip"));
        scout.RPCA_Fall();
        Assert.True(scout.data.isClimbing);

        World.Wait(0.5f);
        scout.input.jumpWasPressed = true;
        World.Wait(1.1f);
        Assert.False(Discipline.IsAnchored(scout));
        Assert.False(scout.data.isClimbing);
        Assert.DoesNotContain(GUI.Drawn, l => l.StartsWith("ANCHORED"));
        Assert.Equal(0, Count("SA_DisciplineLedge") + Count("SA_DisciplineGrip"));
    }

    /// <summary>The key and a right-click held 0.8 s on a wall anchor only in a run and with no pitons;
    /// jump, right-click or the key without the amulet let go, never in the anchor's first 0.5 s
    /// (and the jump then does not stop the climb); holding on, or holding the right-click that let
    /// go, does not toggle again.</summary>
    [Fact]
    public void KeyAndHeldRightClickAnchorInARunAndLetGo()
    {
        World.Map(71);
        Character scout = OnWall("Scout", Vector3.zero);
        scout.GiveItem(World.Item("Scout's Discipline"));
        Keyboard.current.Press(Key.G);
        scout.input.useSecondaryIsPressed = true;
        World.Wait(1);
        Assert.False(Discipline.IsAnchored(scout));
        World.Wait(6);
        Assert.True(Run.Active);
        scout.data.climbingSpikeCount = 1;
        scout.input.useSecondaryWasPressed = true;
        World.Wait(1);
        Assert.False(Discipline.IsAnchored(scout));
        Assert.Contains("pitons carried: 1", World.Log);
        scout.data.climbingSpikeCount = 0;
        scout.input.useSecondaryIsPressed = false;

        Keyboard.current.Press(Key.G);
        World.Wait(0);
        Assert.True(Discipline.IsAnchored(scout));
        scout.input.jumpWasPressed = true;
        World.Wait(0);
        Assert.True(Discipline.IsAnchored(scout) && scout.data.isClimbing);
        World.Wait(0.5f);
        scout.input.useSecondaryWasPressed = scout.input.useSecondaryIsPressed = true;
        World.Wait(0);
        Assert.False(Discipline.IsAnchored(scout));
        World.Wait(1);
        Assert.False(Discipline.IsAnchored(scout));
        scout.input.useSecondaryIsPressed = false;
        World.Wait(0);

        scout.input.useSecondaryIsPressed = true;
        World.Wait(0.7f);
        Assert.False(Discipline.IsAnchored(scout));
        World.Wait(1);
        Assert.True(Discipline.IsAnchored(scout));
        scout.input.useSecondaryIsPressed = false;
        scout.player.itemSlots[0].prefab = null;
        Keyboard.current.Press(Key.G);
        World.Wait(0);
        Assert.False(Discipline.IsAnchored(scout));
    }

    /// <summary>An anchor keeps its scout climbing with full stamina, pulls them back to the anchor
    /// point, and ends after MaxSeconds (30): ledge and grip are removed.</summary>
    [Fact]
    public void AnchorHoldsThenExpires()
    {
        World.Map(72);
        Character scout = Anchor("Scout", new Vector3(0, 5, 0));
        scout.transform.position += Vector3.right * 2;
        World.Wait(29);
        Assert.True(Discipline.IsAnchored(scout) && scout.data.isClimbing);
        Assert.Equal(1f, scout.data.currentStamina);
        Assert.InRange(scout.transform.position.x, 0f, 0.3f);
        World.Wait(2.1f);
        Assert.False(Discipline.IsAnchored(scout));
        Assert.Equal(0, Count("SA_DisciplineLedge") + Count("SA_DisciplineGrip"));
    }

    /// <summary>Near a teammate's anchor: climbing beside it rests (infinite stamina, regen); falling
    /// from above the grip inside the belay reach is caught on it, outside it is not; interacting with
    /// the anchored teammate grabs the grip, unless the held item is for friends; the anchor ends on
    /// the anchorer's death.</summary>
    [Fact]
    public void TeammatesRestAreCaughtAndGrabTheGrip()
    {
        World.Map(73);
        Character mate = Anchor("Teammate1", new Vector3(1.5f, 10, 0));
        ClimbHandle grip = Object.FindObjectsByType<ClimbHandle>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Single();
        Character scout = OnWall("Scout", new Vector3(2, 10, 0));
        scout.data.currentStamina = 0.5f;
        World.Wait(1);
        Assert.True(scout.infiniteStam);
        Assert.InRange(scout.data.currentStamina, 0.58f, 0.62f);

        Assert.Null(Drop(scout, new Vector3(8, 10.5f, 0)));
        Assert.Equal(8f, scout.transform.position.x);
        Assert.Same(grip, Drop(scout, new Vector3(1.5f, 10.5f, 0)));
        scout.input.jumpWasPressed = true;
        World.Wait(0);
        Assert.Null(scout.data.currentClimbHandle);

        OnWall("Scout", new Vector3(0, 10, 0));
        scout.GiveItem(World.Item("Cure-All"));
        Interact(scout, mate);
        Assert.Null(scout.data.currentClimbHandle);
        Interact(scout, mate);
        Assert.Same(grip, scout.data.currentClimbHandle);

        Character.localCharacter = mate;
        mate.data.dead = true;
        World.Wait(0);
        Assert.False(Discipline.IsAnchored(mate));
        Assert.Null(scout.data.currentClimbHandle);
    }
}
