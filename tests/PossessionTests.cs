using System.IO;
using System.Linq;
using Example;
using InControl;
using NecromancerTome;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

namespace Tests
{
    /// <summary>
    /// Possession by bare hand or book, the body's controls, HUD and powers, the bags, and the
    /// griffin's flight.
    /// </summary>
    public class PossessionTests
    {
        private static EntityPlayerLocal P => Game.Player;
        private static PlayerActionsLocal In => Game.Player.playerInput;
        private static GUIWindowManager Windows => Game.Player.PlayerUI.windowManager;

        // No window left open by other tests (the body takes no input then), nor a possession left by a failed test.
        public PossessionTests()
        {
            Game.Start();
            // Exit is called even with no possession active.
            Possession.Exit("test");
            Windows.CloseAllOpenModalWindows();
        }

        /// <summary>
        /// A flat offset on the ground plane, x and z only.
        /// </summary>
        private static Vector3 V(float _x, float _z) => new Vector3(_x, 0f, _z);

        private static EntityAlive Spawn(string _class, Vector3 _at)
        {
            EntityAlive e = (EntityAlive)EntityFactory.CreateEntity(EntityClass.FromString(_class), _at, Vector3.zero);
            Host.World.SpawnEntityInWorld(e);
            return e;
        }

        // Also takes back pets (the nearest player owns them from their creation).
        private static void Remove(params Entity[] _es)
        {
            foreach (Entity e in _es)
            {
                Host.World.RemoveEntity(e.entityId, EnumRemoveEntityReason.Killed);
                P.RemoveOwnedEntity(e.entityId);
                PetFollowPatch.Unregister(e.entityId);
            }
        }

        // The mouse turns the view by _yaw degrees (right) in one frame.
        private static void Turn(float _yaw)
        {
            // The axis is divided by the look sensitivity, so one frame turns exactly _yaw
            // degrees: at a sensitivity of 2, a 30-degree turn sets 15. The axis goes again after
            // the frame, so the turn happens once.
            Input.axes["Mouse X"] = _yaw / P.moveController.mouseLookSensitivity.x;
            Host.Frame();
            Input.axes.Remove("Mouse X");
        }

        // In front of the body's eyes, _ahead metres along its heading, a metre above its feet: what it looks at.
        private static Vector3 Ahead(EntityAlive _body, float _ahead) => _body.position + new Vector3(0f, 1f, _ahead);

        private static void Frames(int _n)
        {
            for (int i = 0; i < _n; i++) Host.Frame();
        }

        private static void Tap(PlayerAction _a)
        {
            // Pressed for one frame and released for the next: a tap takes two frames.
            _a.WasPressed = _a.IsPressed = true;
            Host.Frame();
            _a.WasPressed = _a.IsPressed = false;
            Host.Frame();
        }

        private static bool Logged(string _end) => Debug.Logged.Any(l => l.EndsWith(_end));

