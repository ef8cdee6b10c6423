/*
 * Acts only on the using client, for a character who is also the item's true holder, and then
 * calls Discipline.ToggleLocal.
 */
using UnityEngine;

namespace SevenAmulets
{
    // Scout's Discipline, the Gecko amulet: using it toggles resting for its
    // own holder.
    public class Action_Discipline : ItemAction
    {
        public override void RunAction()
        {
            Character c = character;
            if (c == null || !c.IsLocal || item.trueHolderCharacter != c) return;
            Discipline.ToggleLocal();
        }
    }
}
