// Stand-in for Unity's MonoBehaviour and coroutines (the real Unity cannot be had here); only what src/ uses.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public bool awoken;
        public bool started;

        public void ResetMessages()
        {
            awoken = false;
            started = false;
        }

        /// <summary>
        /// Starts the routine even on an inactive object, unlike Unity, which refuses to start a
        /// coroutine there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => UnityHost.StartCoroutine(this, routine);

        public override void MarkDestroyed()
        {
            if (!wasDestroyed) UnityHost.SendMessage(this, "OnDestroy");
            base.MarkDestroyed();
            UnityHost.StopCoroutines(this);
        }
    }

    public class YieldInstruction {}

    public sealed class WaitForSeconds : YieldInstruction
    {
        public float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        public MonoBehaviour owner;
        public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        public float waitUntil;
        public Coroutine waitFor;
        public bool done;
    }
}
