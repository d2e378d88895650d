// Stand-in for 7 Days to Die's entity subclasses (the real game cannot be had here); only what src/ uses.

public partial class EntityEnemy : EntityAlive
{
}

public partial class EntityZombie : EntityEnemy
{
}

public partial class EntityEnemyAnimal : EntityEnemy
{
}

public partial class EntityAnimal : EntityAlive
{
}

public partial class EntityVulture : EntityEnemyAnimal
{
    // Flying creatures think and fly on their own.
    public override void updateTasks()
    {
        base.updateTasks();
    }
}

public partial class EntityTrader : EntityAlive
{
}

// A dropped item lying in the world.
public partial class EntityItem : Entity
{
    public ItemStack itemStack;
    public bool collected;

    public override bool IsDead() => collected || itemStack == null || itemStack.IsEmpty();

    public bool CanCollect() => !collected && itemStack != null && !itemStack.IsEmpty();
}

public partial class EntityContainerAbs : Entity
{
    public Bag bag;

    public EntityContainerAbs()
    {
        bag = new Bag();
    }

    public virtual void OnBagModified()
    {
    }

    // The container goes away when emptied or picked up.
    public virtual void removeBackpack()
    {
        MarkToUnload();
        world?.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
    }
}

public partial class EntityLootContainer : EntityContainerAbs, ILockTarget
{
}
