using HarmonyLib;
using UnityEngine;

namespace NecromancerTome;

/// <summary>Змейка - камера и курсор за телом вместо своей головы.</summary>
[HarmonyPatch(typeof(EntityPlayerLocal), "SelfCameraFrameUpdate")]
public static class Patch_EntityPlayerLocal_SelfCamera_Snake
{
    /// <summary>
    /// Returning false skips the vanilla camera update. Mind control is checked first, so it wins
    /// when the snake is also being driven.
    /// </summary>
    public static bool Prefix(EntityPlayerLocal __instance)
    {
        if (MindControl.Controlling)
        {
            MindControl.PlaceCamera(__instance.cameraTransform);
            return false;
        }
        if (!SnakeControl.Controlling)
            return true;
        SnakeControl.PlaceCamera(__instance.cameraTransform);
        return false;
    }
}

/// <summary>Анимация тела змейки: на время LateUpdate режим полёта снимается, скорость вперёд
/// берётся из SnakeControl.AnimForward, вбок - ноль; после кадра полёт возвращается.</summary>
[HarmonyPatch(typeof(AvatarAnimalController), "LateUpdate")]
public static class Patch_AvatarAnimalController_LateUpdate_Snake
{
    public static void Prefix(AvatarAnimalController __instance, out bool __state)
    {
        __state = false;
        var snake = __instance.entity;
        if (!SnakeControl.Controlling || snake == null || snake.entityClass != EntityClass.FromString("necroSnakeSpirit") || !snake.IsFlyMode.Value)
            return;
        // __state is true only when this Prefix cleared fly mode, so Postfix turns flying back on
        // only for the body it changed.
        __state = true;
        snake.IsFlyMode.Value = false;
        snake.speedForward = SnakeControl.AnimForward;
        snake.speedStrafe = 0;
    }

    public static void Postfix(AvatarAnimalController __instance, bool __state)
    {
        if (__state)
            __instance.entity.IsFlyMode.Value = true;
    }
}

/// <summary>Камера от первого лица - у змейки, у мертвеца или у захваченного разума.</summary>
[HarmonyPatch(typeof(vp_FPCamera), "LateUpdate")]
public static class Patch_vpFPCamera_LateUpdate_Snake
{
    public static void Postfix(vp_FPCamera __instance)
    {
        // Only the first active mode places the camera: snake, then possession, then mind control.
        if (SnakeControl.Controlling)
            SnakeControl.PlaceCamera(__instance.transform);
        else if (Possession.Active) //сидишь в мертвеце: камера под его взгляд
            Possession.PlaceCamera(__instance.transform);
        else if (MindControl.Controlling)
            MindControl.PlaceCamera(__instance.transform);
    }
}
