// Stand-in for 7 Days to Die's GameUtils and Utils helpers (the real game cannot be had here); only what src/ uses.
using System;
using UnityEngine;

public static class GameUtils
{
    // The world clock: 24000 ticks a day, 1000 an hour; day 1 starts at tick 0.
    public static int WorldTimeToDays(ulong _worldTime) => (int)(_worldTime / 24000UL) + 1;

    public static int WorldTimeToHours(ulong _worldTime) => (int)(_worldTime / 1000UL % 24UL);

    // The blood moon night runs from dusk of every _bmDay-th day to dawn of the next day.
    public static bool IsBloodMoonTime(ulong _worldTime, (int duskHour, int dawnHour) _duskDawnTimes, int _bmDay)
    {
        if (_bmDay <= 0)
        {
            return false;
        }
        int day = WorldTimeToDays(_worldTime);
        int hour = WorldTimeToHours(_worldTime);
        if (hour >= _duskDawnTimes.duskHour)
        {
            return day % _bmDay == 0;
        }
        return hour < _duskDawnTimes.dawnHour && day > 1 && (day - 1) % _bmDay == 0;
    }

    public static int GetViewDistance() => GamePrefs.GetInt(EnumGamePrefs.OptionsGfxViewDistance);

    // The transform that owns a hit collider: for an entity hit (tags "E_...") the transform carrying the Entity.
    public static Transform GetHitRootTransform(string _tag, Transform _hitTransform)
    {
        if (_hitTransform == null || _tag == null || !_tag.StartsWith("E_"))
        {
            return _hitTransform;
        }
        for (Transform t = _hitTransform; t != null; t = t.parent)
        {
            if (t.GetComponent<Entity>() != null)
            {
                return t;
            }
        }
        return _hitTransform;
    }
}

public static class Utils
{
    public enum EnumHitDirection { Front, Back, Left, Right }

    public static float FastMin(float _a, float _b) => _a < _b ? _a : _b;



    public static float FastMoveTowards(float _current, float _target, float _maxDelta)
    {
        if (Math.Abs(_target - _current) <= _maxDelta)
        {
            return _target;
        }
        return _current + Math.Sign(_target - _current) * _maxDelta;
    }
}

public static class RandomPositionGenerator
{
    // The point _dist away from _startPos along _direction, on the ground below it. (No random spread here.)
    public static Vector3 CalcPositionInDirection(EntityAlive _entity, Vector3 _startPos, Vector3 _direction, float _dist, int _maxAngle)
    {
        Vector3 target = _startPos + _direction.normalized * _dist;
        World world = _entity?.world;
        return world != null ? world.FindSupportingBlockPos(target) : target;
    }
}

public static class StringExtensions
{
    public static string ToCultureInvariantString(this float _value, string _format) => _value.ToString(_format, System.Globalization.CultureInfo.InvariantCulture);
}
