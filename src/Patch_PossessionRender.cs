/*
 * Draws the on-screen display for a possessed body with Unity's OnGUI: a danger warning, a
 * two-slot belt in first person, a health bar and the cooldown bars that Possession.Cooldowns
 * writes into a two-element buffer. A Harmony postfix on the HUD stat bar's Update passes the
 * game's health and stamina bars to Remember. ScreenRect then turns each bar's NGUI transform into
 * a GUI rectangle so the new bars sit beside them. When no rectangle can be measured, a fixed
 * layout scaled to a 1080-pixel height is used instead. Static caches rebuild label strings only
 * when the shown numbers change, and Forget drops the bar references and those caches.
 */
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Health and cooldown bars, belt slots and the danger warning for the possessed body.
    /// The bars sit next to the vanilla health and stamina bars when those are on screen.
    /// </summary>
    public class PossessionHud : MonoBehaviour
    {
        /// <summary>
        /// These are fallback layout sizes in pixels at a 1080-pixel screen height, multiplied by
        /// Screen.height / 1080 in OnGUI.
        /// </summary>
        private const float Width = 420f;
        private const float Height = 16f;
        private const float Bottom = 150f;

        private static readonly Color Back = new Color(0f, 0f, 0f, 0.85f);
        private static readonly Color Fill = new Color(0.55f, 0.08f, 0.06f, 0.95f);
        private static readonly Color CdReady = new Color(0.75f, 0.62f, 0.95f, 0.95f);
        private static readonly Color CdCharging = new Color(0.35f, 0.3f, 0.45f, 0.95f);
        private static readonly Color CdActive = new Color(0.55f, 0.2f, 0.85f, 0.95f);
        private static readonly Color Danger = new Color(1f, 0.15f, 0.1f, 1f);

        /// <summary>
        /// The styles are built lazily inside OnGUI because GUI.skin can only be used during GUI
        /// calls.
        /// </summary>
        private static GUIStyle _style;
        private static GUIStyle _dangerStyle;
        private static XUiC_HUDStatBar _healthBar;
        private static XUiC_HUDStatBar _staminaBar;
        private static Rect _healthRect;
        private static Rect _staminaRect;
        /// <summary>
        /// The Known flag turns true after the first good measurement, so a bar that is briefly
        /// hidden keeps its last rectangle.
        /// </summary>
        private static bool _healthKnown;
        private static bool _staminaKnown;
        private static string _hpText;
        /// <summary>
        /// The cached health text is keyed by entity id, current health and max health. A change in
        /// any of them rebuilds the string.
        /// </summary>
        private static int _hpId = -1;
        private static int _hpCur = -1;
        private static int _hpMax = -1;

        /// <summary>
        /// This buffer is refilled by Possession.Cooldowns each frame. The parallel arrays cache
        /// each slot's label by whole seconds and by key.
        /// </summary>
        private static readonly Possession.Cooldown[] _cd = new Possession.Cooldown[2];
        private static readonly string[] _cdText = new string[2];
        private static readonly int[] _cdSec = new int[] { -1, -1 };
        private static readonly bool[] _cdRmb = new bool[2];

        /// <summary>
        /// This is called on every update of either bar, so the most recent instance of each stat
        /// type replaces the old one.
        /// </summary>
        public static void Remember(XUiC_HUDStatBar _bar)
        {
            if (_bar.statType == HUDStatTypes.Health)
            {
                _healthBar = _bar;
                return;
            }
            if (_bar.statType == HUDStatTypes.Stamina)
            {
                _staminaBar = _bar;
            }
        }

        /// <summary>
        /// _hpCur, _hpMax and _cdRmb are left as they are, but nulling the text caches forces them
        /// to be rebuilt on the next draw.
        /// </summary>
        public static void Forget()
        {
            _staminaBar = null;
            _healthBar = null;
            _healthKnown = _staminaKnown = false;
            _hpText = null;
            _hpId = -1;
            for (int i = 0; i < _cdText.Length; i++)
            {
                _cdText[i] = null;
                _cdSec[i] = -1;
            }
        }

        /// <summary>
        /// Returns whether _rect holds a usable rectangle. A missing transform also drops the bar
        /// reference. An inactive bar, no camera or a tiny result keeps the last known rectangle
        /// and flag.
        /// </summary>
        private static bool ScreenRect(ref XUiC_HUDStatBar _bar, ref Rect _rect, ref bool _known)
        {
            Transform uiTransform = _bar?.ViewComponent?.UiTransform;
            if (uiTransform == null)
            {
                _bar = null;
                return _known;
            }
            if (!uiTransform.gameObject.activeInHierarchy)
            {
                return _known;
            }
            Camera camera = NGUITools.FindCameraForLayer(uiTransform.gameObject.layer);
            if (camera == null)
            {
                return _known;
            }
            Vector2i size = _bar.ViewComponent.Size;
            Vector3 topLeft = camera.WorldToScreenPoint(uiTransform.position);
            // The transform position is treated as the top-left corner, and the local point
            // (width, -height) as the bottom-right corner.
            Vector3 bottomRight = camera.WorldToScreenPoint(uiTransform.TransformPoint(new Vector3(size.x, -size.y, 0f)));
            // Min and Max order the corners whichever way they project. Subtracting from
            // Screen.height converts screen y, which rises from the bottom, into GUI y, which runs
            // down from the top.
            Rect rect = Rect.MinMaxRect(Mathf.Min(topLeft.x, bottomRight.x), Screen.height - Mathf.Max(topLeft.y, bottomRight.y),
                                        Mathf.Max(topLeft.x, bottomRight.x), Screen.height - Mathf.Min(topLeft.y, bottomRight.y));
            // A projected size under 8 × 4 pixels is not taken as a measurement.
            if (rect.width < 8f || rect.height < 4f)
            {
                return _known;
            }
            _rect = rect;
            _known = true;
            return true;
        }

        private void OnGUI()
        {
            EntityAlive body = Possession.Active ? Possession.Body : null;
            // Drawing only on Repaint events skips the layout pass, so nothing is drawn twice per
            // frame.
            if (body == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if (Possession.BodyDanger)
            {
                DrawBodyDanger();
            }
            // For example, a 1440-pixel-high screen gives a scale of 1.333.
            float scale = Screen.height / 1080f;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
                _style.normal.textColor = new Color(0.95f, 0.9f, 0.85f);
            }
            if (Possession.FirstPerson)
            {
                DrawBelt(scale);
            }
            Rect hpRect;
            float offset = 0f;
            // When the health bar is measured, the new health bar copies its rectangle and moves
            // right by its width plus an 8-pixel scaled gap. The same offset is reused for the
            // cooldown bars so both columns line up.
            if (ScreenRect(ref _healthBar, ref _healthRect, ref _healthKnown))
            {
                offset = _healthRect.width + 8f * scale;
                hpRect = _healthRect;
                hpRect.x += offset;
            }
            else
            {
                float width = Width * scale;
                float height = Height * scale * 1.6f;
                // On a 1920 × 1080 screen, the fallback gives width 420, height 25.6, x = (1920 −
                // 420) / 2 = 750 and y = 1080 − 150 − 25.6 = 904.4.
                hpRect = new Rect((Screen.width - width) / 2f, Screen.height - Bottom * scale - height, width, height);
            }
            int health = body.Health;
            int maxHealth = body.GetMaxHealth();
            if (_hpText == null || _hpId != body.entityId || _hpCur != health || _hpMax != maxHealth)
            {
                _hpId = body.entityId;
                _hpCur = health;
                _hpMax = maxHealth;
                _hpText = health.ToString() + "/" + maxHealth.ToString();
            }
            // Max(1, …) avoids division by zero, and Clamp01 keeps the fill inside the bar if
            // health is negative or above max.
            DrawBar(hpRect, Mathf.Clamp01((float)health / Mathf.Max(1, maxHealth)), Fill, _hpText);
            int count = Possession.Cooldowns(_cd);
            if (count == 0)
            {
                return;
            }
            Rect cdRect;
            if (ScreenRect(ref _staminaBar, ref _staminaRect, ref _staminaKnown))
            {
                cdRect = _staminaRect;
                cdRect.x += offset;
            }
            else
            {
                // The fallback places the cooldown row above the health bar with a 4-pixel scaled
                // gap.
                cdRect = new Rect(hpRect.x, hpRect.y - hpRect.height - 4f * scale, hpRect.width, hpRect.height);
            }
            float gap = 4f * scale;
            // For a width of 420, two bars and a gap of 4, each bar is (420 − 4) / 2 = 208 wide.
            float barWidth = (cdRect.width - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++)
            {
                Possession.Cooldown cooldown = _cd[i];
                // Rounding up means 0.2 seconds left still shows 1, and the number disappears only
                // at 0.
                int seconds = cooldown.Left > 0f ? Mathf.CeilToInt(cooldown.Left) : 0;
                if (_cdText[i] == null || _cdSec[i] != seconds || _cdRmb[i] != cooldown.Rmb)
                {
                    _cdSec[i] = seconds;
                    _cdRmb[i] = cooldown.Rmb;
                    string key = cooldown.Rmb ? Localization.Get("necroPossessKeyRmb", false, null) : "E";
                    _cdText[i] = seconds > 0 ? key + "  " + seconds.ToString() : key;
                }
                float frac;
                Color color;
                // An active effect drains as Left / Total shrinks, a recharge fills as 1 − Left /
                // Total, and a ready ability shows full. A Total of 0 or less gives an empty bar
                // instead of dividing by zero.
                if (cooldown.Active)
                {
                    frac = cooldown.Total > 0f ? Mathf.Clamp01(cooldown.Left / cooldown.Total) : 0f;
                    color = CdActive;
                }
                else if (cooldown.Left > 0f)
                {
                    frac = cooldown.Total > 0f ? 1f - Mathf.Clamp01(cooldown.Left / cooldown.Total) : 0f;
                    color = CdCharging;
                }
                else
                {
                    frac = 1f;
                    color = CdReady;
                }
                DrawBar(new Rect(cdRect.x + i * (barWidth + gap), cdRect.y, barWidth, cdRect.height), frac, color, _cdText[i]);
            }
        }

        /// <summary>
        /// Two 64-pixel slots are centred horizontally, 14 scaled pixels above the bottom edge. The
        /// selected BeltSlot first gets a larger rectangle in the ready colour, and the dark slot
        /// drawn over it leaves a 3-pixel border.
        /// </summary>
        private static void DrawBelt(float _scale)
        {
            float size = 64f * _scale;
            float gap = 6f * _scale;
            float border = 3f * _scale;
            float left = (Screen.width - (size * 2f + gap * 1f)) / 2f;
            float top = Screen.height - 14f * _scale - size;
            Color previous = GUI.color;
            for (int slot = 0; slot < 2; slot++)
            {
                Rect rect = new Rect(left + slot * (size + gap), top, size, size);
                if (slot == Possession.BeltSlot)
                {
                    GUI.color = CdReady;
                    GUI.DrawTexture(new Rect(rect.x - border, rect.y - border, rect.width + border * 2f, rect.height + border * 2f), Texture2D.whiteTexture);
                }
                GUI.color = Back;
                GUI.DrawTexture(rect, Texture2D.whiteTexture);
                GUI.color = previous;
                GUI.Label(new Rect(rect.x + 4f * _scale, rect.y + 2f * _scale, rect.width, 18f * _scale), (slot + 1).ToString(), _style);
            }
            GUI.color = previous;
        }

        /// <summary>
        /// The fill is inset 2 pixels on each side and scaled by _frac. The font size is 62% of the
        /// bar height, but never below 8.
        /// </summary>
        private static void DrawBar(Rect _r, float _frac, Color _fill, string _text)
        {
            Color previous = GUI.color;
            GUI.color = Back;
            GUI.DrawTexture(_r, Texture2D.whiteTexture);
            GUI.color = _fill;
            GUI.DrawTexture(new Rect(_r.x + 2f, _r.y + 2f, (_r.width - 4f) * _frac, _r.height - 4f), Texture2D.whiteTexture);
            GUI.color = previous;
            _style.fontSize = Mathf.Max(8, Mathf.RoundToInt(_r.height * 0.62f));
            GUI.Label(new Rect(_r.x + 6f, _r.y, _r.width - 8f, _r.height), _text, _style);
        }

        /// <summary>
        /// The warning is drawn twice: a dark copy offset by 2 pixels as a shadow, then the red
        /// text centred 40 scaled pixels below the middle of the screen.
        /// </summary>
        private static void DrawBodyDanger()
        {
            if (_dangerStyle == null)
            {
                _dangerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
            }
            _dangerStyle.fontSize = Mathf.RoundToInt(26f * Screen.height / 1080f);
            string text = Localization.Get("necroSnakeBodyDanger", false, null);
            float top = Screen.height * 0.5f + 40f * Screen.height / 1080f;
            Rect rect = new Rect(0f, top, Screen.width, 60f * Screen.height / 1080f);
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, _dangerStyle);
            GUI.color = Danger;
            GUI.Label(rect, text, _dangerStyle);
            GUI.color = previous;
        }
    }

    [HarmonyPatch(typeof(XUiC_HUDStatBar), "Update")]
    public static class Patch_XUiC_HUDStatBar_Update_PossessionHud
    {
        /// <summary>
        /// Filtering here avoids calling Remember for other stat types, which it would ignore
        /// anyway.
        /// </summary>
        public static void Postfix(XUiC_HUDStatBar __instance)
        {
            if (__instance.statType == HUDStatTypes.Health || __instance.statType == HUDStatTypes.Stamina)
            {
                PossessionHud.Remember(__instance);
            }
        }
    }
}
