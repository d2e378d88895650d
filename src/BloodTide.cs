using System;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    // Пока идёт прилив крови и в руке нож, удары ножом могут бить критом (шанс 25%, множитель 2x),
    // а регенерация здоровья и выносливости удваивается.
    //
    // Во время прилива нож получает хват 47 и свой MeshFile (префаб прилива); после прилива всё возвращается.
    // Пока нож в руке, играет сердцебиение, а полоски здоровья и выносливости пульсируют в такт.
    public static class BloodTide
    {
        public const string BuffName = "buffNecroBloodTide";

        public const string KnifePrefab = "necroKnifePrefab.prefab";
        public const string TidePrefab = "necroKnifeTidePrefab.prefab";

        public static bool Active;  // баф на игроке
        public static bool Armed;   // вооружён ножом и не мёртв

        public const int TideHoldType = 47;

        public static readonly Color PulseColor = new Color(0.67f, 0.24f, 1f);

        private static bool _swapped;
        private static int _origHoldType = -1;
        private static string _origMesh;

        private static string TideMeshFile =>
            _origMesh != null && _origMesh.Contains(KnifePrefab) ? _origMesh.Replace(KnifePrefab, TidePrefab) : null;

        private static float _nextBuffCheck;

        public static void Init() => ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);

        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            var world = GameManager.Instance?.World;
            var p = world?.GetPrimaryPlayer();
            if (world == null || p == null)
            {
                Active = Armed = false;
                _swapped = false;
                _recreate = false;
                _origHoldType = -1;
                Heart(false);
                Patch_XUiC_HUDStatBar_Update_BloodTide.Forget();
                Patch_Stat_Tick_BloodTide.Next = null;
                return;
            }

            bool tide = SnakeMode.IsBloodTide();
            if (tide != Active)
            {
                Active = tide;
                Debug.Log("[NecromancerTome] BloodTide: " + (tide ? "прилив начался" : "прилив схлынул"));
            }

            SwapKnife(p, Active);
            TryRecreate(p);

            if (Time.time >= _nextBuffCheck && !p.IsDead())
            {
                _nextBuffCheck = Time.time + 0.5f;
                bool has = p.Buffs.HasBuff(BuffName);
                if (Active && !has) p.Buffs.AddBuff(BuffName, -1, true, false, -1f);
                else if (!Active && has) p.Buffs.RemoveBuff(BuffName, -1, true);
            }

            Armed = Active && !p.IsDead() && SnakeMode.IsKnife(p.inventory?.holdingItem);
            Heart(Armed && !GameManager.Instance.IsPaused());
        }

        // Пока прилив - нож хватом 47 и с префабом прилива; мимо прилива - исходные хват и MeshFile.
        private static void SwapKnife(EntityPlayerLocal player, bool tide)
        {
            if (tide == _swapped) return;
            var knife = ItemClass.GetItemClass("necroWpnBladeNecroKnife", false);
            if (knife == null) return;
            if (_origHoldType < 0) { _origHoldType = knife.HoldType.Value; _origMesh = knife.MeshFile; }
            knife.HoldType.Value = tide ? TideHoldType : _origHoldType;
            knife.MeshFile = tide && !string.IsNullOrEmpty(TideMeshFile) ? TideMeshFile : _origMesh;
            _swapped = tide;

            // Слоты руки с этим ножом (кроме взятого) помечаются устаревшими, чтобы вьюха собралась заново.
            var hand = player.Hand;
            if (hand?.slotDatas != null)
                foreach (var d in hand.slotDatas)
                    if (d != null && d.item == knife && d != hand.equipped && d.physicalItemValue != null)
                        MarkStale(d);
            _recreate = true;
            Debug.Log("[NecromancerTome] BloodTide: нож - хват " + knife.HoldType.Value);
        }

        private static void MarkStale(ItemInventoryData d)
        {
            var pv = (d.physicalItemValue ?? d.itemValue).Clone();
            pv.Seed = (ushort)(pv.Seed + 1); // копия перестаёт быть «как у равного» - сборка вьюхи пойдёт заново
            d.physicalItemValue = pv;
        }

        private static bool _recreate;

        // Пересоздание ножа в руке - когда рука не переключается, действие не идёт и игрок жив.
        private static void TryRecreate(EntityPlayerLocal player)
        {
            if (!_recreate) return;
            var inv = player.inventory;
            var hand = player.Hand;
            var d = inv?.holdingItemData;
            if (hand == null || d == null || !SnakeMode.IsKnife(d.item)) { _recreate = false; return; }
            if (hand.isSwitching || inv.IsHoldingItemActionRunning() || player.IsDead()) return; // подождём
            _recreate = false;
            var saved = d.physicalItemValue;
            try
            {
                MarkStale(d);
                inv.SetHoldingItemIdx(inv.holdingItemIdx);
                Debug.Log("[NecromancerTome] BloodTide: нож в руке пересоздан, хват " + d.item.HoldType.Value);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[NecromancerTome] BloodTide: нож не пересоздан - " + e.Message + "; рука восстановлена");
                d.physicalItemValue = saved;
                hand.isSwitching = false;
                try { hand.Reconcile(); } catch (Exception e2) { Debug.LogWarning("[NecromancerTome] BloodTide: Reconcile - " + e2.Message); }
            }
        }

        // «Бьющееся сердце»: зацикленный клип с двойным ударом, 120 уд/мин.
        private static GameObject _heartGo;
        private static AudioSource _heart;
        private static AudioClip _heartClip;
        public const float HeartBpm = 120f;
        public const float HeartVolume = 0.55f;

        private static void Heart(bool on)
        {
            if (!on)
            {
                if (_heart != null && _heart.isPlaying) _heart.Stop();
                return;
            }
            if (_heart == null)
            {
                _heartGo = new GameObject("NecroBloodTideHeart");
                UnityEngine.Object.DontDestroyOnLoad(_heartGo);
                _heart = _heartGo.AddComponent<AudioSource>();
                _heart.clip = _heartClip ?? (_heartClip = MakeHeartClip());
                _heart.loop = true;
                _heart.spatialBlend = 0f; // 2D
                _heart.playOnAwake = false;
            }
            _heart.volume = HeartVolume * GamePrefs.GetFloat(EnumGamePrefs.OptionsOverallAudioVolumeLevel);
            if (!_heart.isPlaying) _heart.Play();
        }

        // 0..1 по текущему моменту удара (второй удар слабее) - по нему пульсируют полоски HUD.
        public static float Beat()
        {
            if (_heart == null || !_heart.isPlaying) return 0f;
            float t = _heart.time;
            const float gap = 0.17f; // второй удар - как в MakeHeartClip
            return Mathf.Max(Mathf.Exp(-9f * t), t >= gap ? 0.6f * Mathf.Exp(-12f * (t - gap)) : 0f);
        }

        private static AudioClip MakeHeartClip()
        {
            const int sr = 44100;
            int len = Mathf.RoundToInt(sr / (HeartBpm / 60f));
            var data = new float[len];
            Thump(data, 0, 62f, 0.16f, 1f, 22f, sr);                                                        // тум
            Thump(data, Mathf.RoundToInt(sr * 0.17f), 52f, 0.12f, 0.6f, 28f, sr);                           // тум-тум
            float peak = 0f;
            foreach (float s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
            for (int i = 0; i < len; i++) data[i] = data[i] / peak * 0.9f;                                   // нормируем до 0.9 от пика
            var c = AudioClip.Create("necroHeartbeat", len, 1, sr, false);
            c.SetData(data, 0);
            return c;
        }

        // Низкий удар с падающим тоном и второй гармоникой.
        private static void Thump(float[] buf, int start, float freq, float dur, float amp, float decay, int sr)
        {
            int n = Mathf.Min(Mathf.RoundToInt(sr * dur), buf.Length - start);
            double ph = 0;
            for (int j = 0; j < n; j++)
            {
                float t = j / (float)sr;
                float env = Mathf.Min(t / 0.004f, 1f) * Mathf.Exp(-decay * t);
                ph += 2 * Mathf.PI * freq * (1f - 0.35f * t / dur) / sr; // чирп вниз, 35% за удар
                buf[start + j] += amp * env * (float)(System.Math.Sin(ph) + 0.25 * System.Math.Sin(2 * ph));
            }
        }
    }

    // Пульс полосок здоровья и выносливости, пока игрок вооружён ножом в прилив.
    [HarmonyPatch(typeof(XUiC_HUDStatBar), "Update")]
    public static class Patch_XUiC_HUDStatBar_Update_BloodTide
    {
        public static void Forget() => _bars.Clear();

        // Вьюха полоски и её исходный цвет - при выключении возвращается он.
        private static readonly System.Collections.Generic.Dictionary<XUiC_HUDStatBar, (XUiV_Sprite view, Color orig)> _bars
            = new System.Collections.Generic.Dictionary<XUiC_HUDStatBar, (XUiV_Sprite, Color)>();

        public static void Postfix(XUiC_HUDStatBar __instance)
        {
            if (__instance.statType != HUDStatTypes.Health && __instance.statType != HUDStatTypes.Stamina) return;
            if (_bars.TryGetValue(__instance, out var e) && e.view.UiTransform == null) _bars.Remove(__instance); // UI перестроили
            if (!_bars.TryGetValue(__instance, out e))
            {
                if (!BloodTide.Armed) return;
                var sprite = __instance.GetChildById("BarContent")?.ViewComponent as XUiV_Sprite;
                if (sprite == null) return;
                e = (sprite, sprite.Color);
                _bars[__instance] = e;
            }
            // Тот же Beat(), что у сердца.
            var target = BloodTide.Armed
                ? Color.Lerp(e.orig, new Color(BloodTide.PulseColor.r, BloodTide.PulseColor.g, BloodTide.PulseColor.b, Mathf.Max(e.orig.a, 0.8f)), BloodTide.Beat())
                : e.orig;
            if (e.view.Color != target) e.view.Color = target; // только когда цвет реально сменился
        }
    }
}
