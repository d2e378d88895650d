/*
 * Retints the view with the game's screen effects. On saves the grade material's float properties
 * and colour, then applies the tuned or default values. Off fades the four effects to zero and
 * writes the saved values back. Command edits the tuning state from the console and reapplies it
 * while the filter is on. All methods share the static material and tuning fields.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace NecromancerTome
{
    // Snake vision: the game's own "Vibrant" colour grade, retinted while the filter is on,
    // optionally with the game's Posterize, NightVision and Bright screen effects.
    // The grade material's original values are saved on On and restored on Off.
    public static class SnakeVision
    {
        /// <summary>
        /// These names are matched against ScreenEffects.loadedEffects and passed to
        /// SetScreenEffect.
        /// </summary>
        public const string GradeEffect = "Vibrant";
        public const string PosterEffect = "Posterize";
        public const string NightEffect = "NightVision";
        public const string BrightEffect = "Bright";

        /// <summary>
        /// These are public and writable. Every value that has not been tuned falls back to them in
        /// Apply and Describe.
        /// </summary>
        public static float DefaultNight = 0f;
        public static float DefaultBright = 0.5f;
        public static float DefaultStrength = 0.5f;
        public static Color DefaultColor = new Color(0.8f, 0.55f, 1f, 1f);
        public static float DefaultContrast = 1f;
        public static float DefaultSaturation = 0.6f;
        public static int DefaultSteps = 8;

        /// <summary>
        /// These properties are saved on On, restored on Off, listed by Describe and accepted by
        /// name in Command. Each is saved and listed only when the material defines it.
        /// </summary>
        private static readonly string[] FloatProps = { "contrast", "saturation", "lows", "mids", "highs", "whitepoint", "_Gamma", "Intensity" };

        private static bool _on;
        /// <summary>
        /// Null means DefaultStrength; _night and _bright follow the same rule.
        /// </summary>
        private static float? _strength;
        /// <summary>
        /// On sets this and Off keeps it, so Describe still reports after Off. It stays null until
        /// an On finds the effect.
        /// </summary>
        private static Material _grade;
        private static Color _savedColor;
        /// <summary>
        /// Null means DefaultColor is used.
        /// </summary>
        private static Color? _tunedColor;
        private static bool _posterize = false;
        /// <summary>
        /// Zero or less means DefaultSteps; 'reset' sets it to 0.
        /// </summary>
        private static int _steps;
        private static float? _night;
        private static float? _bright;
        /// <summary>
        /// These are the material's values from the latest On. Apply writes them first, so a
        /// property that is no longer tuned returns to its original value.
        /// </summary>
        private static readonly Dictionary<string, float> _savedFloats = new Dictionary<string, float>();
        /// <summary>
        /// These are console overrides by property name. Apply writes them last, so they win over
        /// the contrast and saturation defaults.
        /// </summary>
        private static readonly Dictionary<string, float> _tuned = new Dictionary<string, float>();


        /// <summary>
        /// Returns early when already on, so a second On cannot overwrite the saved originals with
        /// already-tinted values.
        /// </summary>
        public static void On(EntityPlayerLocal _player)
        {
            var _fx = _player != null ? _player.ScreenEffectManager : null;
            if (_fx == null || _on)
            {
                return;
            }

            _grade = Find(_fx, GradeEffect)?.Material;
            // If the effect is missing, _on stays false and nothing is saved, so a later Off does
            // nothing.
            if (_grade == null)
            {
                Debug.LogWarning("[NecromancerTome] SnakeVision: эффекта '" + GradeEffect + "' нет");
                return;
            }

            // запоминаем исходные значения материала, чтобы вернуть их при выключении
            _savedFloats.Clear();
            foreach (var _prop in FloatProps)
            {
                if (_grade.HasProperty(_prop))
                {
                    _savedFloats[_prop] = _grade.GetFloat(_prop);
                }
            }
            _savedColor = _grade.GetColor("_color");
            _on = true;
            Apply(_fx);
            Debug.Log("[NecromancerTome] SnakeVision: включено");
        }


        /// <summary>
        /// Clears _on before restoring. The material is restored even when the player or its effect
        /// manager is null, because _grade is held in a static field.
        /// </summary>
        public static void Off(EntityPlayerLocal _player)
        {
            if (!_on)
            {
                return;
            }

            _on = false;
            var _fx = _player != null ? _player.ScreenEffectManager : null;
            _fx?.SetScreenEffect(GradeEffect, 0f, 0f);
            _fx?.SetScreenEffect(PosterEffect, 0f, 0f);
            _fx?.SetScreenEffect(NightEffect, 0f, 0f);
            _fx?.SetScreenEffect(BrightEffect, 0f, 0f);

            if (_grade != null)
            {
                foreach (var _pair in _savedFloats)
                {
                    _grade.SetFloat(_pair.Key, _pair.Value);
                }
                _grade.SetColor("_color", _savedColor);
            }
            Debug.Log("[NecromancerTome] SnakeVision: выключено");
        }


        /// <summary>
        /// Order matters: saved originals first, then the colour and the contrast and saturation
        /// defaults, then _tuned. Example: after 'necrovision contrast 1.4', contrast goes from its
        /// saved value to DefaultContrast 1 and then to 1.4.
        /// </summary>
        private static void Apply(ScreenEffects _fx)
        {
            // то, что больше не подстроено, - исходное значение материала
            foreach (var _pair in _savedFloats)
            {
                _grade.SetFloat(_pair.Key, _pair.Value);
            }
            _grade.SetColor("_color", _tunedColor ?? DefaultColor);
            SetF("contrast", DefaultContrast);
            SetF("saturation", DefaultSaturation);
            foreach (var _pair in _tuned)
            {
                _grade.SetFloat(_pair.Key, _pair.Value);
            }
            // The grade's intensity is the tuned strength, or 0.5 by default.
            _fx.SetScreenEffect(GradeEffect, _strength ?? DefaultStrength, 0.3f);

            // The posterize material gets its step count on every apply, even when posterize is
            // off and the effect runs at 0.
            var _poster = Find(_fx, PosterEffect)?.Material;
            if (_poster != null)
            {
                // After a reset, _steps is 0, so the default of 8 steps is written.
                _poster.SetFloat("_steps", _steps > 0 ? _steps : DefaultSteps);
            }
            _fx.SetScreenEffect(PosterEffect, _posterize ? 1f : 0f, 0.3f);
            _fx.SetScreenEffect(NightEffect, _night ?? DefaultNight, 0.3f);
            _fx.SetScreenEffect(BrightEffect, _bright ?? DefaultBright, 0.3f);
        }


        /// <summary>
        /// Writes only when the material defines the property, so a grade material without contrast
        /// or saturation is left as it is.
        /// </summary>
        private static void SetF(string _prop, float _value)
        {
            if (_grade.HasProperty(_prop))
            {
                _grade.SetFloat(_prop, _value);
            }
        }


        /// <summary>
        /// Does a linear search and returns the first loaded effect with that name, or null;
        /// callers use ?. on the result.
        /// </summary>
        private static ScreenEffects.ScreenEffect Find(ScreenEffects _fx, string _name)
        {
            foreach (var _effect in _fx.loadedEffects)
            {
                if (_effect != null && _effect.Name == _name)
                {
                    return _effect;
                }
            }
            return null;
        }


        /// <summary>
        /// Reads the primary player's effect rather than one passed in. Returns the material's
        /// render queue as text, or '?' when the player, effect or material is missing.
        /// </summary>
        private static string Queue(string _name)
        {
            var _fx = GameManager.Instance?.World?.GetPrimaryPlayer()?.ScreenEffectManager;
            var _effect = _fx != null ? Find(_fx, _name) : null;
            return _effect?.Material != null ? _effect.Material.renderQueue.ToString() : "?";
        }


        /// <summary>
        /// Reports the material's current values rather than the tuned state. Before the first
        /// successful On, it returns only a hint.
        /// </summary>
        public static string Describe()
        {
            if (_grade == null)
            {
                return "necrovision: not initialised yet (enter snake mode or 'necrovision on')";
            }

            var _inv = CultureInfo.InvariantCulture;
            // Prints the effective step count; for example, posterize on with _steps 0 prints 8.
            var _posterText = _posterize ? (_steps > 0 ? _steps : DefaultSteps).ToString() : "off";
            var _text = "necrovision: " + (_on ? "ON" : "off")
                + ", posterize " + _posterText
                + ", nv " + (_night ?? DefaultNight).ToString("0.##", _inv)
                + ", bright " + (_bright ?? DefaultBright).ToString("0.##", _inv)
                + ", strength " + (_strength ?? DefaultStrength).ToString("0.##", _inv)
                + ", queue grade/poster/nv " + Queue(GradeEffect) + "/" + Queue(PosterEffect) + "/" + Queue(NightEffect)
                + "\n  color " + _grade.GetColor("_color").ToString("F2");

            foreach (var _prop in FloatProps)
            {
                if (_grade.HasProperty(_prop))
                {
                    _text += "\n  " + _prop + " " + _grade.GetFloat(_prop).ToString("0.###", _inv);
                }
            }
            return _text;
        }


        /// <summary>
        /// Invariant culture means '0.5' parses whatever the system locale is.
        /// </summary>
        private static bool TryFloat(string _s, out float _value)
        {
            return float.TryParse(_s, NumberStyles.Float, CultureInfo.InvariantCulture, out _value);
        }


        /// <summary>
        /// The first argument is matched case-insensitively. Most branches update the tuning state,
        /// reapply it while the filter is on, and return Describe's text.
        /// </summary>
        public static string Command(List<string> _params, EntityPlayerLocal _player)
        {
            if (_params.Count == 0)
            {
                return Describe();
            }

            var _cmd = _params[0].ToLowerInvariant();
            if (_cmd == "on")
            {
                On(_player);
                return Describe();
            }
            if (_cmd == "off")
            {
                Off(_player);
                return "necrovision: off";
            }

            float _a, _b, _c;
            // Clears every tuned value so each falls back to its Default field; whether the filter
            // is on or off does not change.
            if (_cmd == "reset")
            {
                _tuned.Clear();
                _tunedColor = null;
                _steps = 0;
                _posterize = false;
                _night = null;
                _strength = null;
                _bright = null;
            }
            else if (_cmd == "color" && _params.Count >= 4
                && TryFloat(_params[1], out _a) && TryFloat(_params[2], out _b) && TryFloat(_params[3], out _c))
            {
                // Alpha is always 1; only the RGB tint is tunable.
                _tunedColor = new Color(_a, _b, _c, 1f);
            }
            else if (_cmd == "nv" && _params.Count >= 2 && TryFloat(_params[1], out _a))
            {
                _night = _a;
            }
            else if (_cmd == "strength" && _params.Count >= 2 && TryFloat(_params[1], out _a))
            {
                _strength = _a;
            }
            else if (_cmd == "bright" && _params.Count >= 2 && TryFloat(_params[1], out _a))
            {
                _bright = _a;
            }
            else if (_cmd == "posterize" && _params.Count >= 2)
            {
                // 'off' disables posterize. An integer enables it, and a value of 0 or less falls
                // back to DefaultSteps in Apply. Any other text leaves the state unchanged.
                if (_params[1] == "off")
                {
                    _posterize = false;
                }
                else if (int.TryParse(_params[1], out var _n))
                {
                    _posterize = true;
                    _steps = _n;
                }
            }
            else if (_params.Count >= 2 && TryFloat(_params[1], out _a))
            {
                // свойство материала по имени, с подчёркиванием или без
                string _prop = null;
                // Matches a property with or without its leading underscore, so 'gamma' finds
                // '_Gamma'. Named commands are tested first, so 'color 1 2', which has too few
                // values, ends up here and is reported as unknown.
                foreach (var _name in FloatProps)
                {
                    if (_name.ToLowerInvariant() == _cmd || _name.TrimStart('_').ToLowerInvariant() == _cmd)
                    {
                        _prop = _name;
                    }
                }
                if (_prop == null)
                {
                    return "necrovision: unknown '" + _cmd + "'. Try: help necrovision";
                }
                // Apply writes this without a HasProperty check.
                _tuned[_prop] = _a;
            }
            else
            {
                return "necrovision: bad arguments. Try: help necrovision";
            }

            // While the filter is off, changes are only stored; the next On applies them through
            // Apply.
            if (_on && _player != null && _player.ScreenEffectManager != null)
            {
                Apply(_player.ScreenEffectManager);
            }
            return Describe();
        }
    }


    /// <summary>
    /// Preserve keeps Unity's code stripping from removing this class, which is only reached
    /// through the console command system.
    /// </summary>
    [Preserve]
    public class ConsoleCmdNecroVision : ConsoleCmdAbstract
    {
        /// <summary>
        /// The command runs on the client, because the filter acts on that client's local player.
        /// </summary>
        public override bool IsExecuteOnClient => true;
        public override bool AllowedInMainMenu => false;


        public override string[] getCommands()
        {
            return new[] { "necrovision" };
        }


        public override string getDescription()
        {
            return "Necromancer's Tome: tune the snake's vision filter live.";
        }


        public override string getHelp()
        {
            return "necrovision                 - show current values\n"
                + "necrovision on | off        - switch the filter (snake mode switches it itself)\n"
                + "necrovision color R G B     - tint, 0..1 each (default 0.8 0.55 1)\n"
                + "necrovision contrast V      - also: saturation, lows, mids, highs, whitepoint, gamma, intensity\n"
                + "necrovision strength V      - how strongly the tint lies over the picture, 0..1 (default 0.5)\n"
                + "necrovision posterize N|off - flat colour steps, always full strength (default off)\n"
                + "necrovision nv V            - game night vision under the red, 0..1 (default 0 = off; full strength only, kills colour)\n"
                + "necrovision bright V        - game 'Bright' grade, 0 = off 0..1 (default 0.5)\n"
                + "necrovision reset           - back to defaults";
        }


        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // With no world, the player is null. On then returns early, while Off still restores
            // the saved material values.
            var _player = GameManager.Instance.World?.GetPrimaryPlayer();
            SdtdConsole.Instance.Output(SnakeVision.Command(_params, _player));
        }
    }
}
