// Stand-in for 7 Days to Die's ProjectileMoveScript (the real game cannot be had here); only what src/ uses.
using UnityEngine;

public partial class ProjectileMoveScript : MonoBehaviour
{
    public ItemActionProjectile itemActionProjectile;
    public Vector3 idealStartPosition;
    public Vector3 flyDirection;
    public Vector3 velocity;
    public float speed;
    public float gravity;
    public Entity firingEntity;

    // Sets the shot off: from _idealStartPos along _flyDirection at speed.
    public virtual void Fire(Vector3 _idealStartPos, Vector3 _flyDirection, Entity _firingEntity)
    {
        idealStartPosition = _idealStartPos;
        flyDirection = _flyDirection;
        firingEntity = _firingEntity;
        velocity = _flyDirection * speed;
    }
}