        // With the bare hand: the pif-paf gesture chosen on its radial, then a swing.
        private static void PifPaf()
        {
            // Slot 0 is swapped for the bare hand and put back at the end, so the player's belt is
            // unchanged.
            ItemStack held = P.inventory.GetItem(0);
            P.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("meleeHandPlayer"), 1));
            HandHolds.OnRadialCommand(null, HandHolds.PifPaf, null);
            // Twenty frames for the gesture to settle before the swing, and six after it for the
            // swing to act.
            Frames(20);
            ItemInventoryData hand = P.inventory.holdingItemData;
            hand.item.Actions[0].ExecuteAction(hand.actionData[0], false);
            Frames(6);
            HandHolds.OnRadialCommand(null, HandHolds.None, null);
            P.inventory.SetItem(0, held);
        }

        private static ItemStack Bones(int _n) => new ItemStack(ItemClass.GetItem("resourceBone"), _n);

        private static EntityItem Drop(ItemStack _stack, Vector3 _at)
        {
            EntityItem item = new GameObject("item").AddComponent<EntityItem>();
            // A fresh id from the factory counter, so the item does not share an id with an
            // entity.
            item.entityId = EntityFactory.nextEntityId++;
            item.itemStack = _stack;
            item.SetPosition(_at);
            Host.World.SpawnEntityInWorld(item);
            return item;
        }

        // A storage chest placed in the world with the items, locked by someone else or not.
        private static TEFeatureStorage Box(Vector3 _at, bool _locked, params ItemStack[] _items)
        {
            Vector3i at = World.worldToBlockPos(_at);
            Host.World.SetBlock(at, Block.GetBlockValue("cntStorageChest"));
            TileEntityComposite box = (TileEntityComposite)Host.World.GetTileEntity(at);
            // The lock is set straight on the feature; true stands for a lock held by someone
            // else.
            box.GetFeature<TEFeatureLockable>().locked = _locked;
            TEFeatureStorage storage = box.GetFeature<TEFeatureStorage>();
            // The items go into the slots in order, from slot 0.
            for (int i = 0; i < _items.Length; i++) storage.UpdateSlot(i, _items[i]);
            return storage;
        }

        private static void Unbox(TEFeatureStorage _box)
        {
            Host.World.SetBlock(_box.ToWorldPos(), BlockValue.Air);
        }

        // The bags' file of that name in the save game, none there and none cached; again at the end, none left.
        private static string NoBag(string _file)
        {
            // The cached bags are forgotten, so the next Get reads the file or starts empty.
            WolfBag.Forget();
            ZombieBag.Forget();
            string file = Path.Combine(GameIO.GetSaveGameDir(), "NecromancerTome_" + _file + ".bin");
            // File.Delete throws nothing when the file is not there.
            File.Delete(file);
            return file;
        }

        [Fact]
        public void PifPafWithTheBareHandPossessesTheZombieInSightAndReloadLeavesIt()
        {
            EntityAlive zombie = Spawn("zombieArlene", P.position + V(0f, 4f));
            // Read first, so the later Host.Seen() lists only what comes after.
            Host.Seen();
            // With no entry yet, credits stays 0 and one credit is expected.
            QuestEventManager.Current.challengeCredits.TryGetValue(NecroChallenges.PossessZombie, out int credits);
            PifPaf();
            Assert.Contains("sound: lockpick_success", Host.Seen());
            Assert.Same(zombie, Possession.Body);
            // the challenge is credited
            Assert.Equal(credits + 1, QuestEventManager.Current.challengeCredits[NecroChallenges.PossessZombie]);
            Assert.False(P.bFirstPersonView);
            Assert.Contains(NavObjectManager.Instance.NavObjectList, n => n.NavObjectClassName == NecroMapMarker.PossessedClass && n.IsTrackedTransform(zombie.transform));
            Tap(In.Reload);
            // Reload both ends the possession and brings back first person.
            Assert.False(Possession.Active || !P.bFirstPersonView);
            Assert.DoesNotContain(NavObjectManager.Instance.NavObjectList, n => n.NavObjectClassName == NecroMapMarker.PossessedClass);
            Remove(zombie);
        }

        [Fact]
        public void OnlyALivingZombieCanBePossessedAndItsDeathEndsIt()
        {
            Host.Seen();
            PifPaf();
            Assert.Contains("sound: glassdestroy", Host.Seen());
            Assert.True(Logged("пиф-паф - в прицеле нет зомби"));
            EntityAlive rabbit = Spawn("animalRabbit", P.position + V(0f, 3f));
            EntityAlive dead = Spawn("zombieArlene", P.position + V(0f, 3f));
            EntityAlive zombie = Spawn("zombieArlene", P.position + V(0f, 4f));
            // At zero health the second zombie counts as dead.
            dead.Health = 0;
            // The rabbit is not a zombie and the other is dead, so neither can be entered.
            Assert.False(Possession.Enter(P, rabbit) || Possession.Enter(P, dead));
            Assert.True(Possession.Enter(P, zombie));
            Assert.False(Possession.Enter(P, rabbit));
            // The body's death ends the possession on the next frame.
            zombie.Health = 0;
            Host.Frame();
            Assert.False(Possession.Active);
            Assert.True(Logged("Possession: выход - тело погибло"));
            Remove(rabbit, dead, zombie);
        }

        [Fact]
        public void ThePlayerDrivesThePossessedBody()
        {
            EntityAlive z = Spawn("zombieBoe", P.position + V(0f, 5f));
            // Root motion is on, so the walk shows in the body's position.
            z.RootMotion = true;
            Assert.True(Possession.Enter(P, z));
            // the mouse turns the body 30 degrees right, the keys walk it that way; the own body stands, the body's AI rests
            Vector3 start = z.position;
            Turn(30f);
            In.Move.Y = 1f;
            Frames(6);
            In.Move.Y = 0f;
            // The player's own controller must not move while the body walks.
            Assert.False(P.moveController.isMoving);
            Vector3 walked = z.position - start;
            Assert.True(walked.magnitude > 0.1f);
            // Atan2(x, z) is the heading from +z toward +x: 30 degrees, to within half a degree.
            Assert.Equal(30f, Mathf.Atan2(walked.x, walked.z) * Mathf.Rad2Deg, 0);
            Assert.Null(z.GetAttackTarget());
            // The camera's local position plus the origin shift is its world position, which must
            // sit at the body's head.
            Assert.True((P.cameraTransform.position + Origin.position - z.getHeadPosition()).magnitude < 0.01f);
            // crouch, then up a ladder
            In.Crouch.IsPressed = true;
            Frames(6);
            In.Crouch.IsPressed = false;
            Assert.Equal(8, z.walkType);
            Vector3i ladder = z.GetBlockPosition();
            Host.World.SetBlock(ladder, Block.GetBlockValue("ladderWood"));
            In.Jump.IsPressed = true;
            float y = z.position.y;
            Frames(4);
            In.Jump.IsPressed = false;
            Host.World.SetBlock(ladder, BlockValue.Air);
            // Jump on the ladder block must raise the body more than 0.2 metres in four frames.
            Assert.True(z.position.y > y + 0.2f);
            // two blows in a row; the right button zooms while held
            Tap(In.Primary);
            Tap(In.Primary);
            // Each tap starts one attack: two taps, two attacks.
            Assert.Equal(2, z.emodel.avatarController.attacksStarted);
            In.Secondary.IsPressed = true;
            Frames(2);
            Assert.Equal(Possession.ZoomFovDeg, P.playerCamera.fieldOfView);
            In.Secondary.IsPressed = false;
            Frames(2);
            // Released, the view goes back to 60 degrees.
            Assert.Equal(60f, P.playerCamera.fieldOfView);
            // the mod draws the crosshair itself
            Assert.Contains("crosshair", GUI.DrawnTextures);
            Possession.Exit("test");
            Remove(z);
        }

        [Fact]
        public void TheHudShowsTheBodysHealthBeltCooldownsAndDanger()
        {
            // Thirty metres out, the own body is not in danger at first.
            EntityAlive z = Spawn("zombieRancher", P.position + V(0f, 30f));
            Assert.True(Possession.Enter(P, z));
            z.Health = 40;
            Host.Frame();
            Assert.Superset(new[] { "1", "2", "40/100", "E", "RMB" }.ToHashSet(), GUI.Drawn.ToHashSet());
            // the fading runs its bar down; a zombie at the own body raises the warning
            Tap(In.Activate);
            Assert.Contains("E  15", GUI.Drawn);
            // A zombie two metres from the own body; 16 frames later the HUD warns.
            EntityAlive foe = Spawn("zombieArlene", P.position + V(2f, 0f));
            Frames(16);
            Assert.Contains("Your body is in danger!", GUI.Drawn);
            Possession.Exit("test");
            PossessionPowers.Clear();
            Host.Frame();
            Assert.DoesNotContain("40/100", GUI.Drawn);
            Remove(z, foe);
        }

        [Fact]
        public void TheRancherFadesAndSpitsASwarmAndTheScreamerCallsHerHorde()
        {
            EntityAlive rancher = Spawn("zombieRancher", P.position + V(0f, 10f));
            EntityAlive hunter = Spawn("zombieArlene", rancher.position + V(0f, 1f));
            // The hunter has the rancher as its target for 400 before the fade.
            hunter.SetAttackTarget(rancher, 400);
            Assert.True(Possession.Enter(P, rancher));
            // two swings of the body's hand at the zombie in front of it hurt it, and it knows who did
            int health = hunter.Health;
            Tap(In.Primary);
            Frames(15);
            Tap(In.Primary);
            Frames(15);
            // The test expects ten damage per swing: two swings take 20 off.
            Assert.Equal(health - 20, hunter.Health);
            Assert.Same(rancher, hunter.GetRevengeTarget());
            Host.Seen();
            Tap(In.Activate);
            Assert.Equal(PossessionPowers.InvisFade, rancher.renderFadeMax);
            Assert.Contains("sound: plaguesense", Host.Seen());
            // Once faded, the rancher is dropped as the hunter's target.
            Assert.Null(hunter.GetAttackTarget());
            // RMB spits one swarm, then it recharges
            Entity[] before = Host.World.Entities.list.ToArray();
            Tap(In.Secondary);
            // The second spit comes before the recharge and is refused, so there is a single
            // swarm.
            Tap(In.Secondary);
            EntityAlive swarm = Host.World.EntityAlives.Except(before).OfType<EntityAlive>().Single();
            Assert.Equal(PossessionPowers.SwarmEntity, swarm.EntityClass.entityClassName);
            Assert.Contains(Debug.Logged, l => l.Contains("Possession: рой не готов"));
            Possession.Exit("test");

            EntityAlive screamer = Spawn("zombieScreamer", P.position + V(0f, 10f));
            Assert.True(Possession.Enter(P, screamer));
            before = Host.World.Entities.list.ToArray();
            Tap(In.Activate);
            Assert.Contains("sound: zombiefemalescreamerscream", Host.Seen());
            Frames(20);
            EntityAlive[] horde = Host.World.EntityAlives.Except(before).OfType<EntityAlive>().ToArray();
            // The scream brings three zombies within twenty frames, each charmed and within 15
            // metres of the screamer.
            Assert.Equal(3, horde.Length);
            Assert.All(horde, z => Assert.True(z.Buffs.HasBuff("buffNecroDeviatorCharm") && Vector3.Distance(z.position, screamer.position) < 15f));
            Possession.Exit("test");
            PossessionPowers.Clear();
            Remove(horde.Concat(new[] { rancher, hunter, swarm, screamer }).ToArray());
        }

        [Fact]
        public void TheThrowerAndTheMutantAimWhereThePlayerLooks()
        {
            EntityAlive chuck = Spawn("zombieChuck", P.position + V(0f, 3f));
            EntityAlive mutant = Spawn("zombieMutated", chuck.position);
            // The target is 10 metres to the +x side, right of bodies that face +z.
            EntityAlive target = Spawn("zombieArlene", chuck.position + V(10f, 0f));
            // the bodies face +z, the player turns to the target on their right; the vomit flies at it
            Assert.True(Possession.Enter(P, chuck));
            // A 90-degree turn faces +x, toward the target.
            Turn(90f);
            Tap(In.Secondary);
            ProjectileMoveScript vomit = Object.FindObjectsOfType<ProjectileMoveScript>(false).Last();
            // The vomit must fly within one degree of the line from the head to the target's
            // chest.
            Assert.True(Vector3.Angle(vomit.flyDirection, target.getChestPosition() - chuck.getHeadPosition()) < 1f);
            Possession.Exit("test");
            // the mutant's spit flies where the player looks
            Assert.True(Possession.Enter(P, mutant));
            Turn(90f);
            Tap(In.Secondary);
            ProjectileMoveScript spit = Object.FindObjectsOfType<ProjectileMoveScript>(false).Last();
            Assert.NotSame(vomit, spit);
            // Mostly along +x: more than 5 across, less than 1 along z.
            Assert.True(spit.velocity.x > 5f && Mathf.Abs(spit.velocity.z) < 1f);
            Possession.Exit("test");
            Object.Destroy(vomit.gameObject);
            Object.Destroy(spit.gameObject);
            Remove(chuck, mutant, target);
        }

        [Fact]
        public void AHumanZombieShowsItsArmsAndNecroarmsTunesThem()
        {
            // Before any possession there are no arms to tune.
            Assert.Contains("рук нет", Game.Run("necroarms"));
            EntityAlive boe = Spawn("zombieBoe", P.position + V(0f, 3f));
            Assert.True(Possession.Enter(P, boe));
            // The offset is echoed with two decimals: 0.1 becomes 0.10.
            Assert.Contains("сдвиг (0.00, -1.00, 0.10)", Game.Run("necroarms pos 0 -1 0.1"));
            Assert.NotNull(P.cameraTransform.Find("necroZombieArmsFP"));
            Assert.Contains("IsFPV = True", Game.Run("necroarms anim"));
            Assert.Contains("IsAlive = 1", Game.Run("necroarms set IsAlive 1"));
            Assert.Contains("родитель UFPSRoot", Game.Run("necroarms parent ufps"));
            // Parent set back to the camera before the blows.
            Game.Run("necroarms parent cam");
            // left mid-swing: the next body's blow lands only with its own swing, at its impact time, until it is over
            Tap(In.Primary);
            Possession.Exit("test");
            EntityAlive yo = Spawn("zombieYo", P.position + V(0f, 3f));
            Assert.True(Possession.Enter(P, yo));
            Frames(10);
            Assert.False(yo.IsAttackImpact());
            Tap(In.Primary);
            // The new body's own swing has just begun, so its impact has not come yet.
            Assert.False(yo.IsAttackImpact());
            Frames(10);
            // Ten frames into its own swing, the blow lands.
            Assert.True(yo.IsAttackImpact());
            Frames(5);
            // Five frames later, the impact is over.
            Assert.False(yo.IsAttackImpact());
            Possession.Exit("test");
            Assert.Null(P.cameraTransform.Find("necroZombieArmsFP"));
            // The static offset that necroarms pos changed is set to (0, -1.7, 0.02), so later
            // tests do not inherit it.
            FpArms.Offset = new Vector3(0f, -1.7f, 0.02f);
            Remove(boe, yo);
        }

        [Fact]
        public void TheBearRoarsRearsUpSmashesAndItsSkinHalvesTheDamage()
        {
            EntityAlive bear = Spawn("necroZombieBear", P.position + V(0f, 10f));
            // The near zombie is 2 metres from the bear and the far one 20, out of the roar's
            // reach.
            EntityAlive near = Spawn("zombieArlene", bear.position + V(2f, 0f));
            EntityAlive far = Spawn("zombieArlene", bear.position + V(20f, 0f));
            // The box sits 1.5 metres ahead of the bear's head and half a metre up, where the paw
            // strikes.
            TEFeatureStorage box = Box(bear.getHeadPosition() + new Vector3(0f, 0.5f, 1.5f), false);
            Assert.True(Possession.EnterPet(P, bear));
            Host.Seen();
            // E: the roar calls the zombies around onto the bear, and only those may take it for a target
            Tap(In.Activate);
            Assert.Same(bear, near.GetAttackTarget());
            Assert.Null(far.GetAttackTarget());
            // The target sense, run for each zombie, must pick the bear only for the one the roar
            // called.
            EAISetNearestEntityAsTarget sense = new EAISetNearestEntityAsTarget();
            sense.Init(near);
            Assert.True(sense.check(bear));
            sense.Init(far);
            Assert.False(sense.check(bear));
            // A second roar within the cooldown adds only the tooltip with the wait.
            Tap(In.Activate);
            // RMB: rear up, the zombie beside is knocked down
            Tap(In.Secondary);
            Assert.Equal(EnumEntityStunType.Kneel, near.bodyDamage.CurrentStun);
            // These are all the sounds and tooltips since the possession began, in order.
            Assert.Equal(new[] { "tooltip: The roar calls 1 undead", "tooltip: The bear can roar again in 8 s", "tooltip: The bear knocks down 1",
                "sound: bearalert", "sound: bearattack" }, Host.Seen());
            // LMB: the paw smashes the block in front
            Tap(In.Primary);
            Assert.True(Host.World.GetBlock(box.ToWorldPos()).isair);
            // The skin halves the 40 bashing damage to 20, so the bear ends at 80.
            bear.DamageEntity(new DamageSource(EnumDamageSource.External, EnumDamageTypes.Bashing), 40, false, 1f);
            Assert.Equal(80, bear.Health);
            Possession.Exit("test");
            Unbox(box);
            Remove(bear, near, far);
        }

        [Fact]
        public void TheRatWearsItsModelAndOnlyLooksIntoABox()
        {
            // the rat's art in the mod's bundle goes on the dire wolf model; the rat is small
            AssetBundle art = AssetBundle.ForPath(Path.Combine(ModEntry.Instance.Path, "Resources/necrorat"));
            // The bundle gets a mesh and material under the names the rat's skin is looked up by.
            art.assets["necroRatMesh"] = new Mesh { bindposes = new Matrix4x4[1] };
            art.assets["necroRat_body"] = new Material(Shader.Find("Standard")) { name = "necroRat_body" };
            EntityAlive rat = Spawn("necroRatSpirit", P.position + V(0f, 10f));
            SkinnedMeshRenderer skin = new GameObject("DireWolf").AddComponent<SkinnedMeshRenderer>();
            skin.bones = new Transform[1];
            skin.transform.SetParent(rat.emodel.transform, false);
            // A plain controller, so the scale reaches its radius.
            rat.m_characterController = new CharacterControllerAbstract();
            rat.SetScale(0.4f);
            // A radius of 0.12 at scale 0.4 is 0.3 at full size.
            Assert.Equal(0.12f, rat.m_characterController.GetRadius(), 3);
            TEFeatureStorage box = Box(rat.getHeadPosition() + new Vector3(0f, 0.5f, 1.5f), false, Bones(5));
            Assert.True(Possession.EnterPet(P, rat));
            Assert.Same(art.assets["necroRatMesh"], skin.sharedMesh);
            // While possessed, the rat wears the ghost copy of its material.
            Assert.Equal("necroRat_body_ghost", skin.sharedMaterials[0].name);
            // E: the box opens for looking only, without the backpack; its name is in the prompt
            Host.Frame();
            Host.Frame();
            Assert.EndsWith(" Storage Chest", XUiC_InteractionPrompt.Text);
            Tap(In.Activate);
            Assert.True(Windows.IsWindowOpen("looting") && !Windows.IsWindowOpen("backpack"));
            Host.Seen();
            // Moving everything into the inventory is refused and the box keeps its five bones, so
            // the box is for looking only.
            P.PlayerUI.xui.GetChildByType<XUiC_LootWindow>().GetChildByType<XUiC_ContainerStandardControls>().MoveAll();
            Assert.Contains("tooltip: Your inventory is full", Host.Seen());
            Assert.Equal(5, box.ItemGrid.items[0].count);
            Possession.Exit("test");
            // Leaving the rat puts back its own material.
            Assert.Equal("necroRat_body", skin.sharedMaterials[0].name);
            Unbox(box);
            Remove(rat);
        }

        [Fact]
        public void TheWolfBagPicksUpOpensUnloadsAtTheBodyAndFallsOnRecall()
        {
            string file = NoBag("wolfbag");
            EntityAlive wolf = Spawn("necroZombieWolf", P.position + V(0f, 10f));
            EntityItem bones = Drop(Bones(2), Ahead(wolf, 1.5f));
            Assert.True(Possession.EnterPet(P, wolf));
            Host.Seen();
            // E picks the bones up into the bag, kept in the save game
            Tap(In.Activate);
            Assert.Null(Host.World.GetEntity(bones.entityId));
            Assert.Contains("tooltip: Wolf's bag (1/3): Bone x2", Host.Seen());
            // Forgetting the cache makes Get read the save file, and the two bones show they were
            // written there.
            WolfBag.Forget();
            Assert.Equal(2, WolfBag.Get().ItemGrid.items[0].count);
            // RMB opens the bag without the player's own backpack
            Tap(In.Secondary);
            Assert.True(Windows.IsWindowOpen("bagStorage") && !Windows.IsWindowOpen("backpack"));
            Windows.Close("bagStorage");
            // the keys walk the wolf; E at the own body unloads into the backpack
            Vector3 start = wolf.position;
            In.Move.Y = 1f;
            Frames(5);
            In.Move.Y = 0f;
            Assert.True(wolf.position.z > start.z + 0.3f);
            ItemStack[] backpack = P.bag.GetSlots();
            // An empty backpack of eight slots, so the unloaded bones are easy to count.
            P.bag.SetSlots(ItemStack.CreateArray(8));
            // One metre from the own body, E unloads instead of picking up.
            wolf.SetPosition(P.position + V(1f, 0f));
            Tap(In.Activate);
            Assert.Equal(2, P.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            // An emptied bag leaves no file behind.
            Assert.False(File.Exists(file));
            P.bag.SetSlots(backpack);
            // filled again, left and recalled with its book: the bag falls as a sack with a map marker
            bones = Drop(Bones(1), Ahead(wolf, 1.5f));
            Tap(In.Activate);
            Possession.Exit("test");
            ItemStack held = P.inventory.GetItem(0);
            P.inventory.SetItem(0, new ItemStack(ItemClass.GetItem("bookSummonZombieWolf"), 1));
            // With the wolf book in slot 0, the key recalls the wolf.
            Tap(In.Activate);
            P.inventory.SetItem(0, held);
            Assert.True(Windows.IsWindowOpen("toolbelt"));
            Assert.Null(Host.World.GetEntity(wolf.entityId));
            Waypoint marker = P.Waypoints.Collection.list.Single(w => w.name.Text == WolfBag.WaypointName);
            // the sack lies in the world; a wolf that empties it takes its marker away
            EntityLootContainer sack = Host.World.Entities.list.OfType<EntityLootContainer>().Single();
            Assert.Equal(1, sack.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            // The sack ends up 1.5 metres ahead of the new wolf and half a metre up.
            wolf = Spawn("necroZombieWolf", sack.position - new Vector3(0f, 0.5f, 1.5f));
            Assert.True(Possession.EnterPet(P, wolf));
            Host.Frame();
            Tap(In.Activate);
            P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().containerWindow.standardControls.MoveAll();
            Windows.Close("bagStorage");
            Assert.Null(Host.World.GetEntity(sack.entityId));
            Assert.DoesNotContain(marker, P.Waypoints.Collection.list);
            // a bag file that cannot be read is left as it is when the bag is opened and closed
            File.WriteAllBytes(file, new byte[] { 99 });
            WolfBag.Forget();
            Tap(In.Secondary);
            Windows.Close("bagStorage");
            Assert.Equal(new byte[] { 99 }, File.ReadAllBytes(file));
            Possession.Exit("test");
            Remove(wolf);
            NoBag("wolfbag");
            Remove(bones);
        }

        [Fact]
        public void TheZombieBagFillsFromTheSecondBeltSlotAndFallsWhenTheZombieIsLeft()
        {
            string file = NoBag("zombiebag");
            EntityAlive boe = Spawn("zombieBoe", P.position + V(0f, 3f));
            EntityItem bones = Drop(Bones(3), Ahead(boe, 1.5f));
            Assert.True(Possession.Enter(P, boe));
            Host.Seen();
            // One scroll step moves to the second belt slot, the bag's slot.
            Input.axes["Mouse ScrollWheel"] = 1f;
            Host.Frame();
            Input.axes.Remove("Mouse ScrollWheel");
            Tap(In.Primary);
            Assert.Null(Host.World.GetEntity(bones.entityId));
            Assert.Contains("tooltip: Zombie's bag (1/3): Bone x3", Host.Seen());
            Assert.True(File.Exists(file));
            // The hand picks the bones up without starting an attack.
            Assert.Equal(0, boe.emodel.avatarController.attacksStarted);
            EntityItem coal = Drop(new ItemStack(ItemClass.GetItem("resourceCoal"), 2), Ahead(boe, 1.5f));
            Tap(In.Primary);
            Assert.Null(Host.World.GetEntity(coal.entityId));
            // with nothing to pick up, the hand opens the bag; leaving the zombie drops the bag with a marker
            Tap(In.Primary);
            Assert.True(Windows.IsWindowOpen("bagStorage"));
            Possession.Exit("test");
            // Leaving the zombie closes the bag window, and the file goes with the dropped bag.
            Assert.False(Windows.IsWindowOpen("bagStorage") || File.Exists(file));
            Remove(boe);
            EntityLootContainer sack = Host.World.Entities.list.OfType<EntityLootContainer>().Single();
            Waypoint marker = P.Waypoints.Collection.list.Single(w => w.name.Text == ZombieBag.WaypointName);
            // E on the sack opens it beside the backpack; Take All moves it into the backpack, Move All there back
            ItemStack[] backpack = P.bag.GetSlots();
            P.bag.SetSlots(ItemStack.CreateArray(8));
            // Aimed a quarter metre above the sack, so E reaches it.
            Game.LookAt(sack.position + Vector3.up * 0.25f);
            Tap(In.Activate);
            Assert.True(Windows.IsWindowOpen("bagStorage") && Windows.IsWindowOpen("backpack"));
            XUiC_ContainerStandardControls takeAll = P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().containerWindow.standardControls;
            takeAll.MoveAll();
            Assert.True(sack.bag.IsEmpty());
            P.PlayerUI.xui.GetChildByType<XUiC_BackpackWindow>().GetChildByType<XUiC_ContainerStandardControls>().MoveAll();
            Assert.Equal(2, sack.bag.GetItemCount(ItemClass.GetItem("resourceCoal")));
            // The take-all control is used again after the backpack moved the coal back.
            takeAll.MoveAll();
            Assert.Equal(3, P.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            Assert.Equal(2, P.bag.GetItemCount(ItemClass.GetItem("resourceCoal")));
            P.bag.SetSlots(backpack);
            // the emptied sack goes with its marker when its window closes
            Windows.CloseAllOpenModalWindows();
            Assert.Null(Host.World.GetEntity(sack.entityId));
            Assert.DoesNotContain(marker, P.Waypoints.Collection.list);
            // a bag file that cannot be read is left as it is when the bag is opened and closed
            File.WriteAllBytes(file, new byte[] { 99 });
            ZombieBag.Forget();
            boe = Spawn("zombieBoe", P.position + V(0f, 3f));
            Assert.True(Possession.Enter(P, boe));
            Input.axes["Mouse ScrollWheel"] = 1f;
            Host.Frame();
            Input.axes.Remove("Mouse ScrollWheel");
            Tap(In.Primary);
            Assert.True(Windows.IsWindowOpen("bagStorage"));
            Possession.Exit("test");
            Assert.Equal(new byte[] { 99 }, File.ReadAllBytes(file));
            Remove(boe);
            NoBag("zombiebag");
        }

        [Fact]
        public void TheWolfTakesFromASackButNotFromALockedBoxNorIntoAFullBag()
        {
            NoBag("wolfbag");
            EntityAlive wolf = Spawn("necroZombieWolf", P.position + V(0f, 10f));
            EntityLootContainer sack = (EntityLootContainer)EntityFactory.CreateEntity(EntityClass.FromString("DroppedLootContainer"), Ahead(wolf, 1.5f), Vector3.zero);
            // A two-slot sack holding three bones in slot 0.
            sack.bag = new Bag(new Vector2i(2, 1), XUiC_ItemStack.StackLocationTypes.Equipment);
            sack.bag.SetSlot(0, Bones(3));
            Host.World.SpawnEntityInWorld(sack);
            Assert.True(Possession.EnterPet(P, wolf));
            Host.Frame();
            Host.Frame();
            Host.Seen();
            // a sack another player holds open stays shut, and E opens it once let go
            LockManager.Instance.heldByOthers.Add(sack);
            Tap(In.Activate);
            Assert.False(Windows.IsWindowOpen("bagStorage"));
            LockManager.Instance.heldByOthers.Clear();
            // E opens the sack, named in the prompt and the window, beside the backpack; take all moves it into the wolf's bag
            Assert.EndsWith(" Search Loot Bag", XUiC_InteractionPrompt.Text);
            Tap(In.Activate);
            Assert.True(Windows.IsWindowOpen("bagStorage") && Windows.IsWindowOpen("backpack"));
            Assert.Equal("Loot Bag", P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().title);
            P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().containerWindow.standardControls.MoveAll();
            Assert.Contains("tooltip: Wolf's bag (1/3): Bone x3", Host.Seen());
            Assert.True(sack.bag.IsEmpty());
            // Move All in the backpack window puts the wolf's bag back into the sack
            P.PlayerUI.xui.GetChildByType<XUiC_BackpackWindow>().GetChildByType<XUiC_ContainerStandardControls>().MoveAll();
            Assert.Equal(3, sack.bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            Assert.True(WolfBag.Get().IsEmpty());
            // taken again, the emptied sack goes away when its window closes
            P.PlayerUI.xui.GetChildByType<XUiC_BagStorageWindowGroup>().containerWindow.standardControls.MoveAll();
            Windows.CloseAllOpenModalWindows();
            Assert.Null(Host.World.GetEntity(sack.entityId));
            // a locked box stays shut
            TEFeatureStorage box = Box(wolf.getHeadPosition() + new Vector3(0f, 0.5f, 1.5f), true, Bones(5));
            Tap(In.Activate);
            Assert.Contains("sound: Misc/locked", Host.Seen());
            Assert.False(Windows.IsWindowOpen("looting"));
            Unbox(box);
            // a full bag leaves the bones on the ground
            for (int i = 0; i < WolfBag.Slots; i++) WolfBag.Get().SetSlot(i, Bones(500));
            EntityItem bones = Drop(Bones(1), Ahead(wolf, 1.5f));
            Tap(In.Activate);
            Assert.NotNull(Host.World.GetEntity(bones.entityId));
            string[] seen = Host.Seen().ToArray();
            Assert.Contains("sound: ui_denied", seen);
            Assert.Contains(seen, l => l.StartsWith("tooltip: The wolf's bag is full (3/3)"));
            Possession.Exit("test");
            NoBag("wolfbag");
            Remove(wolf, bones);
        }

        [Fact]
        public void TheGriffinFliesCarriesAndPerchesWithItsFlightNeck()
        {
            EntityAlive griffin = Spawn("necroZombieGriffin", P.position + V(0f, 10f));
            // the neck as the flight animation poses it (nothing animates here)
            Transform neck = griffin.emodel.GetHeadTransform().parent;
            // A flight pose tilted 40 degrees on z, since nothing animates the neck here.
            neck.localRotation = Quaternion.Euler(0f, 0f, 40f);
            Assert.True(Possession.EnterPet(P, griffin));
            // forward and up
            Vector3 start = griffin.position;
            In.Move.Y = 1f;
            In.Jump.IsPressed = true;
            // Twenty frames of forward and jump must gain more than a metre of height and of
            // ground.
            Frames(20);
            In.Move.Y = 0f;
            In.Jump.IsPressed = false;
            Assert.True(griffin.position.y > start.y + 1f && griffin.position.z > start.z + 1f);
            // the map opens on the flyer, not on the player left behind
            Windows.Open("map");
            Assert.Equal(griffin.GetPosition(), P.PlayerUI.xui.GetChildByType<XUiC_MapArea>().mapMiddlePosition);
            Windows.Close("map");
            // E grabs the creature beside and carries it under the claws: its model's cast shows there, E again lets it go
            EntityAlive chicken = Spawn("animalChicken", griffin.position + new Vector3(1f, -1f, 0f));
            Tap(In.Activate);
            Assert.True(Logged("несёт animalChicken (" + chicken.entityId + ")"));
            Assert.Contains(Debug.Logged, l => l.Contains("лапы necroZombieGriffin: LeftFoot, RightFoot;"));
            // Carried, the chicken hangs under the griffin: same x to two decimals, lower y.
            Assert.Equal(griffin.position.x, chicken.position.x, 2);
            Assert.True(chicken.position.y < griffin.position.y);
            // The cast hangs under an object named after the chicken's id, and the chicken's own
            // skin is hidden.
            MeshRenderer cast = Object.FindObjectsOfType<MeshRenderer>(false).Single(r => r.transform.parent?.name == "necroCarry_" + chicken.entityId);
            Assert.True(cast.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0 && cast.bounds.max.y < griffin.position.y);
            Assert.True(chicken.GetComponentInChildren<SkinnedMeshRenderer>(true).forceRenderingOff);
            Tap(In.Activate);
            Assert.True(Logged("animalChicken отпущен"));
            // down on the ground, the neck turns back toward its flight pose
            In.Crouch.IsPressed = true;
            Frames(20);
            In.Crouch.IsPressed = false;
            // Crouch brings the griffin down to the player's height.
            Assert.Equal(P.position.y, griffin.position.y, 2);
            // The neck is set straight, and three frames must turn it back toward the flight pose.
            neck.localRotation = Quaternion.identity;
            Frames(3);
            Assert.True(Vector3.Angle(neck.localRotation * Vector3.up, Vector3.up) > 1f);
            string show = Game.Run("necroneck show");
            Assert.Contains("полёт снят", show);
            Assert.Contains("\n  Neck сейчас", show);
            Possession.Exit("test");
            // After leaving, necroneck show gives the same reply as with no griffin possessed.
            Assert.Contains("костей нет", Game.Run("necroneck show"));
            Remove(griffin, chicken);
        }
    }
}
