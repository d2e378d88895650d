// Stand-in for 7 Days to Die's player input and camera (PlayerMoveController, vp_FPCamera, PlayerActionsLocal) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using InControl;
using UnityEngine;

public partial class PlayerMoveController : MonoBehaviour
{
    public static PlayerMoveController Instance;

    public EntityPlayerLocal entityPlayerLocal;
    public Vector2 mouseLookSensitivity;
    public int invertMouse = 1;
    public string strTextLabelPointingTo;
    public bool isMoving;
    public int interactions;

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

    // Per-frame input: movement and the interact key.
    public virtual void Update()
    {
        PlayerActionsLocal input = entityPlayerLocal?.playerInput;
        if (input == null) return;
        isMoving = input.Move.X != 0f || input.Move.Y != 0f;
        HandleInteraction(input.Activate.WasPressed || input.PermanentActions.Activate.WasPressed);
    }

    public virtual void HandleInteraction(bool _activate)
    {
        if (_activate) interactions++;
    }
}

// The first-person camera: mouse look and the third-person view.
public partial class vp_FPCamera : MonoBehaviour
{
    public int inputUpdates;
    public int thirdPersonUpdates;

    public virtual void UpdateInput()
    {
        inputUpdates++;
    }

    public virtual void Update3rdPerson()
    {
        thirdPersonUpdates++;
    }

    public virtual void LateUpdate()
    {
        UpdateInput();
        Update3rdPerson();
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
        public bool WasReleased;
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
