/*
 * Tests the mod's hand gestures, held items and blocks by driving the one shared game of
 * Tests.Game frame by frame through Host. The private helpers set each scene up. Hold puts an item
 * into toolbelt slot 8 and returns the slot held before, which Unhold gives back. Wheel opens the
 * held hand's radial and picks an entry, and Press runs the primary action. Zombie and LookAhead
 * put a zombie straight in the player's sight, and Rig hangs an arm chain on the player's model.
 * The player, world, clock and asset table carry over between tests, so most tests end by putting
 * back what they changed.
 */
using System.Linq;
using Example;
using NecromancerTome;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HandsTests
    {
        /// <summary>
        /// Runs _n host frames in a row, for effects that take time to show, such as a fleeing
        /// zombie moving away.
        /// </summary>
        private static void Frames(int _n)
        {
            for (int i = 0; i < _n; i++) Host.Frame();
        }

        // Takes the item of the toolbelt's slot 8 in hand; returns the slot held before.
        private static int Hold(string _item)
        {
            // Whatever slot 8 held before is overwritten and not kept. Only the held index is
            // returned, so Unhold empties slot 8 rather than restoring an earlier item there.
            EntityPlayerLocal p = Game.Player;
            int held = p.inventory.holdingItemIdx;
            p.inventory.SetItem(8, new ItemStack(ItemClass.GetItem(_item), 1));
            p.inventory.SetHoldingItemIdx(8);
            return held;
        }

        /// <summary>
        /// Pairs with Hold: it clears slot 8 whatever is in it, then reselects the slot index Hold
        /// returned.
        /// </summary>
        private static void Unhold(int _held)
        {
            Game.Player.inventory.SetItem(8, null);
            Game.Player.inventory.SetHoldingItemIdx(_held);
        }

        // The gesture wheel of the held bare hand; picks the entry.
        private static XUiC_Radial Wheel(int _pick)
        {
            EntityPlayerLocal p = Game.Player;
            // The hand's first action is the one asked for the gesture radial, and the assertion
            // ends the test here if it offers none.
            ItemAction hand = p.inventory.holdingItem.Actions[0];
            Assert.True(hand.HasRadial());
            // A fresh radial is built on the player's xui on each call and filled by the action
            // itself. CommandHandler then runs _pick as if the player had chosen it, and the tests
            // let a frame pass after Wheel before they check its effect.
            var radial = new XUiC_Radial();
            radial.SetXui(p.PlayerUI.xui, null);
            hand.SetupRadial(radial, p);
            radial.CommandHandler(radial, _pick, radial.Context);
            return radial;
        }

        // A press of the primary action with what is in hand, as the game runs it.
        private static void Press()
        {
            // Action 0 is run first with false and then with true on the same inventory data. The
            // knife test below shows that the false call alone starts an attack.
            ItemInventoryData data = Game.Player.inventory.holdingItemData;
            data.item.ExecuteAction(0, data, false);
            data.item.ExecuteAction(0, data, true);
        }

        private static EntityZombie Zombie(float _ahead)
        {
            EntityPlayerLocal p = Game.Player;
            // Spawns a zombieBoe _ahead metres along world +z from the player's position. Once
            // LookAhead has turned the player to +z, the zombie stands straight in the crosshair.
            var z = (EntityZombie)EntityFactory.CreateEntity(EntityClass.FromString("zombieBoe"), p.position + Vector3.forward * _ahead, Vector3.zero);
            Host.World.SpawnEntityInWorld(z);
            return z;
        }

        // The player looks ahead (+z).
        private static void LookAhead()
        {
            // Zero rotation faces world +z, the axis Zombie spawns along, and a frame passes
            // before anything is aimed.
            Game.Player.SetRotation(Vector3.zero);
            Host.Frame();
        }

        // The first-person arms rig of the player's model: Hips/RightArm/RightForeArm/RightHand; returns the hand.
        private static Transform Rig()
        {
            var rig = new GameObject("baseRigFP");
            Transform bone = rig.transform;
            // Each bone is parented to the previous one with its local values kept. The chain is
            // root, Hips, RightArm, RightForeArm, RightHand: five transforms in all, the count
            // necrobones reports below.
            foreach (string name in new[] { "Hips", "RightArm", "RightForeArm", "RightHand" })
            {
                var b = new GameObject(name).transform;
                b.SetParent(bone, false);
                bone = b;
            }
            ((EModelSDCS)Game.Player.emodel).baseRigFP = rig;
            // The root goes into the player's model as baseRigFP, where the hand commands and
            // poses look for it; bone ends on RightHand, which is returned.
            return bone;
        }

        private static void Unrig()
        {
            var model = (EModelSDCS)Game.Player.emodel;
            // Destroyed and cleared so that a later test starts with no rig; the first command
            // test expects none at its start.
            Object.Destroy(model.baseRigFP);
            model.baseRigFP = null;
        }

        [Fact]
        public void TheHandCommandsShowThePoseBonesAndMoveTheHeldModel()
        {
            Game.Start();
            // This runs before Rig, with no baseRigFP set, so the command reports the missing rig.
            Assert.Contains("риг рук от первого лица не найден", Game.Run("necrobones"));
            Transform hand = Rig();
            string bones = Game.Run("necrobones");
            Assert.Contains("костей рук: 5", bones);
            Assert.Contains("necrobones:         RightHand  пов.", bones);

            // necropose sets a bone, shows it, prints it as code, and knows no bone that is not there
            Assert.Contains("RightHand = 10 20 30", Game.Run("necropose RightHand 10 20 30"));
            // necropose takes Euler angles in degrees and writes them into RightHand's
            // localRotation.
            Assert.Equal(Quaternion.Euler(10f, 20f, 30f), hand.localRotation);
            Assert.Contains("RightHand = 10 20 30 (задана)", Game.Run("necropose show RightHand"));
            Assert.Contains("Overrides[\"RightHand\"] = new Vector3(10f, 20f, 30f);", Game.Run("necropose save"));
            Assert.Contains("нет кости Tail", Game.Run("necropose Tail 1 2 3"));
            Assert.Contains("on|off|clear", Game.Run("necropose dance"));
            // The pose is cleared and switched off before Unrig so that nothing set here carries
            // into later tests.
            Game.Run("necropose clear");
            Game.Run("necropose off");
            Unrig();

            // necroheld moves the held item's model (the knife's art, not here) from its own seat and puts it back
            var model = new GameObject("heldItem");
            // The knife's art becomes a root with one child named mesh, seated at (0.1, 0, 0).
            // Registered under the knife's MeshFile, it is the model that holding the knife
            // builds, and its child is then found under holdingItemTransform.
            new GameObject("mesh").transform.SetParent(model.transform, false);
            model.transform.GetChild(0).localPosition = new Vector3(0.1f, 0f, 0f);
            string art = ItemClass.GetItemClass("necroWpnBladeNecroKnife").MeshFile;
            DataLoader.assets[art] = model;
            int held = Hold("necroWpnBladeNecroKnife");
            Transform mesh = Game.Player.inventory.holdingItemTransform.Find("mesh");
            Game.Run("necroheld pos 1 2 3");
            // pos is in centimetres added to the seat: 1 2 3 gives (0.1 + 0.01, 0 + 0.02, 0 +
            // 0.03) = (0.11, 0.02, 0.03).
            Assert.True((new Vector3(0.11f, 0.02f, 0.03f) - mesh.localPosition).magnitude < 1e-5f);
            Assert.Contains("масштаб 2", Game.Run("necroheld scale 2"));
            // Scale 2 doubles the seat but not the offset: (0.2, 0, 0) + (0.01, 0.02, 0.03) =
            // (0.21, 0.02, 0.03).
            Assert.True((new Vector3(0.21f, 0.02f, 0.03f) - mesh.localPosition).magnitude < 1e-5f);
            // A negative scale is refused, and the reply is the usage text.
            Assert.Contains("rot x y z", Game.Run("necroheld scale -1"));
            Assert.Contains("посадка сброшена", Game.Run("necroheld off"));
            // off puts the mesh back on its own seat of (0.1, 0, 0).
            Assert.True((new Vector3(0.1f, 0f, 0f) - mesh.localPosition).magnitude < 1e-5f);
            Unhold(held);
            // The asset entry is removed so that later holds of the knife do not build this model.
            DataLoader.assets.Remove(art);
            Object.Destroy(model);
        }

        [Fact]
        public void TheBareHandDeniesAZombieAndPossessesAnother()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            int held = Hold("meleeHandPlayer");
            LookAhead();
            Transform bone = Rig();
            EntityZombie zombie = Zombie(6f);
            // Two frames let the zombie take the player as its attack target, the state the deny
            // gesture has to undo.
            Frames(2);
            Assert.Same(p, zombie.GetAttackTarget());

            // the wheel: open hand, deny, pif-paf; deny takes the hand into its pose
            XUiC_Radial wheel = Wheel(HandHolds.Deny);
            // The wheel lists its three gestures in this order, and Deny is the one picked.
            Assert.Equal(new[] { "Open hand", "Deny", "Pif-paf" }, wheel.Entries.Select(e => e.SelectionText));
            Host.Frame();
            // After a frame the deny pose has turned RightHand 45 degrees about x.
            Assert.Equal(Quaternion.Euler(45f, 0f, 0f), bone.localRotation);
            // a zombie in sight turns the crosshair the HUD drew red
            Assert.Equal(new Color(1f, 0.15f, 0.1f), p.crosshairColor);
            // the jab: the zombie forgets the player and runs
            Host.Seen();
            // Seen is read once and its result dropped, so the check after Press sees only what
            // the jab caused.
            Press();
            Assert.Contains("sound: snakeattack", Host.Seen());
            // The jab clears the zombie's attack target, and the log names the zombie by its id.
            Assert.Null(zombie.GetAttackTarget());
            Assert.Contains(Debug.Logged, l => l.Contains("зомби " + zombie.entityId + " отрицание - бежит"));
            // it runs away from the player
            float z = zombie.position.z;
            // Sixty frames move the zombie more than 4 m further along +z, away from the player,
            // who stands at lower z.
            Frames(60);
            Assert.True(zombie.position.z > z + 4f);

            // pif-paf at it: the player's spirit takes the zombie
            Wheel(HandHolds.PifPaf);
            // Pif-paf is picked the same way, and a frame passes before the press.
            Host.Frame();
            Press();
            // Five frames pass before the possession is checked. The body taken is the same zombie
            // that was just denied.
            Frames(5);
            Assert.True(Possession.Active);
            Assert.Same(zombie, Possession.Body);
            Assert.Contains("sound: lockpick_success", Host.Seen());
            // Exit ends the possession so that it does not carry into later steps or tests.
            Possession.Exit("test");

            // The gesture choice is a static field, so it is reset by hand here. Unrig, the
            // zombie's removal and Unhold follow.
            HandHolds.Hold = HandHolds.None;
            Host.Frame();
            Unrig();
            Host.World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
            Unhold(held);
        }

        [Fact]
        public void AGestureWithoutItsTargetOrInTheBloodTideDoesNothing()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            int held = Hold("meleeHandPlayer");
            LookAhead();
            // The clock is saved because the test moves it into the blood tide and gives it back
            // at the end.
            ulong time = Host.World.worldTime;

            // pif-paf with no zombie in sight: glass breaks, no possession, a plain crosshair
            Wheel(HandHolds.PifPaf);
            Frames(20);
            Assert.Equal(EntityPlayerLocal.crosshairColors[0], p.crosshairColor);
            Host.Seen();
            Press();
            Frames(5);
            Assert.False(Possession.Active);
            Assert.Contains("sound: glassdestroy", Host.Seen());
            Assert.Contains(Debug.Logged, l => l.Contains("пиф-паф - в прицеле нет зомби"));

            // the blood tide: deny only reminds of the tide, the zombie keeps its prey
            EntityZombie zombie = Zombie(6f);
            // The knife test sets this same clock value for the blood tide. The zombie is spawned
            // first, and the frames below let it take the player as prey.
            Host.World.worldTime = 6 * 24000 + 22000;
            Wheel(HandHolds.Deny);
            Frames(20);
            Assert.Same(p, zombie.GetAttackTarget());
            Press();
            Assert.Contains("tooltip: " + Localization.Get("necroBloodTide"), Host.Seen());
            Assert.Same(p, zombie.GetAttackTarget());
            // The zombie's AI tasks are checked as well: no NecroFleeSnakeTask was added.
            Assert.Null(zombie.aiManager.tasks.GetTask<NecroFleeSnakeTask>());
            // with something else in hand the gesture is off
            Unhold(held);
            Host.Frame();
            Assert.Equal(EntityPlayerLocal.crosshairColors[0], p.crosshairColor);

            Host.World.worldTime = time;
            HandHolds.Hold = HandHolds.None;
            Frames(20);
            Host.World.RemoveEntity(zombie.entityId, EnumRemoveEntityReason.Killed);
        }

        [Fact]
        public void TheKnifesPowerAttackNeedsHealth()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            int held = Hold("necroWpnBladeNecroKnife");
            // Health and clock are saved because the test sets both and restores them at the end.
            int health = p.Health;
            ulong time = Host.World.worldTime;
            // which attack the press started: the power attack (1) or a plain one (0)
            int Power()
            {
                ItemInventoryData data = p.inventory.holdingItemData;
                data.item.ExecuteAction(1, data, false);
                int started = data.actionData.FindIndex(a => ((ItemActionMelee.InventoryDataMelee)a).bAttackStarted);
                data.actionData.ForEach(a => ((ItemActionMelee.InventoryDataMelee)a).bAttackStarted = false);
                return started;
            }
            // Seen is emptied so that the exact list checked after the refused power attack holds
            // only the tooltip and the sound.
            Host.Seen();

            // 21 health starts the power attack and 20 does not, so without mods it needs more
            // than 20.
            p.Health = 21;
            Assert.Equal(1, Power());
            p.Health = 20;
            Assert.Equal(0, Power());
            Assert.Equal(new[] { "tooltip: Too little health for the knife's power attack", "sound: itembreak" }, Host.Seen());
            // the storm mod costs 40; in the blood tide half of it
            p.inventory.holdingItemData.itemValue.modifications = new[] { ItemClass.GetItem("necroModKnifeDeadStorm") };
            // 30 is below the full cost of 40 but above the halved 20. The same health fails here
            // and passes once the clock is in the tide.
            p.Health = 30;
            Assert.Equal(0, Power());
            Host.World.worldTime = 6 * 24000 + 22000;
            // A frame goes by after the clock moves, before the next try.
            Host.Frame();
            Assert.Equal(1, Power());

            Host.World.worldTime = time;
            Frames(20);
            p.Health = health;
            Unhold(held);
        }

        [Fact]
        public void BedsCoolersAndBoxesCanBeTaken()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            // All three checks use this one cell, and the test leaves it as air at the end.
            var at = new Vector3i(95, 60, 95);
            // Lists the texts of the activation commands the block offers the player at that cell.
            string[] Commands(Block _block, BlockValue _bv) => _block.GetBlockActivationCommands(Host.World, _bv, at, p).Select(c => c.text).ToArray();

            // a bed: "take" puts it into the backpack
            BlockValue bed = Block.GetBlockValue("bedMadeNoFrame");
            Host.World.SetBlock(at, bed);
            Assert.True(bed.Block.HasBlockActivationCommands(Host.World, bed, at, p));
            Assert.Equal(new[] { "take" }, Commands(bed.Block, bed));
            // Taking turns the cell to air and puts one bed item into the backpack. DecItem
            // returning 1 shows the item was there and also takes it out again.
            Assert.True(bed.Block.OnBlockActivated("take", Host.World, at, bed, p));
            Assert.True(Host.World.GetBlock(at).isair);
            ItemValue bedItem = ItemClass.GetItem("bedMadeNoFrame");
            Assert.Equal(1, p.bag.DecItem(bedItem, 1));
            Assert.Contains(Debug.Logged, l => l.Contains("take activated on bedMadeNoFrame at"));

            // a box is a container block: its own commands and "take"
            BlockValue box = Block.GetBlockValue("cntCardboardBox");
            Host.World.SetBlock(at, box);
            // A box keeps its own Search command, and take comes after it.
            Assert.Equal(new[] { "Search", "take" }, Commands(box.Block, box));
            Assert.True(box.Block.OnBlockActivated("take", Host.World, at, box, p));
            Assert.True(Host.World.GetBlock(at).isair);
            Assert.Equal(1, p.bag.DecItem(ItemClass.GetItem("cntCardboardBox"), 1));

            // another block has no "take", and another command on a bed is the bed's own
            BlockValue urn = Block.GetBlockValue("woodFrameBlock");
            // A block of neither kind offers no commands at all.
            Assert.False(urn.Block.HasBlockActivationCommands(Host.World, urn, at, p));
            Assert.Empty(Commands(urn.Block, urn));
            Host.World.SetBlock(at, bed);
            // A bed command other than take is left to the bed itself. Here it returns false, and
            // the block stays in place.
            Assert.False(bed.Block.OnBlockActivated("sleep", Host.World, at, bed, p));
            Assert.False(Host.World.GetBlock(at).isair);
            Host.World.SetBlock(at, BlockValue.Air);
        }

        [Fact]
        public void TheBlockAtlasIsReportedAfterTheTexturesReloadAtMostFourTimes()
        {
            Game.Start();
            // the game loaded its block textures when it started: the first report; the world loaded its paint table
            // (GameData's paints 1, 2 and 4) and reloaded them: the second counts the slots
            Assert.Contains(Debug.Logged, l => l.Contains("BlockAtlasProbe #1: opaque block atlas") && l.Contains("uvMapping entries: 0") && l.Contains("paint table: not built yet"));
            Assert.Contains(Debug.Logged, l => l.Contains("BlockAtlasProbe #2: opaque block atlas") && l.Contains("paint slots: 3 used, 2 free, 5 total"));
            // The game's mesh descriptions are saved and swapped for a single opaque one. It has
            // three uvMapping entries, a 512x512 diffuse array of four RGBA32 slices and no normal
            // array, and the report below echoes these values.
            MeshDescription[] meshes = MeshDescription.meshes;
            var opaque = new MeshDescription { textureAtlas = new TextureAtlasBlocks { uvMapping = new UVRectTiling[3], diffuseTexture = new Texture2DArray(512, 512, 4, TextureFormat.RGBA32, true) } };
            MeshDescription.meshes = new[] { opaque };

            opaque.ReloadTextureArrays();
            string report = Debug.Logged.Last();
            Assert.Contains("opaque block atlas", report);
            Assert.Contains("uvMapping entries: 3", report);
            Assert.Contains("diffuse : 512x512 slices=4 format=RGBA32", report);
            Assert.Contains("normal  : null", report);
            for (int i = 0; i < 5; i++) opaque.ReloadTextureArrays();
            // The count covers the whole run's log. Two start-up reports plus the one above make
            // three, so four means the five further reloads add exactly one report.
            Assert.Equal(4, Debug.Logged.Count(l => l.Contains("BlockAtlasProbe #")));

            // The saved descriptions are put back for the other tests.
            MeshDescription.meshes = meshes;
        }

        [Fact]
        public void TheBansheeBookCallsAHordeOfFive()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            int held = Hold("bookBanshee");
            // The stack is raised to three so that reading can be seen to use up one book.
            p.inventory.GetItem(8).count = 3;
            // The living entities are copied first, so the new ones can be picked out with Except
            // afterwards.
            var before = Host.World.EntityAlives.ToList();
            Host.Seen();

            // one book of the stack is read
            ItemInventoryData data = p.inventory.holdingItemData;
            // A single call with true reads one book.
            data.item.ExecuteAction(0, data, true);
            Assert.Equal(2, p.inventory.GetItem(8).count);
            Assert.Contains("sound: zombiefemalescoutalert", Host.Seen());
            EntityAlive[] horde = Host.World.EntityAlives.Except(before).ToArray();
            Assert.Equal(5, horde.Length);
            Assert.All(horde, z =>
            {
                Assert.IsType<EntityZombie>(z);
                // Distance is measured on the ground plane only (x and z), so height does not
                // count toward the 14 to 31 m range.
                float d = new Vector2(z.position.x - p.position.x, z.position.z - p.position.z).magnitude;
                Assert.InRange(d, 14f, 31f);
            });

            // The horde is removed so it does not join later tests.
            foreach (EntityAlive z in horde) Host.World.RemoveEntity(z.entityId, EnumRemoveEntityReason.Killed);
            Unhold(held);
        }

        [Fact]
        public void TheSkullDecorIsFittedAndItsWheelSwitchesTheHeldSkull()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            // the centre skull decoration's model as the game loads it, with its skull and collider, and a placed copy
            var prefab = new GameObject("necroSkullDecorCenterPrefab");
            // The prefab has a BoxCollider of the stub's default size of one, and a child skull
            // 0.2 m up whose mesh box is a 0.4 m cube around its centre.
            prefab.AddComponent<BoxCollider>();
            var part = new GameObject("skull");
            part.transform.SetParent(prefab.transform, false);
            part.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f)) };
            // The prefab is registered under its own name, then copied once to serve as the placed
            // block.
            DataLoader.assets[prefab.name] = prefab;
            GameObject block = Object.Instantiate(prefab);
            BoxCollider box = block.GetComponent<BoxCollider>();
            GameObject skull = block.transform.GetChild(0).gameObject;

            // pos is in centimetres: 10 0 0 moves the skull from (0, 0.2, 0) to (0.1, 0.2, 0).
            string said = Game.Run("necroskulldecor center pos 10 0 0");
            Assert.Contains("center: черепов 1, сдвиг (см) 10 0 0", said);
            // The reported box is the skull's 0.4 m cube around its new centre: x 0.1 ± 0.2 gives
            // -0.1 to 0.3, y 0.2 ± 0.2 gives 0 to 0.4, and z gives -0.2 to 0.2.
            Assert.Contains("габарит (м) от -0.1 0 -0.2 до 0.3 0.4 0.2 - в клетке", said);
            Assert.Equal(new Vector3(0.1f, 0.2f, 0f), skull.transform.localPosition);
            // the loaded model is left as it is: a skull placed after the command gets the offset once
            GameObject second = Object.Instantiate(prefab);
            Game.Run("necroskulldecor center pos 10 0 0");
            // The copy made after the command starts at (0, 0.2, 0), and running the command again
            // moves it by 0.1 once, not twice.
            Assert.Equal(new Vector3(0.1f, 0.2f, 0f), second.transform.GetChild(0).localPosition);
            Object.Destroy(second);
            // Scale 3 makes the 0.4 m skull 1.2 m across, which the command reports as leaving the
            // cell.
            Assert.Contains("ВЫЛЕЗАЕТ ИЗ КЛЕТКИ", Game.Run("necroskulldecor center scale 3"));
            // A scale of 0 is refused, and the reply is the usage text.
            Assert.Contains("center|back", Game.Run("necroskulldecor center scale 0"));
            Game.Run("necroskulldecor center off");
            // off returns the skull to its seat. The collider stays at the 0.4 m of the skull's
            // mesh box, not at its first size of one.
            Assert.Equal(new Vector3(0f, 0.2f, 0f), skull.transform.localPosition);
            Assert.Equal(new Vector3(0.4f, 0.4f, 0.4f), box.size);
            Object.Destroy(block);
            DataLoader.assets.Remove(prefab.name);
            Object.Destroy(prefab);

            // the block-shape wheel of the held decoration: leave decoration mode, or centre/back
            int held = Hold("necroSkullDecorCenter");
            // Three decorations are held so the switch can be shown to keep the count.
            p.inventory.GetItem(8).count = 3;
            var wheel = new XUiC_Radial();
            wheel.SetXui(p.PlayerUI.xui, null);
            wheel.SetupBlockShapeData();
            // Command 40 leaves decoration mode, 42 is the back skull and 41 the centre one, so
            // each wheel offers only the shape not held.
            Assert.Equal(new[] { 40, 42 }, wheel.Entries.Select(e => e.CommandIndex));
            Assert.Equal("Skull at the back", wheel.Entries[1].SelectionText);
            wheel.CommandHandler(wheel, 42, wheel.Context);
            Assert.Equal("necroSkullDecorBack", p.inventory.holdingItem.Name);
            Assert.Equal(3, p.inventory.GetItem(8).count);
            wheel.SetupBlockShapeData();
            Assert.Equal(new[] { 40, 41 }, wheel.Entries.Select(e => e.CommandIndex));
            // Picking 40 turns the held decoration back into a plain necroSkull.
            wheel.CommandHandler(wheel, 40, wheel.Context);
            Assert.Equal("necroSkull", p.inventory.holdingItem.Name);
            // a plain skull has no decoration wheel
            wheel.SetupBlockShapeData();
            Assert.Empty(wheel.Entries);
            Unhold(held);
        }

        [Fact]
        public void TheGeoOssuaryTakesOneOfEachOfItsResourcesOnly()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            var at = new Vector3i(102, 60, 100);
            ItemValue coal = ItemClass.GetItem("resourceCoal");
            // the player places the collector, looks at it and presses E: the collector window shows its mod slots
            XUiC_RequiredItemStack Open(string _block)
            {
                // The collector window is closed first so the interaction below has to open it
                // again. Then the block is placed by RPC and aimed at, E is pressed, and the first
                // mod slot of the collector grid is returned.
                p.PlayerUI.windowManager.Close(BlockCollector.WindowName);
                Host.World.SetBlockRPC(at, Block.GetBlockValue(_block));
                Game.LookAt(new Vector3(at.x, at.y + 0.5f, at.z + 0.5f));
                Game.Interact();
                Assert.True(p.PlayerUI.windowManager.IsWindowOpen(BlockCollector.WindowName));
                return (XUiC_RequiredItemStack)p.PlayerUI.xui.GetChildByType<XUiC_DewCollectorModGrid>().itemControllers[0];
            }
            int held = p.inventory.holdingItemIdx;
            // The finally block closes the window, clears the cell and restores the held slot even
            // when an assertion fails.
            try
            {
                // the ossuary's slot takes one coal of two, then neither a bone nor a second coal
                XUiC_RequiredItemStack slot = Open("necroGeoOssuary");
                // Drop returns what the slot did not take. Of two coal, one comes back; the bone
                // and the second coal come back whole.
                Assert.Equal(1, slot.Drop(new ItemStack(coal, 2)).count);
                Assert.Equal(1, slot.Drop(new ItemStack(ItemClass.GetItem("resourceBone"), 1)).count);
                Assert.Equal(1, slot.Drop(new ItemStack(coal, 1)).count);
                Assert.Equal(1, ((TileEntityCollector)Host.World.GetTileEntity(at)).ModSlots[0].count);

                // the dew collector's slot takes both of its filters
                slot = Open("cntDewCollector");
                Assert.True(slot.Drop(new ItemStack(ItemClass.GetItem("modDewCollectorFilter"), 2)).IsEmpty());
                Assert.Equal(1, slot.Drop(new ItemStack(coal, 1)).count);
                // Both filters went into the one slot, so its stack is 2, where the ossuary's slot
                // stopped at one.
                Assert.Equal(2, ((TileEntityCollector)Host.World.GetTileEntity(at)).ModSlots[0].count);

                // the vault will not take the collector with the filters in it
                p.PlayerUI.windowManager.Close(BlockCollector.WindowName);
                // Hold's return is not kept here. The finally block restores the slot saved before
                // the try.
                Hold("braceletSpatialVault");
                // The bracelet gets a blood sphere as its modification, then its primary action
                // runs while the player still looks at the collector.
                p.inventory.holdingItemData.itemValue.modifications = new[] { ItemClass.GetItem("resourceBloodSphere") };
                p.inventory.holdingItem.ExecuteAction(0, p.inventory.holdingItemData, true);
                // The last tooltip asks for the collector to be emptied, and the block stays in
                // place.
                Assert.Equal("Empty it before picking it up.", GameManager.Tooltips.Last());
                Assert.False(Host.World.GetBlock(at).isair);
            }
            finally
            {
                p.PlayerUI.windowManager.Close(BlockCollector.WindowName);
                Host.World.SetBlockRPC(at, BlockValue.Air);
                Unhold(held);
            }
        }
    }
}
