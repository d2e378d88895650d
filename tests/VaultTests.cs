/*
 * Exercises the spatial vault bracelet, the portal stones and the zombie-kill necromancy counter
 * through simulated item actions, frame steps and save-and-load round trips of the local player.
 * Every test runs inside Restoring, which snapshots shared player and world state and writes it
 * back in a finally block, so one test's changes or failure do not leak into the next. Hold and
 * Sphere build a held bracelet whose blood spheres are its modifications, Release fires an action,
 * AimAtBlock places and targets a block, and FramesWhile steps the world until a channel's timer
 * window closes. Results are read from tooltips, sounds, open windows, log lines and the
 * PlayerVaults dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using NecromancerTome;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The spatial vault bracelet, its save data, the portal stones and the necromancy kill credit.
    public class VaultTests
    {
        private const string Bracelet = "braceletSpatialVault";
        private const string Necromancy = "craftingNecroNecromancy";
        /// <summary>
        /// Every block placed by these tests goes here, and Restoring sets it back to air.
        /// </summary>
        private static readonly Vector3i BlockPos = new Vector3i(103, 60, 100);

        private static EntityPlayerLocal P => Game.Player;
        private static GUIWindowManager Windows => P.PlayerUI.windowManager;
        private static ProgressionValue NecromancyValue => P.Progression.GetProgressionValue(Necromancy);
        /// <summary>
        /// The per-player vault dictionary, keyed by entity id; tests remove or replace the
        /// player's entry to start from a known vault.
        /// </summary>
        private static Dictionary<int, Bag> Vaults => Patch_ItemActionEat_ExecuteAction_SpatialVault.PlayerVaults;

        // Runs the test with the player's state put back afterwards: held slot, cvars, necromancy level,
        // vault caches, backpack, position, where the player looks, windows, world block at BlockPos.
        private static void Restoring(Action _test)
        {
            Game.Start();
            int held = P.inventory.holdingItemIdx;
            ItemStack slot9 = P.inventory.GetItem(9);
            // The cvars and vaults are copied into new dictionaries, so the snapshot keeps its
            // entries while the test mutates the live ones; the Bag objects themselves are shared,
            // not copied.
            var cvars = new Dictionary<string, float>(P.Buffs.CVars);
            int level = NecromancyValue.Level;
            var vaults = new Dictionary<int, Bag>(Vaults);
            Bag lastLoaded = SpatialVaultPersistence.LastLoadedVault;
            ItemStack[] backpack = P.bag.GetSlots();
            Vector3 pos = P.position;
            Vector3 look = P.rotation;
            try
            {
                _test();
            }
            finally
            {
                // Windows are closed first, so a channel or vault left open by a failed test
                // cannot act on the state restored below.
                foreach (string w in new[] { "timer", "bagStorage", "messageBox" }) Windows.Close(w);
                // Clears a simulated power attack in case a test failed between pressing and
                // releasing it.
                P.playerInput.Secondary.WasPressed = false;
                P.inventory.SetItem(9, slot9);
                P.inventory.SetHoldingItemIdx(held);
                // Clearing before refilling also drops cvars that the test added, not only the
                // ones it changed.
                P.Buffs.CVars.Clear();
                foreach (var kv in cvars) P.Buffs.CVars[kv.Key] = kv.Value;
                NecromancyValue.Level = level;
                Vaults.Clear();
                foreach (var kv in vaults) Vaults[kv.Key] = kv.Value;
                SpatialVaultPersistence.LastLoadedVault = lastLoaded;
                // Drops any sealed-vault mark set by a load in the test, so the bracelet opens the
                // vault again.
                SpatialVaultPersistence.UnreadableByEntity.Remove(P.entityId);
                P.PersistentPlayerData.HasBedrollPos = false;
                P.bag.SetSlots(backpack);
                P.SetPosition(pos);
                P.SetRotation(look);
                Host.World.SetBlockRPC(BlockPos, BlockValue.Air);
                P.ScreenEffectManager.SetScreenEffect("Greyscale", 0f);
            }
        }

        private static ItemValue Hold(string _item, params ItemValue[] _mods)
        {
            ItemValue value = ItemClass.GetItem(_item);
            // The given items become the held item's modifications in order, so the first sphere
            // is modification 0 and the second is modification 1.
            value.modifications = _mods;
            P.inventory.SetItem(9, new ItemStack(value, 1));
            P.inventory.SetHoldingItemIdx(9);
            return value;
        }

        private static ItemValue Sphere(float _used)
        {
            ItemValue sphere = ItemClass.GetItem("resourceBloodSphere");
            // UseTimes is how worn the sphere already is; 0 is fresh.
            sphere.UseTimes = _used;
            return sphere;
        }

        // The player lets go of the held item's primary (0) or secondary (1) action.
        private static void Release(int _action) => P.inventory.holdingItem.ExecuteAction(_action, P.inventory.holdingItemData, true);

        // A cobblestone block at BlockPos, the player looking at its near face's middle (a frame goes by); returns how far that is.
        private static float AimAtBlock(int _damage = 0)
        {
            Host.World.SetBlockRPC(BlockPos, new BlockValue(Block.GetBlockByName("cobblestoneShapes").blockID) { damage = _damage });
            return Game.LookAt(new Vector3(BlockPos.x, BlockPos.y + 0.5f, BlockPos.z + 0.5f));
        }

        /// <summary>
        /// Steps frames while the condition holds, at most _max frames, so a channel that never
        /// ends cannot hang the test.
        /// </summary>
        private static void FramesWhile(Func<bool> _running, int _max = 2000)
        {
            for (int i = 0; i < _max && _running(); i++) Host.Frame();
        }

        private static Bag OpenBag => P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().bag;

        /// <summary>
        /// The log only grows, so tests compare counts taken before and after an action.
        /// </summary>
        private static int Logged(string _part) => UnityEngine.Debug.Logged.Count(l => l.Contains(_part));

        private static byte[] Save()
        {
            // Saving stores the bytes on the game manager; a test can null them first to prove
            // that a save happened.
            GameManager.Instance.SaveLocalPlayerData();
            return GameManager.Instance.lastSavedPlayerBytes;
        }

        private static void Load(byte[] _bytes) => Host.LoadPlayer(_bytes);

        [Fact]
        public void TheBraceletsSecondaryOpensTheVaultSizedByNecromancy() => Restoring(() =>
        {
            Vaults.Remove(P.entityId);
            SpatialVaultPersistence.LastLoadedVault = null;
            Hold(Bracelet);
            // Level 4 is below the threshold for opening the vault, so the secondary action only
            // shows a tooltip.
            NecromancyValue.Level = 4;
            Release(1);
            Assert.Equal("Your necromancy is too weak to open the vault.", GameManager.Tooltips.Last());
            Assert.False(Windows.IsWindowOpen("bagStorage"));

            NecromancyValue.Level = 25;
            Release(1);
            Assert.True(Windows.IsWindowOpen("bagStorage"));
            // At necromancy 25 the vault has two slots.
            Assert.Equal(2, OpenBag.SlotCount);
            Assert.Equal("Spatial Vault", P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().title);
            // the bracelet is not eaten
            Assert.Equal(1, P.inventory.GetItem(9).count);
            // closing the vault saves the player
            GameManager.Instance.lastSavedPlayerBytes = null;
            Windows.Close("bagStorage");
            Assert.NotNull(GameManager.Instance.lastSavedPlayerBytes);
        });

        [Fact]
        public void TheBraceletsPrimaryTakesTheBlockIntoTheVaultForBloodSphereCharge() => Restoring(() =>
        {
            Vaults.Remove(P.entityId);
            SpatialVaultPersistence.LastLoadedVault = null;
            NecromancyValue.Level = 10;
            ItemValue fresh = Sphere(0f);
            ItemValue bracelet = Hold(Bracelet, fresh, Sphere(20f));
            // ten seconds and one more for each whole block of distance (3.2 m: 13 s)
            float channel = 10f + (int)AimAtBlock();
            Release(0);
            Assert.True(Windows.IsWindowOpen("timer"));
            Assert.Equal("Drawing the block into the vault...", P.PlayerUI.xui.GetChildByType<XUiC_Timer>().text);
            Assert.Equal(channel, P.PlayerUI.xui.GetChildByType<XUiC_Timer>().duration);
            // The channel turns the screen grey (1) and the finish sets it back to 0.
            Assert.Equal(1f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));

            FramesWhile(() => Windows.IsWindowOpen("timer"));
            Assert.True(Host.World.GetBlock(BlockPos).isair);
            // The entry was removed before the pickup, so finishing the channel created the vault
            // and put the block in its first slot.
            Bag vault = Vaults[P.entityId];
            Assert.Equal("cobblestoneShapes", vault.GetSlots()[0].itemValue.ItemClass.Name);
            Assert.Equal(0f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));
            // every second of the channel wears each sphere; the one that ran out breaks off the bracelet
            Assert.Equal(channel, fresh.UseTimes);
            Assert.True(bracelet.GetModification(1).IsEmpty());
            Assert.Equal("itembreak", Audio.Manager.Played.Last());
        });

        [Fact]
        public void ThePickupRefusesWhatItCannotTake() => Restoring(() =>
        {
            NecromancyValue.Level = 10;
            // A 1x1 vault has a single slot, which one stack fills, as the full-vault case below
            // uses.
            Vaults[P.entityId] = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            void Refused(string _said)
            {
                Release(0);
                Assert.Equal(_said, GameManager.Tooltips.Last());
                // Every refusal plays the denied sound and starts no timer, so nothing is
                // channelled or worn.
                Assert.Equal("ui_denied", GameManager.TooltipSounds.Last());
                Assert.False(Windows.IsWindowOpen("timer"));
            }
            Hold(Bracelet);
            AimAtBlock();
            Refused("The bracelet needs a blood sphere.");
            Hold(Bracelet, Sphere(0f));
            // the player looks up at the sky
            P.SetRotation(new Vector3(-60f, 0f, 0f));
            // A frame is needed for the new rotation to change what the player is looking at.
            Host.Frame();
            Refused("No block in sight.");
            // looking down 60 degrees: the ground before the feet, not the player's body; bedrock there cannot be destroyed
            Vector3i ground = World.worldToBlockPos(P.position + new Vector3(0f, -0.5f, 0.9f));
            BlockValue stone = Host.World.GetBlock(ground);
            Host.World.SetBlockRPC(ground, Block.GetBlockValue("terrBedrock"));
            P.SetRotation(new Vector3(60f, 0f, 0f));
            Host.Frame();
            try
            {
                Refused("This block cannot be moved.");
            }
            finally
            {
                Host.World.SetBlockRPC(ground, stone);
            }
            AimAtBlock(10);
            Refused("Repair this block before picking it up.");
            AimAtBlock();
            // A one-block trader area around the target is enough for the pickup to be refused.
            Host.World.TraderAreas.Add(new TraderArea(BlockPos, new Vector3i(1, 1, 1)));
            try
            {
                Refused("Not within a trader's grounds.");
            }
            finally
            {
                Host.World.TraderAreas.Clear();
            }
            // at necromancy 7 the vault has no whole slot yet: a bed is refused before any channel and stays
            NecromancyValue.Level = 7;
            Host.World.SetBlockRPC(BlockPos, Block.GetBlockValue("bedMadeNoFrame"));
            Host.Frame();
            Refused("Your necromancy is too weak to open the vault.");
            Assert.Equal("bedMadeNoFrame", Host.World.GetBlock(BlockPos).Block.GetBlockName());
            NecromancyValue.Level = 10;
            AimAtBlock();
            // With the single slot now taken, the pickup is refused and the block stays.
            Vaults[P.entityId].AddItem(new ItemStack(ItemClass.GetItem("cobblestoneShapes"), 1));
            Refused("The vault is full.");
            Assert.False(Host.World.GetBlock(BlockPos).isair);
        });

        [Fact]
        public void APowerAttackCancelsThePickupAndOpensTheVault() => Restoring(() =>
        {
            NecromancyValue.Level = 10;
            Vaults[P.entityId] = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            Hold(Bracelet, Sphere(0f));
            AimAtBlock();
            Release(0);
            Assert.True(Windows.IsWindowOpen("timer"));

            int opened = Logged("opened vault");
            // Pressing secondary for one frame acts as a power attack during the channel: the
            // timer closes, the grey effect ends and the vault opens instead.
            P.playerInput.Secondary.WasPressed = true;
            Host.Frame();
            P.playerInput.Secondary.WasPressed = false;
            Assert.False(Windows.IsWindowOpen("timer"));
            Assert.True(Windows.IsWindowOpen("bagStorage"));
            Assert.Equal(0f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));
            Assert.False(Host.World.GetBlock(BlockPos).isair);
            // the release of that power attack does not open the vault a second time
            Release(1);
            Assert.Equal(opened + 1, Logged("opened vault"));
            Release(1);
            Assert.Equal(opened + 2, Logged("opened vault"));
        });

        [Fact]
        public void APlacedBoxHoldsWhatThePlayerMovesInAndGoesIntoTheVaultOnlyEmpty() => Restoring(() =>
        {
            NecromancyValue.Level = 10;
            Vaults[P.entityId] = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            ItemValue bone = ItemClass.GetItem("resourceBone"), coal = ItemClass.GetItem("resourceCoal");
            // The backpack holds exactly these two stacks, so Move All empties it into the box.
            P.bag.SetSlots(new[] { new ItemStack(bone, 3), new ItemStack(coal, 2) });
            // the player places a box and opens it with E; the backpack's Move All puts its bones and coal in it
            Host.World.SetBlockRPC(BlockPos, Block.GetBlockValue("cntCardboardBox"));
            Game.LookAt(new Vector3(BlockPos.x, BlockPos.y + 0.5f, BlockPos.z + 0.5f));
            Game.Interact();
            Assert.True(Windows.IsWindowOpen("looting"));
            P.PlayerUI.xui.GetChildByType<XUiC_BackpackWindow>().GetChildByType<XUiC_ContainerStandardControls>().MoveAll();
            Assert.True(P.bag.IsEmpty());
            // the vault will not take the box while it holds them
            Windows.Close("looting");
            Hold(Bracelet, Sphere(0f));
            Release(0);
            // A container that still holds items is refused with this tooltip before any channel
            // starts.
            Assert.Equal("Empty it before picking it up.", GameManager.Tooltips.Last());
            // Take All brings them back, and the empty box goes into the vault
            Game.Interact();
            // Take All moves the box's contents back into the backpack, leaving the box empty for
            // the pickup.
            P.PlayerUI.xui.GetChildByType<XUiC_LootWindow>().GetChildByType<XUiC_ContainerStandardControls>().MoveAll();
            Assert.Equal(3, P.bag.GetItemCount(bone));
            Assert.Equal(2, P.bag.GetItemCount(coal));
            Windows.Close("looting");
            Release(0);
            FramesWhile(() => Windows.IsWindowOpen("timer"));
            Assert.Equal("cntCardboardBox", Vaults[P.entityId].GetSlots()[0].itemValue.ItemClass.Name);
        });

        [Fact]
        public void TheVaultIsSavedWithThePlayerAndKeptUnreadWhenItMustNotBeRead() => Restoring(() =>
        {
            NecromancyValue.Level = 10;
            // Kill count, level and progress agree: 200 kills at twenty per level gives level 10
            // with 0 progress, so loading does not convert them.
            P.Buffs.CVars["necroZombieKillsCVar"] = 200f;
            P.Buffs.CVars["necroNecromancyLevelCVar"] = 10f;
            P.Buffs.CVars["necroNecromancyProgressCVar"] = 0f;
            Bag vault = new Bag(new Vector2i(1, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            vault.AddItem(new ItemStack(ItemClass.GetItem("cobblestoneShapes"), 1));
            Vaults[P.entityId] = vault;
            byte[] saved = Save();

            Vaults.Clear();
            SpatialVaultPersistence.LastLoadedVault = null;
            Load(saved);
            Bag loaded = Vaults[P.entityId];
            // The loaded vault is a new Bag built from the saved bytes, not the object that was
            // saved.
            Assert.NotSame(vault, loaded);
            Assert.Equal("cobblestoneShapes", loaded.GetSlots()[0].itemValue.ItemClass.Name);

            // FORCE_VAULT_UNREAD (as an unsupported game version): the vault stays sealed and its bytes are saved unchanged
            string force = Path.Combine(ModEntry.Instance.Path, "FORCE_VAULT_UNREAD");
            // Only the file's presence matters; it is empty and is deleted right after the load.
            File.WriteAllText(force, "");
            try
            {
                Load(saved);
            }
            finally
            {
                File.Delete(force);
            }
            Assert.True(SpatialVaultPersistence.IsLocked(P));
            Hold(Bracelet);
            Release(1);
            Assert.Equal("The vault was saved by another game version and stays sealed.", GameManager.Tooltips.Last());
            Assert.False(Windows.IsWindowOpen("bagStorage"));
            // A sealed vault's bytes are written back unchanged, so saving gives a byte-identical
            // copy of what was loaded.
            Assert.Equal(saved, Save());

            // read again without the file, the vault is back
            Load(saved);
            Assert.False(SpatialVaultPersistence.IsLocked(P));
            Assert.Equal(1, Vaults[P.entityId].GetUsedSlotCount());

            // the host, with no vault, reads another player's file with one: the host's save stays without a vault
            Vaults.Remove(P.entityId);
            SpatialVaultPersistence.LastLoadedVault = null;
            byte[] other = (byte[])saved.Clone();
            // Writes the player's id plus one into the four bytes at offset 4 of a copy, which
            // makes the copy read as another player's save.
            BitConverter.GetBytes(P.entityId + 1).CopyTo(other, 4);
            Host.ReadPlayer(other);
            // With LastLoadedVault cleared just before, a vault picked up from the other file
            // would show up here if it leaked into the host's own save.
            Load(Save());
            Assert.False(Vaults.ContainsKey(P.entityId));
        });

        [Fact]
        public void PortalStonesChannelThenTakeThePlayerHomeOrToTheEnd() => Restoring(() =>
        {
            P.PersistentPlayerData.HasBedrollPos = true;
            // Home is this bedroll position; with no bedroll the stone only shows a tooltip, as
            // the next test shows.
            P.PersistentPlayerData.BedrollPos = new Vector3i(10, 50, 20);
            Hold("thrownStonePortalBlue");
            Release(0);
            Assert.Equal("swoosh", Audio.Manager.Played.Last());
            Assert.True(P.Buffs.HasBuff("buffNecroPortalChannel"));
            // the channel's glow: the radiated particles, wide and teal
            Transform Glow() => P.emodel.meshTransform.Find("Ptl_RadiatedParticlesOnMesh");
            // Glow is looked up again on each call, so after the channel it returns null once the
            // particle object is gone.
            Assert.Equal(0.9f, Glow().localScale.x, 3);
            Assert.Equal(0.85f, Glow().GetComponent<ParticleSystem>().main.startColor.color.g, 3);
            Assert.Equal(1f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));
            Assert.Equal("Opening the way home...", P.PlayerUI.xui.GetChildByType<XUiC_Timer>().text);
            FramesWhile(() => Windows.IsWindowOpen("timer"));
            // The player lands at the centre of the bedroll block and one block above it: (10, 50,
            // 20) becomes (10.5, 51, 20.5).
            Assert.Equal(new Vector3(10.5f, 51f, 20.5f), P.position);
            Assert.Equal("spawnInStinger", Audio.Manager.Played.Last());
            Assert.False(P.Buffs.HasBuff("buffNecroPortalChannel"));
            Assert.Null(Glow());
            Assert.Equal(0f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));

            Hold("thrownStonePortalBlack");
            Release(0);
            FramesWhile(() => Windows.IsWindowOpen("timer"));
            XUiC_MessageBoxWindowGroup box = XUiC_MessageBoxWindowGroup.Get(P.PlayerUI.xui);
            Assert.True(Windows.IsWindowOpen("messageBox"));
            Assert.Equal("The Black Portal", box.Title);
            box.buttons[0].Press();
            // Accepting the Black Portal pauses the game for the final slides; frames step until
            // it unpauses, and three slides are logged.
            Assert.True(GameManager.Instance.IsPaused());
            FramesWhile(() => GameManager.Instance.IsPaused());
            Assert.Equal(3, Logged("FinalSlides: slide "));
        });

        [Fact]
        public void WithoutABedrollOrWithANoThePortalStoneDoesNothing() => Restoring(() =>
        {
            Vector3 at = P.position;
            Hold("thrownStonePortalBlue");
            Release(0);
            FramesWhile(() => Windows.IsWindowOpen("timer"));
            Assert.Equal("You have no bedroll to return to.", GameManager.Tooltips.Last());
            Assert.Equal(at, P.position);

            Hold("thrownStonePortalBlack");
            Release(0);
            FramesWhile(() => Windows.IsWindowOpen("timer"));
            int begun = Logged("FinalSlides: begin");
            // Button 2 declines: the box closes and the slides never begin, so the begin count
            // stays the same and the game is not paused.
            XUiC_MessageBoxWindowGroup.Get(P.PlayerUI.xui).buttons[2].Press();
            Assert.False(Windows.IsWindowOpen("messageBox"));
            Assert.Equal(begun, Logged("FinalSlides: begin"));
            Assert.False(GameManager.Instance.IsPaused());
        });

        [Fact]
        public void APowerAttackCancelsThePortalChannel() => Restoring(() =>
        {
            P.PersistentPlayerData.HasBedrollPos = true;
            P.PersistentPlayerData.BedrollPos = new Vector3i(10, 50, 20);
            Vector3 at = P.position;
            Hold("thrownStonePortalBlue");
            Release(0);
            P.playerInput.Secondary.WasPressed = true;
            Host.Frame();
            P.playerInput.Secondary.WasPressed = false;
            Assert.False(Windows.IsWindowOpen("timer"));
            Assert.False(P.Buffs.HasBuff("buffNecroPortalChannel"));
            Assert.Equal(0f, P.ScreenEffectManager.GetScreenEffect("Greyscale"));
            // 400 frames pass with no timer open, and the position stays the same, so the
            // cancelled channel does not teleport later.
            FramesWhile(() => true, 400);
            Assert.Equal(at, P.position);
        });

        private static EntityAlive Spawn(string _class)
        {
            // Spawns two units along world forward from the player, not the player's facing, with
            // zero rotation.
            EntityAlive e = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString(_class), P.position + Vector3.forward * 2f, Vector3.zero);
            Host.World.SpawnEntityInWorld(e);
            return e;
        }

        private static void KillByPlayer(EntityAlive _e)
        {
            // Damage of 100000 from the player's entity id kills the entity and credits the
            // player; removing it with reason Killed is the step the kill counter is checked
            // after.
            _e.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Slashing, P.entityId), 100000, false, 1f);
            Host.World.RemoveEntity(_e.entityId, EnumRemoveEntityReason.Killed);
        }

        [Fact]
        public void EveryTwentyZombieKillsGiveANecromancyLevel() => Restoring(() =>
        {
            NecromancyValue.Level = 0;
            // At 39 kills one more zombie gives 40, which is level 40 / 20 = 2 with progress 40 -
            // 2 * 20 = 0, as asserted below.
            P.SetCVar("necroZombieKillsCVar", 39f);
            int notes = P.PlayerUI.xui.CollectedItemList.CraftingSkillNotifications.Count, xp = P.killXP;
            // the player knifes a zombie: four swings of 25 kill it, it drops its bag at its body and gives its experience
            EntityAlive joe = Spawn("zombieJoe");
            P.inventory.SetItem(9, new ItemStack(ItemClass.GetItem("necroWpnBladeNecroKnife"), 1));
            P.inventory.SetHoldingItemIdx(9);
            for (int swing = 0; swing < 4; swing++)
            {
                Game.LookAt(joe.getChestPosition());
                P.inventory.holdingItem.ExecuteAction(0, P.inventory.holdingItemData, false);
                // Each swing gets 18 frames before the player aims again and swings once more.
                for (int i = 0; i < 18; i++) Host.Frame();
            }
            Assert.True(joe.IsDead());
            // The loot sack is expected exactly half a unit above the body's position, and
            // Single() requires just one sack there.
            EntityLootContainer sack = Host.World.Entities.list.OfType<EntityLootContainer>().Single(s => s.position == joe.position + Vector3.up * 0.5f);
            Assert.Equal(2, sack.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            // the body lies down: the player looks at the sack, E opens it, Take All empties it, closed it goes
            P.bag.SetSlots(ItemStack.CreateArray(8));
            Game.LookAt(sack.position + Vector3.up * 0.25f);
            Assert.Equal("Loot Bag", P.moveController.strTextLabelPointingTo);
            Game.Interact();
            P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().containerWindow.standardControls.MoveAll();
            Assert.Equal(2, P.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            Windows.CloseAllOpenModalWindows();
            // Closing the emptied sack removes it from the world.
            Assert.Null(Host.World.GetEntity(sack.entityId));
            Assert.Equal(xp + 100, P.killXP);
            Host.World.RemoveEntity(joe.entityId, EnumRemoveEntityReason.Killed);
            // The kill counts when the body is removed with reason Killed, not when the sack
            // closes.
            Assert.Equal(40f, P.GetCVar("necroZombieKillsCVar"));
            Assert.Equal(2, NecromancyValue.Level);
            Assert.Equal(2f, P.GetCVar("necroNecromancyLevelCVar"));
            Assert.Equal(0f, P.GetCVar("necroNecromancyProgressCVar"));
            // Reaching a new level adds exactly one crafting skill notification.
            Assert.Equal(notes + 1, P.PlayerUI.xui.CollectedItemList.CraftingSkillNotifications.Count);
        });

        [Fact]
        public void OnlyUnpossessedZombieKillsCountAndOldSavesAreConverted() => Restoring(() =>
        {
            NecromancyValue.Level = 0;
            P.SetCVar("necroZombieKillsCVar", 5f);
            KillByPlayer(Spawn("animalChicken"));
            EntityAlive body = Spawn("zombieArlene");
            Assert.True(Possession.Enter(P, body));
            KillByPlayer(body);
            Possession.Exit("test");
            // Neither the chicken nor the possessed zombie adds to the counter, so it stays at 5.
            Assert.Equal(5f, P.GetCVar("necroZombieKillsCVar"));

            // a save from before the counter: level 50, no kills -> the kills are taken from the level
            P.Buffs.CVars.Remove("necroZombieKillsCVar");
            NecromancyValue.Level = 50;
            // Saving and loading runs the conversion: with no kill cvar, level 50 gives 50 kills,
            // which is level 50 / 20 = 2 with progress 50 - 40 = 10.
            Load(Save());
            Assert.Equal(50f, P.GetCVar("necroZombieKillsCVar"));
            Assert.Equal(2, NecromancyValue.Level);
            Assert.Equal(10f, P.GetCVar("necroNecromancyProgressCVar"));
        });
    }
}
