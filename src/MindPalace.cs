/*
 * Runs a personal pocket dungeon that the local player's spirit visits at night while the body
 * lies ragdolled: a prefab stamped into a saved slot near the world's maximum x and z corner.
 * Enter picks or loads the player's slot, adds a chunk observer there and sets the Loading stage.
 * OnUnityUpdate then moves the visit through its stages: Loading waits for chunks, compares them
 * with the prefab through Mismatches and calls Stamp if anything differs; Settling waits for
 * colliders; Ready opens doors, writes the boards and hands over to MindControl. Slots and
 * per-player door states are cached in static dictionaries and saved as space-separated text files
 * in the save directory, each reloaded when that directory changes. Death, daybreak, a blood tide,
 * a load timeout or the Reload key call Exit, which restores the body's observer view and lets the
 * body stand up. Guard runs about once a second on the host and clears players and creatures out
 * of every palace box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using InControl;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Чертоги - персональное подземелье мертвеца.
    /// </summary>
    public static class MindPalace
    {
        /// <summary>
        /// True from a successful Enter until Exit, or until the world is gone; Enter refuses to
        /// start while it is set.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// Base name of the .tts prefab file that LoadPrefab reads from the PalacePrefab folder
        /// beside the assembly.
        /// </summary>
        public const string PrefabName = "chertogi";
        /// <summary>
        /// Block names substituted by Expected. The book and knife go to BookAt and KnifeAt only
        /// when the prefab holds no such block itself, and the bed replaces every sleeping-bag
        /// block of the prefab.
        /// </summary>
        public const string BookBlock = "necroMemoryBook";
        public const string KnifeBlock = "necroKnifeDecor";
        public const string BedBlock = "necroPalaceBed";
        /// <summary>
        /// Табличка-номер на двери, в мире убирается. Текст - номер двери.
        /// </summary>
        public const string DoorTagBlock = "necroDoorNumber";
        /// <summary>
        /// Per-axis radius that NumberedDoors searches around a door tag for a door, so a reach of
        /// 2 gives a 5x5x5 cube.
        /// </summary>
        public const int DoorTagReach = 2;
        /// <summary>
        /// Doors with these numbers are open unless the player's saved set holds their negative.
        /// See OpenDoors and SetDoorOpen.
        /// </summary>
        public static readonly HashSet<int> DefaultOpenDoors = new HashSet<int> { 2, 4, 5, 6 };

        /// <summary>
        /// Prefab-local cells, measured from the palace origin, not world positions.
        /// </summary>
        public static readonly Vector3i BookAt = new Vector3i(12, 2, 9);
        public static readonly Vector3i KnifeAt = new Vector3i(4, 2, 11);
        /// <summary>
        /// Rotation byte that Expected gives the knife block. It is a mutable static, so a change
        /// affects the next Stamp and Mismatches.
        /// </summary>
        public static int KnifeRotation = 0;

        /// <summary>
        /// Надписи на досках в главном зале: строка и с какого дня мира стоит.
        /// День считается мира, не самого мертвеца - иначе пришедший позже
        /// прочитал бы историю, которую здесь не пережил.
        /// </summary>
        public static readonly (int Day, string Key)[] BoardLines =
        {
            (1, "necroPalaceBoardRevenge"),
            (5, "necroPalaceBoardTide"),
        };
        /// <summary>
        /// Biome radiation value above which Inset counts a sample as inside the radiation zone.
        /// </summary>
        public const float RadiationThreshold = 2.5f;
        /// <summary>
        /// Отступ от карты, пока не найдена зона радиации.
        /// </summary>
        public const int FallbackInset = 45;

        /// <summary>
        /// Cube blocks of this name on the prefab's side walls or roof are turned into bedrock with
        /// terrain density by Expected.
        /// </summary>
        public const string ShellFrom = "woodShapes:cube";
        public const string ShellTo = "terrBedrock";
        /// <summary>
        /// Doors of this block name that carry no number tag are opened by OpenDoors, except the
        /// one at EntranceDoorAt, which is kept closed.
        /// </summary>
        public const string PassageDoor = "exteriorHouseDoorWhite";
        public static readonly Vector3i EntranceDoorAt = new Vector3i(8, 1, 3);
        /// <summary>
        /// Spawn point for the spirit as an offset from the palace origin; Settling waits for
        /// colliders around it.
        /// </summary>
        public static readonly Vector3 SpawnAt = new Vector3(11.5f, 1.05f, 11.5f);
        public const float SpawnYaw = 180f; // дверь сразу перед лицом
        /// <summary>Промежуток между чертогами.</summary>
        public const int SlotStep = 300;
        /// <summary>
        /// Y of every slot origin. The bedrock floor goes at FloorY - 1, so with 3 it lands at
        /// world y 2.
        /// </summary>
        public const int FloorY = 3;
        public const int LooseMargin = 3;

        /// <summary>
        /// Maps a player key to its palace origin and mirrors SlotsFile. Every known slot counts
        /// for InAnyPalace and Guard, not just the local player's.
        /// </summary>
        static readonly Dictionary<string, Vector3i> _slots = new Dictionary<string, Vector3i>();
        /// <summary>
        /// Maps a player key to a set of door numbers. A positive number forces that door open; a
        /// negative one keeps a default-open door closed.
        /// </summary>
        static readonly Dictionary<string, HashSet<int>> _openedDoors = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Origin of the palace in use. Enter sets it, and the stage machine and SetDoorOpen read
        /// it.
        /// </summary>
        static Vector3i _origin;
        /// <summary>
        /// Cached after the first successful load, so LoadPrefab returns it without reading the
        /// file again.
        /// </summary>
        static Prefab _prefab;
        /// <summary>
        /// Observer added by Enter to keep the palace chunks loaded; RemoveObserver releases it.
        /// </summary>
        static ChunkManager.ChunkObserver _observer;
        /// <summary>
        /// One line per player: the key, then the x, y and z of the origin.
        /// </summary>
        static string SlotsFile => Path.Combine(GameIO.GetSaveGameDir(), "NecromancerTome_palaces.txt");
        /// <summary>
        /// Reads SlotsFile only when the save directory differs from the one last read, so
        /// switching saves reloads while repeated calls cost nothing. _slotsFor is set before
        /// reading, so a failed read is not retried for the same directory. Lines that are not
        /// exactly four fields with integer coordinates are skipped, and a later line for a key
        /// overwrites an earlier one.
        /// </summary>
        static void LoadSlots()
        {
            string dir = GameIO.GetSaveGameDir();
            if (_slotsFor == dir)
            {
                return;
            }
            _slotsFor = dir;
            _slots.Clear();
            try
            {
                if (File.Exists(SlotsFile))
                {
                    foreach (string raw in File.ReadAllLines(SlotsFile))
                    {
                        string[] g = raw.Split(' ');
                        if (g.Length == 4 && int.TryParse(g[1], out int x) && int.TryParse(g[2], out int y) && int.TryParse(g[3], out int z))
                        {
                            _slots[g[0]] = new Vector3i(x, y, z);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[NecromancerTome] MindPalace: не прочитать места - " + ex.Message);
            }
        }
        /// <summary>
        /// Rewrites the whole file from the cache. On a write error only a warning is logged and
        /// the in-memory slots stay as they are.
        /// </summary>
        static void SaveSlots()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, Vector3i> kv in _slots)
                {
                    lines.Add(kv.Key + " " + kv.Value.x + " " + kv.Value.y + " " + kv.Value.z);
                }
                File.WriteAllLines(SlotsFile, lines);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[NecromancerTome] MindPalace: не записать места - " + ex.Message);
            }
        }
        /// <summary>
        /// Spaces become underscores because both save files use spaces as field separators, and
        /// with no persistent id the key is "local". The _player argument is not read, so every
        /// call yields the local profile's key.
        /// </summary>
        static string PlayerKey(EntityPlayer _player)
        {
            // Место привязывается к профилю EOS, не к id в сохранении: мертвец
            // бывает одним героем на разных мирах.
            string id = GameManager.Instance.persistentLocalPlayer?.PrimaryId?.CombinedString;
            return string.IsNullOrEmpty(id) ? "local" : id.Replace(' ', '_');
        }
        /// <summary>
        /// Returns the saved slot for the player key, or assigns a new one. The index passed to
        /// ComputeSlot is the count of slots already known, so the first player gets index 0 and
        /// the second index 1. A new slot is written to disk at once.
        /// </summary>
        static Vector3i GetSlot(World _world, EntityPlayer _player)
        {
            LoadSlots();
            string key = PlayerKey(_player);
            if (_slots.TryGetValue(key, out Vector3i slot))
            {
                return slot;
            }
            slot = ComputeSlot(_world, _slots.Count);
            _slots[key] = slot;
            SaveSlots();
            Debug.Log("[NecromancerTome] MindPalace: место " + _slots.Count + " для " + key + " - " + slot);
            return slot;
        }

        /// <summary>
        /// Сколько оставить между стеной и чертогами - находится в середине
        /// зоны радиации.
        /// </summary>
        static int Inset(World _world, Vector3i _min, Vector3i _max, int _size)
        {
            // Walks diagonally inward from the world's max corner in steps of 4 blocks, up to 596,
            // sampling radiation. a becomes the first distance inside the zone and b the first
            // distance back outside it.
            IBiomeProvider biomes = _world.ChunkCache?.ChunkProvider?.GetBiomeProvider();
            int a = -1, b = -1;
            if (biomes != null)
            {
                for (int d = 0; d < 600; d += 4)
                {
                    bool rad = biomes.GetRadiationAt(_max.x - d, _max.z - d) > RadiationThreshold;
                    if (rad && a < 0) a = d;
                    if (!rad && a >= 0) { b = d; break; }
                }
            }
            // The zone is used only when both of its edges are found and the band is at least the
            // palace size plus 20 wide. The palace is then centred in the band but never nearer
            // the edge than FallbackInset. Example: a=8, b=120, size 17 gives 64 - 8 = 56.
            if (a >= 0 && b > a && b - a >= _size + 20)
            {
                return Mathf.Max(FallbackInset, (a + b) / 2 - _size / 2);
            }
            return FallbackInset;
        }

        /// <summary>
        /// Lays slots along the max-z edge stepping toward min x. Once that row is full, it
        /// continues along the max-x edge stepping toward min z, each slot SlotStep apart.
        /// </summary>
        static Vector3i ComputeSlot(World _world, int _index)
        {
            _world.GetWorldExtent(out Vector3i min, out Vector3i max);
            Prefab p = LoadPrefab();
            // A footprint of 17 is assumed when the prefab did not load.
            int size = p != null ? Mathf.Max(p.size.x, p.size.z) : 17;

            int inset = Inset(_world, min, max, size);

            // Number of slots in the first row, at least 1. Example: a world from -4096 to 4096
            // with inset 56 and size 17 gives (8192 - 112 - 17) / 300 = 26.
            int along = Mathf.Max(1, (max.x - min.x - 2 * inset - size) / SlotStep);
            int x, z;
            if (_index < along)
            {
                x = max.x - inset - size - _index * SlotStep;
                z = max.z - inset - size;
            }
            else
            {
                x = max.x - inset - size;
                // The second row starts one SlotStep away from the corner, because index 0 already
                // holds the corner cell.
                z = max.z - inset - size - (_index - along + 1) * SlotStep;
            }
            // Snaps down to a multiple of 16 so the palace starts on a chunk boundary. Flooring
            // the float keeps negatives rounding down: -20 becomes -32.
            x = Mathf.FloorToInt(x / 16f) * 16;
            z = Mathf.FloorToInt(z / 16f) * 16;
            return new Vector3i(x, FloorY, z);
        }

        /// <summary>
        /// Folder of the loaded mod assembly; the prefab is read from a PalacePrefab folder inside
        /// it.
        /// </summary>
        static string ModDir => Path.GetDirectoryName(typeof(MindPalace).Assembly.Location);

        /// <summary>
        /// A failed load is not cached, so each later call tries the file again and logs the error
        /// again.
        /// </summary>
        static Prefab LoadPrefab()
        {
            if (_prefab != null)
            {
                return _prefab;
            }
            string file = Path.Combine(ModDir, "PalacePrefab", PrefabName + ".tts");
            Prefab p = new Prefab();
            if (!p.Load(new PathAbstractions.AbstractedLocation(
                    PathAbstractions.EAbstractedLocationType.Mods, PrefabName, file, null, false), true, true))
            {
                Debug.LogError("[NecromancerTome] MindPalace: префаб не загрузился - " + file);
                return null;
            }
            _prefab = p;
            Debug.Log("[NecromancerTome] MindPalace: префаб " + PrefabName + " " + p.size);
            return _prefab;
        }

        /// <summary>
        /// True only when every chunk touched by the x and z span of the box exists, is initialized
        /// and no longer needs decoration; y is ignored. The Loading stage polls this every frame.
        /// </summary>
        static bool ChunksLoaded(World _world, Vector3i _o, Vector3i _size)
        {
            for (int cx = World.toChunkXZ(_o.x); cx <= World.toChunkXZ(_o.x + _size.x - 1); cx++)
            {
                for (int cz = World.toChunkXZ(_o.z); cz <= World.toChunkXZ(_o.z + _size.z - 1); cz++)
                {
                    Chunk c = _world.GetChunkSync(cx, cz) as Chunk;
                    if (c == null || !c.IsInitialized || c.NeedsDecoration)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Есть ли в префабе такой блок - чтобы не ставить его во второй раз рядом.</summary>
        static Dictionary<string, bool> _hasCache;
        /// <summary>
        /// The cache holds answers only for the prefab stored in _hasCacheFor; asking about another
        /// prefab instance drops it.
        /// </summary>
        static Prefab _hasCacheFor;

        /// <summary>
        /// Scans the whole prefab once per block name and caches the answer, found or not.
        /// </summary>
        static bool PrefabHas(Prefab _p, string _block)
        {
            if (_hasCache == null || _hasCacheFor != _p)
            {
                _hasCache = new Dictionary<string, bool>();
                _hasCacheFor = _p;
            }
            if (_hasCache.TryGetValue(_block, out bool cached))
            {
                return cached;
            }
            // Compares by block type id only, so rotation and the other bits of the cell do not
            // matter.
            int type = Block.GetBlockValue(_block).type;
            bool found = false;
            for (int y = 0; y < _p.size.y && !found; y++)
            {
                for (int z = 0; z < _p.size.z && !found; z++)
                {
                    for (int x = 0; x < _p.size.x && !found; x++)
                    {
                        found = _p.GetBlock(x, y, z).type == type;
                    }
                }
            }
            _hasCache[_block] = found;
            return found;
        }

        /// <summary>Что в клетке префаба - по префабу, мир не знает заготовки.</summary>
        static bool Expected(Prefab _p, int _x, int _y, int _z, out BlockValue _bv, out sbyte _d)
        {
            // Returns false for child cells of multi-block blocks; callers then skip writing them.
            // Otherwise the out values hold the block and density the world should have, with only
            // the first matching substitution below applied.
            _bv = _p.GetBlock(_x, _y, _z);
            _d = _p.GetDensity(_x, _y, _z);
            if (_bv.ischild)
            {
                return false;
            }
            Vector3i cell = new Vector3i(_x, _y, _z);
            // Shell here means the four side walls and the top layer. The bottom layer y = 0 is
            // not included, unlike Stamp's pass split.
            bool shell = _x == 0 || _z == 0 || _x == _p.size.x - 1 || _z == _p.size.z - 1 || _y == _p.size.y - 1;
            if (shell && !_bv.isair && _bv.Block.GetBlockName() == ShellFrom)
            {
                _bv = Block.GetBlockValue(ShellTo);
                // Terrain density makes the bedrock a solid terrain cell.
                _d = MarchingCubes.DensityTerrain;
            }
            else if (cell == BookAt && !PrefabHas(_p, BookBlock))
            {
                BlockValue bookBv = Block.GetBlockValue(BookBlock);
                // The book takes whatever rotation the prefab had in that cell.
                bookBv.rotation = _bv.rotation;
                _bv = bookBv;
                _d = MarchingCubes.DensityAir;
            }
            else if (cell == KnifeAt && !PrefabHas(_p, KnifeBlock))
            {
                BlockValue knBv = Block.GetBlockValue(KnifeBlock);
                // The knife gets the static KnifeRotation, not the prefab cell's rotation.
                knBv.rotation = (byte)KnifeRotation;
                _bv = knBv;
                _d = MarchingCubes.DensityAir; // декор, путь свободен
            }
            else if (!_bv.isair && _bv.Block is BlockSleepingBag)
            {
                // спальник заменяется кроватью чертогов
                BlockValue bedBv = Block.GetBlockValue(BedBlock);
                // Keeps the sleeping bag's rotation, so the bed faces the same way.
                bedBv.rotation = _bv.rotation;
                _bv = bedBv;
                _d = MarchingCubes.DensityAir;
            }
            else if (!_bv.isair && _bv.Block.GetBlockName() == DoorTagBlock)
            {
                _bv = BlockValue.Air; // табличка: в мире убираем
                _d = MarchingCubes.DensityAir;
            }
            else if (_bv.isair || !_bv.Block.shape.IsTerrain())
            {
                // Air and non-terrain blocks get air density, so only terrain-shaped blocks keep
                // the density stored in the prefab.
                _d = MarchingCubes.DensityAir;
            }
            return true;
        }


        /// <summary>
        /// Diagnostic only. It logs the block name and rotation at a world cell and the state of
        /// its block entity model, counting renderers that are both enabled and active in the
        /// hierarchy.
        /// </summary>
        static void LogCell(World _world, Vector3i _wp, string _what)
        {
            BlockValue bv = _world.GetBlock(_wp);
            string line = "[NecromancerTome] MindPalace: " + _what + " " + _wp + " - " + bv.Block.GetBlockName() + " пов. " + bv.rotation;
            Chunk ch = _world.GetChunkFromWorldPos(_wp) as Chunk;
            BlockEntityData data = ch?.GetBlockEntity(_wp);
            if (data == null)
            {
                line += ", модели нет (нет BlockEntity)";
            }
            else if (!data.bHasTransform || data.transform == null)
            {
                line += ", модель ещё не создана";
            }
            else
            {
                Renderer[] rs = data.transform.GetComponentsInChildren<Renderer>(true);
                int on = 0;
                foreach (Renderer r in rs)
                {
                    if (r.enabled && r.gameObject.activeInHierarchy)
                    {
                        on++;
                    }
                }
                line += ", модель " + data.transform.name + " в " + (data.transform.position + Origin.position)
                    + ", активна " + data.transform.gameObject.activeInHierarchy + ", рендеров " + on + "/" + rs.Length;
            }
            Debug.Log(line);
        }
        /// <summary>
        /// Сколько клеток в чертогах расходятся с префабом - один обход.
        /// </summary>
        public static int Mismatches(World _world, Vector3i _o, List<string> _report = null)
        {
            // Returns -1 when the prefab cannot be loaded, so a caller comparing with 0 treats the
            // palace as not built.
            Prefab p = LoadPrefab();
            if (p == null)
            {
                return -1;
            }
            int bad = 0;
            // First counts every footprint cell of the floor layer that is not bedrock. These
            // cells add to the count but never to the report.
            int bedrock = Block.GetBlockValue(ShellTo).type;
            for (int z = 0; z < p.size.z; z++)
            {
                for (int x = 0; x < p.size.x; x++)
                {
                    if (_world.GetBlock(_o + new Vector3i(x, -1, z)).type != bedrock)
                    {
                        bad++;
                    }
                }
            }
            // Then checks each prefab cell against what Expected wants there.
            for (int y = 0; y < p.size.y; y++)
            {
                for (int z = 0; z < p.size.z; z++)
                {
                    for (int x = 0; x < p.size.x; x++)
                    {
                        Vector3i wp = _o + new Vector3i(x, y, z);
                        if (!Expected(p, x, y, z, out BlockValue exp, out sbyte wantDens))
                        {
                            BlockValue got = _world.GetBlock(wp);
                            // A child cell is counted only when a terrain-shaped block or negative
                            // density occupies it.
                            if (got.Block.shape.IsTerrain() || _world.GetDensity(wp.x, wp.y, wp.z) < 0)
                            {
                                bad++;
                                // The report is capped at 40 entries, but counting goes on past
                                // the cap.
                                if (_report != null && _report.Count < 40)
                                {
                                    _report.Add("(" + x + "," + y + "," + z + ") дочерняя клетка, стоит " + got.Block.GetBlockName() + " плотн. " + _world.GetDensity(wp.x, wp.y, wp.z));
                                }
                            }
                            continue;
                        }
                        BlockValue cur = _world.GetBlock(wp);
                        sbyte curDens = _world.GetDensity(wp.x, wp.y, wp.z);
                        // знак, а не значение: местность в чертогах тоже терраформится
                        bool densOff = (wantDens < 0) != (curDens < 0);
                        // Texture is compared only where the expected block is the prefab's own
                        // block. Substituted cells such as bedrock, book, knife and bed are
                        // checked by type and density sign alone.
                        bool texOff = false;
                        if (!exp.isair && exp.type == p.GetBlock(x, y, z).type)
                        {
                            texOff = _world.GetTextureFullArray(wp.x, wp.y, wp.z) != p.GetTexture(x, y, z);
                        }
                        if (cur.type != exp.type || densOff || texOff)
                        {
                            bad++;
                            if (_report != null && _report.Count < 40)
                            {
                                _report.Add("(" + x + "," + y + "," + z + ") ждали " + exp.Block.GetBlockName() + " плотн. " + wantDens + ", стоит " + cur.Block.GetBlockName() + " плотн. " + curDens + (texOff ? ", не та покраска" : ""));
                            }
                        }
                    }
                }
            }
            return bad;
        }

        /// <summary>Стоит ли уже, чтобы не лить заново каждый кадр.</summary>
        public static bool IsBuilt(World _world, Vector3i _o)
        {
            // Runs the full Mismatches walk, floor layer included, and reports false when the
            // prefab fails to load.
            return Mismatches(_world, _o) == 0;
        }

        /// <summary>Таблички с номерами дверей: позиция блока и номер из текста.</summary>
        static Dictionary<Vector3i, int> DoorTags(Prefab _p)
        {
            // Keys are prefab-local positions of DoorTagBlock cells whose tile entity is signable
            // and whose trimmed text parses as an integer. Tags with other text are logged and
            // left out. Two tags with the same number both stay here, and NumberedDoors settles
            // the clash.
            Dictionary<Vector3i, int> tags = new Dictionary<Vector3i, int>();
            foreach (KeyValuePair<Vector3i, TileEntity> kv in _p.tileEntities)
            {
                Vector3i lp = kv.Key;
                if (_p.GetBlock(lp.x, lp.y, lp.z).Block?.GetBlockName() != DoorTagBlock)
                {
                    continue;
                }
                if (!(kv.Value is TileEntityComposite te) || !te.TryGetSelfOrFeature(out TEFeatureSignable s))
                {
                    continue;
                }
                string txt = (s.GetAuthoredText()?.Text ?? "").Trim();
                if (int.TryParse(txt, out int tag))
                {
                    tags[lp] = tag;
                }
                else
                {
                    Debug.LogWarning("[NecromancerTome] MindPalace: табличка двери " + lp + " без номера: «" + txt + "»");
                }
            }
            return tags;
        }

        /// <summary>
        /// Двери с номерами: номер <-> позиция. Дверь назначается соседством с
        /// табличкой.
        /// </summary>
        public static Dictionary<int, Vector3i> NumberedDoors(World _world, Vector3i _o)
        {
            // For each tag, searches the live world in the DoorTagReach cube for a tile entity
            // with a door feature and keeps the nearest by squared distance. On ties the first
            // found in dy, dz, dx order wins, because only strictly nearer candidates replace it.
            // Results are prefab-local, and the palace chunks must be loaded.
            Dictionary<int, Vector3i> map = new Dictionary<int, Vector3i>();
            Prefab p = LoadPrefab();
            if (p == null)
            {
                return map;
            }
            foreach (KeyValuePair<Vector3i, int> tag in DoorTags(p))
            {
                Vector3i best = default;
                int bestDist = int.MaxValue;
                for (int dy = -DoorTagReach; dy <= DoorTagReach; dy++)
                {
                    for (int dz = -DoorTagReach; dz <= DoorTagReach; dz++)
                    {
                        for (int dx = -DoorTagReach; dx <= DoorTagReach; dx++)
                        {
                            Vector3i lp = tag.Key + new Vector3i(dx, dy, dz);
                            int d = dx * dx + dy * dy + dz * dz;
                            // Skips the world lookup for cells no nearer than the best door found
                            // so far.
                            if (d >= bestDist)
                            {
                                continue;
                            }
                            TileEntityComposite te = _world.GetTileEntity(_o + lp) as TileEntityComposite;
                            if (te?.GetFeature<TEFeatureDoor>() != null)
                            {
                                best = lp;
                                bestDist = d;
                            }
                        }
                    }
                }
                // bestDist still at int.MaxValue means no door was found within reach.
                if (bestDist == int.MaxValue)
                {
                    Debug.LogWarning("[NecromancerTome] MindPalace: у таблички " + tag.Key + " (дверь " + tag.Value + ") рядом нет двери");
                }
                else if (map.ContainsKey(tag.Value))
                {
                    // With a repeated number, the tag enumerated first keeps the door and later
                    // ones are only logged.
                    Debug.LogWarning("[NecromancerTome] MindPalace: номер двери " + tag.Value + " повторяется (" + map[tag.Value] + " и " + best + ")");
                }
                else
                {
                    map[tag.Value] = best;
                }
            }
            return map;
        }

        /// <summary>
        /// Sets every door in the palace box to its wanted state. Numbered doors follow the saved
        /// set and DefaultOpenDoors, untagged PassageDoor doors are open except the entrance, and
        /// any other door is left alone. Only doors whose state differs are switched and counted.
        /// </summary>
        public static void OpenDoors(World _world, Vector3i _o)
        {
            // Inverts the number-to-position map so each scanned cell can be looked up by
            // position.
            Dictionary<Vector3i, int> numbered = new Dictionary<Vector3i, int>();
            foreach (KeyValuePair<int, Vector3i> kv in NumberedDoors(_world, _o))
            {
                numbered[kv.Value] = kv.Key;
            }
            // Reads the world's primary player, so the door state applied is the local player's.
            HashSet<int> opened = OpenedDoors(_world.GetPrimaryPlayer());
            // Size falls back to 17x8x17 only while no prefab is cached; NumberedDoors has already
            // tried LoadPrefab by this point.
            Vector3i ext = Size;
            int changed = 0;
            for (int y = 0; y < ext.y; y++)
            {
                for (int z = 0; z < ext.z; z++)
                {
                    for (int x = 0; x < ext.x; x++)
                    {
                        Vector3i lp = new Vector3i(x, y, z);
                        TileEntityComposite te = _world.GetTileEntity(_o + lp) as TileEntityComposite;
                        if (te == null)
                        {
                            continue;
                        }
                        TEFeatureDoor door = te.GetFeature<TEFeatureDoor>();
                        if (door == null)
                        {
                            continue;
                        }
                        bool open;
                        if (numbered.TryGetValue(lp, out int number))
                        {
                            // Open if the number is in the set; otherwise open if it is a default
                            // door whose negative is not in the set. Example: door 4 opens with an
                            // empty set and stays closed with {-4}, while door 3 opens only with
                            // {3}.
                            open = opened.Contains(number) || (DefaultOpenDoors.Contains(number) && !opened.Contains(-number));
                        }
                        else if (_world.GetBlock(_o + lp).Block.GetBlockName() == PassageDoor)
                        {
                            open = lp != EntranceDoorAt;
                        }
                        else
                        {
                            continue;
                        }
                        if (door.IsOpen() != open)
                        {
                            door.SetOpen(open, false);
                            changed++;
                        }
                    }
                }
            }
            if (changed > 0)
            {
                UnityEngine.Debug.Log("[NecromancerTome] MindPalace: дверей переключено " + changed + ", с номерами " + numbered.Count
                    + ", открыты по событиям: " + string.Join(",", opened));
            }
        }

        /// <summary>
        /// One line per player key, followed by its signed door numbers; a key with an empty set is
        /// written alone.
        /// </summary>
        static string DoorsFile => Path.Combine(GameIO.GetSaveGameDir(), "NecromancerTome_palaceDoors.txt");
        /// <summary>
        /// Save directory whose door file is cached in _openedDoors, used like _slotsFor for slots.
        /// </summary>
        static string _openedFor;

        /// <summary>
        /// Returns the live set for the player, creating and storing an empty one if needed, so
        /// callers change it in place. The file is read only when the save directory changes, and
        /// numbers that do not parse are dropped.
        /// </summary>
        static HashSet<int> OpenedDoors(EntityPlayer _player)
        {
            string dir = GameIO.GetSaveGameDir();
            if (_openedFor != dir)
            {
                _openedFor = dir;
                _openedDoors.Clear();
                try
                {
                    if (File.Exists(DoorsFile))
                    {
                        foreach (string line in File.ReadAllLines(DoorsFile))
                        {
                            string[] parts = line.Split(' ');
                            HashSet<int> doors = new HashSet<int>();
                            for (int i = 1; i < parts.Length; i++)
                            {
                                if (int.TryParse(parts[i], out int n))
                                {
                                    doors.Add(n);
                                }
                            }
                            // A later line with the same key replaces an earlier one, and an empty
                            // line yields an entry under the empty key.
                            _openedDoors[parts[0]] = doors;
                        }
                    }
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning("[NecromancerTome] MindPalace: не прочитать двери - " + ex.Message);
                }
            }
            // A null player maps to "local", the same key PlayerKey gives when no persistent id
            // exists.
            string key = _player != null ? PlayerKey(_player) : "local";
            if (!_openedDoors.TryGetValue(key, out HashSet<int> set))
            {
                set = new HashSet<int>();
                _openedDoors[key] = set;
            }
            return set;
        }

        /// <summary>
        /// Records an event that opens or closes a numbered door for the player. It saves the file
        /// only if the set changed, and applies the doors at once when the palace is Ready and the
        /// player is the primary player.
        /// </summary>
        public static void SetDoorOpen(EntityPlayer _player, int _number, bool _open)
        {
            HashSet<int> s = OpenedDoors(_player);
            // The non-short-circuit | makes both Remove and Add run. Opening drops -n and adds n.
            // Closing drops n, then adds -n only if n was present or is a default door; otherwise
            // && skips the Add. Example: closing 5 on {} gives {-5}, while closing 3 on {} changes
            // nothing.
            bool changed = _open
                ? (s.Remove(-_number) | s.Add(_number))
                : ((s.Remove(_number) | DefaultOpenDoors.Contains(_number)) && s.Add(-_number));
            if (!changed)
            {
                return;
            }
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, HashSet<int>> kv in _openedDoors)
                {
                    // The whole dictionary is written, so other players' sets survive the save.
                    lines.Add(kv.Key + (kv.Value.Count > 0 ? " " + string.Join(" ", kv.Value) : ""));
                }
                File.WriteAllLines(DoorsFile, lines);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[NecromancerTome] MindPalace: не записать двери - " + ex.Message);
            }
            World w = GameManager.Instance.World;
            // Outside the Ready stage the saved state is picked up later, when Settling calls
            // OpenDoors.
            if (_stage == Stage.Ready && w != null && _player == w.GetPrimaryPlayer())
            {
                OpenDoors(w, _origin);
            }
        }

        /// <summary>
        /// Дописывает на доски главного зала то, что по дням мира уже положено,
        /// и только то. SetText идёт только при расхождении текста.
        /// </summary>
        public static void UpdateBoards(World _world, Vector3i _o)
        {
            // The world day, not the player's, picks which BoardLines are shown; each key is
            // localized and the lines are joined with newlines in table order. Example: day 3
            // shows only the day-1 line, while day 5 and later show both.
            int day = GameUtils.WorldTimeToDays(_world.worldTime);
            List<string> lines = new List<string>();
            foreach (var line in BoardLines)
            {
                if (day >= line.Day)
                {
                    lines.Add(Localization.Get(line.Key));
                }
            }
            string text = string.Join("\n", lines);
            Vector3i ext = Size;
            int done = 0;
            for (int y = 0; y < ext.y; y++)
            {
                for (int z = 0; z < ext.z; z++)
                {
                    for (int x = 0; x < ext.x; x++)
                    {
                        Vector3i lp = new Vector3i(x, y, z);
                        // Only necroChalkboard blocks inside the palace box that have a signable
                        // tile entity are written.
                        if (_world.GetBlock(_o + lp).Block?.GetBlockName() != "necroChalkboard")
                        {
                            continue;
                        }
                        if (!(_world.GetTileEntity(_o + lp) is TileEntityComposite te)
                            || !te.TryGetSelfOrFeature(out TEFeatureSignable s))
                        {
                            continue;
                        }
                        if ((s.GetAuthoredText()?.Text ?? "") != text)
                        {
                            s.SetText(text, true);
                            done++;
                        }
                    }
                }
            }
            if (done > 0)
            {
                UnityEngine.Debug.Log("[NecromancerTome] MindPalace: надпись на досках (день " + day + ", строк " + lines.Count + "), досок " + done);
            }
        }
        public static void Stamp(World _world, Vector3i _o)
        {
            // Queues every change in one batch for a single SetBlocksRPC: first a stone frame
            // around the box, then the bedrock floor under the footprint, then the prefab in three
            // passes.
            Prefab p = LoadPrefab();
            if (p == null)
            {
                return;
            }
            List<BlockChangeInfo> batch = new List<BlockChangeInfo>();

            // Рамка вокруг префаба заливается камнем.
            BlockValue stone = Block.GetBlockValue("terrStone");

            int filled = 0;
            // The frame reaches 3 blocks beyond the sides and top and 4 below (y from -4). It
            // skips the box from the floor layer y = -1 up through the prefab and leaves cells
            // below world y 1 alone.
            for (int y = -4; y < p.size.y + 3; y++)
            {
                for (int z = -3; z < p.size.z + 3; z++)
                {
                    for (int x = -3; x < p.size.x + 3; x++)
                    {
                        if (y >= -1 && y < p.size.y && x >= 0 && x < p.size.x && z >= 0 && z < p.size.z)
                        {
                            continue; // внутри префаб проставит сам
                        }
                        Vector3i wp = _o + new Vector3i(x, y, z);
                        if (wp.y < 1)
                        {
                            continue;
                        }
                        BlockValue bv = _world.GetBlock(wp);
                        Block blk = bv.Block;
                        // Fills only cells that are air or terrain-shaped and not already stone,
                        // so non-terrain blocks placed in the frame stay.
                        if (bv.type != stone.type && (bv.isair || (blk != null && blk.shape.IsTerrain())))
                        {
                            batch.Add(new BlockChangeInfo(wp, stone, MarchingCubes.DensityTerrain));
                            filled++;
                        }
                    }
                }
            }
            if (filled > 0)
            {
                UnityEngine.Debug.Log("[NecromancerTome] MindPalace: рамка вокруг залита камнем - " + filled + " клеток");
            }
            BlockValue bedrockBv = Block.GetBlockValue(ShellTo);
            for (int z = 0; z < p.size.z; z++)
            {
                for (int x = 0; x < p.size.x; x++)
                {
                    // Bedrock floor at y = -1 under the whole footprint; Mismatches counts any
                    // cell of this layer that is not bedrock.
                    batch.Add(new BlockChangeInfo(_o + new Vector3i(x, -1, z), bedrockBv, MarchingCubes.DensityTerrain));
                }
            }
            // три прохода: оболочка, очистка нутра сверху вниз, нутро
            for (int pass = 0; pass < 3; pass++)
            {
                for (int y = 0; y < p.size.y; y++)
                {
                    for (int z = 0; z < p.size.z; z++)
                    {
                        for (int x = 0; x < p.size.x; x++)
                        {
                            // Pass 1 walks y from the top down, while passes 0 and 2 walk upward.
                            int wantY = pass == 1 ? p.size.y - 1 - y : y;
                            // Shell here includes the bottom layer, so prefab cells at y = 0 are
                            // written in pass 0 with the walls and roof.
                            bool shell = wantY == 0 || wantY == p.size.y - 1
                                || x == 0 || z == 0 || x == p.size.x - 1 || z == p.size.z - 1;
                            Vector3i wp = _o + new Vector3i(x, wantY, z);
                            // Pass 0 writes shell cells and pass 2 writes interior cells, with the
                            // prefab's texture. Child cells are skipped because Expected returns
                            // false for them.
                            if (pass == 0 && shell || pass == 2 && !shell)
                            {
                                if (Expected(p, x, wantY, z, out BlockValue exp, out sbyte dens))
                                {
                                        batch.Add(new BlockChangeInfo(wp, exp, dens, p.GetTexture(x, wantY, z)));
                                }
                                continue;
                            }
                            if (pass == 1 && !shell)
                            {
                                // Each interior cell is cleared to air in pass 1 before pass 2
                                // writes its prefab block.
                                batch.Add(new BlockChangeInfo(wp, BlockValue.Air, MarchingCubes.DensityAir));
                            }
                        }
                    }
                }
            }
            _world.SetBlocksRPC(batch);
            UnityEngine.Debug.Log("[NecromancerTome] MindPalace: чертоги поставлены в " + _o + ", блоков " + batch.Count);
        }
        /// <summary>
        /// 17x8x17 is the box assumed before the prefab has loaded; every scan over the palace box
        /// uses this.
        /// </summary>
        static Vector3i Size => _prefab == null ? new Vector3i(17, 8, 17) : _prefab.size;

        /// <summary>Проверка: залить место с запасом гравием, ждать, поставить.</summary>
        public static System.Collections.IEnumerator StressTest(World _world, Vector3i _o)
        {
            // Fills a box with gravel: 2 blocks wider on each side, from 3 below to 2 above the
            // palace. It waits 2 seconds, stamps, waits 1 second, opens doors and logs the
            // remaining mismatch count. As a Unity coroutine it must be started on a MonoBehaviour
            // for its waits to run.
            Vector3i ext = Size;
            BlockValue blob = Block.GetBlockValue("terrGravel");
            List<BlockChangeInfo> batch = new List<BlockChangeInfo>();
            for (int y = -3; y < ext.y + 2; y++)
            {
                for (int z = -2; z < ext.z + 2; z++)
                {
                    for (int x = -2; x < ext.x + 2; x++)
                    {
                        batch.Add(new BlockChangeInfo(_o + new Vector3i(x, y, z), blob, MarchingCubes.DensityTerrain));
                    }
                }
            }
            _world.SetBlocksRPC(batch);
            Debug.Log("[NecromancerTome] necropalace test: залито гравием " + batch.Count + " клеток, ждём 2 с");
            yield return new WaitForSeconds(2f);
            Stamp(_world, _o);
            yield return new WaitForSeconds(1f);
            OpenDoors(_world, _o);
            Debug.Log("[NecromancerTome] necropalace test: готово, расхождений с префабом " + Mismatches(_world, _o));
        }

        /// <summary>
        /// Counts down by frame time. Guard scans when it reaches zero and resets it to one second.
        /// </summary>
        static float _guardCheck;
        /// <summary>
        /// Together with _standUpDeadline, keeps the third-person view after Exit until the ragdoll
        /// ends or 5 seconds pass.
        /// </summary>
        static bool _waitStandUp;
        static float _standUpDeadline;
        /// <summary>
        /// Set to 30 seconds after Enter; it bounds Loading and Settling together.
        /// </summary>
        static float _deadline;
        /// <summary>
        /// Earliest time Settling may move on to Ready.
        /// </summary>
        static float _settleUntil;
        /// <summary>
        /// When above zero, the time at which Body starts the ragdoll; zero means it has started or
        /// is not pending.
        /// </summary>
        static float _ragdollAt;
        /// <summary>
        /// Stage of the current visit, meaningful only while Active.
        /// </summary>
        static Stage _stage = Stage.None;
        /// <summary>
        /// Save directory whose SlotsFile is cached in _slots; null forces a reload on the next
        /// LoadSlots.
        /// </summary>
        static string _slotsFor;

        /// <summary>
        /// View size of the body's own chunk observer saved by ShrinkBody, or -1 when nothing is
        /// saved.
        /// </summary>
        static int _bodyViewDim = -1;

        /// <summary>
        /// Loading waits for chunks and restamps if needed, Settling waits for colliders, and Ready
        /// runs MindControl each frame.
        /// </summary>
        enum Stage
        {
            None,
            Loading,
            Settling,
            Ready,
        }

        public static void Init()
        {
            // Hooks OnUnityUpdate to the mod's per-frame Unity update event.
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            MindHud.Create();
        }

        /// <summary>
        /// Tests a block position against every saved slot's box, widened by _margin on all sides
        /// and reaching one block lower to include the bedrock floor. It reads _slots as cached,
        /// without loading, and uses Size for the box.
        /// </summary>
        public static bool InAnyPalace(Vector3i _pos, int _margin = 0)
        {
            if (_slots.Count == 0)
            {
                return false;
            }
            Vector3i size = Size;
            foreach (Vector3i slot in _slots.Values)
            {
                if (_pos.x >= slot.x - _margin && _pos.x < slot.x + size.x + _margin
                    && _pos.y >= slot.y - 1 - _margin && _pos.y < slot.y + size.y + _margin
                    && _pos.z >= slot.z - _margin && _pos.z < slot.z + size.z + _margin)
                {
                    return true;
                }
            }
            return false;
        }
        public static void Enter(EntityPlayerLocal _player)
        {
            // Enter bails out when already active, when SnakeMode is active, or when the player is
            // missing, dead or attached to an entity. It also refuses by day, in a blood tide, on
            // a remote client or without a prefab. Otherwise it only starts the visit; building
            // and spawning happen over later frames in OnUnityUpdate.
            if (Active || SnakeMode.Active || _player == null || _player.IsDead() || _player.AttachedToEntity != null)
            {
                return;
            }
            if (!SnakeMode.IsNight())
            {
                Debug.Log("[NecromancerTome] MindPalace: днём чертоги недоступны");
                return;
            }
            if (SnakeMode.IsBloodTide())
            {
                SnakeMode.BloodTideHint(_player);
                Debug.Log("[NecromancerTome] MindPalace: кровавый прилив - дух не покидает тело");
                return;
            }
            World world = GameManager.Instance.World;
            if (world.IsRemote())
            {
                Debug.Log("[NecromancerTome] MindPalace: в мультиплеере у клиента пока недоступно");
                return;
            }
            if (LoadPrefab() == null)
            {
                return;
            }
            _origin = GetSlot(world, _player);

            Vector3 here = _origin.ToVector3() + new Vector3(Size.x * 0.5f, 0f, Size.z * 0.5f);
            // An observer at the palace centre with the game's view distance keeps those chunks
            // loaded while the body is far away.
            _observer = GameManager.Instance.AddChunkObserver(here, true, GameUtils.GetViewDistance(), -1);
           
            // Lowers the body's own observer view to 3; RemoveObserver restores it.
            ShrinkBody(_player);
            _stage = Stage.Loading;
            _deadline = Time.time + 30f;
            Active = true;
            _player.ScreenEffectManager?.SetScreenEffect("FadeToBlack", 1f, 0.6f);
            // Third person while the body lies ragdolled; after Exit, OnUnityUpdate switches back
            // to first person.
            _player.SetFirstPersonView(false);
            _ragdollAt = Time.time + 0.25f;
            _waitStandUp = false;
            Debug.Log("[NecromancerTome] MindPalace: вход, чертоги в " + _origin);
        }

        public static void Exit(EntityPlayerLocal _player)
        {
            if (!Active)
            {
                return;
            }
            // Works from any stage: it clears the flags, ends MindControl, drops the observer and
            // fades the screen back in.
            Active = false;
            _stage = Stage.None;
            MindControl.End(_player);
            RemoveObserver();
            if (_player != null)
            {
                _player.ScreenEffectManager?.SetScreenEffect("FadeToBlack", 0f, 1f);
            }
            if (_player == null || _player.IsDead())
            {
                return;
            }
            // Cancels a delayed ragdoll still pending from Enter, then starts the stand-up wait
            // with a 5-second limit.
            _ragdollAt = 0f;
            _player.emodel.ragdollTime = _player.emodel.ragdollDuration;
            _waitStandUp = true;
            _standUpDeadline = Time.time + 5f;
            Debug.Log("[NecromancerTome] MindPalace: выход");
        }
        /// <summary>
        /// Removes the palace observer when the world still exists and gives the body's observer
        /// back its saved view size. A second call finds nothing left to undo.
        /// </summary>
        static void RemoveObserver()
        {
            if (_observer != null && GameManager.Instance?.World != null)
            {
                GameManager.Instance.RemoveChunkObserver(_observer);
            }
            _observer = null;
            EntityPlayerLocal p = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (_bodyViewDim > 0 && p?.ChunkObserver != null)
            {
                p.ChunkObserver.viewDim = _bodyViewDim;
            }
            _bodyViewDim = -1;
        }
        static void ShrinkBody(EntityPlayerLocal _player)
        {
            ChunkManager.ChunkObserver ob = _player?.ChunkObserver;
            // Saves the view only if it is above 3 and nothing is saved yet, so a repeat call
            // cannot overwrite the saved size with 3.
            if (ob != null && _bodyViewDim < 0 && ob.viewDim > 3)
            {
                _bodyViewDim = ob.viewDim;
                ob.viewDim = 3;
            }
        }
        /// <summary>
        /// Runs every frame. Without a world it resets all visit state so the next world starts
        /// clean. With one it runs Guard and handles the stand-up after Exit. While active it ends
        /// the visit on death, daybreak or blood tide, keeps the body ragdolled and advances the
        /// stage.
        /// </summary>
        static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            World world = GameManager.Instance?.World;
            if (world == null)
            {
                Active = false;
                _stage = Stage.None;
                // The observer is only dropped here, not removed, because there is no world to
                // remove it from.
                _observer = null;
                MindControl.End(null);
                _slotsFor = null; // новый мир - снова читаем карту мертвецов
                _bodyViewDim = -1;
                return;
            }
            EntityPlayerLocal player = world.GetPrimaryPlayer();
            // Guard runs whether or not a visit is active.
            Guard(world);
            if (!Active)
            {
                if (_waitStandUp && player != null && (!player.emodel.IsRagdollActive || Time.time > _standUpDeadline))
                {
                    _waitStandUp = false;
                    player.SetFirstPersonView(true);
                }
                return;
            }
            if (player == null)
            {
                return;
            }
            if (player.IsDead())
            {
                Debug.Log("[NecromancerTome] MindPalace: тело убито");
                Exit(player);
                return;
            }
            if (!SnakeMode.IsNight())
            {
                Debug.Log("[NecromancerTome] MindPalace: наступило утро - обратно в тело");
                Exit(player);
                return;
            }
            if (SnakeMode.IsBloodTide())
            {
                SnakeMode.BloodTideHint(player);
                Debug.Log("[NecromancerTome] MindPalace: кровавый прилив - дух выброшен в тело");
                Exit(player);
                return;
            }
            Body(player);
            switch (_stage)
            {
                case Stage.Loading:
                    // Once chunks are in, compares the palace with the prefab and restamps only if
                    // something differs, logging up to 10 differing cells.
                    if (ChunksLoaded(world, _origin, Size))
                    {
                        List<string> before = new List<string>();
                        int bad = Mismatches(world, _origin, before);
                        if (bad != 0)
                        {
                            Debug.Log("[NecromancerTome] MindPalace: расхождений с префабом " + bad + " - ставим заново");
                            for (int i = 0; i < before.Count && i < 10; i++)
                            {
                                Debug.Log("[NecromancerTome] MindPalace:   " + before[i]);
                            }
                            Stamp(world, _origin);
                        }
                        // Settling starts even without a restamp and lasts at least 1.5 seconds.
                        _stage = Stage.Settling;
                        _settleUntil = Time.time + 1.5f;
                    }
                    else if (Time.time > _deadline)
                    {
                        Debug.LogWarning("[NecromancerTome] MindPalace: участки чертогов не загрузились");
                        Exit(player);
                    }
                    break;
                case Stage.Settling:
                    Vector3 spawn = _origin.ToVector3() + SpawnAt;
                    if (Time.time > _settleUntil)
                    {
                        // Moves on when colliders around the spawn are loaded, or 5 seconds later
                        // regardless.
                        if (world.IsChunkAreaCollidersLoaded(spawn) || Time.time > _settleUntil + 5f)
                        {
                            Debug.Log("[NecromancerTome] MindPalace: коллизии " + (world.IsChunkAreaCollidersLoaded(spawn) ? "готовы" : "НЕ готовы, пускаем по таймеру"));
                            _stage = Stage.Ready;
                            // Doors and boards are set before MindControl places the spirit at the
                            // spawn, and the screen fades back in last.
                            OpenDoors(world, _origin);
                            UpdateBoards(world, _origin);
                            LogCell(world, _origin + KnifeAt, "нож");
                            LogCell(world, _origin + BookAt, "книга");
                            MindControl.Begin(player, spawn, SpawnYaw);
                            NecroChallenges.Award("necroStatMindPalace");
                            player.ScreenEffectManager?.SetScreenEffect("FadeToBlack", 0f, 1.5f);
                            // This break leaves the switch, so the deadline check below is skipped
                            // on the frame that reaches Ready.
                            break;
                        }
                    }
                    // Still bounded by the 30-second deadline set in Enter.
                    if (Time.time > _deadline)
                    {
                        Debug.LogWarning("[NecromancerTome] MindPalace: чертоги не построились вовремя");
                        Exit(player);
                    }
                    break;
                case Stage.Ready:
                    MindControl.Update(player);
                    break;
            }

            PlayerActionsLocal acts = player.playerInput;
            bool windowOpen = player.PlayerUI != null && player.PlayerUI.windowManager.IsModalWindowOpen();
            // Reload ends the visit by hand, but only after the delayed ragdoll has started, while
            // the ragdoll is active and no modal window is open.
            if (_ragdollAt <= 0f && player.emodel.IsRagdollActive && acts != null
                && !windowOpen
                && (acts.Reload.WasPressed || acts.PermanentActions.Reload.WasPressed))
            {
                Exit(player);
            }
        }
        /// <summary>Чертоги - камера, не обиталище: тело падает в ragdoll.</summary>
        static void Body(EntityPlayerLocal _player)
        {
            // Before the delay passes nothing happens. At the delay the ragdoll starts with a very
            // long duration, and afterward it is restarted whenever it has ended.
            if (_ragdollAt > 0f)
            {
                if (Time.time >= _ragdollAt)
                {
                    _ragdollAt = 0f;
                    _player.emodel.DoRagdoll(default(EModelBase.RagdollMode), 999999f, EnumBodyPartHit.None, Vector3.zero, Vector3.zero);
                }
            }
            else if (!_player.emodel.IsRagdollActive)
            {
                _player.emodel.DoRagdoll(default(EModelBase.RagdollMode), 999999f, EnumBodyPartHit.None, Vector3.zero, Vector3.zero);
            }
        }
        static void Guard(World _world)
        {
            // Host-side only. About once a second it loads slots, moves living players out of
            // every palace box and clears creatures from those boxes. Both loops walk backward, so
            // an entity removed from a list does not shift the ones still to visit.
            _guardCheck -= Time.deltaTime;
            if (_guardCheck > 0f || _world.IsRemote())
            {
                return;
            }
            _guardCheck = 1f;
            LoadSlots();
            if (_slots.Count == 0)
            {
                return;
            }
            for (int i = _world.Players.list.Count - 1; i >= 0; i--)
            {
                EntityPlayer player = _world.Players.list[i];
                // Every player counts here, the local one included, with no margin around the box.
                if (player == null || player.IsDead() || !InAnyPalace(World.worldToBlockPos(player.position)))
                {
                    continue;
                }
                Vector3i bp = World.worldToBlockPos(player.position);
                // Keeps x and z and moves the player to 2 above the terrain height of that column.
                Vector3 spawn = new Vector3(player.position.x, _world.GetTerrainHeight(bp.x, bp.z) + 2f, player.position.z);
                Debug.Log("[NecromancerTome] MindPalace: игрок " + player.entityId + " в чертогах - выброшен на " + spawn);
                // The local player is moved by processing a teleport package directly; other
                // players by Teleport.
                if (player is EntityPlayerLocal)
                {
                    NetPackageManager.GetPackage<NetPackageTeleportPlayer>()
                        .Setup(spawn, null, false)
                        .ProcessPackage(_world, GameManager.Instance);
                }
                else
                {
                    player.Teleport(spawn);
                }
            }
            // мертвец мог вызвать зверя и заснуть в чертогах
            for (int i = _world.EntityAlives.Count - 1; i >= 0; i--)
            {
                EntityAlive mob = _world.EntityAlives[i];
                if (mob == null || mob.IsDead())
                {
                    continue;
                }
                Vector3i bp = World.worldToBlockPos(mob.position);
                if (!InAnyPalace(bp))
                {
                    continue;
                }
                // змея в чертогах - рассеять, иначе останется без хозяина и без выхода
                EntityAlive snake = SnakeMode.Snake(_world);
                // The snake is ended through SnakeMode.Exit for the primary player rather than
                // being removed.
                if (snake != null && mob == snake)
                {
                    Debug.Log("[NecromancerTome] MindPalace: змея в чертогах - развеяна");
                    SnakeMode.Exit(_world.GetPrimaryPlayer());
                    continue;
                }
                Debug.Log("[NecromancerTome] MindPalace: " + mob.EntityName + " в чертогах - удалён");
                // Any other living entity found in a palace box is removed with the Unloaded
                // reason.
                _world.RemoveEntity(mob.entityId, EnumRemoveEntityReason.Unloaded);
            }
        }
    }
}
