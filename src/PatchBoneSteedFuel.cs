/*
 * Makes the bone steed run on blood spheres slotted into its own item's modification slots instead
 * of ordinary fuel. BoneSteedFuel reads fuel as the unused share of each sphere and burns it
 * sphere by sphere, and the VPFuelTank patches route every fuel query, set and FuelRemove event on
 * a steed tank through it. A placed blood stone pins the tank at MaxFuel and stops burning. The
 * other patches give the steed's item a fixed number of slots with no cosmetic ones, limit what
 * the assembly window accepts, set its durability, charge bones for repair and disable the refuel
 * button.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Топливо костяного скакуна - кровавые сферы в ячейках модификаций его предмета; кровавый камень даёт полный бак.

    public static class BoneSteedFuel
    {
        /// <summary>
        /// Each slot holds one sphere, so with these values a full tank is 4 × 120 = 480.
        /// </summary>
        public const int Slots = 4;
        public const float FuelPerSphere = 120f;
        public const float MaxFuel = Slots * FuelPerSphere;
        /// <summary>
        /// Returned as the steed item's base max use times by the MaxUseTimesBase patch.
        /// </summary>
        public const int MaxHealth = 4000;

        public const string StoneItem = "resourceBloodStone";

        /// <summary>
        /// Cached item type: -1 means not looked up yet, 0 means the steed item was not found. Once
        /// 0 is cached the lookup is not retried.
        /// </summary>
        private static int steedItemType = -1;

        public static int SteedItemType
        {
            get
            {
                if (steedItemType < 0)
                {
                    var item = ItemClass.GetItem("necroBoneSteedPlaceable", false);
                    steedItemType = item != null ? item.type : 0;
                }
                return steedItemType;
            }
        }

        /// <summary>
        /// The type != 0 check stops everything from matching when the steed item is missing and
        /// the cached type is 0.
        /// </summary>
        public static bool IsSteedItem(ItemValue iv) => iv != null && iv.type != 0 && iv.type == SteedItemType;

        public static bool IsSphere(ItemValue iv) => iv != null && !iv.IsEmpty() && iv.ItemClass?.Name == "resourceBloodSphere";

        public static bool IsStone(ItemValue iv) => iv != null && !iv.IsEmpty() && iv.ItemClass?.Name == StoneItem;

        public static bool HasStone(ItemValue item)
        {
            if (item == null) return false;
            for (int i = 0; i < item.ModificationCount; i++) if (IsStone(item.GetModification(i))) return true;
            return false;
        }

        /// <summary>
        /// Share of a sphere still unused, from 0 to 1. For example, MaxUseTimes 100 and UseTimes
        /// 25 give 0.75, which is 90 fuel. A sphere with no duration counts as full.
        /// </summary>
        private static float Left(ItemValue sphere)
        {
            int max = sphere.MaxUseTimes;
            return max <= 0 ? 1f : Mathf.Clamp01(1f - sphere.UseTimes / max);
        }

        /// <summary>
        /// Sums Left × FuelPerSphere over the sphere slots; other mods add nothing.
        /// </summary>
        public static float FuelOf(Vehicle v)
        {
            var iv = v?.itemValue;
            if (iv == null) return 0f;
            if (HasStone(iv)) return MaxFuel; // камень посажен - бак всегда полон
            float left = 0f;
            for (int i = 0; i < iv.ModificationCount; i++)
            {
                var m = iv.GetModification(i);
                if (IsSphere(m)) left += Left(m) * FuelPerSphere;
            }
            return left;
        }

        // Сжигает amount топлива по сферам по порядку; выработанная сфера исчезает из ячейки.
        public static float Burn(Vehicle v, float amount)
        {
            var iv = v.itemValue;
            // With a stone present nothing is burned and the result is MaxFuel. Otherwise spheres
            // are drained in slot order until the amount is used up.
            if (!HasStone(iv))
            for (int i = 0; i < iv.ModificationCount && amount > 0f; i++)
            {
                var m = iv.GetModification(i);
                if (!IsSphere(m)) continue;
                int max = m.MaxUseTimes;
                // Such a sphere is removed and subtracts a full FuelPerSphere, even when less was
                // asked for.
                if (max <= 0) // сфера без длительности - сгорает целиком за раз
                {
                    iv.SetModification(i, ItemValue.None.Clone());
                    amount -= FuelPerSphere;
                    continue;
                }
                // Fuel is turned back into use times. For example, burning 150 from two full
                // spheres with max 100 takes 120 from the first, which reaches 100 use times and
                // is removed. The remaining 30 adds 25 use times to the second, leaving 90 fuel.
                float take = Mathf.Min(Left(m) * FuelPerSphere, amount);
                m.UseTimes += take / FuelPerSphere * max;
                amount -= take;
                // The small tolerance removes spheres that float rounding leaves just under max.
                if (m.UseTimes >= max - 0.001f)
                {
                    iv.SetModification(i, ItemValue.None.Clone());
                    Debug.Log("[NecromancerTome] BoneSteed: сфера в ячейке " + i + " выработана и исчезла");
                }
            }
            return FuelOf(v);
        }

        /// <summary>
        /// Every tank patch below first checks this, and non-steed tanks fall through to the
        /// original method.
        /// </summary>
        public static bool IsSteedTank(VPFuelTank tank) => tank?.vehicle != null && BoneSteed.Is(tank.vehicle.entity);
    }

    [HarmonyPatch(typeof(VPFuelTank), "GetFuelLevel")]
    public static class Patch_VPFuelTank_GetFuelLevel_BoneSteed
    {
        public static bool Prefix(VPFuelTank __instance, ref float __result)
        {
            if (!BoneSteedFuel.IsSteedTank(__instance)) return true;
            __result = BoneSteedFuel.FuelOf(__instance.vehicle);
            return false;
        }
    }

    [HarmonyPatch(typeof(VPFuelTank), "GetMaxFuelLevel")]
    public static class Patch_VPFuelTank_GetMaxFuelLevel_BoneSteed
    {
        public static bool Prefix(VPFuelTank __instance, ref float __result)
        {
            if (!BoneSteedFuel.IsSteedTank(__instance)) return true;
            __result = BoneSteedFuel.MaxFuel;
            return false;
        }
    }

    [HarmonyPatch(typeof(VPFuelTank), "GetFuelLevelPercent")]
    public static class Patch_VPFuelTank_GetFuelLevelPercent_BoneSteed
    {
        public static bool Prefix(VPFuelTank __instance, ref float __result)
        {
            if (!BoneSteedFuel.IsSteedTank(__instance)) return true;
            // Clamped so the result stays within 0..1 even if fuel exceeds MaxFuel.
            __result = Mathf.Clamp01(BoneSteedFuel.FuelOf(__instance.vehicle) / BoneSteedFuel.MaxFuel);
            return false;
        }
    }

    // Уровень топлива берётся только из сфер в ячейках, заданное извне значение игнорируется.
    [HarmonyPatch(typeof(VPFuelTank), "SetFuelLevel")]
    public static class Patch_VPFuelTank_SetFuelLevel_BoneSteed
    {
        public static bool Prefix(VPFuelTank __instance)
        {
            if (!BoneSteedFuel.IsSteedTank(__instance)) return true;
            // Whatever value was passed in is dropped; the field is refreshed from the slots so
            // the stored level matches FuelOf.
            __instance.fuelLevel = BoneSteedFuel.FuelOf(__instance.vehicle);
            return false;
        }
    }

    // Расход топлива сжигает сферы; когда кровь кончилась - событие «топливо пусто».
    [HarmonyPatch(typeof(VPFuelTank), "HandleEvent")]
    public static class Patch_VPFuelTank_HandleEvent_BoneSteed
    {
        public static bool Prefix(VPFuelTank __instance, VehiclePart.Event _event, float _amount)
        {
            if (_event != VehiclePart.Event.FuelRemove || !BoneSteedFuel.IsSteedTank(__instance)) return true;
            var v = __instance.vehicle;
            // Taken before burning, so FuelEmpty fires only on the transition from some fuel to
            // none, not on every later removal at zero.
            bool hadFuel = BoneSteedFuel.FuelOf(v) > 0f;
            // A zero or negative amount burns nothing and only resyncs fuelLevel.
            float left = _amount > 0f ? BoneSteedFuel.Burn(v, _amount) : BoneSteedFuel.FuelOf(v);
            __instance.fuelLevel = left;
            if (hadFuel && left <= 0f && EntityVehicle.VehicleFuelUsageModifier > 0f)
                v.FireEvent(VehiclePart.Event.FuelEmpty, __instance, 0f);
            return false;
        }
    }

    // У предмета скакуна всегда Slots ячеек модификаций; слоты покраски снимаются.
    [HarmonyPatch(typeof(Vehicle), "SetItemValue")]
    public static class Patch_Vehicle_SetItemValue_BoneSteed
    {
        /// <summary>
        /// Raised at the start of every SetItemValue call and lowered in the Finalizer, which runs
        /// even if the call throws.
        /// </summary>
        public static bool Loading;

        public static void Prefix(ItemValue _itemValue)
        {
            Loading = true;
            // Only steed items with fewer than Slots modifications are padded. Existing entries
            // keep their slot index and gaps become empty values, so two loaded spheres stay in
            // slots 0 and 1 and slots 2 and 3 are empty.
            if (!BoneSteedFuel.IsSteedItem(_itemValue) || _itemValue.ModificationCount >= BoneSteedFuel.Slots) return;
            var mods = new ItemValue[BoneSteedFuel.Slots];
            for (int i = 0; i < mods.Length; i++)
                mods[i] = i < _itemValue.ModificationCount && _itemValue.modifications[i] != null ? _itemValue.modifications[i] : ItemValue.None.Clone();
            _itemValue.modifications = mods;
        }

        public static void Finalizer(Vehicle __instance)
        {
            Loading = false;
            if (!BoneSteed.Is(__instance.entity)) return;
            var iv = __instance.itemValue;
            if (iv.CosmeticModCount > 0)
            {
                for (int i = 0; i < iv.CosmeticModCount; i++)
                {
                    var m = iv.GetCosmeticMod(i);
                    if (m != null && !m.IsEmpty()) Debug.Log("[NecromancerTome] BoneSteed: в слоте покраски было '" + m.ItemClass?.Name + "' - снято");
                }
                // Cosmetic mods are logged and then dropped by resizing to zero. They are not
                // returned to the player.
                iv.ResizeCosmeticMods(0);
            }
            Debug.Log("[NecromancerTome] BoneSteed: ячеек " + __instance.itemValue.ModificationCount + ", топливо " + BoneSteedFuel.FuelOf(__instance).ToString("0.#") + "/" + BoneSteedFuel.MaxFuel + ", здоровье " + __instance.entity.Health + "/" + __instance.GetMaxHealth() + ", расход x" + __instance.EffectFuelUsePer.ToString("0.##"));
        }
    }

    // В окне сборки в ячейки скакуна кладутся только камень или невыработанная сфера.
    [HarmonyPatch(typeof(XUiC_ItemPartStack), "CanSwap")]
    public static class Patch_XUiC_ItemPartStack_CanSwap_BoneSteed
    {
        public static bool Prefix(XUiC_ItemPartStack __instance, ItemStack stack, ref bool __result)
        {
            // Applies only while the assembly window holds the steed item; any other item uses the
            // game's own rule.
            var craft = __instance.xui?.AssembleItem?.CurrentItem;
            if (craft == null || !BoneSteedFuel.IsSteedItem(craft.itemValue)) return true;
            var cur = __instance.ItemValue;
            var part = stack.itemValue;
            // A sphere with UseTimes below MaxUseTimes qualifies, so a sphere with MaxUseTimes 0
            // can never be placed from this window.
            bool pickable = BoneSteedFuel.IsStone(part) || (BoneSteedFuel.IsSphere(part) && part.UseTimes < part.MaxUseTimes);
            // The target slot must be empty or already hold a sphere or stone, so these swap with
            // each other.
            __result = pickable && (cur == null || cur.IsEmpty() || BoneSteedFuel.IsSphere(cur) || BoneSteedFuel.IsStone(cur));
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiM_AssembleItem), "AddPartToItem")]
    public static class Patch_XUiM_AssembleItem_AddPartToItem_BoneSteed
    {
        public static bool Prefix(XUiM_AssembleItem __instance, ItemStack _partStack, out ItemStack _resultStack, ref bool __result)
        {
            // By default the part stack is handed back unchanged, which covers every rejected
            // case.
            _resultStack = _partStack;
            var craft = __instance.CurrentItem;
            if (craft == null || craft.IsEmpty() || !BoneSteedFuel.IsSteedItem(craft.itemValue)) return true;
            __result = false;
            var part = _partStack.itemValue;
            if (!(BoneSteedFuel.IsStone(part) || (BoneSteedFuel.IsSphere(part) && part.UseTimes < part.MaxUseTimes))) return false;
            var iv = craft.itemValue;
            // A clone of the part goes into the first empty slot, and the returned stack is
            // emptied. If every slot is full, nothing changes and the result is false.
            for (int i = 0; i < iv.ModificationCount; i++)
            {
                var slot = iv.GetModification(i);
                if (slot == null || slot.IsEmpty())
                {
                    iv.SetModification(i, part.Clone());
                    __instance.RefreshAssembleItem();
                    __instance.UpdateAssembleWindow();
                    _resultStack = ItemStack.Empty;
                    __result = true;
                    return false;
                }
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemValue), "MaxUseTimesBase", MethodType.Getter)]
    public static class Patch_ItemValue_MaxUseTimesBase_BoneSteed
    {
        public static void Postfix(ItemValue __instance, ref int __result)
        {
            if (BoneSteedFuel.IsSteedItem(__instance)) __result = BoneSteedFuel.MaxHealth;
        }
    }

    // Ремонт скакуна стоит BonesPerRepair костей (сначала из пояса, потом из рюкзака).
    [HarmonyPatch(typeof(XUiM_Vehicle), "RepairVehicle")]
    public static class Patch_XUiM_Vehicle_RepairVehicle_BoneSteed
    {
        public const string BoneItem = "resourceBone";
        public const int BonesPerRepair = 50;

        public static bool Prefix(XUi _xui, Vehicle _vehicle, ref bool __result)
        {
            // Falls back to the vehicle shown in the vehicle window when none is passed in.
            var v = _vehicle ?? _xui.Vehicle.CurrentVehicle?.GetVehicle();
            if (v == null || !BoneSteed.Is(v.entity)) return true;
            __result = false;
            var p = _xui.playerUI.entityPlayer;
            var bone = ItemClass.GetItem(BoneItem, false);
            if (bone == null || bone.IsEmpty()) return false;
            if (v.GetRepairAmountNeeded() <= 0) return false;
            // Bones in the bag and the belt inventory are counted together against the cost.
            if (p.bag.GetItemCount(bone) + p.inventory.GetItemCount(bone) < BonesPerRepair)
            {
                Audio.Manager.PlayInsidePlayerHead("misc/missingitemtorepair", -1, 0f, false, false);
                GameManager.ShowTooltip(p, string.Format(Localization.Get("necroBoneSteedNeedBones"), BonesPerRepair), string.Empty, "ui_denied");
                return false;
            }
            float bonus = 0f;
            var perk = p.Progression.GetProgressionValue("perkGreaseMonkey");
            // Each perk level adds 0.1 to the repair bonus, so level 3 gives 0.3.
            if (perk != null) bonus += perk.Level * 0.1f;
            v.RepairParts(1000, bonus);
            int n = BonesPerRepair;
            // The belt is charged first, and only what it could not supply is taken from the bag.
            // For example, 30 bones on the belt leave 20 to take from the bag.
            n -= p.inventory.DecItem(bone, n);
            if (n > 0) p.bag.DecItem(bone, n);
            // Shows the full 50 bones as removed in the collected-item list, whichever container
            // they came from.
            _xui.CollectedItemList.RemoveItemStack(new ItemStack(bone, BonesPerRepair));
            Audio.Manager.PlayInsidePlayerHead("craft_complete_item", -1, 0f, false, false);
            __result = true;
            return false;
        }
    }

    // Кнопка «Заправить» у скакуна выключена - топливо только сферами в ячейках.
    [HarmonyPatch(typeof(XUiC_VehicleFrameWindow), "Update")]
    public static class Patch_XUiC_VehicleFrameWindow_Update_BoneSteed
    {
        public static void Postfix(XUiC_VehicleFrameWindow __instance)
        {
            // Reapplied on every window update, because the button is switched off here rather
            // than by any one-time change.
            if (__instance.btnRefuel_Background != null && __instance.Vehicle != null && BoneSteed.Is(__instance.Vehicle))
                __instance.btnRefuel_Background.Enabled = false;
        }
    }
}
