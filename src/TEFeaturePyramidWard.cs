/*
 * A tile-entity feature for a pyramid block. While its effect is on and a player stands within 15
 * of it horizontally, it charms and sets burning every zombie inside the same circle. Its state is
 * two flags, EffectOn and ZoneShown, which are copied, serialized and toggled through block
 * activation commands. The two patches below enable only the command that fits the current state
 * and handle the four commands themselves. Glow and ring need the block's model, which may not
 * exist yet, so failed attempts are retried from UpdateTick through EnsureVisuals. Positions in
 * pendingTint get their particle effects tinted purple once the game reports them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Явный выключатель эффекта Пирамиды стража: bool живёт в собственных данных фичи,
    // наружу - команды effect_on / effect_off и zone_show / zone_hide.
    public class TEFeaturePyramidWard : TEFeatureAbs
    {
        /// <summary>
        /// Horizontal radius of the effect circle and of the drawn ring; the entity scan box is 256
        /// tall.
        /// </summary>
        public const float EffectRadius = 15f;

        // Имя ванильных частиц подсветки активного блока.
        public const string GlowParticleName = "campfire";

        // Частицы кольца зоны и число служебных позиций, которые чистятся при снятии кольца.
        public const string ZoneRingParticleName = "chemistryStation";
        /// <summary>
        /// RemoveZoneRing clears particle keys at y from -1000 down to -1015 under the block.
        /// </summary>
        public const int ZoneRingPointCount = 16;

        // Горение для зомби в зоне; баф контроля ставится вместе с ним.
        public const string BurnBuffName = "buffBurningZombie";

        // Показ кольца зоны действия на земле.
        public bool ZoneShown = false;

        /// <summary>
        /// New pyramids start with the effect on.
        /// </summary>
        public bool EffectOn = true;
        /// <summary>
        /// Positions polled by UpdateTick; those with y at or below -1000 are treated as ring
        /// particles and tinted smaller.
        /// </summary>
        public readonly List<Vector3i> pendingTint = new List<Vector3i>();
        /// <summary>
        /// Starts true, so the first UpdateTick applies glow matching EffectOn even if OnAdded ran
        /// before the model existed.
        /// </summary>
        private bool glowPending = true;
        /// <summary>
        /// One ring object per pyramid; the material below is shared by all pyramids and created
        /// once.
        /// </summary>
        private GameObject ring;
        private static Material _ringMat;

        public static readonly Color WardTint = new Color(0.6f, 0.15f, 0.95f);
        /// <summary>
        /// One property block reused for every renderer. Reading before writing keeps the
        /// renderer's other block values.
        /// </summary>
        private static readonly MaterialPropertyBlock glowBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Copies both flags only when the other composite carries this feature.
        /// </summary>
        public override void CopyFromInternal(TileEntityComposite _other)
        {
            TEFeaturePyramidWard other;
            if (_other.TryGetSelfOrFeature(out other))
            {
                EffectOn = other.EffectOn;
                ZoneShown = other.ZoneShown;
            }
        }

        /// <summary>
        /// Dim glow for a disabled effect is not applied here; it comes from the pending retry in
        /// UpdateTick.
        /// </summary>
        public override void OnAdded(Vector3i _blockPos, BlockValue _blockValue)
        {
            base.OnAdded(_blockPos, _blockValue);
            if (EffectOn)
            {
                SpawnGlow();
            }
            if (ZoneShown)
            {
                SpawnZoneRing();
            }
        }

        public override void OnRemove(World _world)
        {
            base.OnRemove(_world);
            // RemoveGlow afterwards dims the model and drops any particle effect at the block.
            if (ZoneShown)
            {
                RemoveZoneRing();
            }
            RemoveGlow();
        }

        public override void Write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode)
        {
            base.Write(_bw, _eStreamMode);
            PyramidWardWriteHelper.Write(_bw, EffectOn, ZoneShown);
        }

        public override void Read(PooledBinaryReader _br, StreamModeRead _eStreamMode)
        {
            // Reads EffectOn then ZoneShown after the base data, so whatever Write emits after the
            // base data must keep that order.
            base.Read(_br, _eStreamMode);
            EffectOn = _br.ReadBoolean();
            ZoneShown = _br.ReadBoolean();
        }

        public override void InitBlockActivationCommands(
            System.Action<BlockActivationCommand, TileEntityComposite.EBlockCommandOrder, TileEntityFeatureData>
                _addCallback)
        {
            // The patches below find these commands by text suffix, so the names must stay
            // distinct.
            base.InitBlockActivationCommands(_addCallback);
            _addCallback(new BlockActivationCommand("effect_on", "unlock", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("effect_off", "lock", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("zone_show", "frames", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
            _addCallback(new BlockActivationCommand("zone_hide", "frames", false), TileEntityComposite.EBlockCommandOrder.Normal, FeatureData);
        }

        public override string GetActivationText(
            WorldBase _world,
            Vector3i _blockPos,
            BlockValue _blockValue,
            EntityAlive _entityFocusing,
            string _activateHotkeyMarkup,
            string _focusedTileEntityName)
        {
            // The base text is discarded; the prompt is the hotkey markup followed by the
            // localized block name.
            base.GetActivationText(_world, _blockPos, _blockValue, _entityFocusing, _activateHotkeyMarkup, _focusedTileEntityName);
            return _activateHotkeyMarkup + " " + _blockValue.Block.GetLocalizedBlockName();
        }

        /// <summary>
        /// Returns null while the world, chunk, block entity data or its transform is missing,
        /// which is what makes callers mark work as pending.
        /// </summary>
        private Transform ModelTransform()
        {
            World world = GameManager.Instance?.World;
            if (world == null)
            {
                return null;
            }
            Vector3i worldPos = ToWorldPos();
            Chunk chunk = world.GetChunkFromWorldPos(worldPos) as Chunk;
            BlockEntityData data = chunk?.GetBlockEntity(worldPos);
            if (data == null || !data.bHasTransform)
            {
                return null;
            }
            return data.transform;
        }

        // Свечение - emission-материал прямо на моделях блока: яркое при включённом
        // эффекте, тусклое при выключенном.
        private bool ApplyModelGlow(bool on)
        {
            Transform t = ModelTransform();
            if (t == null)
            {
                return false;
            }
            // Emission of 2.2 gives a bright glow above plain white; 0.25 leaves a faint one.
            Color emission = on
                ? new Color(2.2f, 2.2f, 2.2f, 1f)
                : new Color(0.25f, 0.25f, 0.25f, 1f);
            // Includes inactive children, so hidden parts are recoloured too.
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers)
            {
                r.GetPropertyBlock(glowBlock);
                glowBlock.SetColor("_EmissionColor", emission);
                r.SetPropertyBlock(glowBlock);
            }
            return true;
        }

        public void SpawnGlow()
        {
            // With no GameManager nothing happens, and glowPending is left as it was.
            if (GameManager.Instance != null && !ApplyModelGlow(true))
            {
                glowPending = true;
            }
        }

        /// <summary>
        /// Besides dimming the model, removes any particle effect registered at the block position
        /// and stops waiting to tint it.
        /// </summary>
        public void RemoveGlow()
        {
            if (GameManager.Instance == null)
            {
                return;
            }
            Vector3i worldPos = ToWorldPos();
            if (GameManager.Instance.HasBlockParticleEffect(worldPos))
            {
                GameManager.Instance.RemoveBlockParticleEffect(worldPos);
            }
            pendingTint.Remove(worldPos);
            if (!ApplyModelGlow(false))
            {
                glowPending = true;
            }
        }

        // Кольцо зоны - LineRenderer из 96 точек по окружности радиуса эффекта,
        // каждая прижата к земле лучом сверху. Отдельный объект на модели блока.
        public void SpawnZoneRing()
        {
            // An early return keeps the per-tick EnsureVisuals calls from creating duplicate
            // rings.
            if (ring != null)
            {
                return;
            }
            Transform model = ModelTransform();
            if (model == null)
            {
                // No model means no ring for now; EnsureVisuals retries while ZoneShown is true.
                return;
            }
            ring = new GameObject("NecroWardRing");
            // Parented without keeping world position, and the points are stored in local space,
            // so the ring follows the model.
            ring.transform.SetParent(model, false);
            LineRenderer lr = ring.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 96;
            lr.widthMultiplier = 0.14f;
            if (_ringMat == null)
            {
                _ringMat = new Material(Shader.Find("Sprites/Default")) { name = "NecroWardRing" };
            }
            lr.sharedMaterial = _ringMat;
            Color c = new Color(0.75f, 0.25f, 1f, 0.85f);
            lr.startColor = c;
            lr.endColor = c;
            // Кольцо не отбрасывает и не принимает тени.
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            Vector3 origin = model.position;
            // Example: i=24 gives a = π/2, so the point sits 15 along +z from the model.
            for (int i = 0; i < 96; i++)
            {
                float a = i * Mathf.PI * 2f / 96f;
                Vector3 p = origin + new Vector3(
                    Mathf.Cos(a) * EffectRadius, 0f, Mathf.Sin(a) * EffectRadius);
                RaycastHit hit;
                // The ray starts 12 above model height and runs 30 down, so ground from 12 above
                // to 18 below the model is found. On a miss the point stays at model height.
                if (Physics.Raycast(p + Vector3.up * 12f, Vector3.down, out hit, 30f, SnakeControl.TerrainMask))
                {
                    // Lifted 0.08 so the line sits just above the ground.
                    p.y = hit.point.y + 0.08f;
                }
                // Converted to local space because useWorldSpace is off.
                lr.SetPosition(i, model.InverseTransformPoint(p));
            }
        }

        public void RemoveZoneRing()
        {
            if (ring != null)
            {
                UnityEngine.Object.Destroy(ring);
                ring = null;
            }
            if (GameManager.Instance == null)
            {
                return;
            }
            // Чистка частиц кольца по служебным позициям под блоком.
            Vector3i worldPos = ToWorldPos();
            for (int i = 0; i < ZoneRingPointCount; i++)
            {
                // Keys for i = 0..15 lie at y = -1000..-1015, an extent no real block position
                // uses.
                Vector3i key = new Vector3i(worldPos.x, -1000 - i, worldPos.z);
                if (GameManager.Instance.HasBlockParticleEffect(key))
                {
                    GameManager.Instance.RemoveBlockParticleEffect(key);
                }
                pendingTint.Remove(key);
            }
        }

        // Досоздаёт свечение и кольцо, если модель блока появилась позже; идемпотентно.
        private void EnsureVisuals()
        {
            // The pending flag clears only after a successful apply, and the colour follows the
            // current EffectOn.
            if (glowPending && ApplyModelGlow(EffectOn))
            {
                glowPending = false;
            }
            if (ZoneShown && ring == null)
            {
                SpawnZoneRing();
            }
        }

        // Фиолетовый тон для частиц блока: масштаб и startColor эмиттеров,
        // цвет заменяется тинтом с сохранением (и множителем) альфы.
        public static void ApplyGlowTint(Transform particleTransform, float sizeFactor, float alphaFactor)
        {
            if (particleTransform == null)
            {
                return;
            }
            // Scales both the transform and each emitter's start size multiplier by sizeFactor.
            // UpdateTick drops a position once tinted, so each registration is scaled once.
            particleTransform.localScale = Vector3.one * sizeFactor;
            ParticleSystem[] systems = particleTransform.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems)
            {
                ParticleSystem.MainModule m = ps.main;
                m.startSizeMultiplier *= sizeFactor;
                ParticleSystem.MinMaxGradient colors = m.startColor;
                // RGB becomes WardTint while alpha keeps its value times alphaFactor, so 0.5
                // becomes 0.45 at 0.9. Modes not listed are left untouched.
                switch (colors.mode)
                {
                    case ParticleSystemGradientMode.Color:
                    {
                        Color c = WardTint;
                        c.a = colors.color.a * alphaFactor;
                        colors.color = c;
                        m.startColor = colors;
                        break;
                    }
                    case ParticleSystemGradientMode.TwoColors:
                    {
                        Color a = WardTint;
                        Color b = WardTint;
                        a.a = colors.colorMin.a * alphaFactor;
                        b.a = colors.colorMax.a * alphaFactor;
                        colors.colorMin = a;
                        colors.colorMax = b;
                        m.startColor = colors;
                        break;
                    }
                    case ParticleSystemGradientMode.Gradient:
                        colors.gradient = TintGradient(colors.gradient, alphaFactor);
                        m.startColor = colors;
                        break;
                    case ParticleSystemGradientMode.TwoGradients:
                        colors.gradientMin = TintGradient(colors.gradientMin, alphaFactor);
                        colors.gradientMax = TintGradient(colors.gradientMax, alphaFactor);
                        m.startColor = colors;
                        break;
                }
            }
        }

        // Градиент цвета тинта с альфой исходного градиента, умноженной на alphaFactor.
        public static Gradient TintGradient(Gradient original, float alphaFactor)
        {
            // The result has flat tint colour keys at 0 and 1 and the original alpha keys scaled.
            // A null original gives a single key of alpha 1 at time 0, which becomes alphaFactor.
            Gradient g = new Gradient();
            GradientAlphaKey[] alphas = original != null
                ? original.alphaKeys
                : new[] { new GradientAlphaKey(1f, 0f) };
            for (int i = 0; i < alphas.Length; i++)
            {
                alphas[i].alpha *= alphaFactor;
            }
            GradientColorKey[] colors =
            {
                new GradientColorKey(WardTint, 0f),
                new GradientColorKey(WardTint, 1f),
            };
            g.SetKeys(colors, alphas);
            return g;
        }

        public override void UpdateTick(World _world)
        {
            base.UpdateTick(_world);
            if (GameManager.Instance == null)
            {
                return;
            }
            // Visuals and tints are maintained even while the effect is off.
            EnsureVisuals();

            // Ждём регистрации ванильного эффекта, красим активной фиолетовой подсветкой.
            for (int i = pendingTint.Count - 1; i >= 0; i--)
            {
                Vector3i pos = pendingTint[i];
                if (GameManager.Instance.HasBlockParticleEffect(pos))
                {
                    Transform pt = GameManager.Instance.GetBlockParticleEffect(pos);
                    // Ring particles are tinted at 0.35 size, block particles at full size, both
                    // at 0.9 alpha.
                    bool isRingParticle = pos.y <= -1000;
                    ApplyGlowTint(pt, isRingParticle ? 0.35f : 1f, 0.9f);
                    pendingTint.RemoveAt(i);
                }
            }
            if (!EffectOn)
            {
                return;
            }

            Vector3i worldPos = ToWorldPos();
            // Centre is half a block above the block's transform position.
            Vector3 center = World.blockToTransformPos(worldPos) + new Vector3(0f, 0.5f, 0f);
            // The 30×256×30 box is only a coarse filter; the real test below is the horizontal
            // circle.
            Bounds bounds = new Bounds(center, new Vector3(EffectRadius * 2f, 256f, EffectRadius * 2f));

            // Эффект работает, только если в зоне есть игрок.
            List<Entity> playersInBox = new List<Entity>();
            _world.GetEntitiesInBounds(typeof(EntityPlayer), bounds, playersInBox);
            // Takes the first player inside the circle in the order GetEntitiesInBounds returns;
            // that player's id is the burn source.
            int trackedPlayerId = -1;
            foreach (Entity e in playersInBox)
            {
                float dx = e.position.x - center.x;
                float dz = e.position.z - center.z;
                if (dx * dx + dz * dz <= EffectRadius * EffectRadius)
                {
                    trackedPlayerId = e.entityId;
                    break;
                }
            }
            if (trackedPlayerId == -1)
            {
                return;
            }

            List<Entity> zombiesInBox = new List<Entity>();
            _world.GetEntitiesInBounds(typeof(EntityZombie), bounds, zombiesInBox);
            foreach (Entity e in zombiesInBox)
            {
                EntityZombie z = e as EntityZombie;
                if (z == null || z.IsDead() || z.Buffs == null)
                {
                    continue;
                }
                float dx = e.position.x - center.x;
                float dz = e.position.z - center.z;
                if (dx * dx + dz * dz > EffectRadius * EffectRadius)
                {
                    continue;
                }

                // The charm is added and logged only once per zombie, unlike the burn below.
                if (!z.Buffs.HasBuff("buffNecroDeviatorCharm"))
                {
                    z.Buffs.AddBuff("buffNecroDeviatorCharm", -1, true, false, -1f);
                    Debug.Log("[NecromancerTome] TEFeaturePyramidWard: charmed zombie " +
                        e.entityId + " near pyramid " + worldPos);
                }
                // Горение ставится от имени игрока в зоне, заново каждый тик.
                z.Buffs.AddBuff(BurnBuffName, trackedPlayerId, true, false, -1f);
            }
        }
    }

    // Включает только применимые сейчас команды пирамиды.
    [HarmonyPatch(typeof(TileEntityComposite), "UpdateBlockActivationCommands")]
    public static class Patch_TileEntityComposite_UpdateBlockActivationCommands_PyramidWard
    {
        /// <summary>
        /// Enables effect_on only while off and effect_off only while on, and likewise for the zone
        /// pair, matching command text by suffix.
        /// </summary>
        public static void Postfix(TileEntityComposite __instance, BlockActivationCommand[] _commands)
        {
            if (__instance == null || _commands == null)
            {
                return;
            }
            TEFeaturePyramidWard ward;
            if (!__instance.TryGetSelfOrFeature(out ward))
            {
                return;
            }
            for (int i = 0; i < _commands.Length; i++)
            {
                string name = _commands[i].text;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                if (name.EndsWith("effect_on"))
                {
                    _commands[i].enabled = !ward.EffectOn;
                }
                else if (name.EndsWith("effect_off"))
                {
                    _commands[i].enabled = ward.EffectOn;
                }
                else if (name.EndsWith("zone_show"))
                {
                    _commands[i].enabled = !ward.ZoneShown;
                }
                else if (name.EndsWith("zone_hide"))
                {
                    _commands[i].enabled = ward.ZoneShown;
                }
            }
        }
    }

    // Команды effect_on/effect_off и zone_show/zone_hide переключают состояние пирамиды;
    // для них prefix возвращает false и заменяет ванильную обработку целиком.
    [HarmonyPatch(typeof(BlockCompositeTileEntity), "OnBlockActivated", new System.Type[] { typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal) })]
    public static class Patch_BlockCompositeTileEntity_OnBlockActivated_PyramidWard
    {
        // Other commands return true so the game handles them normally. For the four ward
        // commands, returning false skips the game's handling. __result is false when no ward is
        // found at the position.
        public static bool Prefix(
            string _commandName,
            Vector3i _blockPos,
            ref bool __result)
        {
            if (string.IsNullOrEmpty(_commandName))
            {
                return true;
            }
            // Both commands of a pair simply flip the flag; the enable patch above shows only the
            // one that matches the current state.
            bool effect = _commandName.EndsWith("effect_on") || _commandName.EndsWith("effect_off");
            bool zone = _commandName.EndsWith("zone_show") || _commandName.EndsWith("zone_hide");
            if (!effect && !zone)
            {
                return true;
            }
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            TileEntityComposite te = world?.GetTileEntity(_blockPos) as TileEntityComposite;
            TEFeaturePyramidWard ward;
            if (te == null || !te.TryGetSelfOrFeature(out ward))
            {
                __result = false;
                return false;
            }
            if (effect)
            {
                ward.EffectOn = !ward.EffectOn;
                if (ward.EffectOn)
                {
                    ward.SpawnGlow();
                }
                else
                {
                    ward.RemoveGlow();
                }
                Debug.Log("[NecromancerTome] TEFeaturePyramidWard: effect " +
                          (ward.EffectOn ? "ON" : "OFF") + " at " + _blockPos);
            }
            else
            {
                ward.ZoneShown = !ward.ZoneShown;
                if (ward.ZoneShown)
                {
                    ward.SpawnZoneRing();
                }
                else
                {
                    ward.RemoveZoneRing();
                }
                Debug.Log("[NecromancerTome] TEFeaturePyramidWard: zone display " +
                          (ward.ZoneShown ? "ON" : "OFF") + " at " + _blockPos);
            }
            // Marks the tile entity as changed after either toggle.
            ward.SetModified();
            __result = true;
            return false;
        }
    }
}
