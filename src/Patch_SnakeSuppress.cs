using HarmonyLib;
using UnityEngine;

namespace NecromancerTome;

/// <summary>Тело, которым рулишь, и существа в 80 м от него не исчезают из-за того, что игрока
/// нет рядом.</summary>
[HarmonyPatch(typeof(EntityAlive), "CheckDespawn")]
public static class Patch_EntityAlive_CheckDespawn_Snake
{
    /// <summary>у самого тела счётчик сбрасывается, а проверка пропускается, пока в нём сидишь;
    /// у существ рядом с телом проверка пропускается целиком.</summary>
    public static bool Prefix(EntityAlive __instance, ref int ___ticksNoPlayerAdjacent)
    {
        // The snake takes precedence over a possessed body.
        var body = SnakeControl.Controlling ? SnakeMode.Snake(__instance.world) : (Possession.Active ? Possession.Body : null);
        if (body == null)
            return true;
        if (body == __instance)
        {
            // Resetting the counter keeps the body from despawning. The vanilla check is skipped
            // only for a possessed body; the snake body still runs it with the counter at zero.
            ___ticksNoPlayerAdjacent = 0;
            return !Possession.IsPossessed(__instance);
        }
        else if ((__instance.position - body.position).sqrMagnitude <= 80f * 80f)
        {
            ___ticksNoPlayerAdjacent = 0;
            return false;
        }
        return true;
    }
}

/// <summary>Пока рулишь змейкой, чужим разумом или мертвецом-питомцем, пояс инструментов
/// не открывается.</summary>
[HarmonyPatch(typeof(GUIWindowManager), "openInternal")]
public static class Patch_GUIWindowManager_openInternal_SnakeToolbelt
{
    /// <summary>
    /// Only the window with Id "toolbelt" is blocked. Returning false skips the open. A possessed
    /// body blocks it only when that body is a pet.
    /// </summary>
    public static bool Prefix(GUIWindow _w) =>
        !(((SnakeControl.Controlling || MindControl.Controlling || (Possession.Active && Possession.IsPet)) && _w != null) && _w.Id == "toolbelt");
}

/// <summary>Звук, LOD, окружение и компас считаются от позиции игрока. На время таких вызовов
/// игрок переносится к телу, которым управляет; Postfix возвращает его на место.</summary>
public static class SnakeAudioSwap
{
    /// <summary>
    /// 0 means no swap is active, 1 means the outer swap is done, and higher values count nested
    /// patched calls made inside it.
    /// </summary>
    private static int _swapped; //глубина вложенных вызовов при переносе
    private static int _swapFrame;

    public static Vector3 Prefix()
    {
        // If a patched method threw and its Postfix never ran, the stale depth from an earlier
        // frame would stop all later swaps. It is reset here instead.
        if (_swapped > 0 && _swapFrame != Time.frameCount) //Postfix прошлого кадра не пришёл
            _swapped = 0;
        // The player has already been moved. Returning zero keeps the nested Postfix from
        // restoring the position while the outer call is still running.
        if (_swapped > 0) { _swapped++; return Vector3.zero; } //вложенный вызов: перенос уже сделан
        var body = PrefixOuter();
        if (body != Vector3.zero) { _swapped = 1; _swapFrame = Time.frameCount; }
        return body;
    }

    /// <summary>
    /// Mind control is checked first, then possession, then the snake. The return value is the
    /// player's real position, or zero when nothing was moved.
    /// </summary>
    private static Vector3 PrefixOuter()
    {
        //чужой разум: игрок на время у ног захваченного
        if (MindControl.Controlling)
        {
            var mEar = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (mEar == null)
                return Vector3.zero;
            var body = mEar.position;
            mEar.position = MindControl.FeetPos;
            return body;
        }
        if (Possession.Active && Possession.Body != null)
        {
            var mEar = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (mEar == null)
                return Vector3.zero;
            var body = mEar.position;
            mEar.position = Possession.Body.position;
            //в мертвеце: обзор чанков расширяется, если задан
            if (Possession.FullViewDim > 0 && mEar.ChunkObserver != null)
                mEar.ChunkObserver.viewDim = Possession.FullViewDim;
            return body;
        }
        if (!SnakeControl.Controlling)
            return Vector3.zero;
        var world = GameManager.Instance?.World;
        var ear = world?.GetPrimaryPlayer();
        var snake = SnakeMode.Snake(world);
        if (ear == null || snake == null)
            return Vector3.zero;
        var b = ear.position;
        ear.position = snake.position;
        //у змейки: обзор чанков расширяется, если задан
        if (SnakeControl.FullViewDim > 0 && ear.ChunkObserver != null)
            ear.ChunkObserver.viewDim = SnakeControl.FullViewDim;
        return b;
    }

