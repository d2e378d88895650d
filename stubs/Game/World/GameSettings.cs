// Stand-in for 7 Days to Die's game stats, game prefs, version and global constants (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;

public enum EnumGameStats
{
    BloodMoonDay,
    IsCreativeMenuEnabled,
}

public static class GameStats
{
    /// <summary>
    /// These values are fixed at start-up in this stub, unlike the game, which sets its game stats
    /// from the chosen world settings when a game starts.
    /// </summary>
    public static readonly Dictionary<EnumGameStats, object> values = new Dictionary<EnumGameStats, object>
    {
        { EnumGameStats.BloodMoonDay, 7 },
        { EnumGameStats.IsCreativeMenuEnabled, false },
    };

    public static int GetInt(EnumGameStats _eProperty) => (int)values[_eProperty];

    public static bool GetBool(EnumGameStats _eProperty) => (bool)values[_eProperty];

    public static void Set(EnumGameStats _eProperty, object _value) => values[_eProperty] = _value;
}

public enum EnumGamePrefs
{
    OptionsOverallAudioVolumeLevel,
    OptionsUiCrosshairEnabled,
    OptionsUiCrosshairColor,
    OptionsUiCrosshairSize,
    OptionsUiCrosshairOpacity,
    OptionsUiCrosshairSpeed,
    OptionsGfxViewDistance,
    DebugStopEnemiesMovement,
}

public static class GamePrefs
{
    /// <summary>
    /// These defaults live only in memory here and are never loaded or saved, whereas the game
    /// reads these options from the player's stored preferences.
    /// </summary>
    public static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>
    {
        { EnumGamePrefs.OptionsOverallAudioVolumeLevel, 1f },
        { EnumGamePrefs.OptionsUiCrosshairEnabled, true },
        { EnumGamePrefs.OptionsUiCrosshairColor, 0 },
        { EnumGamePrefs.OptionsUiCrosshairSize, 1f },
        { EnumGamePrefs.OptionsUiCrosshairOpacity, 1f },
        { EnumGamePrefs.OptionsUiCrosshairSpeed, 1f },
        { EnumGamePrefs.OptionsGfxViewDistance, 6 },
        { EnumGamePrefs.DebugStopEnemiesMovement, false },
    };

    public static bool GetBool(EnumGamePrefs _eProperty) => (bool)values[_eProperty];

    public static int GetInt(EnumGamePrefs _eProperty) => (int)values[_eProperty];

    public static float GetFloat(EnumGamePrefs _eProperty) => (float)values[_eProperty];

    public static void Set(EnumGamePrefs _eProperty, object _value) => values[_eProperty] = _value;
}

public class VersionInformation
{
    public int Major;
    public int Minor;
    public int Build;

    public VersionInformation(int _major, int _minor, int _build)
    {
        Major = _major;
        Minor = _minor;
        Build = _build;
    }

    public string LongStringNoBuild => "V " + Major + "." + Minor / 10;

}

public static class Constants
{
    public static VersionInformation cVersionInformation = new VersionInformation(3, 30, 1);
}

public static class Origin
{
    public static UnityEngine.Vector3 position;
}

public static class MarchingCubes
{
    public const sbyte DensityAir = sbyte.MaxValue;
    public const sbyte DensityTerrain = sbyte.MinValue;
}

// Gives a reward of a challenge its credit; the credits are counted per stat.
public class QuestEventManager
{
    public static QuestEventManager Current = new QuestEventManager();

    public readonly Dictionary<string, int> challengeCredits = new Dictionary<string, int>();

    public void ChallengeAwardCredited(string _challengeStat, int _count)
    {
        challengeCredits.TryGetValue(_challengeStat, out int have);
        challengeCredits[_challengeStat] = have + _count;
    }
}
