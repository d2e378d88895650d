using System.Linq;
using Example;
using NecromancerTome;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    public class SteedTests
    {
        /// <summary>
        /// An object registered under this asset key in the first test gives the steed's model its
        /// tags and shader.
        /// </summary>
        private const string VanillaPrefab = "@:Entities/Vehicles/VMotorcycle/VMotorcycleP.prefab";

        // A steed the player puts down from its item, held in hand, with these blood mods in its slots and coal in its
        // paint slot from before; the game sets it up on its first frame.
        private static EntityVehicle Steed(params string[] _mods)
        {
            ItemValue item = ItemClass.GetItem("necroBoneSteedPlaceable");
            item.modifications = _mods.Select(m => ItemClass.GetItem(m)).ToArray();
            // The coal in the paint slot is there to be taken off; both tests expect no cosmetic
            // mods once the steed is placed.
            item.CosmeticMods = new[] { ItemClass.GetItem("resourceCoal") };
            int held = Hold(item);
            ItemInventoryData data = Game.Player.inventory.holdingItemData;
            // Action 1 puts the steed down; the emptied slot 8 shows the item was used up.
            data.item.ExecuteAction(1, data, true);
            Assert.Null(Game.Player.inventory.GetItem(8));
            Unhold(held);
            // This relies on the steed just placed being the last vehicle in the entity list.
            return Host.World.Entities.list.OfType<EntityVehicle>().Last();
        }

        /// <summary>
        /// Both the game shader and the bundled one carry an _RMOM texture, so the two differ only
        /// by name.
        /// </summary>
        private static Shader Rmom(string _name)
        {
            var s = new Shader { name = _name };
            s.properties.Add(("_RMOM", ShaderPropertyType.Texture));
            return s;
        }

        private static GameObject Part(Transform _parent, string _name, Shader _shader)
        {
            var go = new GameObject(_name);
            go.transform.SetParent(_parent, false);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(_shader);
            return go;
        }

        [Fact]
        public void TheBoneSteedRunsSilentlyOnTheBloodInItsSlots()
        {
            Game.Start();
            // the game's motorcycle, whose tags and shader the steed's model takes
            Shader shader = Rmom("Game/Vehicle"), bundled = Rmom("Bundle/Vehicle");
            var vanilla = new GameObject("VMotorcycleP");
            GameObject fork = Part(vanilla.transform, "frontFork_LOD0", shader);
            fork.tag = "T_Vehicle";
            // Layer 21 is set on the part, but only its tag and shader are checked.
            fork.layer = 21;
            DataLoader.assets[VanillaPrefab] = vanilla.transform;

            EntityVehicle steed = Steed("resourceBloodSphere");
            // This part has the same name as the motorcycle's fork, and after the first frame it
            // carries the fork's tag and shader.
            GameObject eyes = Part(steed.transform, "frontFork_LOD0", bundled);
            Host.Frame();
            Vehicle v = steed.GetVehicle();
            var tank = v.FindPart<VPFuelTank>();
            var engine = v.FindPart<VPEngine>();
            Host.Seen();

            // four slots, no paint, steed health, model fixed like the motorcycle
            Assert.Equal(4, v.itemValue.ModificationCount);
            Assert.Equal(0, v.itemValue.CosmeticModCount);
            Assert.Equal(4000, v.GetMaxHealth());
            Assert.Equal("T_Vehicle", eyes.tag);
            Assert.Same(shader, eyes.GetComponent<MeshRenderer>().sharedMaterial.shader);
            // one sphere of blood is the fuel; the tank's own figures do not count
            Assert.Equal(120f, tank.GetFuelLevel());
            // The maximum is 4 slots × 120 = 480; with two spheres the second test expects 240.
            Assert.Equal(480f, tank.GetMaxFuelLevel());
            Assert.Equal("resourceBloodSphere", v.GetFuelItem());

            // E seats the rider: the engine starts by itself, silent, and burns the sphere away in two minutes
            int minute = Mathf.RoundToInt(60f / UnityHost.frameStep);
            Game.LookAt(steed.getChestPosition());
            Host.Frame();
            Assert.Equal("Bone Steed", Game.Player.moveController.strTextLabelPointingTo);
            Game.Interact();
            Host.Frame();
            Assert.True(engine.isRunning);
            Frames(minute);
            // One sphere lasts two minutes, so 1 blood a second is burnt: 120 − 60 = 60 after one
            // minute.
            Assert.Equal(60f, tank.GetFuelLevel(), 2);
            // E gets off: the engine stops and the blood stays; E gets on again and it starts
            Game.Interact();
            Assert.False(engine.isRunning);
            float blood = tank.GetFuelLevel();
            Frames(minute / 2);
            // Half a minute with the engine stopped burns nothing.
            Assert.Equal(blood, tank.GetFuelLevel());
            Game.LookAt(steed.getChestPosition());
            Game.Interact();
            Host.Frame();
            Assert.True(engine.isRunning);
            // About 60 blood is left, one minute of running; the extra 30 frames are a second of
            // margin before the check that the engine stopped.
            Frames(minute + 30);
            Assert.False(engine.isRunning);
            // The spent sphere is gone from slot 0, not merely at zero fuel.
            Assert.True(v.itemValue.GetModification(0).IsEmpty());
            engine.startEngine();
            // With no blood left, even an explicit start fails.
            Assert.False(engine.isRunning);
            Assert.DoesNotContain(Host.Seen(), s => s.Contains("vehicle_engine"));

            // no refuelling from the backpack, and the frame window's refuel button is off
            ItemValue sphere = ItemClass.GetItem("resourceBloodSphere");
            Game.Player.bag.AddItem(new ItemStack(sphere, 3));
            Assert.False(steed.AddFuelFromInventory(Game.Player));
            // DecItem removes all 3 spheres, showing none were taken for fuel; it also clears them
            // from the bag.
            Assert.Equal(3, Game.Player.bag.DecItem(sphere, 10));
            Game.Player.PlayerUI.windowManager.Open("vehicle", true);
            Host.Frame();
            var frame = Game.Player.PlayerUI.xui.GetChildByType<XUiC_VehicleFrameWindow>();
            Assert.False(frame.btnRefuel_Background.Enabled);
            string text = "Refuel";
            // The binding rewrites whatever text it is given, so the starting "Refuel" shows the
            // change.
            frame.GetBindingValueInternal(ref text, "refueltext");
            Assert.Equal("Cannot refuel", text);

            // the eyes glow with the headlight
            v.FindPart<VPHeadlight>().SetOn(true);
            Assert.Equal(Color.white, eyes.GetComponent<MeshRenderer>().m_PropertyBlock.colors["_EmissionColor"]);

            Game.Player.PlayerUI.windowManager.Close("vehicle");
            // Getting off first keeps the player from staying attached to a removed entity.
            Game.Interact();
            Assert.Null(Game.Player.AttachedToEntity);
            Game.Player.SetRotation(Vector3.zero);
            DataLoader.assets.Remove(VanillaPrefab);
            Object.Destroy(vanilla);
            Host.World.RemoveEntity(steed.entityId, EnumRemoveEntityReason.Despawned);
        }

        [Fact]
        public void TheSteedIsMendedWithBonesAndTakesOnlyBloodParts()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            EntityVehicle steed = Steed("resourceBloodSphere", "resourceBloodSphere");
            Host.Frame();
            Vehicle v = steed.GetVehicle();
            var tank = v.FindPart<VPFuelTank>();
            // put down with four slots, the paint taken off, two spheres of blood
            Assert.Equal(4, v.itemValue.ModificationCount);
            Assert.Equal(0, v.itemValue.CosmeticModCount);
            Assert.Equal((240f, 480f), (tank.GetFuelLevel(), tank.GetMaxFuelLevel()));
            // Health is 4000 minus UseTimes: 4000 − 2500 = 1500.
            v.itemValue.UseTimes = 2500f;
            XUi xui = p.PlayerUI.xui;
            ItemValue bone = ItemClass.GetItem("resourceBone");
            p.inventory.SetItem(9, new ItemStack(bone, 30));
            Host.Seen();

            // 30 bones are not enough: denied, nothing taken
            Assert.False(XUiM_Vehicle.RepairVehicle(xui, v));
            // The refusal is only a tooltip and a sound, and nothing else is reported.
            Assert.Equal(new[] { "tooltip: You need 50 bones to mend the bone steed", "sound: misc/missingitemtorepair" }, Host.Seen());
            Assert.Equal(1500, v.GetHealth());
            // 30 more in the backpack: 1000 health mended, the toolbelt's bones first
            p.bag.AddItem(new ItemStack(bone, 30));
            Assert.True(XUiM_Vehicle.RepairVehicle(xui, v));
            Assert.Equal(2500, v.GetHealth());
            Assert.Null(p.inventory.GetItem(9));
            Assert.Equal(10, p.bag.DecItem(bone, 100));
            Assert.Contains("sound: craft_complete_item", Host.Seen());

            // "modify" opens the assemble window on the steed's item: a half-used sphere goes in, a spent one and coal
            // are handed back, a blood stone fills the tank
            Assert.True(steed.OnEntityActivated("modify", p));
            Host.Frame();
            XUiC_ItemPartStack slot = xui.GetChildByType<XUiC_AssembleWindow>().Children.OfType<XUiC_ItemPartStack>().Last();
            Assert.True(slot.ItemValue.IsEmpty());
            ItemValue Sphere(float _used)
            {
                ItemValue s = ItemClass.GetItem("resourceBloodSphere");
                s.UseTimes = _used;
                return s;
            }
            // A sphere with 15 used adds 60, half of the 120 a fresh one gives: 240 → 300.
            slot.Drop(new ItemStack(Sphere(15f), 1));
            Assert.Equal(300f, tank.GetFuelLevel());
            ItemValue coal = ItemClass.GetItem("resourceCoal");
            // At 30 used, the sphere adds nothing and comes back to the backpack, as the coal
            // does.
            slot.Drop(new ItemStack(Sphere(30f), 1));
            slot.Drop(new ItemStack(coal, 1));
            Assert.Equal((1, 1), (p.bag.DecItem(Sphere(30f), 1), p.bag.DecItem(coal, 5)));
            slot.Drop(new ItemStack(ItemClass.GetItem("resourceBloodStone"), 1));
            Host.Frame();
            // The stone stays in the slot and fills the tank to its 480 maximum.
            Assert.True(BoneSteedFuel.IsStone(slot.ItemValue));
            Assert.Equal(480f, tank.GetFuelLevel());
            p.PlayerUI.windowManager.Close("assemble");
            // Closing the window leaves no item being assembled.
            Assert.Null(xui.AssembleItem.CurrentItem);
            Host.World.RemoveEntity(steed.entityId, EnumRemoveEntityReason.Despawned);
        }

        // 20 frames, two thirds of a second: past the blood tide driver's half-second buff check.
        private static void Frames(int _n = 20)
        {
            // The default of 20 suits the blood tide's half-second check; callers pass a frame
            // count for timed checks.
            for (int i = 0; i < _n; i++) Host.Frame();
        }

        // Takes the item in hand from toolbelt slot 8; returns the slot held before.
        private static int Hold(ItemValue _item)
        {
            // Slot 8 is overwritten without being saved; Unhold empties it again.
            int held = Game.Player.inventory.holdingItemIdx;
            Game.Player.inventory.SetItem(8, new ItemStack(_item, 1));
            Game.Player.inventory.SetHoldingItemIdx(8);
            return held;
        }

        private static int Hold(string _item) => Hold(ItemClass.GetItem(_item));

        private static void Unhold(int _held)
        {
            Game.Player.inventory.SetItem(8, null);
            Game.Player.inventory.SetHoldingItemIdx(_held);
        }

        /// <summary>
        /// This is 6 × 24000 + 22000 = 166000, 22000 ticks into the seventh 24000-tick day.
        /// </summary>
        private const ulong BloodMoonNight = 6 * 24000 + 22000;

        [Fact]
        public void TheBloodTideArmsTheKnife()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            ulong time = Host.World.worldTime;
            int held = Hold("necroWpnBladeNecroKnife");
            ItemClass knife = p.inventory.holdingItem;
            // the knife's data in another hand slot
            var other = new ItemInventoryData(knife, null, p, 7) { physicalItemValue = ItemClass.GetItem(knife.Name) };
            p.Hand.slotDatas.Add(other);
            // the HUD's health bar
            var sprite = (XUiV_Sprite)p.PlayerUI.xui.GetChildByType<XUiC_HUDStatBar>().GetChildById("BarContent").ViewComponent;
            Color bar = sprite.Color;

            Host.World.worldTime = BloodMoonNight;
            Frames();
            Assert.Contains(Debug.Logged, l => l.Contains("BloodTide: прилив начался"));
            Assert.True(p.Buffs.HasBuff("buffNecroBloodTide"));
            Assert.Equal(47, knife.HoldType.Value);
            Assert.Contains("necroKnifeTidePrefab.prefab", knife.MeshFile);
            Assert.Equal(1, other.physicalItemValue.Seed);
            AudioSource heart = Resources.FindObjectsOfTypeAll<AudioSource>().Single(a => a.name == "NecroBloodTideHeart");
            Assert.True(heart.isPlaying);
            // the health bar beats purple with the heart
            Assert.True(sprite.Color.b > 0f);
            // health and stamina come back twice as fast: 1 a second becomes 2
            int second = Mathf.RoundToInt(1f / UnityHost.frameStep);
            int health = p.Health;
            p.Health = 50;
            p.Stats.Stamina.Value = 50f;
            Frames(second);
            // In the tide, one second regenerates 2: 50 → 52.
            Assert.Equal(52f, p.Stats.Health.Value, 3);
            Assert.Equal(52f, p.Stats.Stamina.Value, 3);

            // the tide ebbs: all back, 1 a second
            Host.World.worldTime = time;
            Frames(second);
            // After the ebb, one second regenerates 1: 52 → 53.
            Assert.Equal(53f, p.Stats.Health.Value, 3);
            Assert.Equal(53f, p.Stats.Stamina.Value, 3);
            p.Health = health;
            p.Stats.Stamina.Value = p.Stats.Stamina.Max;
            Assert.False(p.Buffs.HasBuff("buffNecroBloodTide"));
            Assert.Equal(13, knife.HoldType.Value);
            Assert.DoesNotContain("Tide", knife.MeshFile);
            Assert.False(heart.isPlaying);
            Assert.Equal(bar, sprite.Color);
            // The extra slot data is removed so later tests see the hand as it was.
            p.Hand.slotDatas.Remove(other);
            Unhold(held);
        }

        [Fact]
        public void OnlyTheArmedKnifeHitsCritically()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            ulong time = Host.World.worldTime;
            int held = Hold("necroWpnBladeNecroKnife");
            // This zombie is never spawned; it only gives Hits a transform to strike.
            var zombie = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString("zombieArlene"), p.position + Vector3.forward, Vector3.zero);
            // the damage of 60 hits of 10
            float[] Hits(string _item, string _tag = "E_BP_Head", int _attacker = -1) => Enumerable.Range(0, 60).Select(i =>
            {
                var details = new ItemActionAttack.AttackHitInfo();
                // Passing −1 as the attacker means the player is the attacker.
                ItemActionAttack.Hit(new WorldRayHitInfo { tag = _tag, transform = zombie.transform }, _attacker < 0 ? p.entityId : _attacker, 0f, 10f, details, ItemClass.GetItem(_item));
                return details.entityDamageGiven;
            }).ToArray();

            Host.World.worldTime = BloodMoonNight;
            Frames();
            // in the tide about one swing of the knife in four lands a double critical hit (25, or 50)
            var joe = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString("zombieJoe"), p.position + Vector3.forward * 1.5f, Vector3.zero);
            Host.World.SpawnEntityInWorld(joe);
            var taken = new System.Collections.Generic.List<int>();
            // one swing of the held item at joe: the damage it took (both healed after, for joe bites back)
            int Swing()
            {
                int before = joe.Health;
                Game.LookAt(joe.getChestPosition());
                p.inventory.holdingItem.ExecuteAction(0, p.inventory.holdingItemData, false);
                // The 18 frames let the swing land before the health is read.
                Frames(18);
                int damage = before - joe.Health;
                // Both are healed after each swing, so every swing starts from the same health and
                // the player cannot die.
                joe.Health = before;
                p.Health = p.GetMaxHealth();
                return damage;
            }
            // At one swing in four, the chance that 40 swings show no 50 is (3/4)^40, about 1 in
            // 100000.
            for (int swing = 0; swing < 40 && !taken.Contains(50); swing++) taken.Add(Swing());
            Assert.Contains(50, taken);
            Assert.All(taken, d => Assert.True(d == 25 || d == 50));
            // but not another weapon: the bare hand hurts, never critically
            Hold("meleeHandPlayer");
            Assert.All(Enumerable.Range(0, 20).Select(i => Swing()), d => Assert.Equal(5, d));
            Host.World.RemoveEntity(joe.entityId, EnumRemoveEntityReason.Despawned);
            // nor a hit on a block, nor someone else's hit
            Assert.All(Hits("necroWpnBladeNecroKnife", "T_Block"), d => Assert.Equal(10f, d));
            Assert.All(Hits("necroWpnBladeNecroKnife", "E_BP_Head", zombie.entityId), d => Assert.Equal(10f, d));

            Host.World.worldTime = time;
            Frames();
            Unhold(held);
            Object.Destroy(zombie.gameObject);
        }

        [Fact]
        public void TheDeviatorCharmTurnsAZombieOnItsOwnKindAndGlowsGreen()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            EntityZombie Spawn(string _class, float _x)
            {
                var z = (EntityZombie)EntityFactory.CreateEntity(EntityClass.FromString(_class), p.position + new Vector3(_x, 0f, 5f), Vector3.zero);
                Host.World.SpawnEntityInWorld(z);
                return z;
            }
            EntityZombie charmed = Spawn("zombieBoe", 0f);
            EntityZombie other = Spawn("zombieYo", 3f);
            Host.Frame();
            Assert.Same(p, charmed.GetAttackTarget());

            charmed.Buffs.AddBuff("buffNecroDeviatorCharm");
            Assert.True(NecroCharmSide.IsCharmed(charmed));
            Assert.Null(charmed.GetAttackTarget());
            Frames(2);
            Assert.Same(other, charmed.GetAttackTarget());
            // The other zombie still hunts the player, so only the charmed one turns.
            Assert.Same(p, other.GetAttackTarget());

            // the charm's radiated glow is attached smaller and faint green; charmed and victim at once mixes the tints
            Transform glow = charmed.emodel.meshTransform.Find("Ptl_RadiatedParticlesOnMesh");
            Assert.Equal(0.2f, glow.localScale.x, 3);
            Assert.Equal(new Color(0.2f, 1f, 0.3f, 0.5f), glow.GetComponent<ParticleSystem>().main.startColor.color);
            other.Buffs.AddBuff("buffNecroVictim");
            other.Buffs.AddBuff("buffNecroDeviatorCharm");
            Color mixed = other.emodel.meshTransform.Find("Ptl_RadiatedParticlesOnMesh").GetComponent<ParticleSystem>().main.startColor.color;
            Assert.Equal(0.375f, mixed.r, 3);

            foreach (EntityZombie z in new[] { charmed, other }) Host.World.RemoveEntity(z.entityId, EnumRemoveEntityReason.Killed);
        }

        [Fact]
        public void BundledModelsGetTheGameShaderAndThePortalChannelTurnsTheWorldGrey()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            // the knife's bundled model: a material on a look-alike "Standard" shader, one on a shader of its own
            ItemClass knife = ItemClass.GetItemClass("necroWpnBladeNecroKnife");
            var model = new GameObject("necroKnifePrefab");
            // The shader is named "Standard" but is not the one Shader.Find returns; the fix swaps
            // it and keeps the 2450 render queue.
            var blade = new Material(new Shader { name = "Standard" }) { name = "blade", renderQueue = 2450 };
            var glass = new Material(Shader.Find("Custom/Glass"));
            model.AddComponent<MeshRenderer>().sharedMaterials = new[] { blade, glass };
            DataLoader.assets[knife.MeshFile] = model;
            // taken in hand, its model is fixed
            Unhold(Hold(knife.Name));
            Assert.Same(Shader.Find("Standard"), blade.shader);
            Assert.Equal(2450, blade.renderQueue);
            Assert.Same(Shader.Find("Custom/Glass"), glass.shader);
            DataLoader.assets.Remove(knife.MeshFile);
            Object.Destroy(model);

            // a portal stone's channel fades the world to grey; cancelled, the colour comes back
            int slot = Hold("thrownStonePortalBlue");
            ItemInventoryData data = p.inventory.holdingItemData;
            data.item.ExecuteAction(0, data, true);
            Assert.Equal(1f, p.ScreenEffectManager.GetScreenEffect("Greyscale"));
            Assert.Equal(3f, p.ScreenEffectManager.loadedEffects.Find(e => e.Name == "Greyscale").FadeTime);
            // Closing the timer window cancels the channel, and the grey goes back to 0.
            p.PlayerUI.windowManager.Close("timer");
            Assert.Equal(0f, p.ScreenEffectManager.GetScreenEffect("Greyscale"));
            Unhold(slot);
        }

        [Fact]
        public void TheChalkboardWritesWithTheFontAtlasAndOnlyWritersMayEditIt()
        {
            Game.Start();
            EntityPlayerLocal p = Game.Player;
            GUIWindowManager windows = p.PlayerUI.windowManager;
            // The main board is two blocks ahead of the head, and the player's own board is two
            // blocks to its side.
            Vector3i main = World.worldToBlockPos(p.getHeadPosition()) + new Vector3i(0, 0, 2), own = main + new Vector3i(2, 0, 0);
            Host.World.SetBlock(main, Block.GetBlockValue("necroChalkboard"));
            Host.World.SetBlock(own, Block.GetBlockValue("necroChalkboardPlayer"));
            string Prompt(Vector3i _at)
            {
                // Looking at the block's centre gives the board's prompt, not a neighbour's.
                Game.LookAt(_at.ToVector3() + Vector3.one * 0.5f);
                Host.Frame();
                return p.moveController.strTextLabelPointingTo;
            }

            // E at the player's board opens the sign window; "Hi", OK: the board shows it on its model, its material with
            // the font's atlas, again when the font rebuilds it
            Assert.Equal("[E] Your Chalkboard", Prompt(own));
            Game.Interact();
            XUiC_SignWindow sign = p.PlayerUI.xui.GetChildByType<XUiC_SignWindow>();
            Assert.True(windows.IsWindowOpen(XUiC_SignWindow.WindowName));
            sign.Text = "Hi";
            sign.Ok();
            Assert.False(windows.IsWindowOpen(XUiC_SignWindow.WindowName));
            TextMesh text = Host.World.blockEntities[own].transform.GetComponent<TextMesh>();
            Material ink = text.GetComponent<MeshRenderer>().sharedMaterial;
            Font font = text.font;
            Assert.Equal("Hi", text.text);
            Assert.Same(font.material.mainTexture, ink.mainTexture);
            // A new atlas texture, once the rebuild is signalled, must reach the board's material
            // too.
            font.material.mainTexture = new Texture2D(16, 16);
            Font.OnTextureRebuilt(font);
            Assert.Same(font.material.mainTexture, ink.mainTexture);

            // the main board is locked: no prompt where the player looks at it, and E opens nothing
            Assert.Equal("", Prompt(main));
            Game.Interact();
            Assert.False(windows.IsWindowOpen(XUiC_SignWindow.WindowName));
            // with the debug pref that lets a writer write on it, E opens the window there too
            GamePrefs.Set(EnumGamePrefs.DebugStopEnemiesMovement, true);
            Game.Interact();
            GamePrefs.Set(EnumGamePrefs.DebugStopEnemiesMovement, false);
            Assert.True(windows.IsWindowOpen(XUiC_SignWindow.WindowName));
            windows.Close(XUiC_SignWindow.WindowName);

            p.SetRotation(Vector3.zero);
            // Both boards are removed so the blocks are free for later tests.
            Host.World.SetBlock(main, BlockValue.Air);
            Host.World.SetBlock(own, BlockValue.Air);
        }

        [Fact]
        public void NecromancerBloodNeedsAKnifeAndCostsNineTenthsOfTheHealth()
        {
            EntityPlayerLocal p = Game.Player;
            p.PlayerUI.windowManager.Open("crafting");
            var recipes = p.PlayerUI.xui.GetChildByType<XUiC_RecipeList>();
            Recipe blood = CraftingManager.GetRecipe("resourceNecromancerBlood");
            ItemValue drop = ItemClass.GetItem(blood.GetName());
            int health = p.Health;
            // Starting from 70 makes the cost exact: 90% is 63, leaving 7.
            p.Health = 70;
            Host.Seen();

            // no knife anywhere: the recipe is refused
            recipes.Pick(blood);
            Host.Frame();
            Assert.Contains("tooltip: You need a knife to let the necromancer's blood", Host.Seen());
            Assert.Equal((70, 0), (p.Health, p.bag.GetItemCount(drop)));
            // a knife in the backpack will do; the blood costs 90% of the health
            ItemValue knife = ItemClass.GetItem("necroWpnBladeNecroKnife");
            p.bag.AddItem(new ItemStack(knife, 1));
            recipes.Pick(blood);
            Host.Frame();
            Assert.Equal((7, 1), (p.Health, p.bag.GetItemCount(drop)));
            p.Health = health;
            p.bag.DecItem(knife, 1);
            p.bag.DecItem(drop, 1);
            p.PlayerUI.windowManager.Close("crafting");
        }
    }
}
