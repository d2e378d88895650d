// Stand-in for Unity's player loop (the real Unity cannot be had here); only what src/ uses.
// The host program calls UnityHost.Frame() once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class UnityHost
    {
        // Fixed step of a frame, in seconds.
        public static float frameStep = 1f / 30f;

        public static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        public static readonly List<Coroutine> coroutines = new List<Coroutine>();

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Register(MonoBehaviour mb)
        {
            if (!behaviours.Contains(mb)) behaviours.Add(mb);
        }

        // Awake and OnEnable, as when Unity adds a component to an active object.
        public static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.wasDestroyed) return;
            mb.awoken = true;
            SendMessage(mb, "Awake");
            if (mb.enabled && !mb.wasDestroyed) SendMessage(mb, "OnEnable");
        }

        // One frame: time moves on, then Start and Update of live behaviours, the animators, coroutines, LateUpdate and
        // OnGUI (Repaint).
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = frameStep;
            Time.time += frameStep;
            Time.unscaledTime += frameStep;
            GUI.Drawn.Clear();
            GUI.DrawnTextures.Clear();

            behaviours.RemoveAll(b => b.wasDestroyed);
            foreach (MonoBehaviour mb in Live())
            {
                Wake(mb);
                if (!mb.started && Runs(mb))
                {
                    mb.started = true;
                    SendMessage(mb, "Start");
                }
            }
            foreach (MonoBehaviour mb in Live()) SendMessage(mb, "Update");
            // Animators step before the coroutines here; Unity resumes waiting coroutines right
            // after Update and runs its animation update after them.
            foreach (Animator animator in Object.FindObjectsOfType<Animator>(false))
            {
                if (animator.enabled) animator.Step(frameStep);
            }
            RunCoroutines();
            foreach (MonoBehaviour mb in Live()) SendMessage(mb, "LateUpdate");
            // OnGUI gets one Repaint call per frame here, while Unity calls it several times a
            // frame, once per layout and input event as well.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in Live()) SendMessage(mb, "OnGUI");

            Input.mouseButtonsDown.Clear();
        }

        private static bool Runs(MonoBehaviour mb) => !mb.wasDestroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> live = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (Runs(mb)) live.Add(mb);
            }
            return live;
        }

        // Calls the behaviour's message method of that name (public or not), if it has one; an exception is logged.
        public static void SendMessage(MonoBehaviour mb, string message)
        {
            if (!Runs(mb) && message != "Awake" && message != "OnDestroy" && message != "OnEnable") return;
            MethodInfo m = FindMessage(mb.GetType(), message);
            if (m == null) return;
            try
            {
                // A message method that returns an IEnumerator, such as a coroutine Start, is
                // called but its body never runs here; Unity would run it as a coroutine.
                m.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            messages[(type, message)] = found;
            return found;
        }

        // Runs the routine up to its first yield now, as Unity does; the frames go on from there.
        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        public static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines)
            {
                if (co.owner == (object)owner) co.done = true;
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.wasDestroyed) { co.done = true; continue; }
                // A coroutine only pauses here while its behaviour is disabled or its object
                // inactive, then resumes; Unity keeps it running through a disabled behaviour and
                // ends it when the object is deactivated.
                if (!Runs(co.owner)) continue;
                if (co.waitFor != null && !co.waitFor.done) continue;
                if (Time.time < co.waitUntil) continue;
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        private static void Step(Coroutine co)
        {
            co.waitFor = null;
            co.waitUntil = 0f;
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                else if (y is Coroutine other) co.waitFor = other;
                return;
            }
            co.done = true;
        }
    }
}
