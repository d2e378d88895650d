// Stand-in for 7 Days to Die's player input and camera (PlayerMoveController, vp_FPCamera, PlayerActionsLocal) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using InControl;
using UnityEngine;

public partial class PlayerMoveController : MonoBehaviour
{
    public static PlayerMoveController Instance;

    public EntityPlayerLocal entityPlayerLocal;
    public Vector2 mouseLookSensitivity = new Vector2(5f, 5f);
    public int invertMouse = 1;
    public string strTextLabelPointingTo;
    public bool isMoving;

    // The local player's controller is the one in use.
    public PlayerMoveController()
    {
        Instance = this;
    }

    public void stopMoving()
    {
        isMoving = false;
        if (entityPlayerLocal != null) entityPlayerLocal.moveDirection = default(Vector3);
    }

    // How near what the player looks at must be to be used with the interact key.
    public const float InteractReach = 4f;

    // Per-frame input: movement, the prompt of what the player looks at, and the interact key.
    public virtual void Update()
    {
        PlayerActionsLocal input = entityPlayerLocal?.playerInput;
        if (input == null) return;
        isMoving = input.Move.X != 0f || input.Move.Y != 0f;
        strTextLabelPointingTo = string.Empty;
        WorldRayHitInfo hit = entityPlayerLocal.HitInfo;
        if (hit != null && hit.bHitValid && hit.hit.distanceSq <= InteractReach * InteractReach)
        {
            Entity entity = hit.transform != null ? hit.transform.GetComponent<Entity>() : null;
            Block block = hit.hit.blockValue.Block;
            if (entity is EntityContainerAbs || entity is EntityVehicle)
            {
                strTextLabelPointingTo = entity.LocalizedEntityName;
            }
            else if (entity == null && block != null && block.HasBlockActivationCommands(entityPlayerLocal.world, hit.hit.blockValue, hit.hit.blockPos, entityPlayerLocal))
            {
                strTextLabelPointingTo = block.GetActivationText(entityPlayerLocal.world, hit.hit.blockValue, hit.hit.blockPos, entityPlayerLocal) ?? string.Empty;
            }
        }
        HandleInteraction(input.Activate.WasPressed || input.PermanentActions.Activate.WasPressed);
    }

    // The interact key uses what the player looks at: a vehicle seats the player (the key again gets off and stops the
    // engine), a container opens (its lock granted), a block runs its first enabled command.
    public virtual void HandleInteraction(bool _activate)
    {
        if (_activate && entityPlayerLocal.AttachedToEntity is EntityVehicle ridden)
        {
            ridden.HasDriver = false;
            ridden.GetVehicle().FindPart<VPEngine>()?.stopEngine(true);
            entityPlayerLocal.AttachedToEntity = entityPlayerLocal.PlayerUI.xui.Vehicle.CurrentVehicle = null;
            return;
        }
        if (!_activate || string.IsNullOrEmpty(strTextLabelPointingTo)) return;
        WorldRayHitInfo hit = entityPlayerLocal.HitInfo;
        Entity entity = hit.transform != null ? hit.transform.GetComponent<Entity>() : null;
        if (entity is EntityVehicle vehicle)
        {
            vehicle.HasDriver = true;
            entityPlayerLocal.AttachedToEntity = entityPlayerLocal.PlayerUI.xui.Vehicle.CurrentVehicle = vehicle;
            return;
        }
        if (entity != null)
        {
            entity.OnLockResponseLocal(true);
            return;
        }
        BlockValue bv = hit.hit.blockValue;
        foreach (BlockActivationCommand command in bv.Block.GetBlockActivationCommands(entityPlayerLocal.world, bv, hit.hit.blockPos, entityPlayerLocal))
        {
            if (command.enabled)
            {
                bv.Block.OnBlockActivated(command.text, entityPlayerLocal.world, hit.hit.blockPos, bv, entityPlayerLocal);
                return;
            }
        }
    }
}

// The first-person camera: mouse look and the third-person view.
public partial class vp_FPCamera : MonoBehaviour
{

    // Mouse look: the player's view turns by the mouse, times the move controller's sensitivity.
    public virtual void UpdateInput()
    {
        EntityPlayerLocal player = PlayerMoveController.Instance?.entityPlayerLocal;
        if (player == null) return;
        Vector2 sensitivity = PlayerMoveController.Instance.mouseLookSensitivity;
        float pitch = Mathf.Clamp(player.rotation.x - Input.GetAxis("Mouse Y") * sensitivity.y, -89f, 89f);
        player.SetRotation(new Vector3(pitch, player.rotation.y + Input.GetAxis("Mouse X") * sensitivity.x, 0f));
    }

    public virtual void Update3rdPerson()
    {
    }

    // After the mouse turned the view, the camera follows the player's eyes.
    public virtual void LateUpdate()
    {
        UpdateInput();
        Update3rdPerson();
        EntityPlayerLocal player = PlayerMoveController.Instance?.entityPlayerLocal;
        if (player != null) transform.SetPositionAndRotation(player.getHeadPosition() - Origin.position, Quaternion.Euler(player.rotation.x, player.rotation.y, 0f));
    }
}

// A bound input action; its state is what the player pressed this frame.
namespace InControl
{
    public partial class PlayerAction
    {
        public string Name;
        public bool WasPressed;
        public bool IsPressed;
        public List<string> Bindings = new List<string>();

        public PlayerAction() { }

        public PlayerAction(string _name, params string[] _bindings)
        {
            Name = _name;
            Bindings.AddRange(_bindings);
        }

        public string GetBindingString(bool _forController, PlayerInputManager.InputStyle _inputStyle)
        {
            return Bindings.Count > 0 ? Bindings[0] : "";
        }
    }
}

public partial class PlayerTwoAxisAction
{
    public float X;
    public float Y;
}

public partial class PlayerActionsPermanent
{
    public PlayerAction Activate = new PlayerAction("Activate", "F");
    public PlayerAction Reload = new PlayerAction("Reload", "R");
}

public partial class PlayerActionsLocal
{
    public PlayerAction Activate = new PlayerAction("Activate", "E");
    public PlayerAction Reload = new PlayerAction("Reload", "R");
    public PlayerAction Jump = new PlayerAction("Jump", "Space");
    public PlayerAction Run = new PlayerAction("Run", "LeftShift");
    public PlayerAction Crouch = new PlayerAction("Crouch", "LeftControl");
    public PlayerAction ToggleCrouch = new PlayerAction("ToggleCrouch", "C");
    public PlayerAction Primary = new PlayerAction("Primary", "LeftMouse");
    public PlayerAction Secondary = new PlayerAction("Secondary", "RightMouse");
    public PlayerTwoAxisAction Move = new PlayerTwoAxisAction();
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}
