// Stand-in for Unity's Animator and its controller types (the real Unity cannot be had here); only what src/ uses.
// Nothing is posed here: parameters keep their values and no clip plays; a trigger only enters the controller's state
// that waits for it, whose behaviours are told as Unity tells them, once a frame (UnityHost).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);
    }

    public class AnimationClip : Object
    {
        public float length;

        // Poses the object at that time: nothing animates here, so it stays as it is.
        public void SampleAnimation(GameObject go, float time) {}
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
        public float weight;
    }

    public struct AnimatorStateInfo
    {
    }

    // A state that a trigger enters from anywhere; it plays for its length, then the animator leaves it.
    public class AnimatorState
    {
        public string trigger;
        public float length;
        public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
        public List<AnimatorState> states = new List<AnimatorState>();

        // What the controller asset declares (its parameters and layer names).
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public string[] layers = { "Base Layer" };
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorCullingMode cullingMode;

        public Dictionary<int, float> values = new Dictionary<int, float>();
        public Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        private AnimatorState current;
        private float stateTime;

        // One frame: the state played goes on or ends; else a set trigger enters the state that waits for it.
        public void Step(float deltaTime)
        {
            if (current != null)
            {
                stateTime += deltaTime;
                bool playing = stateTime < current.length;
                foreach (StateMachineBehaviour b in current.behaviours)
                {
                    if (playing) b.OnStateUpdate(this, default(AnimatorStateInfo), 0);
                    else b.OnStateExit(this, default(AnimatorStateInfo), 0);
                }
                if (playing) return;
                current = null;
            }
            foreach (AnimatorState state in runtimeAnimatorController != null ? runtimeAnimatorController.states : new List<AnimatorState>())
            {
                if (values.Remove(StringToHash(state.trigger), out float set) && set != 0f)
                {
                    current = state;
                    stateTime = 0f;
                    foreach (StateMachineBehaviour b in state.behaviours) b.OnStateEnter(this, default(AnimatorStateInfo), 0);
                    return;
                }
            }
        }

        public override void OnCloned()
        {
            values = new Dictionary<int, float>(values);
            layerWeights = new Dictionary<int, float>(layerWeights);
        }

        // CRC-32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                return runtimeAnimatorController != null ? (AnimatorControllerParameter[])runtimeAnimatorController.parameters.Clone() : new AnimatorControllerParameter[0];
            }
        }

        private float Get(int id)
        {
            if (values.TryGetValue(id, out float v)) return v;
            foreach (AnimatorControllerParameter p in parameters)
            {
                if (p.nameHash != id) continue;
                if (p.type == AnimatorControllerParameterType.Float) return p.defaultFloat;
                if (p.type == AnimatorControllerParameterType.Int) return p.defaultInt;
                return p.defaultBool ? 1f : 0f;
            }
            return 0f;
        }

        public void SetFloat(string name, float value) => values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);

        public void SetInteger(string name, int value) => values[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);

        public void SetBool(string name, bool value) => values[StringToHash(name)] = value ? 1f : 0f;
        public void SetBool(int id, bool value) => values[id] = value ? 1f : 0f;
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;

        // A trigger stays set until a state that waits for it is entered.
        public void SetTrigger(string name) => values[StringToHash(name)] = 1f;

        // Parameters back to their defaults.
        public void Rebind() => values.Clear();

        public int layerCount => runtimeAnimatorController != null ? runtimeAnimatorController.layers.Length : 0;

        public string GetLayerName(int layerIndex) => runtimeAnimatorController.layers[layerIndex];

        public float GetLayerWeight(int layerIndex) => layerWeights.TryGetValue(layerIndex, out float w) ? w : layerIndex == 0 ? 1f : 0f;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        public bool IsInTransition(int layerIndex) => false;
    }

    public class ScriptableObject : Object {}

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {}
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {}
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {}
    }
}
