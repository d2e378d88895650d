// Stand-in for 7 Days to Die's Audio.Manager (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

namespace Audio
{
    // Nothing is heard here: every sound played is written to Played by name.
    public partial class Manager
    {
        public static readonly List<string> Played = new List<string>();

        public static void Play(Vector3 _position, string _soundGroupName, int _entityId, bool _flag, float _volumeScale)
        {
            Played.Add(_soundGroupName);
        }

        public static void Play(Entity _entity, string _soundGroupName, float _volumeScale, bool _flag)
        {
            Played.Add(_soundGroupName);
        }

        public static void BroadcastPlay(Entity _entity, Vector3 _position, string _soundGroupName)
        {
            Play(_position, _soundGroupName, -1, false, 1f);
        }

        public static void BroadcastPlay(Entity _entity, string _soundGroupName, bool _flag)
        {
            Play(_entity, _soundGroupName, 1f, _flag);
        }

        public static void BroadcastPlayByLocalPlayer(Vector3 _position, string _soundGroupName)
        {
            Play(_position, _soundGroupName, -1, false, 1f);
        }

        public static void PlayInsidePlayerHead(string _soundGroupName, int _entityId, float _f, bool _b1, bool _b2)
        {
            Played.Add(_soundGroupName);
        }
    }
}
