using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// The skull (<c>necroSkull</c>): a rare find in a corpse's bag, with a 2 % chance.
    /// If the bag is full, it gets one more slot.
    /// </summary>
    public static class NecroSkull
    {
        public const string ItemName = "necroSkull";
        /// <summary>
        /// Random.value lies in [0, 1], so rolls below 0.02 hit: about 2 in 100 corpses.
        /// </summary>
        public const float Chance = 0.02f;
        public static void Roll(EntityAlive _corpse, Bag _bag)
        {
            // Looked up here, not in a static field, so a missing item cannot break the type's static constructor.
            var def = ItemClass.GetItem(ItemName, false);
            if (_bag == null || def == null || def.IsEmpty())
                return;
            float roll = UnityEngine.Random.value;
            bool hit = roll < Chance;
            UnityEngine.Debug.Log($"[NecromancerTome] NecroSkull: труп {_corpse.entityId} - бросок {roll.ToString("0.000")} против {Chance.ToString("0.00")}" + (hit ? " -> ЧЕРЕП" : ""));
            if (!hit)
                return;
            var item = new ItemStack(def, 1);
            // A clone is offered first, so the original stack stays whole for the retry after
            // resizing.
            if (!_bag.AddItem(item.Clone()))
            {
                // The bag becomes one row with a single extra slot for the skull.
                _bag.Resize(new Vector2i(_bag.SlotCount + 1, 1));
                _bag.AddItem(item);
            }
        }
    }
}
