// The game's part, as far as the mod needs it: a world with one local player, the game's own data and the mod's
// Config/, the mod loaded through its IModApi, the console, and one frame after each console line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static string ModFolder;
        public static World World;
        public static EntityPlayerLocal Player;
        public static List<ConsoleCmdAbstract> Commands => SdtdConsole.Instance.Commands;
        private static readonly List<string> ScreenEffectNames = new List<string>();
        private static readonly List<XElement> Windows = new List<XElement>();
        private static readonly List<XElement> Atlases = new List<XElement>();
        private static readonly Dictionary<string, MaterialBlock> Materials = new Dictionary<string, MaterialBlock>();
        private static readonly List<int> Paints = new List<int>();
        // Where the player starts, in the middle of the ground.
        private static readonly Vector3i SpawnAt = new Vector3i(100, 60, 100);
        private const int GroundRadius = 64;
        // The world as generated (the ground); the save keeps the blocks that differ from it.
        private static Dictionary<Vector3i, BlockValue> Ground;
        private static string WorldFile => Path.Combine(GameIO.GetSaveGameDir(), "blocks.dat");
        // The game's per-frame managers, which work from where the player is.
        public static readonly PrefabLODManager PrefabLODManager = new PrefabLODManager();
        public static readonly WorldEnvironment WorldEnvironment = new WorldEnvironment();
        public static readonly DynamicMeshManager DynamicMeshManager = new DynamicMeshManager();
        public static readonly ChunkGameObject ChunkGameObject = new ChunkGameObject();
        public static readonly SpawnManagerBiomes SpawnManagerBiomes = new SpawnManagerBiomes();
        // The windows of the in-game HUD, open while playing.
        private static readonly string[] Hud = { "toolbelt", "HUDLeftStatBars", "compass" };

        // Starts the game: data, world, player, then the mod from its folder (the folder of this program by default).
        public static void Start(string _modFolder = null)
        {
            // Without a folder, the mod is looked for beside this program.
            ModFolder = _modFolder ?? AppContext.BaseDirectory;
            // The game's data comes first, so that a mod append into a game item finds that item
            // already registered.
            LoadData(Path.Combine(AppContext.BaseDirectory, "GameData.xml"));
            string config = Path.Combine(ModFolder, "Config");
            if (Directory.Exists(config))
            {
                // Files are sorted by path so the load order is fixed. For entries stored by name,
                // a later file replaces an earlier one.
                foreach (string file in Directory.GetFiles(config, "*.xml", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    LoadData(file);
                }
                string localization = Path.Combine(config, "Localization.txt");
                if (File.Exists(localization))
                {
                    LoadLocalization(localization);
                }
            }

            // the game's folders: the save game's and the user's data
            Directory.CreateDirectory(GameIO.GetSaveGameDir());
            Directory.CreateDirectory(GameIO.GetUserGameDataDir());
            GameManager.Instance = new GameObject("GameManager").AddComponent<GameManager>();
            World = new World();
            GameManager.Instance.World = World;
            // the ground: a field of stone whose top is at the player's feet
            BlockValue stone = Block.GetBlockValue("terrStone");
            // 128 by 128 columns, x and z from 36 to 163, at y 59 just below the spawn height of
            // 60.
            for (int x = SpawnAt.x - GroundRadius; x < SpawnAt.x + GroundRadius; x++)
            {
                for (int z = SpawnAt.z - GroundRadius; z < SpawnAt.z + GroundRadius; z++)
                {
                    World.SetBlock(new Vector3i(x, SpawnAt.y - 1, z), stone);
                }
            }
            // The ground is snapshotted after the stone is laid and before the mod or the save can
            // change blocks. SaveWorld writes only the differences from this copy.
            Ground = new Dictionary<Vector3i, BlockValue>(World.blocks);
            Player = (EntityPlayerLocal)EntityFactory.CreateEntity(EntityClass.FromString("playerMale"), SpawnAt.ToVector3(), Vector3.zero);
            Camera camera = new GameObject("Camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.gameObject.AddComponent<vp_FPCamera>();
            // the camera's child that the first-person view hangs on
            new GameObject("UFPSRoot").transform.SetParent(camera.transform, false);
            Player.playerCamera = camera;
            Player.cameraTransform = camera.transform;
            Player.PlayerUI = new LocalPlayerUI(Player, Player.playerInput);
            NGuiWdwInGameHUD hud = Player.gameObject.AddComponent<NGuiWdwInGameHUD>();
            hud.playerEntity = Player;
            hud.CrosshairTexture = new Texture2D(2, 2) { name = "crosshair" };
            hud.CrosshairSquare = new Texture2D(1, 1) { name = "crosshairSquare" };
            // the first-person animator: its trigger WeaponFire plays the melee attack; the view's state parameters
            SDCSUtils.FPAnimController = new RuntimeAnimatorController
            {
                name = "FPAnimController",
                parameters = new[]
                {
                    new AnimatorControllerParameter { name = "WeaponFire", type = AnimatorControllerParameterType.Trigger },
                    new AnimatorControllerParameter { name = "IsAlive", type = AnimatorControllerParameterType.Bool },
                    new AnimatorControllerParameter { name = "IsFPV", type = AnimatorControllerParameterType.Bool },
                    new AnimatorControllerParameter { name = "WeaponHoldType", type = AnimatorControllerParameterType.Int }
                },
                states = { new AnimatorState { trigger = "WeaponFire", length = AvatarController.AttackTime, behaviours = { new AnimatorMeleeAttackState() } } }
            };
            foreach (XElement atlas in Atlases)
            {
                INGUIAtlas a = new INGUIAtlas { texture = new Texture2D(int.Parse(atlas.Attribute("width").Value), int.Parse(atlas.Attribute("height").Value)) };
                foreach (XElement sprite in atlas.Elements("sprite"))
                {
                    a.sprites[sprite.Attribute("name").Value] = new UISpriteData { x = int.Parse(sprite.Attribute("x").Value), y = int.Parse(sprite.Attribute("y").Value), width = int.Parse(sprite.Attribute("width").Value), height = int.Parse(sprite.Attribute("height").Value) };
                }
                Player.PlayerUI.xui.atlases[atlas.Attribute("name").Value] = a;
            }
            foreach (string effect in ScreenEffectNames)
            {
                Player.ScreenEffectManager.loadedEffects.Add(new ScreenEffects.ScreenEffect { Name = effect, Material = new Material(Shader.Find(effect)) });
            }
            World.SpawnEntityInWorld(Player);
            Player.ChunkObserver = GameManager.Instance.AddChunkObserver(Player.position, true, GamePrefs.GetInt(EnumGamePrefs.OptionsGfxViewDistance), Player.entityId);

            // The mod is loaded before the windows are built, because Controller looks its classes
            // up among the loaded assemblies and throws when a name is not found.
            LoadMod();
            // the game loads its block meshes and their textures (no texture art here: the opaque blocks' atlas is empty)
            MeshDescription.meshes = new[] { new MeshDescription { textureAtlas = new TextureAtlasBlocks { uvMapping = new UVRectTiling[0] } } };
            MeshDescription.meshes[0].ReloadTextureArrays();
            foreach (XElement window in Windows)
            {
                Player.PlayerUI.xui.AddWindowGroup(window.Attribute("name").Value, Controller(window));
            }
            // the game shows its main menu once the mods are loaded, then loads the save game, then shows the game's HUD
            Player.PlayerUI.xui.AddWindowGroup("mainMenu", new XUiC_MainMenu());
            // Opening and then closing the menu mirrors the game showing it before the save loads.
            Player.PlayerUI.windowManager.Open("mainMenu", true);
            Player.PlayerUI.windowManager.Close("mainMenu");
            // the world loads: the game builds its paint table from its painting data (each paint at its id, the slots
            // between free), then reloads the block textures
            BlockTextureData.list = new BlockTextureData[Paints.Max() + 1];
            Paints.ForEach(id => BlockTextureData.list[id] = new BlockTextureData());
            // Textures are reloaded again now that the paint table exists.
            MeshDescription.meshes[0].ReloadTextureArrays();
            LoadWorld();
            // the player as the save game left it
            if (File.Exists(GameManager.Instance.LocalPlayerDataFile))
            {
                LoadPlayer(File.ReadAllBytes(GameManager.Instance.LocalPlayerDataFile));
            }
            foreach (string window in Hud)
            {
                Player.PlayerUI.windowManager.Open(window);
            }
            // Commands are collected after the mod is loaded, so its command classes are found
            // too. Abstract bases are skipped.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in SafeTypes(assembly))
                {
                    if (typeof(ConsoleCmdAbstract).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        Commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(type));
                    }
                }
            }
            Debug.Log("Console: " + Commands.Count + " commands registered");
        }

        // Loads NecromancerTome.dll from the mod folder and calls its IModApi.InitMod with a Mod made from ModInfo.xml.
        private static void LoadMod()
        {
            XElement info = XDocument.Load(Path.Combine(ModFolder, "ModInfo.xml")).Root;
            Mod mod = new Mod
            {
                Path = ModFolder,
                VersionString = info.Element("Version")?.Attribute("value")?.Value
            };
            Assembly assembly = Assembly.LoadFrom(Path.Combine(ModFolder, "NecromancerTome.dll"));
            Type api = SafeTypes(assembly).FirstOrDefault(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract);
            if (api == null)
            {
                Debug.Log("Mods: no IModApi found in " + assembly.GetName().Name);
                return;
            }
            Debug.Log("Mods: loading " + info.Element("Name")?.Attribute("value")?.Value + " " + mod.VersionString);
            ((IModApi)Activator.CreateInstance(api)).InitMod(mod);
        }

        // The game saving the world: each block that differs from the ground (air where one was taken), by name, with
        // its tile entity's data; lowest first, so that a block is read back onto what bears it.
        public static void SaveWorld()
        {
            // The union with the ground's keys keeps positions whose ground block was taken away,
            // since World.blocks may no longer hold them. Positions not in the ground compare
            // against a default BlockValue. Sorting by y puts supporting blocks first in the file.
            List<Vector3i> changed = World.blocks.Keys.Union(Ground.Keys).Where(p => !World.GetBlock(p).Equals(Ground.GetValueOrDefault(p))).OrderBy(p => p.y).ToList();
            using (MemoryStream ms = new MemoryStream())
            {
                using (PooledBinaryWriter bw = MemoryPools.poolBinaryWriter.AllocSync())
                {
                    bw.SetBaseStream(ms);
                    bw.Write(changed.Count);
                    foreach (Vector3i pos in changed)
                    {
                        BlockValue bv = World.GetBlock(pos);
                        // The field order here (position, parent, damage, then name, rotation,
                        // tile entity length and bytes) must match the reads in LoadWorld exactly,
                        // or every later record is misread.
                        foreach (int v in new[] { pos.x, pos.y, pos.z, bv.parent.x, bv.parent.y, bv.parent.z, bv.damage })
                        {
                            bw.Write(v);
                        }
                        // Air is written as an empty name, and LoadWorld turns an empty name back
                        // into air.
                        bw.Write(bv.isair ? "" : bv.Block.GetBlockName());
                        bw.Write(bv.rotation);
                        // A block without a composite tile entity writes length 0, and LoadWorld
                        // then reads no tile entity data for it.
                        byte[] te = new byte[0];
                        if (World.GetTileEntity(pos) is TileEntityComposite composite)
                        {
                            using (MemoryStream tms = new MemoryStream())
                            using (PooledBinaryWriter tbw = MemoryPools.poolBinaryWriter.AllocSync())
                            {
                                tbw.SetBaseStream(tms);
                                composite.Write(tbw, StreamModeWrite.Persistency);
                                tbw.Flush();
                                te = tms.ToArray();
                            }
                        }
                        bw.Write(te.Length);
                        bw.Write(te);
                    }
                }
                File.WriteAllBytes(WorldFile, ms.ToArray());
            }
        }

        // The game loading the save game's world: the saved blocks back in place, each tile entity reading its data.
        public static void LoadWorld()
        {
            if (!File.Exists(WorldFile))
            {
                return;
            }
            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(WorldFile)))
            using (PooledBinaryReader br = MemoryPools.poolBinaryReader.AllocSync())
            {
                br.SetBaseStream(ms);
                // The file starts with the record count, and one record is read per count.
                for (int n = br.ReadInt32(); n > 0; n--)
                {
                    Vector3i pos = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    Vector3i parent = new Vector3i(br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
                    int damage = br.ReadInt32();
                    string name = br.ReadString();
                    BlockValue bv = name.Length > 0 ? Block.GetBlockValue(name) : BlockValue.Air;
                    bv.parent = parent;
                    bv.damage = damage;
                    bv.rotation = br.ReadByte();
                    // The block is placed before its tile entity is looked up for the saved data.
                    World.SetBlock(pos, bv);
                    byte[] te = br.ReadBytes(br.ReadInt32());
                    if (te.Length > 0 && World.GetTileEntity(pos) is TileEntityComposite composite)
                    {
                        using (PooledBinaryReader tbr = MemoryPools.poolBinaryReader.AllocSync())
                        {
                            tbr.SetBaseStream(new MemoryStream(te));
                            composite.Read(tbr, StreamModeRead.Persistency);
                        }
                    }
                }
            }
        }

        // The game loading the player's file: the file is read, then the data goes onto the player.
        public static void LoadPlayer(byte[] _bytes) => ReadPlayer(_bytes).ToPlayer(Player);

        // The game reading a player's file (the host reads its players' files): the version, then the body.
        public static PlayerDataFile ReadPlayer(byte[] _bytes)
        {
            PlayerDataFile file = new PlayerDataFile();
            using (MemoryStream ms = new MemoryStream(_bytes))
            using (PooledBinaryReader br = MemoryPools.poolBinaryReader.AllocSync())
            {
                br.SetBaseStream(ms);
                // The leading version number is read first and handed to the body's reader.
                file.Read(br, br.ReadUInt32());
            }
            return file;
        }

        private static IEnumerable<Type> SafeTypes(Assembly _assembly)
        {
            try
            {
                return _assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // A partly loadable assembly reports null for the types that failed to load. Only
                // the usable types are kept.
                return e.Types.Where(t => t != null);
            }
        }

        // Runs one console line as the game's console does, then one frame; returns what the console and the log received.
        public static List<string> Run(string _line)
        {
            // The current sizes are noted so that only the lines added by this run are returned.
            int console = SdtdConsole.Lines.Count, log = Debug.Logged.Count;
            try
            {
                SdtdConsole.Instance.ExecuteSync(_line, null);
            }
            catch (Exception e)
            {
                // A failing command is logged rather than thrown, so the frame still runs and the
                // error shows up in the result.
                Debug.LogException(e);
            }
            Frame();
            return SdtdConsole.Lines.Skip(console).Concat(Debug.Logged.Skip(log)).ToList();
        }

        private static int _windows, _tooltips, _sounds;

        // What the player saw or heard since the last call, beside the console and the log: windows, tooltips, sounds.
        public static List<string> Seen()
        {
            // Each call returns only what is new since the previous call. The first call returns
            // everything since start.
            List<string> seen = GUIWindowManager.Log.Skip(_windows).Select(w => "window: " + w)
                .Concat(GameManager.Tooltips.Skip(_tooltips).Select(t => "tooltip: " + t))
                .Concat(Audio.Manager.Played.Skip(_sounds).Select(p => "sound: " + p)).ToList();
            _windows = GUIWindowManager.Log.Count;
            _tooltips = GameManager.Tooltips.Count;
            _sounds = Audio.Manager.Played.Count;
            return seen;
        }

        // One frame of the game: the mods' update event, the world's entities and tile entities, the managers,
        // MonoBehaviours and OnGUI, open windows, the HUD.
        public static void Frame()
        {
            ModEvents.SUnityUpdateData data = default;
            ModEvents.UnityUpdate.Invoke(ref data);
            // The lists are copied because an update can add or remove entities or tile entities.
            foreach (Entity entity in World.Entities.list.ToArray())
            {
                entity.OnUpdateEntity();
            }
            foreach (TileEntity tileEntity in World.tileEntities.Values.ToArray())
            {
                tileEntity.UpdateTick(World);
            }
            PrefabLODManager.FrameUpdate();
            WorldEnvironment.Update();
            DynamicMeshManager.Update();
            ChunkGameObject.CheckLODs();
            SpawnManagerBiomes.SpawnUpdate();
            UnityHost.Frame();
            Player.PlayerUI.xui?.Update(Time.deltaTime);
            // the HUD opens its windows again that were closed, while no modal window is open
            if (!Player.PlayerUI.windowManager.IsModalWindowOpen())
            {
                foreach (string window in Hud)
                {
                    Player.PlayerUI.windowManager.Open(window);
                }
            }
        }

        // The game's XML data in its own shape, inside <configs><append xpath="/items"> as a mod's Config/ has it:
        // items, item modifiers, blocks, entity classes, vehicles, buffs, windows, atlases, screen effects, particle effects,
        // paints, loot lists, spawners, entity groups, crafting skills, recipes and localization entries (key, english).
        public static void LoadData(string _file)
        {
            XElement root = XDocument.Load(_file).Root;
            foreach (XElement list in root.Elements("append"))
            {
                // an append into one of the game's items (xpath="/items/item[@name='noteDuke01']"): its triggered effects
                string into = System.Text.RegularExpressions.Regex.Match(list.Attribute("xpath")?.Value ?? "", @"^/items/item\[@name='(.+)'\]$").Groups[1].Value;
                ItemClass.GetItemClass(into)?.TriggeredEffects.AddRange(TriggeredEffects(list));
                foreach (XElement e in list.Elements())
                {
                    string name = e.Attribute("name")?.Value;
                    DynamicProperties props = Properties(e);
                    switch (e.Name.LocalName)
                    {
                        case "item":
                        case "item_modifier":
                            ItemClass.Register(new ItemClass(name) { Properties = props, Actions = Actions(e), MaxUseTimes = new DataItem<int>(DegradationMax(e)) });
                            break;
                        case "block":
                            Block block = NewBlock(props.GetString("Class"));
                            block.blockName = name;
                            block.Properties = props;
                            block.shape.isTerrain = props.GetString("Shape") == "Terrain";
                            // A material must be loaded before the block that names it, otherwise
                            // the block keeps its default material.
                            block.blockMaterial = Materials.TryGetValue(props.GetString("Material"), out MaterialBlock material) ? material : block.blockMaterial;
                            Block.AddBlock(block);
                            break;
                        case "material":
                            Materials[e.Attribute("id").Value] = new MaterialBlock { CanDestroy = props.GetString("CanDestroy") != "false" };
                            break;
                        case "entity_class":
                            EntityClass.Add(new EntityClass(name, props));
                            break;
                        case "vehicle":
                            Vehicle.partsData[name] = e.Elements("property").Where(p => p.Attribute("class") != null).Select(Properties).ToList();
                            break;
                        case "buff":
                            BuffManager.AddBuffClass(new BuffClass(name));
                            BuffManager.GetBuff(name).TriggeredEffects.AddRange(TriggeredEffects(e));
                            break;
                        case "window":
                            Windows.Add(e);
                            break;
                        case "atlas":
                            Atlases.Add(e);
                            break;
                        case "paint":
                            Paints.Add(int.Parse(e.Attribute("id").Value));
                            break;
                        case "screen_effect":
                            ScreenEffectNames.Add(name);
                            break;
                        case "particle_effect":
                            // the effect's prefab is art that is not here: a blank object of its name
                            ParticleEffect.loadedTs[ParticleEffect.ToId(name)] = new GameObject(ParticleEffect.prefix + name).transform;
                            break;
                        case "spawner":
                            GameStageDefinition spawner = new GameStageDefinition(name);
                            foreach (XElement stage in e.Elements("gamestage"))
                            {
                                GameStageDefinition.Stage st = new GameStageDefinition.Stage { stageNum = int.Parse(stage.Attribute("stage").Value) };
                                st.spawnGroups.AddRange(stage.Elements("spawn").Select(g => new GameStageDefinition.SpawnGroup { groupName = g.Attribute("group").Value, spawnCount = int.Parse(g.Attribute("num").Value) }));
                                spawner.stages.Add(st);
                            }
                            GameStageDefinition.gameStages[name] = spawner;
                            break;
                        case "entitygroup":
                            EntityGroups.list[name] = e.Value.Split(',').Select(c => new SEntityClassAndProb { entityClassId = EntityClass.FromString(c.Trim()), prob = 1f }).ToList();
                            break;
                        case "crafting_skill":
                            Progression.ProgressionClasses[name] = new ProgressionClass(name, int.Parse(e.Attribute("max_level")?.Value ?? "1"), true);
                            break;
                        case "recipe":
                            // The recipe's item must already be registered when the recipe is
                            // read.
                            CraftingManager.recipes.Add(new Recipe { itemValueType = ItemClass.GetItem(name).type });
                            break;
                        case "lootcontainer":
                            LootContainer.lootList[name] = new LootContainer(name) { items = e.Elements("item").Select(i => new ItemStack(ItemClass.GetItem(i.Attribute("name").Value), int.Parse(i.Attribute("count").Value))).ToList() };
                            break;
                        case "entry":
                            Localization.dictionary[e.Attribute("key").Value] = e.Attribute("english").Value;
                            break;
                    }
                    // Passive effects are stored under the element's name for any kind of element,
                    // and only when there is at least one.
                    List<PassiveEffect> effects = Effects(e);
                    if (effects.Count > 0)
                    {
                        EffectManager.passiveEffects[name] = effects;
                    }
                }
            }
        }

        // <property class="Action0"><property name="Class" value="Eat"/>...</property> makes an ItemActionEat in slot 0.
        private static ItemAction[] Actions(XElement _item)
        {
            // Only slots 0 and 1 exist: Action2 or higher would be out of range.
            ItemAction[] actions = new ItemAction[2];
            foreach (XElement a in _item.Elements("property").Where(p => (p.Attribute("class")?.Value ?? "").StartsWith("Action")))
            {
                DynamicProperties props = Properties(a);
                ItemAction action = (ItemAction)Activator.CreateInstance(typeof(ItemAction).Assembly.GetType("ItemAction" + props.GetString("Class")));
                action.ReadFrom(props);
                // Substring(6) strips "Action", so "Action1" fills slot 1.
                actions[int.Parse(a.Attribute("class").Value.Substring(6))] = action;
            }
            return actions;
        }

        // <triggered_effect trigger="onSelfBuffStart" action="AttachParticleEffectToEntity" particle="p"/> makes a
        // MinEventActionAttachParticleEffectToEntity that runs on that trigger, its attributes its settings.
        private static List<MinEventActionBase> TriggeredEffects(XElement _e)
        {
            List<MinEventActionBase> effects = new List<MinEventActionBase>();
            foreach (XElement t in _e.Descendants("triggered_effect"))
            {
                // The action and trigger names must match a game class and enum value exactly,
                // since Parse is case-sensitive here.
                MinEventActionBase effect = (MinEventActionBase)Activator.CreateInstance(typeof(MinEventActionBase).Assembly.GetType("MinEventAction" + t.Attribute("action").Value));
                effect.EventType = Enum.Parse<MinEventTypes>(t.Attribute("trigger").Value);
                DynamicProperties props = new DynamicProperties();
                foreach (XAttribute a in t.Attributes())
                {
                    // Every attribute, including trigger and action, is passed to the effect as a
                    // setting.
                    props.SetValue(a.Name.LocalName, a.Value);
                }
                effect.ReadFrom(props);
                effects.Add(effect);
            }
            return effects;
        }

        // An item's wear limit: its passive_effect DegradationMax (0 when it has none).
        private static int DegradationMax(XElement _item)
        {
            XElement effect = _item.Descendants("passive_effect").FirstOrDefault(p => p.Attribute("name")?.Value == "DegradationMax");
            // Invariant culture makes "1.5" parse the same on any locale. The cast truncates, so
            // "250.9" gives 250.
            return effect != null ? (int)float.Parse(effect.Attribute("value").Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        // The passive effects an item, mod, buff or progression carries (those the game's effects name).
        private static List<PassiveEffect> Effects(XElement _e)
        {
            // Names outside the game's effect enum are skipped rather than failing the load.
            return _e.Descendants("passive_effect").Where(p => Enum.IsDefined(typeof(PassiveEffects), p.Attribute("name").Value)).Select(p => new PassiveEffect
            {
                type = Enum.Parse<PassiveEffects>(p.Attribute("name").Value),
                operation = p.Attribute("operation").Value,
                value = float.Parse(p.Attribute("value").Value, System.Globalization.CultureInfo.InvariantCulture)
            }).ToList();
        }

        private static DynamicProperties Properties(XElement _e)
        {
            DynamicProperties props = new DynamicProperties();
            foreach (XElement p in _e.Elements("property").Where(p => p.Attribute("name") != null))
            {
                props.SetValue(p.Attribute("name").Value, p.Attribute("value")?.Value ?? "");
                if (p.Attribute("data") != null) props.Data[p.Attribute("name").Value] = p.Attribute("data").Value;
            }
            // a composite block's <property class="CompositeFeatures"><property class="TEFeatureDoor"/>... as one list
            foreach (XElement p in _e.Elements("property").Where(p => p.Attribute("class")?.Value == "CompositeFeatures"))
            {
                // The features are joined with ';', so two of them give
                // "TEFeatureDoor;TEFeatureLockable".
                props.SetValue("CompositeFeatures", string.Join(";", p.Elements("property").Select(f => f.Attribute("class")?.Value)));
            }
            return props;
        }

        // <property name="Class" value="Door"/> makes a BlockDoor of the game; "NecroMemoryBook, NecromancerTome" the
        // mod's BlockNecroMemoryBook from the mod folder's assembly.
        private static Block NewBlock(string _class)
        {
            string[] parts = _class.Split(',');
            // The part after the comma names a DLL in the mod folder, so "NecromancerTome" loads
            // NecromancerTome.dll.
            Assembly assembly = parts.Length > 1 ? Assembly.LoadFrom(Path.Combine(ModFolder, parts[1].Trim() + ".dll")) : typeof(Block).Assembly;
            // An empty or unknown class yields a plain Block.
            Type type = _class.Length > 0 ? SafeTypes(assembly).FirstOrDefault(t => t.Name == "Block" + parts[0].Trim()) : null;
            return type != null ? (Block)Activator.CreateInstance(type) : new Block();
        }

        // An XUi window's controller tree: a controller="..." names the controller's class (XUiC_ left out, as the game
        // writes it), the element names the view (label, texture, sprite, videoplayer, button), name="..." is its id.
        private static XUiController Controller(XElement _e)
        {
            string name = _e.Attribute("controller")?.Value;
            Type type = name == null ? typeof(XUiController)
                : AppDomain.CurrentDomain.GetAssemblies().SelectMany(SafeTypes).First(t => t.Name == "XUiC_" + name || t.Name == name);
            XUiController controller = (XUiController)Activator.CreateInstance(type);
            // an attribute named as a setting of the controller sets it (statType="Health")
            foreach (XAttribute a in _e.Attributes())
            {
                FieldInfo field = type.GetField(a.Name.LocalName);
                // Only enum-typed fields are set. Other attributes are left to the view or
                // ignored.
                if (field != null && field.FieldType.IsEnum)
                {
                    field.SetValue(controller, Enum.Parse(field.FieldType, a.Value));
                }
            }
            // a button shows the localized text of its caption_key
            if (controller is XUiC_SimpleButton button && _e.Attribute("caption_key") != null)
            {
                button.Text = Localization.Get(_e.Attribute("caption_key").Value);
            }
            string id = _e.Attribute("name")?.Value;
            switch (_e.Name.LocalName)
            {
                case "label": controller.ViewComponent = new XUiV_Label(id); break;
                case "texture": controller.ViewComponent = new XUiV_Texture(id); break;
                case "sprite": controller.ViewComponent = new XUiV_Sprite(id); break;
                case "videoplayer": controller.ViewComponent = new XUiV_Video(id); break;
                case "button": controller.ViewComponent = new XUiV_Button(id); break;
                default: controller.ViewComponent = new XUiView(id); break;
            }
            // An element without a name gets its element name on the transform.
            controller.ViewComponent.UiTransform = new GameObject(id ?? _e.Name.LocalName).transform;
            foreach (XElement child in _e.Elements())
            {
                controller.AddChild(Controller(child));
            }
            return controller;
        }

        // Localization.txt: key,english per line (the first line names the columns).
        private static void LoadLocalization(string _file)
        {
            foreach (string line in File.ReadAllLines(_file).Skip(1))
            {
                int comma = line.IndexOf(',');
                // Lines without a comma, or with an empty key, are skipped. The value keeps any
                // further commas, so "a,b,c" maps a to "b,c".
                if (comma > 0)
                {
                    Localization.dictionary[line.Substring(0, comma)] = line.Substring(comma + 1);
                }
            }
        }
    }
}
