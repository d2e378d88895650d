using HarmonyLib;

namespace NecromancerTome
{
    /// <summary>
    /// Only zombie kills count, possessed zombies do not. Every <see cref="KillsPerLevel"/> kills
    /// give a level of the necromancy skill.
    /// </summary>
    [HarmonyPatch(typeof(EntityPlayer), nameof(EntityPlayer.AddKillXP))]
    public static class Patch_EntityPlayer_AddKillXP_NecromancyCount
    {
        public const string NecromancySkillName = "craftingNecroNecromancy";
        public const string KillsCVarName = "necroZombieKillsCVar";

        /// <summary>
        /// Zombie kills per level of the necromancy skill.
        /// </summary>
        public const int KillsPerLevel = 20;

        private static readonly FastTags<TagGroup.Global> ZombieTag = FastTags<TagGroup.Global>.Parse("zombie");

        /// <summary>
        /// The kill counter is the source of truth: <c>level = kills / KillsPerLevel</c>,
        /// <c>progress = kills % KillsPerLevel</c>; every sync writes level and progress
        /// to these cvars (see <see cref="SyncNecromancyLevel"/>). On load the level is
        /// recalculated too (<see cref="Patch_PlayerDataFile_ToPlayer_NecromancyLevel"/>).
        /// </summary>
        public const string LevelCVarName = "necroNecromancyLevelCVar";
        public const string ProgressCVarName = "necroNecromancyProgressCVar";

        public static void Postfix(EntityPlayer __instance, EntityAlive killedEntity)
        {
            if (__instance == null || killedEntity == null)
                return;
            // Only zombie-tagged kills count, and possessed bodies are excluded next.
            if (!killedEntity.HasAnyTags(ZombieTag))
                return;
            if (Possession.IsPossessed(killedEntity))
                return;

            // The counter is raised before the sync, so the sync sees this kill.
            float kills = AddKillsCVar(__instance);
            SyncNecromancyLevel(__instance, kills);
        }

        private static float AddKillsCVar(EntityPlayer _player)
        {
            float kills = _player.GetCVar(KillsCVarName) + 1f;
            _player.SetCVar(KillsCVarName, kills);
            return kills;
        }

        /// <summary>
        /// Sets the skill level from the kill count; at max level the progress is shown full.
        /// </summary>
        public static void SyncNecromancyLevel(EntityPlayer _player, float _kills)
        {
            var progression = _player.Progression;
            if (progression == null)
                return;
            var skill = progression.GetProgressionValue(NecromancySkillName);
            if (skill == null || skill.ProgressionClass == null)
            {
                UnityEngine.Debug.LogWarning("[NecromancerTome] NecromancyKillCredit: progression 'craftingNecroNecromancy' not found - kill not counted");
                return;
            }

            // Fractions are truncated and negatives count as 0.
            int kills = (int)_kills;
            if (kills < 0)
                kills = 0;
            int maxLevel = skill.ProgressionClass.MaxLevel;
            // For example, 47 kills give level 2 with progress 7. At or past max level, progress
            // is pinned at 20 so the bar shows full.
            int level = kills / KillsPerLevel;
            int progress = kills - level * KillsPerLevel;
            if (level >= maxLevel)
            {
                level = maxLevel;
                progress = KillsPerLevel;
            }
            // Both cvars are written even when the level does not change.
            SetCVarSafe(_player, LevelCVarName, level);
            SetCVarSafe(_player, ProgressCVarName, progress);

            int oldLevel = skill.Level;
            // An unchanged level skips notification and crafting handling.
            if (level == oldLevel)
                return;
            skill.Level = level;

            var local = _player as EntityPlayerLocal;
            if (skill.ProgressionClass.IsCrafting && local != null)
            {
                // The notification appears only on a rise. HandleCheckCrafting runs in both
                // directions.
                if (level > oldLevel)
                    local.PlayerUI?.xui?.CollectedItemList?.AddCraftingSkillNotification(skill, true);
                skill.ProgressionClass.HandleCheckCrafting(local, oldLevel, level);
            }
            // The changed-stats flags are set only for a player that is not remote.
            if (!_player.isEntityRemote)
            {
                progression.bProgressionStatsChanged = true;
                _player.bPlayerStatsChanged = true;
            }
        }

        private static void SetCVarSafe(EntityPlayer _player, string _name, float _value)
        {
            // Without Buffs, the cvar write is skipped.
            if (_player.Buffs == null)
                return;
            _player.SetCVar(_name, _value);
        }
    }

    /// <summary>
    /// On load the skill level is recalculated from the kill counter. An empty counter with a
    /// level above zero is restored from the level.
    /// </summary>
    [HarmonyPatch(typeof(PlayerDataFile), nameof(PlayerDataFile.ToPlayer))]
    public static class Patch_PlayerDataFile_ToPlayer_NecromancyLevel
    {
        public static void Postfix(EntityPlayer _player)
        {
            if (_player == null || _player.Buffs == null)
                return;
            float kills = _player.GetCVar(Patch_EntityPlayer_AddKillXP_NecromancyCount.KillsCVarName);
            var skill = _player.Progression != null
                ? _player.Progression.GetProgressionValue(Patch_EntityPlayer_AddKillXP_NecromancyCount.NecromancySkillName)
                : null;
            int before = skill != null ? skill.Level : 0;
            // Applies only when the counter is below 1 and the saved level is above 0. The counter
            // is then seeded with the level value.
            if (kills < 1f && before > 0)
            {
                kills = before;
                _player.SetCVar(Patch_EntityPlayer_AddKillXP_NecromancyCount.KillsCVarName, kills);
                UnityEngine.Debug.LogWarning($"[NecromancerTome] NecromancyLevel: счётчик убийств пуст при уровне {before} - восстановлен из уровня по старой шкале");
            }
            Patch_EntityPlayer_AddKillXP_NecromancyCount.SyncNecromancyLevel(_player, kills);
            // The same skill object is read after the sync, which may have changed its level.
            int after = skill != null ? skill.Level : 0;
            if (after != before)
                UnityEngine.Debug.Log($"[NecromancerTome] NecromancyLevel: уровень пересчитан из счётчика убийств {(int)kills}: было {before}, стало {after}");
        }
    }
}
