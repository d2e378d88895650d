using UnityEngine;

namespace NecromancerTome
{
    // The final slides that follow the black portal stone
    // (Patch_ItemActionEat_ExecuteAction_PortalStones.ActivateBlackPortal).
    // No art: a black screen with one slide text at a time, SlideSeconds each.
    // The game is paused while they run and resumes after the last one.
    public static class FinalSlides
    {
        public const float SlideSeconds = 8f;

        // Localization keys of the slide texts, in the order they are shown.
        public static readonly string[] SlideKeys = { "necroFinalSlide1", "necroFinalSlide2", "necroFinalSlide3" };

        public static void Begin(EntityPlayerLocal player)
        {
            Debug.Log("[NecromancerTome] FinalSlides: begin for owner=" + player.entityId + ", " + SlideKeys.Length + " slides");
            // The pause is taken before the slide object exists. Update times the slides with
            // Time.unscaledTime, so the timing does not depend on the game's time scale.
            GameManager.Instance.Pause(true);
            GameObject go = new GameObject("NecroFinalSlides");
            // The object survives scene loads, so the unpause after the last slide still runs.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SlideScreen>();
        }

        // Shows the slides one after another, then unpauses and removes itself.
        private class SlideScreen : MonoBehaviour
        {
            /// <summary>
            /// -1 means no slide has been shown yet, so the first Update moves straight to slide 0.
            /// </summary>
            private int slide = -1;
            private float nextAt;
            private GUIStyle style;

            private void Update()
            {
                // Waits until the current slide's time is up.
                if (slide >= 0 && Time.unscaledTime < nextAt)
                {
                    return;
                }
                slide++;
                // Past the last key the game resumes and the object removes itself. With three
                // keys at 8 s each, the whole sequence takes 24 s.
                if (slide >= SlideKeys.Length)
                {
                    Debug.Log("[NecromancerTome] FinalSlides: end");
                    GameManager.Instance.Pause(false);
                    Destroy(gameObject);
                    return;
                }
                nextAt = Time.unscaledTime + SlideSeconds;
                Debug.Log("[NecromancerTome] FinalSlides: slide " + (slide + 1) + "/" + SlideKeys.Length + " (" + SlideKeys[slide] + ")");
            }

            private void OnGUI()
            {
                // Draws only on Repaint. OnGUI is also called for layout and input events, and
                // drawing then would be wasted.
                if (slide < 0 || slide >= SlideKeys.Length || Event.current.type != EventType.Repaint)
                {
                    return;
                }
                if (style == null)
                {
                    style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = true };
                    style.normal.textColor = Color.white;
                }
                // The font scales with screen height: 32 px at 1080 rows, 64 px at 2160.
                style.fontSize = Mathf.RoundToInt(32f * Screen.height / 1080f);
                Color old = GUI.color;
                // The white texture is tinted by GUI.color, so this fills the screen with black.
                // The old color is restored at the end.
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = Color.white;
                // The text sits in the middle 70% of the width, with a 15% margin on each side.
                GUI.Label(new Rect(Screen.width * 0.15f, 0f, Screen.width * 0.7f, Screen.height), global::Localization.Get(SlideKeys[slide]), style);
                GUI.color = old;
            }
        }
    }
}
