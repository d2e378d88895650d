/*
 * Runs a detached first-person spirit. Begin records the player, the starting feet position and
 * the heading, and fades in screen effects; End clears that state and fades the effects out. Each
 * frame, Update turns mouse and move input into view angles and capsule motion. It moves in 10 cm
 * substeps with wall sliding, step-ups, gravity, jumps and a return to the spawn point.
 * PlaceCamera puts the camera at a smoothed eye height and marches a ray looking for a memory book
 * block, which sets HasFocus. Update reads HasFocus to open the book, and MindHud reads it to draw
 * a crosshair and prompt.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using InControl;
using Platform;
using UnityEngine;

namespace NecromancerTome
{
    // Управление духом: камера отвязывается от игрока и ходит сама (капсула, гравитация, прыжок);
    // книгу памяти в прицеле можно открыть.
    public static class MindControl
    {
        /// <summary>
        /// Added on top of the smoothed feet height when the camera is placed.
        /// </summary>
        public const float EyeHeight = 1.6f;
        /// <summary>
        /// Radius for collision checks, and also the lift applied when the spirit is put back on
        /// its spawn point.
        /// </summary>
        public const float Radius = 0.3f;
        public const float Height = 1.75f;
        /// <summary>
        /// Horizontal speed in metres per second; RunSpeed is used while Run is held.
        /// </summary>
        public const float WalkSpeed = 2.2f;
        public const float RunSpeed = 3.6f;
        /// <summary>
        /// With JumpSpeed 6 this gives a jump peak of 6²/(2·20) = 0.9 m.
        /// </summary>
        public const float Gravity = 20f;
        public const float JumpSpeed = 6f;
        public const float StepUp = 0.6f;    // выше этого - стена, ниже - ступень
        /// <summary>
        /// Farthest distance, in metres, that the sight ray checks for a book.
        /// </summary>
        public const float ReachDistance = 3f;

        /// <summary>
        /// While this is false, Update and MindHud do nothing and End returns at once.
        /// </summary>
        public static bool Controlling;
        public static Vector3 FeetPos => _feet;

        static Vector3 _feet;       // мировая позиция ног (без сдвига Origin.position)
        /// <summary>
        /// Starting position set by Begin. Falling more than 3 m below its height puts the spirit
        /// back here.
        /// </summary>
        static Vector3 _spawn;
        /// <summary>
        /// Yaw and pitch are in degrees from the mouse. _vy is vertical speed in m/s and is
        /// negative while falling.
        /// </summary>
        static float _yaw, _pitch, _vy;
        static float _camY;          // высота глаз с пола: сглаженная, ступеньки не бросают камеру рывком вниз
        /// <summary>
        /// Rate used in PlaceCamera's smoothing. At 60 fps, k = 1 − e^(−18/60) ≈ 0.26, so about a
        /// quarter of the remaining gap closes each frame.
        /// </summary>
        public const float CamSmooth = 18f;
        /// <summary>
        /// Set only by the ground ray in Update. It controls jumping, stepping up and sticking to
        /// the floor on the way down.
        /// </summary>
        static bool _grounded;
        public static bool HasFocus; // книга в прицеле
        static EntityPlayerLocal _player;
        /// <summary>
        /// Time.time before which LogBlocker stays silent.
        /// </summary>
        static float _blockLogAt;

        public static void Begin(EntityPlayerLocal _p, Vector3 _at, float _atYaw)
        {
            _player = _p;
            _feet = _spawn = _at;
            // Starting the smoothed height at the feet keeps the camera from gliding in from an
            // old height.
            _camY = _at.y;
            _yaw = _atYaw;
            _pitch = 0;
            _vy = 0;
            _grounded = false;
            HasFocus = false;
            Controlling = true;
            _p.PlayerUI?.windowManager.Close("toolbelt");
            Dream(_p, true);
            Debug.Log("[NecromancerTome] MindControl: дух в чертогах, " + _at);
        }

        public static void End(EntityPlayerLocal _p)
        {
            // A second call does nothing, so the effects fade out only once.
            if (!Controlling) return;
            Controlling = false;
            HasFocus = false;
            // Uses the player stored by Begin when null is passed.
            Dream(_p ?? _player, false);
            _player = null;
        }

        // Сила экранных эффектов, пока дух ходит.
        public static float Hot = 0.45f, Blur = 0.25f, Drunk = 0.15f;

        public static void Dream(EntityPlayerLocal _p, bool _on)
        {
            var s = _p?.ScreenEffectManager;
            if (s == null) return;
            // Turning on passes the set strength with a fade argument of 2; turning off passes 0
            // with 0.5.
            s.SetScreenEffect("Hot", _on ? Hot : 0f, _on ? 2f : 0.5f);
            s.SetScreenEffect("Blur", _on ? Blur : 0f, _on ? 2f : 0.5f);
            s.SetScreenEffect("Drunk", _on ? Drunk : 0f, _on ? 2f : 0.5f);
        }

        // Капсула от 0.35 до 1.45 м над ногами, радиус Radius
        static bool Blocked(Vector3 _p)
        {
            // Unity's capsule points are sphere centres, so with radius 0.3 the shape spans 0.05
            // to 1.75 m above the feet. Bumps lower than 5 cm do not block.
            var b = _p + Vector3.up * 0.35f - Origin.position;
            var a = _p + Vector3.up * 1.45f - Origin.position;
            return Physics.CheckCapsule(b, a, Radius, SnakeControl.WallMask,
                QueryTriggerInteraction.Ignore);
        }

        // Во что упёрлись и где оно висит - в лог, не чаще раза в 2 секунды.
        static void LogBlocker(Vector3 _p)
        {
            if (Time.time < _blockLogAt) return;
            _blockLogAt = Time.time + 2f;
            var b = _p + Vector3.up * 0.35f - Origin.position;
            var a = _p + Vector3.up * 1.45f - Origin.position;
            var hit = new List<string>();
            // Lists each overlapping collider with its root object and height range, showing what
            // stopped the step.
            foreach (var c in Physics.OverlapCapsule(b, a, Radius, SnakeControl.WallMask,
                QueryTriggerInteraction.Ignore))
            {
                var root = c.transform.root;
                hit.Add(c.name + "@" + (root != null ? root.name : "?") + " " +
                    c.bounds.min.y.ToString("0.00") + ".." + c.bounds.max.y.ToString("0.00"));
            }
            Debug.Log("[NecromancerTome] MindControl: упёрся у " + _p + " (ноги " +
                (_p.y - Origin.position.y).ToString("0.00") + "): " + String.Join(", ", hit));
        }

        // Шаг: упёрлись - стоя на земле, пробуем подняться на ступень до StepUp и сесть на её верх.
        static bool TryMove(Vector3 _d)
        {
            var nf = _feet + _d;
            if (!Blocked(nf)) { _feet = nf; return true; }
            // Only a grounded spirit steps up. It tries lifts of 0.15, 0.30, 0.45 and 0.60 m; the
            // extra 0.001 keeps 0.60 in range despite float rounding.
            if (_grounded)
                for (float up = 0.15f; up <= StepUp + 0.001f; up += 0.15f)
                    if (!Blocked(nf + Vector3.up * up))
                    {
                        var stepped = nf + Vector3.up * up;
                        // Drops the raised spot back onto the terrain beneath it, searching from 5
                        // cm above down by the lift plus 5 cm. With no hit, the spot stays raised
                        // and gravity lowers it later.
                        if (Physics.Raycast(stepped + Vector3.up * 0.05f - Origin.position, Vector3.down, out var ch,
                            up + 0.05f, SnakeControl.TerrainMask, QueryTriggerInteraction.Ignore))
                            stepped.y = ch.point.y + Origin.position.y;
                        _feet = stepped;
                        return true;
                    }
            // Reached when the step and every lift height are blocked.
            LogBlocker(nf);
            return false;
        }

        public static void Update(EntityPlayerLocal _p)
        {
            if (!Controlling) return;
            float dt = Time.deltaTime;

            // Пока открыто модальное окно, ввод не берём
            bool paused = _p.PlayerUI != null && _p.PlayerUI.windowManager.IsModalWindowOpen();
            var pa = _p.playerInput;
            Vector2 mv = Vector2.zero;
            bool run = false, jump = false;
            if (!paused && pa != null)
            {
                var pm = PlayerMoveController.Instance;
                // Uses 5 on both axes when there is no move controller.
                var sens = pm != null ? pm.mouseLookSensitivity : Vector2.one * 5f;
                // A zero invertMouse counts as 1, so pitch input is never multiplied by 0.
                int inv = pm != null && pm.invertMouse != 0 ? pm.invertMouse : 1;
                _yaw += Input.GetAxis("Mouse X") * sens.x;
                _pitch = Mathf.Clamp(_pitch + Input.GetAxis("Mouse Y") * sens.y * inv, -85f, 85f);
                mv = new Vector2(pa.Move.X, pa.Move.Y);
                run = pa.Run.IsPressed;
                jump = pa.Jump.WasPressed;

                // Книга в прицеле - открыть её
                if (HasFocus && (pa.Activate.WasPressed || pa.PermanentActions.Activate.WasPressed))
                    BlockNecroMemoryBook.Open(_p);
            }

            // Шаг дробим по 10 см, чтобы не проскочить сквозь стену
            var wish = Quaternion.Euler(0, _yaw, 0) * new Vector3(mv.x, 0, mv.y);
            // Limits diagonal input to length 1, so moving forward and sideways together is no
            // faster than forward alone.
            if (wish.sqrMagnitude > 1) wish.Normalize();
            // Input shorter than 0.01 counts as no movement.
            if (wish.sqrMagnitude > 1e-4f)
            {
                var st = wish * (run ? RunSpeed : WalkSpeed) * dt;
                // For example, running at 3.6 m/s with dt 0.05 gives 0.18 m, split into ceil(1.8)
                // = 2 substeps of 0.09 m.
                int sub = Mathf.Max(1, Mathf.CeilToInt(st.magnitude / 0.1f));
                var d = st / sub;
                // Упёрлись - пробуем скользить по каждой оси отдельно
                for (int i = 0; i < sub; i++)
                    if (!TryMove(d) && !TryMove(new Vector3(d.x, 0, 0)) && !TryMove(new Vector3(0, 0, d.z)))
                        break;
            }

            // Only a grounded spirit can jump.
            if (_grounded && jump) { _vy = JumpSpeed; _grounded = false; }
            _vy -= Gravity * dt;
            float dy = _vy * dt;
            // Rising into a ceiling stops the climb and zeroes upward speed.
            if (dy > 0 && Blocked(_feet + Vector3.up * dy)) { _vy = 0; dy = 0; }
            // Стоя на земле, прилипаем к полу на спуске до StepUp
            float snap = _grounded && _vy <= 0 ? StepUp : 0f;
            // The ray starts 0.5 m above the feet and reaches 0.05 m past this frame's fall plus
            // any snap, so a floor is not skipped. For example, dy = −0.2 with no snap reaches
            // 0.25 m below the feet. A hit is ignored while rising, so a jump is not pulled back
            // down.
            if (Physics.Raycast(_feet + Vector3.up * 0.5f - Origin.position, Vector3.down, out var h, 0.5f - dy + 0.05f + snap, SnakeControl.TerrainMask,
                QueryTriggerInteraction.Ignore) && dy <= 0)
            {
                // A floor up to 0.5 m above the feet is also hit, which lifts the spirit onto it.
                _feet.y = h.point.y + Origin.position.y;
                _vy = 0;
                _grounded = true;
            }
            else
            {
                // With no floor in reach, the spirit moves by this frame's rise or fall and counts
                // as airborne.
                _feet.y += dy;
                _grounded = false;
            }

            // Провалился ниже точки появления - назад на неё
            if (_feet.y < _spawn.y - 3f)
            {
                Debug.Log("[NecromancerTome] MindControl: дух провалился - назад на точку появления");
                // Placed Radius above the spawn point; gravity and the ground ray then settle it.
                _feet = _spawn + Vector3.up * Radius;
                _vy = 0;
            }
        }

        public static void PlaceCamera(Transform _camera)
        {
            // Smoothing factor that closes the same share of the gap per second at any frame rate.
            float k = 1f - Mathf.Exp(-CamSmooth * Time.deltaTime);
            // A gap over 1.2 m, such as after a respawn, is closed at once instead of gradually.
            _camY = Mathf.Abs(_feet.y - _camY) > 1.2f ? _feet.y : Mathf.Lerp(_camY, _feet.y, k);
            var pos = new Vector3(_feet.x, _camY, _feet.z) + Vector3.up * EyeHeight - Origin.position;
            // Pitch is negated because a positive X rotation in Unity tilts the view down, while
            // moving the mouse up raises _pitch.
            var rot = Quaternion.Euler(-_pitch, _yaw, 0);
            _camera.SetPositionAndRotation(pos, rot);
            // Adds Origin.position back so FindBook works in world space, like _feet.
            HasFocus = FindBook(_camera.position + Origin.position, _camera.forward);
        }

        static bool FindBook(Vector3 _from, Vector3 _dir)
        {
            var w = GameManager.Instance?.World;
            if (w == null) return false;
            // Starts at an x that no block can have, so the first block sampled is never skipped.
            var last = new Vector3i(int.MinValue, 0, 0);
            // Samples every 5 cm from 0.1 m to ReachDistance. Several samples land in the same
            // block, and repeats are skipped.
            for (float d = 0.1f; d <= ReachDistance; d += 0.05f)
            {
                var bp = World.worldToBlockPos(_from + _dir * d);
                if (bp == last) continue;
                last = bp;
                var b = w.GetBlock(bp).Block;
                if (b is BlockNecroMemoryBook) return true;
                // A solid, movement-blocking cube that is not terrain ends the search. Terrain
                // blocks do not stop it.
                if (b != null && b.IsCollideMovement && !b.shape.IsTerrain() && b.shape.IsSolidCube)
                    return false;
            }
            return false;
        }
    }

    // Точка прицела и подсказка, пока управляем духом
    public class MindHud : MonoBehaviour
    {
        /// <summary>
        /// Created on first use and kept; only its font size is updated on each repaint.
        /// </summary>
        static GUIStyle _style;

        public static void Create()
        {
            var go = new GameObject("NecroMindHud");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The holder object is kept across scene loads, so the HUD stays alive.
            go.AddComponent<MindHud>();
        }

        void OnGUI()
        {
            // Drawing only during Repaint events skips the extra OnGUI calls for layout and input.
            if (!MindControl.Controlling || Event.current.type != EventType.Repaint) return;
            var player = GameManager.Instance?.World?.GetPrimaryPlayer();
            if (player == null || (player.PlayerUI != null && player.PlayerUI.windowManager.IsModalWindowOpen()))
                return;
            // For example, a 1440-pixel-high screen gives 5.33 px.
            float u = 4f * Screen.height / 1080f;   // четыре пикселя при 1080p
            var old = GUI.color;
            // Brighter and fully opaque while a book is in sight.
            GUI.color = MindControl.HasFocus
                ? new Color(1f, 0.85f, 0.5f, 1f)
                : new Color(1f, 0.95f, 0.85f, 0.7f);
            GUI.DrawTexture(new Rect((Screen.width - u) / 2, (Screen.height - u) / 2, u, u), Texture2D.whiteTexture);

            if (MindControl.HasFocus)
            {
                if (_style == null)
                    _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _style.fontSize = Mathf.RoundToInt(26f * Screen.height / 1080f);
                // Uses the permanent Activate binding first, then the regular one, then "E".
                string key = KeyName(player.playerInput?.PermanentActions?.Activate)
                    ?? KeyName(player.playerInput?.Activate) ?? "E";
                // The localized text takes the key name as its {0} placeholder.
                string msg = String.Format(Localization.Get("necroMemoryBookPrompt"), key);
                var rect = new Rect(0f, Screen.height / 2f + 30f * Screen.height / 1080f, Screen.width,
                    40f * Screen.height / 1080f);
                // A dark copy is drawn 2 px down and right first, as a shadow under the main text.
                GUI.color = new Color(0, 0, 0, 0.8f);
                GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), msg, _style);
                GUI.color = new Color(1f, 0.9f, 0.7f, 1f);
                GUI.Label(rect, msg, _style);
            }
            // Restores the GUI color that was set before this method ran.
            GUI.color = old;
        }

        // Клавиша, на которую сейчас назначено действие
        internal static string KeyName(PlayerAction action)
        {
            // Returns null for a missing action, an action with no bindings, or an empty binding
            // string, which lets the caller's ?? chain try the next action.
            if (action == null || action.Bindings.Count == 0) return null;
            string s = action.GetBindingString(false, PlayerInputManager.InputStyle.Undefined);
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
