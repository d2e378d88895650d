/*
 * Hands the local player's controls, camera and a creature's AI over to the static state in
 * Possession through Harmony patches. Prefixes that return false skip the game's own camera input,
 * third-person camera update, player move controller and AI task updates while possessing, and a
 * possessed vulture is driven by Possession.FlyTick instead. Postfixes reopen attack checks while
 * Striking, override the field of view, and point the map at the body while Flying. The movement
 * and crouch patches read Ladder, MoveDir and Crouching each tick, and the runaway patch makes
 * fleeing creatures treat the body as an enemy.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    [HarmonyPatch(typeof(vp_FPCamera), "UpdateInput")]
    public static class Patch_vpFPCamera_UpdateInput_Possession
    {
        /// <summary>
        /// Returning false skips vp_FPCamera.UpdateInput, so mouse look stops driving the player
        /// camera for as long as Possession.Active is set.
        /// </summary>
        public static bool Prefix()
        {
            return !Possession.Active;
        }
    }

    [HarmonyPatch(typeof(vp_FPCamera), "Update3rdPerson")]
    public static class Patch_vpFPCamera_Update3rdPerson_Possession
    {
        /// <summary>
        /// The third-person camera update is skipped the same way while possessing.
        /// </summary>
        public static bool Prefix()
        {
            return !Possession.Active;
        }
    }

    /// <summary>
    /// While striking, the possessed body may attack unless it is stunned to the ground.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "IsAttackValid")]
    public static class Patch_EntityAlive_IsAttackValid_Possession
    {
        /// <summary>
        /// A true result from the original is kept as it is. Only a refused attack by the living,
        /// non-electrocuted possessed body during a strike is reconsidered.
        /// </summary>
        public static void Postfix(EntityAlive __instance, ref bool __result)
        {
            if (__result || !Possession.Striking || __instance != Possession.Body || __instance.IsDead() || __instance.Electrocuted)
            {
                return;
            }
            EnumEntityStunType stun = __instance.bodyDamage.CurrentStun;
            // A Prone or Kneel stun keeps the refusal. Any other stun state lets the attack
            // through.
            __result = stun != EnumEntityStunType.Prone && stun != EnumEntityStunType.Kneel;
        }
    }

    [HarmonyPatch(typeof(AvatarZombieController), "IsAnimationAttackPlaying")]
    public static class Patch_AvatarZombieController_IsAnimationAttackPlaying_Possession
    {
        /// <summary>
        /// Matching on the body's avatarController leaves every other zombie's animation check
        /// untouched. For the possessed body during a strike, callers are told that no attack
        /// animation is playing.
        /// </summary>
        public static void Postfix(AvatarZombieController __instance, ref bool __result)
        {
            if (__result && Possession.Striking && Possession.Body != null && Possession.Body.emodel != null &&
                Possession.Body.emodel.avatarController == __instance)
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "updateTasks")]
    public static class Patch_EntityAlive_updateTasks_Possession
    {
        /// <summary>
        /// Both the possessed body and any carried entity skip their AI tasks. All other entities
        /// return true and run them normally.
        /// </summary>
        public static bool Prefix(EntityAlive __instance)
        {
            return !Possession.IsPossessed(__instance) && !Possession.IsCarried(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityVulture), "updateTasks")]
    public static class Patch_EntityVulture_updateTasks_Possession
    {
        /// <summary>
        /// For a possessed vulture, FlyTick replaces the AI tasks on every tick and the original is
        /// skipped.
        /// </summary>
        public static bool Prefix(EntityVulture __instance)
        {
            if (!Possession.IsPossessed(__instance))
            {
                return true;
            }
            Possession.FlyTick(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiC_MapArea), "OnOpen")]
    public static class Patch_XUiC_MapArea_OnOpen_Possession
    {
        /// <summary>
        /// This runs after the map opens, so it overrides the map's own starting position and
        /// centres it on the flying body.
        /// </summary>
        public static void Postfix(XUiC_MapArea __instance)
        {
            if (Possession.Active && Possession.Flying && Possession.Body != null)
            {
                __instance.PositionMapAt(Possession.Body.GetPosition());
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_MapArea), "onPlayerIconPressed")]
    public static class Patch_XUiC_MapArea_onPlayerIconPressed_Possession
    {
        /// <summary>
        /// While flying, the player icon button recentres on the body. Returning false skips the
        /// original, which would centre on the player.
        /// </summary>
        public static bool Prefix(XUiC_MapArea __instance)
        {
            if (!Possession.Active || !Possession.Flying || Possession.Body == null)
            {
                return true;
            }
            __instance.PositionMapAt(Possession.Body.GetPosition());
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityPlayerLocal), "LateUpdate")]
    public static class Patch_EntityPlayerLocal_LateUpdate_Possession
    {
        /// <summary>
        /// Running after LateUpdate, this overrides any field of view set earlier in the frame. A
        /// ZoomFov of 0 or less means no zoom and leaves the camera alone.
        /// </summary>
        public static void Postfix(EntityPlayerLocal __instance)
        {
            if (Possession.ZoomFov > 0f && __instance == Possession.Player && __instance.playerCamera != null)
            {
                __instance.playerCamera.fieldOfView = Possession.ZoomFov;
            }
        }
    }

    /// <summary>
    /// Draws the crosshair by itself while possessing.
    /// </summary>
    [HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
    public static class Patch_EntityPlayerLocal_guiDrawCrosshair_Possession
    {
        /// <summary>
        /// Only the possessing local player takes this path. In every case it returns false, either
        /// drawing nothing because the crosshair is hidden, disabled, blocked by a modal window or
        /// missing a texture, or drawing it here.
        /// </summary>
        public static bool Prefix(EntityPlayerLocal __instance, NGuiWdwInGameHUD _guiInGame, bool bModalWindowOpen)
        {
            if (!Possession.Active || __instance != Possession.Player)
            {
                return true;
            }
            if (!_guiInGame.showCrosshair || Event.current.type != EventType.Repaint || __instance.IsDead() ||
                !GamePrefs.GetBool(EnumGamePrefs.OptionsUiCrosshairEnabled) || bModalWindowOpen ||
                _guiInGame.CrosshairTexture == null)
            {
                return false;
            }
            int colorIndex = GamePrefs.GetInt(EnumGamePrefs.OptionsUiCrosshairColor);
            // An out-of-range colour preference falls back to index 0, so the list lookup cannot
            // throw.
            if (colorIndex < 0 || colorIndex >= EntityPlayerLocal.crosshairColors.Count)
            {
                colorIndex = 0;
            }
            Color color = EntityPlayerLocal.crosshairColors[colorIndex];
            Vector2 center = __instance.GetCrosshairPosition2D();
            // The flip turns the position into GUI space, whose y axis runs down from the top.
            center.y = Screen.height - center.y;
            // At a 1080-pixel screen height and a size preference of 1, this gives 1080 × 0.059 ≈
            // 63.7 pixels.
            float size = Screen.height * 0.059f * GamePrefs.GetFloat(EnumGamePrefs.OptionsUiCrosshairSize);
            Color previous = GUI.color;
            GUI.color = new Color(color.r, color.g, color.b, GamePrefs.GetFloat(EnumGamePrefs.OptionsUiCrosshairOpacity));
            GUI.DrawTexture(new Rect(center.x - size / 2f, center.y - size / 2f, size, size), _guiInGame.CrosshairTexture, ScaleMode.StretchToFill);
            // Restoring GUI.color keeps later GUI drawing from picking up the crosshair tint.
            GUI.color = previous;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerMoveController), "Update")]
    public static class Patch_PlayerMoveController_Update_Possession
    {
        /// <summary>
        /// While possessing, the player's move controller is halted with stopMoving and its Update
        /// is skipped, so the player's own body stands still.
        /// </summary>
        public static bool Prefix(PlayerMoveController __instance)
        {
            if (!Possession.Active)
            {
                return true;
            }
            __instance.stopMoving();
            return false;
        }
    }

    /// <summary>
    /// Ladder climbing, elevator movement and root motion steering for the possessed body.
    /// </summary>
    [HarmonyPatch(typeof(EntityAlive), "MoveEntityHeaded")]
    public static class Patch_EntityAlive_MoveEntityHeaded_Possession
    {
        /// <summary>
        /// Ladder 2 means climbing: upward motion is kept at least 0.1 and nudged along MoveDir.
        /// Any other non-zero value inside an elevator sets vertical motion directly, so 1 gives
        /// 0.1 and -1 gives -0.1.
        /// </summary>
        public static void Prefix(EntityAlive __instance)
        {
            if (Possession.Ladder == 2 && Possession.IsPossessed(__instance))
            {
                __instance.motion.y = Mathf.Max(__instance.motion.y, 0.1f);
                __instance.motion += Possession.MoveDir * 0.05f;
            }
            else if (Possession.Ladder != 0 && Possession.IsPossessed(__instance) && __instance.IsInElevator())
            {
                __instance.motion.y = Possession.Ladder * 0.1f;
            }
            Vector3 moveDir = Possession.MoveDir;
            if (moveDir == Vector3.zero || !__instance.RootMotion || !Possession.IsPossessed(__instance) || __instance.Jumping)
            {
                return;
            }
            // Bodies using root motion are steered toward a point ten times MoveDir away on x and
            // z. This is skipped while jumping or when there is no input.
            __instance.MakeMotionMoveToward(moveDir.x * 10f, moveDir.z * 10f, 0.02f, 1f);
        }
    }

    [HarmonyPatch(typeof(EntityAlive), "CrouchHeightFixedUpdate")]
    public static class Patch_EntityAlive_CrouchHeightFixedUpdate_Possession
    {
        /// <summary>
        /// This takes over only for a crouching possessed body that can crouch (crouchType is not
        /// 0) and is taller than 1.3. Otherwise the original runs.
        /// </summary>
        public static bool Prefix(EntityAlive __instance)
        {
            if (!Possession.Crouching || !Possession.IsPossessed(__instance) || __instance.crouchType == 0 || __instance.physicsBaseHeight <= 1.3f)
            {
                return true;
            }
            // With a base height of 1.8, 1.8 × 0.6 = 1.08, so the target is capped at 0.7.
            float targetHeight = Mathf.Min(__instance.physicsBaseHeight * 0.6f, 0.7f);
            // Height moves by at most about 0.1 per call, so 1.8 reaches 0.7 in about eleven
            // calls.
            float height = Utils.FastMoveTowards(__instance.physicsHeight, targetHeight, 0.099999994f);
            __instance.SetHeight(height);
            // Once the height is at or below 70% of base height (1.26 for a base of 1.8), the bend
            // target is zeroed and the walk type switches to 8. The old walk type is read before
            // SetWalkType and stored afterwards.
            if (height <= __instance.physicsBaseHeight * 0.7f)
            {
                __instance.crouchBendPerTarget = 0f;
                if (__instance.walkType != 8 && __instance.walkType != 21)
                {
                    int walkType = __instance.walkType;
                    __instance.SetWalkType(8);
                    __instance.walkTypeBeforeCrouch = walkType;
                }
            }
            // The bend is eased at the same rate, and returning false skips the game's own crouch
            // update.
            __instance.crouchBendPer = Mathf.MoveTowards(__instance.crouchBendPer, __instance.crouchBendPerTarget, 0.099999994f);
            return false;
        }
    }

    /// <summary>
    /// Creatures that run away from entities also run from the possessed body when close enough.
    /// </summary>
    [HarmonyPatch(typeof(EAIRunawayFromEntity), "FindEnemy")]
    public static class Patch_EAIRunawayFromEntity_FindEnemy_Possession
    {
        /// <summary>
        /// This only fills in an enemy when the original found none. The body itself and necro
        /// entities never flee from it.
        /// </summary>
        public static void Postfix(EAIRunawayFromEntity __instance)
        {
            EntityAlive zombie = Possession.Body;
            EntityAlive self = __instance.theEntity;
            if (__instance.enemy != null || !Possession.Active || zombie == null || zombie.IsDead() ||
                self == null || self == zombie || SnakeControl.IsNecroEntity(self))
            {
                return;
            }
            // With a see distance of 30 and a safe distance of 20, range = 20 × 0.8 = 16, so
            // anything farther than 16 (squared distance above 256) is ignored.
            float range = Utils.FastMin(self.GetSeeDistance(), __instance.safeDistance) * 0.8f;
            float distanceSq = self.GetDistanceSq(zombie);
            if (distanceSq > range * range)
            {
                return;
            }
            // Within 8 units (64 is 8 squared) the creature flees even without sight. Farther out,
            // it needs line of sight.
            if (distanceSq <= 64f || self.CanSee(zombie))
            {
                __instance.enemy = zombie;
            }
        }
    }
}
