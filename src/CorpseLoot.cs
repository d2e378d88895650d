using UnityEngine;

namespace NecromancerTome
{
    // The victim's share («Жертва») that waits in its corpse: a loot bag dropped
    // where the corpse lies, holding what NecroSkull rolls for it.
    // Nothing drops when the share is empty.
    public static class CorpseLoot
    {
        public const string ContainerEntity = "DroppedLootContainer";

        public static void MarkCorpse(EntityAlive _corpse)
        {
            // The share is rolled into a one-slot bag.
            Bag bag = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            NecroSkull.Roll(_corpse, bag);
            // An empty roll spawns no container at all.
            if (bag.IsEmpty())
            {
                Debug.Log("[NecromancerTome] CorpseLoot: " + _corpse.entityId + " - «Жертва» пуста, в трупе ничего");
                return;
            }
            // The sack is placed half a metre above the corpse's position and gets the bag's item
            // grid.
            GameManager.Instance.DropContentInLootContainerServer(-1, ContainerEntity, _corpse.position + Vector3.up * 0.5f, bag.ItemGrid.items, true);
            Debug.Log("[NecromancerTome] CorpseLoot: " + _corpse.entityId + " - «Жертва» в трупе, слотов занято: " + bag.GetUsedSlotCount());
        }
    }
}
