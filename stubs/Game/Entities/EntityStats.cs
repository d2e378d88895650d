// Stand-in for 7 Days to Die's entity stats (EntityStats, PlayerEntityStats, Stat) (the real game cannot be had here); only what src/ uses.

public partial class EntityStats
{
    public EntityAlive m_entity;
    public Stat Health = new Stat(100f);
    public Stat Stamina = new Stat(100f);

    public EntityStats(EntityAlive _entity)
    {
        m_entity = _entity;
    }

    public virtual void Tick(float _dt)
    {
        Health.Tick(_dt);
        Stamina.Tick(_dt);
    }
}

public partial class PlayerEntityStats : EntityStats
{
    public PlayerEntityStats(EntityAlive _entity) : base(_entity)
    {
    }

    public override void Tick(float _dt)
    {
        UpdatePlayerHealthOT(_dt);
        UpdatePlayerStaminaOT(_dt);
    }

    // Health regained over time: the tick's regen is the passive effect's value per second.
    public virtual void UpdatePlayerHealthOT(float _dt)
    {
        Health.regenAmount = EffectManager.GetValue(PassiveEffects.HealthOverTimePercent, null, 0f, m_entity);
        Health.Tick(_dt);
    }

    public virtual void UpdatePlayerStaminaOT(float _dt)
    {
        Stamina.regenAmount = EffectManager.GetValue(PassiveEffects.StaminaChangeOT, null, 0f, m_entity);
        Stamina.Tick(_dt);
    }
}

public partial class Stat
{
    public float Value;
    public float BaseMax;
    // Regained per second while below the maximum.
    public float regenAmount { get; set; }

    public Stat(float _max)
    {
        BaseMax = _max;
        Value = _max;
    }

    public float Max => BaseMax;

    public float ValuePercent => BaseMax > 0f ? Value / BaseMax : 0f;

    public virtual void Tick(float _dt)
    {
        if (regenAmount == 0f || Value >= BaseMax) return;
        Value = System.Math.Min(BaseMax, Value + regenAmount * _dt);
        if (Value < 0f) Value = 0f;
    }
}
