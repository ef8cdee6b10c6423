/*
 * The start: does the host's part. It boots the stand-in game, loads True Final Ascent's stand-in
 * and then the plug-in through the BepInEx chainloader stand-in (so Plugin.Awake runs as BepInEx
 * runs it), builds a map and runs frames at 30 a second while it reads the player's commands, one
 * a line, from standard input. Options: --seed N, --spots A,B,..., --normal (TFA installed, its run
 * not active), --no-tfa (TFA not installed).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Peak.Afflictions;
using TrueFinalAscent;
using UnityEngine;
using UnityEngine.InputSystem;

internal static class Program
{
    /// <summary>
    /// Numbers are parsed and printed with the invariant culture, so "1.5" means one and a half on
    /// any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Main's first map and every later map command both read this, so --normal holds for all maps
    /// built.
    /// </summary>
    private static bool _finalAscent = true;

    /// <summary>Starts the game with the plug-in and runs the player's commands.</summary>
    private static void Main(string[] args)
    {
        int seed = 1;
        string[] spots = Game.Biomes;
        bool tfa = true;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--seed") seed = int.Parse(args[++i], Inv);
            else if (args[i] == "--spots") spots = args[++i].Split(',');
            else if (args[i] == "--normal") _finalAscent = false;
            else if (args[i] == "--no-tfa") tfa = false;
        }
        Game.Boot();
        // TFA's plug-in is loaded first, so it is already in Chainloader.PluginInfos when the
        // second plug-in's Awake runs. With --no-tfa only the second plug-in loads, and a lookup
        // of TFA there finds nothing.
        Chainloader.Load(tfa ? new[] { typeof(TrueFinalAscentPlugin), typeof(SevenAmulets.Plugin) } : new[] { typeof(SevenAmulets.Plugin) });
        Game.BuildMap(seed, spots, _finalAscent);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines and lines starting with # are skipped, so a command script can carry its
            // own notes.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            // A word is either a quoted run or a run of non-spaces, and the quotes are then
            // dropped, so give Ana "Cleansing Salt" becomes give, Ana, Cleansing Salt. Any
            // exception from a command, such as a missing argument, is printed and the loop goes
            // on.
            try { Command(Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray()); }
            catch (Exception e) { Console.WriteLine($"Could not run '{line.Trim()}': {e.Message}"); }
        }
    }

    /// <summary>Runs frames for a number of seconds.</summary>
    private static void Wait(float seconds)
    {
        // The frame count is seconds times 30, rounded and at least one: wait 0.5 runs 15 frames
        // and wait 0 runs one.
        for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(seconds * 30)); i++) Loop.Step();
    }

    /// <summary>
    /// The c test drops destroyed characters still in the list. If two characters share a name, the
    /// first one wins.
    /// </summary>
    private static Character Who(string name) =>
        Character.AllCharacters.FirstOrDefault(c => c && c.characterName == name) ?? throw new ArgumentException($"no character {name}");

    private static float Num(string s) => float.Parse(s, Inv);

    private static void Command(string[] a)
    {
        // This is read before the switch, so as only changes the character that later commands act
        // on.
        Character local = Character.localCharacter;
        switch (a[0])
        {
            case "wait": Wait(Num(a[1])); break;
            case "as": Character.localCharacter = Who(a[1]); break;
            // With no spot list given, the map is rebuilt with every biome in Game.Biomes.
            case "map": Game.BuildMap(int.Parse(a[1], Inv), a.Length > 2 ? a[2].Split(',') : Game.Biomes, _finalAscent); break;
            case "give":
                // An item is matched by its object name or by its shown name.
                Item prefab = ItemDatabase.Items.Values.FirstOrDefault(i => i.name == a[2] || i.UIData.itemName == a[2])
                    ?? throw new ArgumentException($"no item {a[2]}");
                // GiveItem returns null when every slot is full, and Unity's bool conversion turns
                // that into false.
                Console.WriteLine(Who(a[1]).GiveItem(prefab) ? $"{a[1]} holds {prefab.UIData.itemName}" : $"{a[1]} has no free slot");
                break;
            case "use": Held(Who(a[1])).Use(); break;
            case "feed": Held(Who(a[1])).Feed(Who(a[2])); break;
            // The one frame run by Wait(0) lets frame code see the key press.
            case "key": Keyboard.current.Press(Enum.Parse<Key>(a[1], true)); Wait(0); break;
            case "jump": local.input.jumpWasPressed = true; Wait(0); break;
            // The press counts as new for the frames that follow and as held for the whole wait.
            // Only the held flag is cleared afterward.
            case "hold-right":
                local.input.useSecondaryWasPressed = local.input.useSecondaryIsPressed = true;
                Wait(Num(a[1]));
                local.input.useSecondaryIsPressed = false;
                break;
            case "climb":
                Character cl = Who(a[1]);
                // Turning climbing on also takes the character off the ground. Turning it off
                // leaves isGrounded for the next frame's ground check to set.
                cl.data.isClimbing = a[2] == "on";
                if (cl.data.isClimbing) cl.data.isGrounded = false;
                break;
            case "fall": Who(a[1]).RPCA_Fall(); break;
            case "move":
                Character m = Who(a[1]);
                m.transform.position = new Vector3(Num(a[2]), Num(a[3]), Num(a[4]));
                // Velocity is cleared so that a teleported character does not keep its earlier
                // fall.
                m.velocity = Vector3.zero;
                break;
            case "set": Set(Who(a[1]), a[2], Num(a[3])); break;
            case "interact":
                // The look direction points from centre to centre, so the interaction ray, which
                // reaches 4 m, hits the target's collider when the target is near enough.
                local.data.lookDirection = (Who(a[1]).Center - local.Center).normalized;
                Interaction.instance.Interact();
                break;
            case "luggage":
                var rolled = LootData.GetRandomItems(SpawnPool.ShelfAndLuggage, int.Parse(a[1], Inv));
                // Each item name is printed once with its count, for example "Rope x2".
                Console.WriteLine("luggage: " + string.Join(", ", rolled.GroupBy(i => i.UIData.itemName).Select(g => $"{g.Key} x{g.Count()}")));
                break;
            case "status": Status(); break;
            default: throw new ArgumentException("unknown command");
        }
    }

    private static Item Held(Character c) => c.data.currentItem ? c.data.currentItem : throw new ArgumentException($"{c.characterName} holds nothing");

    private static void Set(Character c, string what, float v)
    {
        switch (what)
        {
            // Hunger is a status clamped to 0..1. Petrify takes 0..100 and is stored divided by
            // 100, so set Ana petrify 50 gives a status of 0.5.
            case "hunger": c.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, v); break;
            case "petrify": c.data.SetPetrify(v); break;
            case "stamina": c.data.currentStamina = v; break;
            case "extra": c.SetExtraStamina(v); break;
            default: throw new ArgumentException($"no value {what}");
        }
    }

    /// <summary>Runs a frame, then prints the characters, the labels drawn, the statues and the plug-in's objects.</summary>
    private static void Status()
    {
        // One frame runs first, so the printout reflects every earlier command.
        Wait(0);
        foreach (Character c in Character.AllCharacters.Where(c => c))
        {
            var d = c.data;
            // Faster afflictions also print their move and climb speed modifiers.
            string aff = string.Join("; ", c.refs.afflictions.afflictionList.Select(x => x is Affliction_FasterBoi f
                ? $"{x.GetAfflictionType()} {x.timeElapsed:0.0}/{x.totalTime:0.0}s move {f.moveSpeedMod} climb {f.climbSpeedMod}"
                : $"{x.GetAfflictionType()} {x.timeElapsed:0.0}/{x.totalTime:0.0}s"));
            Console.WriteLine(string.Format(Inv, "{0}{1}: hunger {2:0.00} petrify {3:0.#} stamina {4:0.00} extra {5:0.00} at {6}{7}{8} holding {9} [{10}]",
                c.characterName, c.IsLocal ? " (you)" : "", c.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger),
                d.petrifyAmount, d.currentStamina, d.extraStamina, c.transform.position, d.isClimbingAnything ? " climbing" : "",
                d.currentClimbHandle ? " hanging on " + d.currentClimbHandle.name : d.isGrounded ? "" : " airborne",
                d.currentItem ? d.currentItem.UIData.itemName : "nothing", aff));
        }
        // A label drawn more than once is printed only once.
        foreach (string label in GUI.Drawn.Distinct()) Console.WriteLine("label: " + label);
        // Inactive statues are included, so each statue is listed. It shows no amulet when its
        // fake item is missing, hidden or empty.
        foreach (var s in UnityEngine.Object.FindObjectsByType<Peak.PropSpawner_AmuletStatues>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            var fake = s.GetComponentInChildren<FakeItem>(true);
            Console.WriteLine($"statue {s.name}: {(fake && fake.gameObject.activeSelf && fake.item ? fake.item.UIData.itemName : "no amulet")}");
        }
        // Only active root objects whose names begin with SA_ are listed.
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                     .Where(t => t.parent == null && t.name.StartsWith("SA_")))
        {
            // Only the spring is searched for a child renderer named Water. Its bounds are printed
            // as the bathing zone.
            var water = t.name == "SA_PurifyingSpring" ? t.GetComponentsInChildren<Renderer>().FirstOrDefault(r => r.name == "Water") : null;
            Console.WriteLine($"{t.name} at {t.position}" + (water ? $", water {water.bounds.min} to {water.bounds.max}" : ""));
        }
    }
}
