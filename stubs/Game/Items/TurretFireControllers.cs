// Stand-in for 7 Days to Die's turret fire controllers (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class AutoTurretFireController : MonoBehaviour
{
    public virtual bool shouldIgnoreTarget(Entity _target)
    {
        return _target == null;
    }
}

public partial class MiniTurretFireController : MonoBehaviour
{
    public virtual bool shouldIgnoreTarget(Entity _target)
    {
        return _target == null;
    }
}