    public static void Postfix(Vector3 _body)
    {
        if (_body == Vector3.zero) //перенос не делался (вложенный вызов или нечего переносить)
        {
            // The decrement stops at 1, so the outer Postfix, which carries a non-zero position,
            // still ends the swap.
            if (_swapped > 1)
                _swapped--;
            return;
        }
        // A non-zero value means this is the outer Postfix, so the swap ends completely.
        _swapped = 0;
        var ear = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (ear != null)
        {
            ear.position = _body;
            //обзор чанков обратно
            if ((Possession.Active && Possession.FullViewDim > 0) || (SnakeControl.Controlling && SnakeControl.FullViewDim > 0))
            {
                if (ear.ChunkObserver != null)
                    ear.ChunkObserver.viewDim = 3;
            }
        }
    }
}

[HarmonyPatch(typeof(ChunkGameObject), "CheckLODs")]
public static class Patch_ChunkGameObject_CheckLODs_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

[HarmonyPatch(typeof(PrefabLODManager), "FrameUpdate")]
public static class Patch_PrefabLODManager_FrameUpdate_Possession
{
    /// <summary>
    /// Mind control does not move the player for prefab LOD; only possession and the snake do.
    /// </summary>
    public static void Prefix(out Vector3 __state) => __state = (Possession.Active || SnakeControl.Controlling) ? SnakeAudioSwap.Prefix() : Vector3.zero;

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

/// <summary>Звуки слышны от тела, которым управляешь.</summary>
[HarmonyPatch(typeof(Audio.Manager), "Play", typeof(Vector3), typeof(string), typeof(int), typeof(bool), typeof(float))]
public static class Patch_AudioManager_PlayAt_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

[HarmonyPatch(typeof(Audio.Manager), "Play", typeof(Entity), typeof(string), typeof(float), typeof(bool))]
public static class Patch_AudioManager_PlayOn_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

[HarmonyPatch(typeof(WorldEnvironment), "Update")]
public static class Patch_WorldEnvironment_Update_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

[HarmonyPatch(typeof(DynamicMeshManager), "Update")]
public static class Patch_DynamicMeshManager_Update_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

/// <summary>Помеченные существа при смерти лут не роняют (метка при этом снимается).</summary>
[HarmonyPatch(typeof(EntityAlive), "dropItemOnDeath")]
[HarmonyPriority(Priority.High)] // раньше префикса мешка жертвы: метка снимается всегда
public static class Patch_EntityAlive_dropItemOnDeath_Snake
{
    /// <summary>
    /// Remove returns true only when the entity was marked, so a marked one skips the drop and
    /// loses its mark in the same step.
    /// </summary>
    public static bool Prefix(EntityAlive __instance) => !SnakeControl.NoLoot.Remove(__instance.entityId);
}

/// <summary>Компас считается от тела, которым управляешь.</summary>
[HarmonyPatch(typeof(XUiC_CompassWindow), "Update")]
public static class Patch_XUiC_CompassWindow_Update_Snake
{
    public static void Prefix(out Vector3 __state) => __state = SnakeAudioSwap.Prefix();

    public static void Postfix(Vector3 __state) => SnakeAudioSwap.Postfix(__state);
}

/// <summary>Убийство помеченных существ не даёт опыта (метка при этом снимается).</summary>
[HarmonyPatch(typeof(EntityPlayer), "AddKillXP")]
public static class Patch_EntityPlayer_AddKillXP_SnakeNoXp
{
    /// <summary>
    /// A null killed entity always gets the vanilla XP.
    /// </summary>
    public static bool Prefix(EntityAlive killedEntity) => killedEntity == null || !SnakeControl.NoXp.Remove(killedEntity.entityId);
}
