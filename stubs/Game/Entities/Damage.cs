// Stand-in for 7 Days to Die's damage types (DamageSource, DamageResponse, damage enums) (the real game cannot be had here); only what src/ uses.

public partial class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;
    public int ownerEntityId = -1;

    public DamageSource(EnumDamageSource _damageSource, EnumDamageTypes _damageType)
    {
        damageSource = _damageSource;
        damageType = _damageType;
    }

    public virtual int getEntityId() => ownerEntityId;

}

public partial class DamageSourceEntity : DamageSource
{
    public DamageSourceEntity(EnumDamageSource _damageSource, EnumDamageTypes _damageType, int _damageSourceEntityId)
        : base(_damageSource, _damageType)
    {
        ownerEntityId = _damageSourceEntityId;
    }
}

public partial class DamageResponse
{
    public DamageSource Source;
    public int Strength;
    public bool Fatal;
    public bool Critical;

    public static DamageResponse New(DamageSource _source, bool _fatal)
    {
        return new DamageResponse { Source = _source, Fatal = _fatal };
    }
}

public enum EnumDamageSource
{
    Internal,
    External
}

public enum EnumDamageTypes
{
    None,
    Piercing,
    Bashing,
    Slashing,
    Crushing,
    Heat,
    Cold,
    Electrical,
    Toxic,
    Radiation,
    Falling,
    Suicide
}
