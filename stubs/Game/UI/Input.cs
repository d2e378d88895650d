// Stand-in for 7 Days to Die's PlayerInputManager (the real game cannot be had here); only what src/ uses.
public partial class PlayerInputManager
{
    public enum InputStyle { Undefined }
}
