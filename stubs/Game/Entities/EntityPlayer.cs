// Stand-in for 7 Days to Die's EntityPlayer and EntityPlayerLocal (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public partial class EntityPlayer : EntityAlive
{
    public Bag bag;
    public bool bPlayerStatsChanged;
    public string PlayerDisplayName = "Player";
    public WaypointCollection Waypoints = new WaypointCollection();
    public ChunkManager.ChunkObserver ChunkObserver;
    public int killXP;

    public EntityPlayer()
    {
        Stats = new PlayerEntityStats(this);
        // the backpack: 9 x 5 slots
        bag = new Bag();
        bag.Resize(new Vector2i(9, 5));
    }

    // Experience for a kill: the killed entity's experience value.
    public virtual void AddKillXP(EntityAlive killedEntity, float _xpModifier = 1f)
    {
        if (killedEntity == null) return;
        int xp = (int)(killedEntity.experienceValue * _xpModifier);
        killXP += xp;
        Progression.AddLevelExp(xp);
        bPlayerStatsChanged = true;
    }

    public virtual void Teleport(Vector3 _pos)
    {
        SetPosition(_pos);
    }
}

public partial class EntityPlayerLocal : EntityPlayer
{
    // The crosshair colour choices of the options (white, red, green, blue, yellow, black).
    public static List<Color> crosshairColors = new List<Color> { new Color(1f, 1f, 1f), new Color(1f, 0f, 0f), new Color(0f, 1f, 0f),
        new Color(0f, 0.5f, 1f), new Color(1f, 1f, 0f), new Color(0f, 0f, 0f) };
    // Crosshairs drawn by DrawDynamicCrosshair: x, y, size, colour alpha, colour r, g, b.
    public static List<float[]> drawnCrosshairs = new List<float[]>();

    public Camera playerCamera;
    public Transform cameraTransform;
    public ScreenEffects ScreenEffectManager = new ScreenEffects();
    public LocalPlayerUI PlayerUI;
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public WorldRayHitInfo HitInfo;
    public PersistentPlayerData PersistentPlayerData = new PersistentPlayerData();
    public PlayerHand Hand = new PlayerHand();
    public PlayerMoveController moveController;
    public bool bFirstPersonView = true;
    public bool holdingItemLayerShown = true;
    public Vector2 crosshairPosition2D;
    public Color crosshairColor;

    // The layer of the local player's own body, which is not part of what the player looks at.
    public const int LocalPlayerLayer = 20;

    // The local player's object carries its move controller.
    public override void Awake()
    {
        base.Awake();
        gameObject.layer = LocalPlayerLayer;
        moveController = gameObject.AddComponent<PlayerMoveController>();
        moveController.entityPlayerLocal = this;
    }

    protected override EModelBase CreateEModel() => new EModelSDCS { IsFPV = true };

    public virtual void SetFirstPersonView(bool _bFirstPersonView, bool _bLerpPosition = false)
    {
        bFirstPersonView = _bFirstPersonView;
        if (emodel != null) emodel.IsFPV = _bFirstPersonView;
    }

    public void ShowHoldingItemLayer(bool _show)
    {
        holdingItemLayerShown = _show;
    }

    public Vector2 GetCrosshairPosition2D() => crosshairPosition2D;

    // The ray from the camera along the view (or from the head along the body's heading).
    public Ray GetLookRay()
    {
        Vector3 origin = cameraTransform != null ? cameraTransform.position : getHeadPosition();
        Vector3 dir = cameraTransform != null ? cameraTransform.forward : Quaternion.Euler(rotation.x, rotation.y, 0f) * Vector3.forward;
        return new Ray(origin, dir);
    }

    public static void DrawDynamicCrosshair(float _x, float _y, float _width, float _height, float _spread, float _speed, float _alpha, Color _color)
    {
        drawnCrosshairs.Add(new[] { _x, _y, _width, _alpha, _color.r, _color.g, _color.b });
    }

    // Draws the crosshair in the colour the options choose.
    public virtual void guiDrawCrosshair(NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen)
    {
        if (bModalWindowOpen || IsDead()) return;
        int index = GamePrefs.GetInt(EnumGamePrefs.OptionsUiCrosshairColor);
        crosshairColor = crosshairColors[index >= 0 && index < crosshairColors.Count ? index : 0];
    }

    // Camera placement for the frame: at the eyes, looking along the player's view.
    public virtual void SelfCameraFrameUpdate()
    {
        cameraTransform?.SetPositionAndRotation(getHeadPosition() - Origin.position, Quaternion.Euler(rotation.x, rotation.y, 0f));
    }

    // How far the player's view finds what it looks at.
    public const float LookReach = 100f;

    // After the camera is placed: what the player looks at along the camera's view, the nearest collider or solid block.
    public virtual void LateUpdate()
    {
        SelfCameraFrameUpdate();
        HitInfo = HitInfo ?? new WorldRayHitInfo();
        HitInfo.Clear();
        if (cameraTransform == null || !Physics.Raycast(GetLookRay(), out RaycastHit hit, LookReach, Physics.DefaultRaycastLayers & ~(1 << LocalPlayerLayer)))
        {
            return;
        }
        HitInfo.Set(hit, world);
    }
}

// The player's hands: the held item's per-slot data.
public partial class PlayerHand
{
    public List<ItemInventoryData> slotDatas = new List<ItemInventoryData>();
    public ItemInventoryData equipped;
    public bool isSwitching { get; set; }

    public void Reconcile()
    {
        isSwitching = false;
    }
}

public partial class PersistentPlayerData
{
    public bool HasBedrollPos;
    public Vector3i BedrollPos;
}
