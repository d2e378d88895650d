// Stand-in for 7 Days to Die's GameManager (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    // What the player was shown: tooltip texts (a key shows its text), and the sound of each tooltip that had one.
    public static readonly List<string> Tooltips = new List<string>();
    public static readonly List<string> TooltipSounds = new List<string>();

    public World World;
    public bool gamePaused;
    public bool isEditMode;
    public PersistentPlayerData persistentLocalPlayer = new PersistentPlayerData();
    public readonly Dictionary<Vector3i, Transform> blockParticleEffects = new Dictionary<Vector3i, Transform>();
    public readonly List<ChunkManager.ChunkObserver> chunkObservers = new List<ChunkManager.ChunkObserver>();
    public int nextChunkObserverId = 1;
    // The last save of the local player's data: the file object and the bytes it wrote.
    public PlayerDataFile lastSavedPlayerData;
    public byte[] lastSavedPlayerBytes;

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        Tooltips.Add(Localization.Get(_text));
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg, string _alertSound = null)
    {
        Tooltips.Add(Localization.Get(_text) + (string.IsNullOrEmpty(_arg) ? "" : " " + _arg));
        if (!string.IsNullOrEmpty(_alertSound))
        {
            TooltipSounds.Add(_alertSound);
        }
    }

    public void Pause(bool _bOn) => gamePaused = _bOn;

    public bool IsPaused() => gamePaused;

    public bool IsEditMode() => isEditMode;

    public PersistentPlayerData GetPersistentLocalPlayer() => persistentLocalPlayer;

    // The local player's file in the save game folder.
    public string LocalPlayerDataFile => Path.Combine(GameIO.GetSaveGameDir(), "Player", persistentLocalPlayer.PrimaryId.CombinedString + ".ttp");

    // Writes the primary player's data as the game's save does, into the player's file.
    public void SaveLocalPlayerData()
    {
        EntityPlayerLocal player = World?.GetPrimaryPlayer();
        if (player == null)
        {
            return;
        }
        PlayerDataFile file = new PlayerDataFile();
        file.FromPlayer(player);
        using (MemoryStream ms = new MemoryStream())
        {
            using (PooledBinaryWriter bw = MemoryPools.poolBinaryWriter.AllocSync())
            {
                bw.SetBaseStream(ms);
                file.Write(bw);
                bw.Flush();
            }
            lastSavedPlayerData = file;
            lastSavedPlayerBytes = ms.ToArray();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(LocalPlayerDataFile));
        File.WriteAllBytes(LocalPlayerDataFile, lastSavedPlayerBytes);
    }

    public ChunkManager.ChunkObserver AddChunkObserver(Vector3 _initialPosition, bool _bBuildVisualMeshAround, int _viewDim, int _entityIdThatAdded)
    {
        ChunkManager.ChunkObserver observer = new ChunkManager.ChunkObserver
        {
            id = nextChunkObserverId++,
            position = _initialPosition,
            bBuildVisualMeshAround = _bBuildVisualMeshAround,
            viewDim = _viewDim,
            entityIdThatAdded = _entityIdThatAdded,
        };
        chunkObservers.Add(observer);
        return observer;
    }

    public void RemoveChunkObserver(ChunkManager.ChunkObserver _observer) => chunkObservers.Remove(_observer);

    public bool HasBlockParticleEffect(Vector3i _blockPos) => blockParticleEffects.ContainsKey(_blockPos);

    public Transform GetBlockParticleEffect(Vector3i _blockPos) => blockParticleEffects.TryGetValue(_blockPos, out Transform t) ? t : null;

    public void RemoveBlockParticleEffect(Vector3i _blockPos) => blockParticleEffects.Remove(_blockPos);

    // The dropped container, the entity of that class, lies in the world with the items in its bag.
    public void DropContentInLootContainerServer(int _droppedByID, string _containerEntity, Vector3 _pos, ItemStack[] _items, bool _skipIfEmpty = false, Vector3? _lootContainerSize = null)
    {
        if (_skipIfEmpty && TileEntityCollector.AllEmpty(_items))
        {
            return;
        }
        if (EntityFactory.CreateEntity(EntityClass.FromString(_containerEntity), _pos, Vector3.zero) is EntityContainerAbs sack)
        {
            sack.bag.SetSlots((ItemStack[])_items.Clone());
            World.SpawnEntityInWorld(sack);
        }
    }

    // After a container was closed: a block with the property DestroyOnClose whose storage is empty is destroyed.
    public virtual void CheckDestroyTileEntity(Vector3i _blockPos)
    {
        TileEntity te = World?.GetTileEntity(_blockPos);
        Block block = World?.GetBlock(_blockPos).Block;
        if (te != null && block != null && string.Equals(block.Properties.GetString("DestroyOnClose"), "true", System.StringComparison.OrdinalIgnoreCase)
            && te.TryGetSelfOrFeature(out TEFeatureStorage storage) && storage.IsEmpty())
        {
            World.SetBlockRPC(_blockPos, BlockValue.Air);
        }
    }
}

public partial class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId = Platform.PlatformManager.InternalLocalUserIdentifier;
}
