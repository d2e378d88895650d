/*
 * Corrects the neck pose of one perched, possessed vulture per frame. Apply caches the
 * head-and-neck bone chain for the current body and records those bones' local rotations while the
 * vulture flies. While it perches and is awake, it blends them back in with a weight that ramps up
 * and down over time. Changing to a different body drops all cached state. The console command
 * reads and sets Mix and Enabled and prints Dump.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NecromancerTome
{
    // Turns the perched vulture's neck and head back toward the pose they had in flight.
    public static class VultureNeck
    {
        /// <summary>
        /// The weight moves by deltaTime/0.3 per frame, so it takes 0.3 s to go from 0 to 1.
        /// </summary>
        public const float BlendTime = 0.3f;
        /// <summary>
        /// Flight poses are sampled only after 0.5 s of continuous flight, so the first half second
        /// after leaving a perch is not recorded.
        /// </summary>
        public const float FlightSettle = 0.5f;
        /// <summary>
        /// The fallback loop runs while the chain holds at most 3 bones, so it ends with the head
        /// plus 3 parents, 4 bones in all.
        /// </summary>
        public const int FallbackChain = 3;

        // 0 = the perched pose as animated, 1 = the sampled flight pose.
        public static float Mix = 0.5f;

        // Off leaves the perched pose as animated.
        public static bool Enabled = true;

        /// <summary>
        /// The body the cached bones belong to; a different vulture passed to Apply triggers Reset.
        /// </summary>
        private static EntityAlive _v;
        private static Transform[] _chain;
        /// <summary>
        /// Smoothed flight rotations, one per bone in _chain, matched by index.
        /// </summary>
        private static Quaternion[] _flight;
        private static bool _hasFlight;
        private static float _flyTime;
        /// <summary>
        /// Current blend weight in 0..1, eased toward 1 or 0 each frame.
        /// </summary>
        private static float _weight;

        // Drops everything cached for the previous body, including its bone references.
        public static void Reset()
        {
            _v = null;
            _chain = null;
            _flight = null;
            _hasFlight = false;
            _flyTime = 0f;
            _weight = 0f;
        }

        // Once per frame. In flight, after FlightSettle seconds, the bones' pose is sampled
        // and smoothed; while perched and awake that pose is blended back in over BlendTime.
        public static void Apply(EntityAlive _vulture, bool _sitting, bool _awake)
        {
            if (_vulture != _v)
            {
                Reset();
                _v = _vulture;
            }
            // The bone search is retried every frame until the head transform exists.
            if (_chain == null && !FindChain())
            {
                return;
            }

            if (!_sitting)
            {
                _flyTime += Time.deltaTime;
                if (_flyTime >= FlightSettle)
                {
                    // The first sample copies the pose outright; later ones follow it smoothly,
                    // e.g. about 0.067 per frame at 60 fps.
                    float follow = _hasFlight ? Mathf.Min(1f, Time.deltaTime * 4f) : 1f;
                    for (int i = 0; i < _chain.Length; i++)
                    {
                        Transform bone = _chain[i];
                        if (bone == null)
                        {
                            // A destroyed bone clears the chain, so it is found again next frame;
                            // _flight survives if the new chain has the same length.
                            _chain = null;
                            return;
                        }
                        _flight[i] = Quaternion.Slerp(_flight[i], bone.localRotation, follow);
                    }
                    _hasFlight = true;
                }
            }
            else
            {
                // Perching restarts the settle timer but keeps the last flight pose for blending.
                _flyTime = 0f;
            }

            float target = (Enabled && _sitting && _awake && _hasFlight) ? 1f : 0f;
            _weight = Mathf.MoveTowards(_weight, target, Time.deltaTime / BlendTime);
            // In flight nothing is written, but the weight still ramps down toward 0.
            if (_weight <= 0f || !_sitting)
            {
                return;
            }

            // Example: Mix 0.5 at weight 0.5 gives SmoothStep 0.5 and a blend of 0.25 toward the
            // flight pose.
            float blend = Mix * Mathf.SmoothStep(0f, 1f, _weight);
            for (int j = 0; j < _chain.Length; j++)
            {
                Transform bone = _chain[j];
                if (bone == null)
                {
                    _chain = null;
                    return;
                }
                bone.localRotation = Quaternion.Slerp(bone.localRotation, _flight[j], blend);
            }
        }

        // The head, then its parents while their name says neck; if none does,
        // up to FallbackChain plain parents instead.
        private static bool FindChain()
        {
            // Fails while the vulture has no model or no head transform.
            Transform head = _v?.emodel != null ? _v.emodel.GetHeadTransform() : null;
            if (head == null)
            {
                return false;
            }
            var chain = new System.Collections.Generic.List<Transform> { head };
            // Bone names are matched case-insensitively, and the walk stops at the first parent
            // whose name lacks "neck".
            for (Transform neck = head.parent; neck != null && neck.name.ToLowerInvariant().Contains("neck"); neck = neck.parent)
            {
                chain.Add(neck);
            }
            if (chain.Count == 1)
            {
                for (Transform parent = head.parent; parent != null && chain.Count <= FallbackChain; parent = parent.parent)
                {
                    chain.Add(parent);
                }
            }
            _chain = chain.ToArray();
            // Flight samples are kept when the rebuilt chain has the same length, and discarded
            // otherwise.
            if (_flight == null || _flight.Length != _chain.Length)
            {
                _flight = new Quaternion[_chain.Length];
                _hasFlight = false;
            }
            string names = "";
            foreach (Transform bone in _chain)
            {
                names = names + ((names.Length > 0) ? " < " : "") + bone.name;
            }
            Debug.Log("[NecromancerTome] VultureNeck: кости " + names);
            return true;
        }

        public static string Dump()
        {
            // No chain means no vulture has been processed since the last Reset, or its bones were
            // lost.
            if (_chain == null)
            {
                return "костей нет - вселитесь в стервятника";
            }
            string text = "mix " + F(Mix) + (Enabled ? "" : " (выкл)") + ", вес " + F(_weight) + ", полёт " + (_hasFlight ? "снят" : "не снят");
            for (int i = 0; i < _chain.Length; i++)
            {
                if (_chain[i] != null)
                {
                    text = text + "\n  " + _chain[i].name + " сейчас " + HandPose.F(_chain[i].localEulerAngles) + ", в полёте " + HandPose.F(_flight[i].eulerAngles);
                }
            }
            return text;
        }

        /// <summary>
        /// Formats with at most two decimals in the invariant culture, e.g. 0.5 becomes "0.5".
        /// </summary>
        private static string F(float _f) => _f.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
