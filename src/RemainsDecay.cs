/*
 * Removes each necroRemains entity from a world this instance runs itself (not a remote client),
 * once DecaySeconds have passed since the first scan that saw it. The update handler registered by
 * Init runs at most once per CheckSeconds. It looks up the class id on first use, stamps newly
 * seen remains in FirstSeen, and collects expired ids into Decayed. Those ids are removed only
 * after the scan, so the entity list is not changed while it is being walked. With no world, or on
 * a remote client, the timestamps are cleared.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Remains (entity class necroRemains) decay: each one is removed from the
    /// world DecaySeconds after it was first seen. The server decides.
    /// </summary>
    public static class RemainsDecay
    {
        public const string ClassName = "necroRemains";
        public const float DecaySeconds = 300f;
        public const float CheckSeconds = 1f;

        /// <summary>When each remains entity was first seen (Time.time), by entity id.</summary>
        private static readonly Dictionary<int, float> FirstSeen = new Dictionary<int, float>();
        private static readonly List<int> Decayed = new List<int>();
        /// <summary>
        /// int.MinValue marks the class id as not yet looked up; the lookup happens only once a
        /// local world exists, and its result is kept from then on.
        /// </summary>
        private static int _cls = int.MinValue;
        private static float _next;

        public static void Init()
        {
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
        }

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + CheckSeconds;
            global::World world = GameManager.Instance?.World;
            if (world == null || world.IsRemote())
            {
                FirstSeen.Clear();
                return;
            }
            if (_cls == int.MinValue)
            {
                _cls = EntityClass.FromString(ClassName);
            }
            Decayed.Clear();
            foreach (Entity e in world.Entities.list)
            {
                if (e == null || e.entityClass != _cls)
                {
                    continue;
                }
                // Age counts from the first scan that saw the entity, not from its spawn, so
                // removal can come up to CheckSeconds late. For example, remains first stamped at
                // Time.time 10 are removed by the first pass at 310 or later.
                if (!FirstSeen.TryGetValue(e.entityId, out float seen))
                {
                    FirstSeen[e.entityId] = Time.time;
                }
                else if (Time.time - seen >= DecaySeconds)
                {
                    Decayed.Add(e.entityId);
                }
            }
            foreach (int id in Decayed)
            {
                FirstSeen.Remove(id);
                world.RemoveEntity(id, EnumRemoveEntityReason.Despawned);
                Debug.Log("[NecromancerTome] RemainsDecay: останки " + id + " истлели");
            }
        }
    }
}
