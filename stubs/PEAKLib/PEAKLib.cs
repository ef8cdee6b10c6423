/* Stand-in for the PEAKLib item library: a mod definition per plug-in, and ItemContent.Register,
 * which puts an item into the game's item list under a free item id. */
using System.Collections.Generic;
using BepInEx;

namespace PEAKLib.Core
{
    /// <summary>The mod that owns registered content.</summary>
    public class ModDefinition
    {
        static readonly Dictionary<string, ModDefinition> Mods = new Dictionary<string, ModDefinition>();
        public static ModDefinition GetOrCreate(BepInPlugin plugin) =>
            Mods.TryGetValue(plugin.GUID, out var m) ? m : Mods[plugin.GUID] = new ModDefinition();
    }
}

namespace PEAKLib.Items
{
    /// <summary>An item to add to the game.</summary>
    public class ItemContent
    {
        public Item Item { get; }
        public ItemContent(Item item) => Item = item;

        /// <summary>Gives the item a free id in the game's item list.</summary>
        public void Register(PEAKLib.Core.ModDefinition mod) => ItemDatabase.Add(Item);
    }
}
