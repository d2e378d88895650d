/*
 * Tests the necromancer pets, driving the game through the host and game helpers. xUnit makes a
 * new instance for each test, so the constructor and Dispose wrap every test. The constructor
 * records the held slot, the belt, the tooltip count and the ids of the entities already in the
 * world, and levels the view. Dispose uses that record to leave possession, remove whatever
 * entities, owned pets, recall waypoints and Unity objects the test added, and put the belt and
 * aim back. Helpers put a book in the held slot, press its actions, look up the single owned pet
 * of a class, spawn creatures near the player and step frames, sometimes with the clock pushed on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using NecromancerTome;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    // The pets: summon books, orders, possession, recall, swarm targets, victim drop, necroneck, the follow patch.
    public class PetTests : IDisposable
    {
        private static EntityPlayerLocal Player => Game.Player;
        private static World World => Host.World;
        /// <summary>
        /// A copy of the belt array taken at construction and assigned back in Dispose.
        /// </summary>
        private readonly ItemStack[] slots;
        private readonly int holding, tips;
        /// <summary>
        /// Entity ids present before the test; anything not in here was made by the test, which is
        /// how Dispose and Sacks pick out new entities.
        /// </summary>
        private readonly HashSet<int> entities;
        /// <summary>
        /// Unity objects a test creates; Dispose drops their ignored-collision pairs and then
        /// destroys them.
        /// </summary>
        private readonly List<Object> made = new List<Object>();

        public PetTests()
        {
            Game.Start();
            // Clone gives a shallow copy, so slot entries the test replaces in the live array
            // leave this snapshot as it was.
            slots = (ItemStack[])Player.inventory.slots.Clone();
            holding = Player.inventory.holdingItemIdx;
            // The baseline for Tips, which skips every tooltip shown before this point.
            tips = GameManager.Tooltips.Count;
            // The keys are copied into a new set, so entities added later do not show up in it.
            entities = new HashSet<int>(World.Entities.dict.Keys);
            // Zero rotation faces the player along +z, which the offsets in the tests rely on for
            // "in front".
            Player.SetRotation(Vector3.zero);
            Player.PlayerUI.windowManager.CloseAllOpenModalWindows();
            // Moves the clock on a second, so a press throttle or cooldown begun by an earlier
            // test has run out before this test's first press.
            Time.time += 1f;
        }

        // Leaves possession, removes the pets and creatures the test made, puts back the hands and the aim.
        public void Dispose()
        {
            // Possession is left before the test's entities are removed, since the possessed body
            // may be one of them.
            if (Possession.Active) Possession.Exit("test");
            // ToList takes a copy, because RemoveEntity changes the list that would otherwise be
            // enumerated.
            foreach (Entity e in World.Entities.list.Where(e => !entities.Contains(e.entityId)).ToList())
            {
                World.RemoveEntity(e.entityId, EnumRemoveEntityReason.Despawned);
                PetFollowPatch.Unregister(e.entityId);
            }
            // Ownership entries can outlast their entity (a pet that died or despawned), so the
            // owner's list is also cleared class by class for every limited pet.
            foreach (string pet in Patch_ItemActionSpawnEntity_Spawn_PetLimit.LimitedPets.Keys)
            {
                foreach (OwnedEntityData d in Player.GetOwnedEntities(EntityClass.GetId(pet)))
                {
                    Player.RemoveOwnedEntity(d.Id);
                    PetFollowPatch.Unregister(d.Id);
                }
            }
            Player.inventory.slots = slots;
            Player.inventory.SetHoldingItemIdx(holding);
            Player.SetRotation(Vector3.zero);
            // Only the recall sack waypoints are removed, along with their nav objects; ToList
            // again because Remove edits the collection.
            foreach (Waypoint w in Player.Waypoints.Collection.list.Where(w => w.name.Text == WolfBag.WaypointName).ToList())
            {
                Player.Waypoints.Collection.Remove(w);
                NavObjectManager.Instance.UnRegisterNavObject(w.navObject);
            }
            // The collision pairs are dropped before the objects are destroyed, so no pair is left
            // pointing at a destroyed object.
            Physics.ignoredCollisions.RemoveAll(p => made.Contains(p.Item1));
            foreach (Object o in made) Object.Destroy(o);
        }

        /// <summary>
        /// For example, with 4 tooltips at construction and 2 shown since, Tips holds just those 2.
        /// </summary>
        private List<string> Tips => GameManager.Tooltips.Skip(tips).ToList();

        private void Hold(string _item, int _count = 1)
        {
            // Replaces the stack in the held slot with a stack of _count of the item, whatever the
            // slot held before.
            Player.inventory.SetItem(holding, new ItemStack(ItemClass.GetItem(_item, false), _count));
        }

        // The book's first (summon/order) or second (possess) action, pressed.
        private static void Use(int _action)
        {
            ItemInventoryData data = Player.inventory.holdingItemData;
            // Runs the action with the held item's inventory data, the same data a key press would
            // pass.
            data.item.ExecuteAction(_action, data, false);
        }

        private static EntityAlive Pet(string _class)
        {
            List<OwnedEntityData> owned = Player.GetOwnedEntities(EntityClass.GetId(_class));
            // Gives null unless the owner has exactly one entry for the class, so a non-null
            // result also proves that no second pet of that class exists.
            return owned.Count == 1 ? World.GetEntity(owned[0].Id) as EntityAlive : null;
        }

        private static EntityAlive Spawn(string _class, Vector3 _offset)
        {
            // The position is relative to the player's current position, with zero rotation; the
            // cast below throws if the class does not make an EntityAlive.
            Entity e = EntityFactory.CreateEntity(EntityClass.FromString(_class), Player.position + _offset, Vector3.zero);
            World.SpawnEntityInWorld(e);
            return (EntityAlive)e;
        }

        // The loot sacks dropped into the world since the test began.
        private List<EntityLootContainer> Sacks() => World.Entities.list.OfType<EntityLootContainer>().Where(e => !entities.Contains(e.entityId)).ToList();

        // The player looks at the entity's chest (a frame goes by).
        private static void Aim(EntityAlive _at) => Game.LookAt(_at.getChestPosition());

        private static void Tick()
        {
            // Unlike a bare Host.Frame, the clock jumps a second first, so anything waiting on
            // elapsed time is due within that one frame.
            Time.time += 1f;
            Host.Frame();
        }

        /// <summary>
        /// Null once the pet is no longer in the follow patch's tracked list.
        /// </summary>
        private static PetFollowPatch.TrackedPet Tracked(Entity _pet) => PetFollowPatch.TrackedPets.FirstOrDefault(t => t.PetEntityId == _pet.entityId);

        // The crosshair the HUD drew in a frame.
        private static float[] Crosshair()
        {
            // The list is cleared first, so Last returns the crosshair from this frame and not one
            // left over from before.
            EntityPlayerLocal.drawnCrosshairs.Clear();
            Host.Frame();
            // Index 4 onward holds the colour: white has 1 at index 5, red reads 1, 0.15, 0.1.
            return EntityPlayerLocal.drawnCrosshairs.Last();
        }

        [Fact]
        public void ABookSummonsOneOwnedFollowingPetWithGlowingEyesAndSendsTheOtherCompanionHome()
        {
            Hold("bookSummonZombieWolf");
            Use(0);
            EntityAlive wolf = Pet("necroZombieWolf");
            // The owned id resolves to this very object in the world, not to a copy or a stale
            // entry.
            Assert.Same(wolf, World.GetEntity(wolf.entityId));
            Assert.Equal(Player.entityId, Tracked(wolf).OwnerEntityId);
            NecroFollowOwnerTask follow = wolf.aiManager.tasks.GetTask<NecroFollowOwnerTask>();
            Assert.Equal(Player.entityId, follow.OwnerEntityId);
            // The follow task keeps the pet at a three-metre slot from its owner.
            Assert.Equal(3f, follow.SlotDistance);
            Assert.Contains("Press the interact key with the book in hand to recall your pet", Tips);

            Hold("bookSummonZombieDog");
            // Summoning a different companion book removes the wolf: the asserts below check it is
            // gone from the world and from the owner's list.
            Use(0);
            Assert.Null(World.GetEntity(wolf.entityId));
            Assert.Empty(Player.GetOwnedEntities(wolf.entityClass));
            Assert.Contains("Your wolf is recalled", Tips);
            EntityAlive dog = Pet("necroZombieDog");
            // Single fails if the dog has any other mesh renderer, inactive ones included, so the
            // glowing eye is its only one.
            Material eye = dog.GetComponentsInChildren<MeshRenderer>(true).Single().sharedMaterial;
            Assert.Equal(PetEyeGlow.EyeColour * PetEyeGlow.EmissionIntensity, eye.GetColor("_EmissionColor"));

            // the swarm costs its book and comes once; the dog stays
            Hold("bookSummonInsectSwarm", 2);
            Use(0);
            Assert.NotNull(Pet("necroInsectSwarm"));
            // The held stack of 2 drops to 1 after the first summon.
            Assert.Equal(1, Player.inventory.GetItem(holding).count);
            Use(0);
            Assert.Contains("The swarm is already out", Tips);
            // The refused press does not spend a book, so the count stays at 1.
            Assert.Equal(1, Player.inventory.GetItem(holding).count);
            Assert.NotNull(Pet("necroInsectSwarm"));
            Assert.NotNull(Pet("necroZombieDog"));
        }

        [Fact]
        public void APetThatDiedOrLeftTheWorldIsOffTheOwnersListAndTheBookSummonsANewOne()
        {
            Hold("bookSummonZombieDog");
            Use(0);
            EntityAlive dog = Pet("necroZombieDog");
            // Killing the dog frees its place, so the next press summons a new one instead of
            // being refused.
            dog.Kill(DamageResponse.New(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Suicide), true));
            Use(0);
            EntityAlive second = Pet("necroZombieDog");
            Assert.NotSame(dog, second);
            // left far behind, it despawns
            second.SetPosition(Player.position + new Vector3(200f, 0f, 0f));
            // Up to 150 frames, stopping early once the dog is gone; the assert after the loop
            // fails if it outlasted them.
            for (int i = 0; i < 150 && World.GetEntity(second.entityId) != null; i++) Host.Frame();
            Assert.Null(World.GetEntity(second.entityId));
            Use(0);
            Assert.NotNull(Pet("necroZombieDog"));
        }

        [Fact]
        public void TheDogWalksToTheZombieItIsOrderedAtAndBitesTheGriffinLeavesItOnceDead()
        {
            Hold("bookSummonZombieDog");
            Use(0);
            EntityAlive dog = Pet("necroZombieDog");
            // The griffin is spawned directly, not summoned, yet it still takes up the dog's
            // target, as checked below.
            EntityAlive griffin = Spawn("necroZombieGriffin", new Vector3(-3f, 0f, 0f));
            EntityAlive yo = Spawn("zombieYo", new Vector3(6f, 0f, 8f));
            Aim(yo);
            Use(0);
            AvatarController bite = dog.emodel.avatarController;
            for (int i = 0; i < 100 && bite.attacksStarted == 0; i++) Host.Frame();
            Assert.Equal(1, bite.attacksStarted);
            // The distance is compared squared: within 1.5 m means at most 2.25.
            Assert.InRange(dog.GetDistanceSq(yo), 0f, 1.5f * 1.5f);
            Assert.Same(yo, griffin.GetAttackTarget());
            yo.Kill(DamageResponse.New(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Suicide), true));
            Host.Frame();
            // One frame after yo dies is enough for the griffin to drop it.
            Assert.Null(griffin.GetAttackTarget());
        }

        [Fact]
        public void TheBookOrdersThePetOntoWhatTheRedCrosshairIsOn()
        {
            Hold("bookSummonZombieDog");
            // Before any pet or target, the crosshair is white: 1 at index 5.
            Assert.Equal(1f, Crosshair()[5]);
            Use(0);
            EntityAlive dog = Pet("necroZombieDog");
            EntityAlive zombie = Spawn("zombieArlene", new Vector3(3f, 0f, 3f));
            Aim(zombie);
            float[] red = Crosshair();
            Assert.Equal(new[] { 1f, 0.15f, 0.1f }, red.Skip(4));
            Use(0);
            Assert.Same(zombie, dog.GetAttackTarget());
            // The order is also stored on the tracked pet, and follow logic reads it from there.
            Assert.Equal(zombie.entityId, Tracked(dog).OrderTargetId);
        }

        [Fact]
        public void AnOrderNeedsALivingStrangerUnderTheCrosshair()
        {
            Hold("bookSummonZombieDog");
            Use(0);
            EntityAlive dog = Pet("necroZombieDog");
            // nothing aimed at (the sky), the pet itself, a dead zombie: no order, the white crosshair
            Player.SetRotation(new Vector3(-60f, 0f, 0f));
            Host.Frame();
            Use(0);
            Aim(dog);
            // Aiming at its own pet leaves the crosshair white.
            Assert.Equal(1f, Crosshair()[5]);
            Use(0);
            EntityAlive zombie = Spawn("zombieArlene", new Vector3(3f, 0f, 3f));
            zombie.Kill(DamageResponse.New(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Suicide), true));
            Aim(zombie);
            Use(0);
            // Three presses (sky, pet, dead zombie) give three refusals; -1 is the "no order"
            // value.
            Assert.Equal(3, Tips.Count(t => t == "No living target under the crosshair"));
            Assert.Null(dog.GetAttackTarget());
            Assert.Equal(-1, Tracked(dog).OrderTargetId);
        }

        [Fact]
        public void TheSecondActionPossessesThePetAndTheBookIsFreeDuringItsCooldown()
        {
            Hold("bookSummonZombieWolf");
            Use(1);
            Assert.Contains("No pet of this book to possess", Tips);
            // a second press within half a second is not taken
            Use(1);
            Assert.Single(Tips, "No pet of this book to possess");
            Assert.Null(Pet("necroZombieWolf"));

            Use(0);
            ItemInventoryData data = Player.inventory.holdingItemData;
            // The first action's data is read directly to show that, once spawned, it sits in
            // Cooldown and does not count as running.
            ItemActionSpawnEntity.ItemActionDataSpawnEntity spawnData = (ItemActionSpawnEntity.ItemActionDataSpawnEntity)data.actionData[0];
            Assert.Equal(ItemActionSpawnEntity.ItemActionDataSpawnEntity.State.Cooldown, spawnData.state);
            Assert.False(data.item.Actions[0].IsActionRunning(spawnData));
            // A second on, past the half-second throttle between presses, so this press is taken.
            Time.time += 1f;
            Use(1);
            Assert.True(Possession.Active);
            Assert.True(Possession.IsPet);
            Assert.Same(Pet("necroZombieWolf"), Possession.Body);
            Possession.Exit("test");
        }

        [Fact]
        public void TheRecallKeyDropsTheWolfsBagRemovesThePetAndTheOrphans()
        {
            Hold("bookSummonZombieWolf");
            Use(0);
            EntityAlive wolf = Pet("necroZombieWolf");
            // An item in the wolf's bag before the recall, so the recall has something to drop.
            WolfBag.Get().AddItem(new ItemStack(ItemClass.GetItem("necroSkull", false), 1));
            PressInteract();
            Assert.Equal("swoosh", Audio.Manager.Played.Last());
            Assert.Null(World.GetEntity(wolf.entityId));
            Assert.Null(Tracked(wolf));
            Assert.Contains("Your wolf is recalled", Tips);
            // The newest sack is the one the recall dropped.
            EntityLootContainer sack = Sacks().Last();
            // Single over the non-empty slots proves that the skull is the sack's only content.
            Assert.Equal("necroSkull", sack.bag.GetSlots().Single(i => !i.IsEmpty()).itemValue.ItemClass.GetItemName());
            Assert.True(WolfBag.Get().IsEmpty());
            Assert.Contains(Player.Waypoints.Collection.list, w => w.name.Text == WolfBag.WaypointName);

            // a bear that nobody owns any more goes with the next recall
            EntityAlive bear = Spawn("necroZombieBear", new Vector3(3f, 0f, 0f));
            // Taking the bear off the owner's list makes it an orphan, which a recall with the
            // bear book still removes.
            Player.RemoveOwnedEntity(bear.entityId);
            Hold("bookSummonZombieBear");
            PressInteract();
            Assert.Null(World.GetEntity(bear.entityId));
            Assert.Contains("Your bear is recalled", Tips);
            PressInteract();
            Assert.Contains("No bear to recall", Tips);
            // a book handed back takes a slot of its own beside the held one: books stack one to a slot
            Patch_ItemActionSpawnEntity_Spawn_PetLimit.GiveBackSummonItem(Player, "bookSummonZombieBear");
            Assert.Equal(1, Player.inventory.GetItem(holding).count);
            // The held slot stays at 1 while the total is 2: the returned book went into another
            // slot.
            Assert.Equal(2, Player.inventory.GetItemCount(ItemClass.GetItem("bookSummonZombieBear")));
        }

        [Fact]
        public void TheRecallKeyIsLeftAloneWhenItPointsAtSomethingOrTheBookHasNoRecall()
        {
            Hold("bookSummonZombieBear");
            Use(0);
            EntityAlive bear = Pet("necroZombieBear");
            bear.SetPosition(Player.position + new Vector3(3f, 0f, 0f));
            // a bed in front: the key takes the bed
            Vector3i at = World.worldToBlockPos(Player.getHeadPosition()) + new Vector3i(0, 0, 2);
            World.SetBlockRPC(at, Block.GetBlockValue("bedMadeNoFrame"));
            PressInteract();
            Assert.True(World.GetBlock(at).isair);
            // DecItem returning 1 shows that the interact key picked the bed up into the bag.
            Assert.Equal(1, Player.bag.DecItem(ItemClass.GetItem("bedMadeNoFrame"), 1));
            Hold("bookSummonInsectSwarm");
            // With the bed gone, the key points at nothing, but the swarm book has no recall, so
            // the bear stays.
            PressInteract();
            Assert.Same(bear, World.GetEntity(bear.entityId));
            Assert.DoesNotContain(Tips, t => t.Contains("bear"));
            // a door in front: the key opens it and leaves the rat out
            Hold("bookSummonRatSpirit");
            Use(0);
            EntityAlive rat = Pet("necroRatSpirit");
            rat.SetPosition(bear.position);
            World.SetBlockRPC(at, Block.GetBlockValue("exteriorHouseDoorWhite"));
            PressInteract();
            // The door opened, so the key went to the block, not to a recall.
            Assert.True(((TileEntityComposite)World.GetTileEntity(at)).GetFeature<TEFeatureDoor>().IsOpen());
            Assert.Same(rat, World.GetEntity(rat.entityId));
            // Clears the block so the door does not stay in the world for later tests.
            World.SetBlockRPC(at, BlockValue.Air);
        }

        private static void PressInteract()
        {
            Host.Frame();
            Game.Interact();
        }

        [Fact]
        public void TheSwarmAndTheGriffinTurnFromPlayersToZombiesAndTurretsLeaveNecroCreaturesAlone()
        {
            Hold("bookSummonInsectSwarm");
            Use(0);
            EntityAlive swarm = Pet("necroInsectSwarm");
            EntityAlive griffin = Spawn("necroZombieGriffin", new Vector3(-3f, 0f, 0f));
            // their AI finds the player: the mod turns them to the nearest zombie, none at first
            Host.Frame();
            Host.Frame();
            // Two frames after spawning, with no zombie about, neither creature has a target, the
            // player included.
            Assert.Null(swarm.GetAttackTarget());
            Assert.Null(griffin.GetAttackTarget());
            EntityAlive zombie = Spawn("zombieArlene", new Vector3(0f, 0f, 20f));
            Host.Frame();
            Host.Frame();
            Assert.Same(zombie, swarm.GetAttackTarget());
            Assert.Same(zombie, griffin.GetAttackTarget());

            GameObject turrets = new GameObject("turrets");
            // Added to made so Dispose destroys the turrets' object.
            made.Add(turrets);
            AutoTurretFireController auto = turrets.AddComponent<AutoTurretFireController>();
            MiniTurretFireController mini = turrets.AddComponent<MiniTurretFireController>();
            Assert.True(auto.shouldIgnoreTarget(swarm));
            Assert.True(mini.shouldIgnoreTarget(griffin));
            Assert.False(auto.shouldIgnoreTarget(zombie));
            Assert.False(mini.shouldIgnoreTarget(Player));
        }

        [Fact]
        public void AVictimRollsItsBagAndLeavesItsShareInTheCorpseUnlessTheWorldHasNoLoot()
        {
            EntityAlive victim = Spawn("zombieJoe", new Vector3(0f, 0f, 4f));
            victim.Buffs.AddBuff(Patch_EntityAlive_dropItemOnDeath_VictimBag.VictimBuffName);
            // the skull's 2 % roll comes up
            UnityEngine.Random.InitState(Enumerable.Range(0, 1000).First(s => new System.Random(s).NextDouble() < NecroSkull.Chance));
            // 100000 piercing damage from the player is far beyond any zombie's health, so one hit
            // kills.
            victim.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, Player.entityId), 100000, false, 1f);
            Assert.True(victim.IsDead());
            // its bag from the class's loot list, then the share
            Assert.Equal(2, Sacks()[0].bag.GetItemCount(ItemClass.GetItem("resourceBone")));
            EntityLootContainer share = Sacks().Last();
            // The share appears half a metre above where the victim lay.
            Assert.Equal(victim.position + Vector3.up * 0.5f, share.position);
            Assert.Equal("necroSkull", share.bag.GetSlots().Single(i => !i.IsEmpty()).itemValue.ItemClass.GetItemName());

            EntityAlive other = Spawn("zombieJoe", new Vector3(0f, 0f, 5f));
            other.Buffs.AddBuff(Patch_EntityAlive_dropItemOnDeath_VictimBag.VictimBuffName);
            // NoLoot is reset in finally, so a throw during the kill cannot leave loot off for the
            // other tests.
            LootContainer.NoLoot = true;
            try
            {
                other.DamageEntity(new DamageSourceEntity(EnumDamageSource.External, EnumDamageTypes.Piercing, Player.entityId), 100000, false, 1f);
            }
            finally
            {
                LootContainer.NoLoot = false;
            }
            // Still 2 sacks: with no loot, the second victim drops neither its bag nor a share.
            Assert.Equal(2, Sacks().Count);
        }

        [Fact]
        public void NecroneckTurnsTheNeckPoseOnAndOffAndSetsItsMix()
        {
            // The mix is saved here and restored in finally, with the pose turned back on,
            // whatever the asserts do.
            float mix = VultureNeck.Mix;
            try
            {
                Assert.Contains("выключен", Game.Run("necroneck off"));
                Assert.False(VultureNeck.Enabled);
                Assert.Contains("включён", Game.Run("necroneck on"));
                // A comma decimal is read as 0.7.
                Assert.Contains("mix 0.7", Game.Run("necroneck mix 0,7"));
                Assert.Contains("mix 1.5", Game.Run("necroneck mix 9"));
                // A value out of range and one that is not a number both come back as mix 1.5.
                Assert.Contains("mix 1.5", Game.Run("necroneck mix much"));
                Assert.Contains("костей нет", Game.Run("necroneck show"));
            }
            finally
            {
                VultureNeck.Mix = mix;
                VultureNeck.Enabled = true;
            }
        }

        [Fact]
        public void TrackedPetsFollowGuardHoldOrdersStayHomeAndIgnoreTheOwnersCollider()
        {
            BoxCollider body = Player.GetComponent<BoxCollider>();
            Hold("bookSummonZombieBear");
            Use(0);
            EntityAlive bear = Pet("necroZombieBear");
            Assert.True(Tracked(bear).IgnoresOwnerCollision);
            // The owner's BoxCollider is registered as an ignored collision when the bear is
            // tracked.
            Assert.Contains(Physics.ignoredCollisions, p => p.Item1 == body);

            // follow: the bear walks to three metres from its owner
            bear.SetPosition(Player.position + new Vector3(10f, 0f, 0f));
            Tick();
            // The path's target sits three metres from the player, checked to 2 decimal places.
            Assert.Equal(3f, (bear.navigator.getPath().Target - Player.position).magnitude, 2);
            for (int i = 0; i < 80; i++) Host.Frame();
            // Precision 0 rounds to whole metres, so any distance from about 2.5 to 3.5 m passes.
            Assert.Equal(3f, (bear.position - Player.position).magnitude, 0);

            // guard: what hurt the owner, a zombie that reached him
            int health = Player.Health;
            EntityAlive biter = Spawn("zombieYo", new Vector3(0f, 0f, 2f));
            // The loop waits, at most 60 frames, for the zombie to hit the player and become his
            // revenge target, which is what the bear guards against.
            for (int i = 0; i < 60 && Player.GetRevengeTarget() != biter; i++) Host.Frame();
            Assert.True(Player.Health < health);
            Tick();
            Assert.Same(biter, bear.GetAttackTarget());
            // The biter, the revenge target and the health are reset so the order part below
            // starts clean.
            World.RemoveEntity(biter.entityId, EnumRemoveEntityReason.Despawned);
            Player.SetRevengeTarget(null);
            Player.Health = health;

            // an order holds until its target is dead: the dog ordered at joe and bitten by boe, whom it bit before,
            // is drawn off to boe and comes back to joe (both out of sight of the player)
            Hold("bookSummonZombieDog");
            Use(0);
            EntityAlive dog = Pet("necroZombieDog");
            // Fifty-five metres ahead, out of the player's sight, so his view plays no part in the
            // targeting.
            EntityAlive boe = Spawn("zombieBoe", new Vector3(0f, 0f, 55f));
            EntityAlive joe = Spawn("zombieJoe", new Vector3(-5f, 0f, 55f));
            dog.SetPosition(boe.position + new Vector3(-1f, 0f, 0f));
            Aim(boe);
            Use(0);
            // Boe is ordered first, so it turns on the dog; the order is then switched to joe.
            for (int i = 0; i < 60 && boe.GetAttackTarget() != dog; i++) Host.Frame();
            Aim(joe);
            Use(0);
            for (int i = 0; i < 60 && dog.GetAttackTarget() != boe; i++) Host.Frame();
            Assert.Same(boe, dog.GetAttackTarget());
            // The dog's health has dropped, which shows that boe bit it and drew it off.
            Assert.True(dog.Health < dog.GetMaxHealth());
            for (int i = 0; i < 60 && dog.GetAttackTarget() != joe; i++) Host.Frame();
            Assert.Same(joe, dog.GetAttackTarget());
            joe.Kill(DamageResponse.New(new DamageSource(EnumDamageSource.Internal, EnumDamageTypes.Suicide), true));
            Tick();
            // After joe's death and one Tick, the order is cleared back to -1.
            Assert.Equal(-1, Tracked(dog).OrderTargetId);

            // the griffin is brought back within fifteen metres; a pet gone from the world is no longer tracked
            Hold("bookSummonZombieGriffin");
            Use(0);
            EntityAlive griffin = Pet("necroZombieGriffin");
            griffin.SetPosition(Player.position + new Vector3(0f, 0f, 40f));
            Tick();
            // Forty metres out, one Tick brings the griffin back to fifteen metres, within a whole
            // metre.
            Assert.Equal(15f, (griffin.position - Player.position).magnitude, 0);
            World.RemoveEntity(griffin.entityId, EnumRemoveEntityReason.Despawned);
            Tick();
            // Once its entity is removed from the world, the next Tick drops the griffin from the
            // tracked list.
            Assert.Null(Tracked(griffin));
        }
    }
}
