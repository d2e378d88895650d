/*
 * Shows first-person arms of a base archetype in front of the camera while the player possesses an
 * allowed zombie, and drives their scale and position each frame. Show builds the rig through
 * SDCSUtils, removes its scripts, applies the stored animator parameters and tint, and turns on
 * the HoldingItem layer. Hide undoes that and clears the static state. The rig, bones, swing flag,
 * impact time and blend are static fields shared by every method, so only one set of arms exists
 * at a time. The animator patches call OnSwingEnter and OnSwingExit, and Tick then fires
 * Possession.FpImpact once at the impact moment and blends the arms toward the swing pose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// РУКИ ОДЕРЖИМОГО ОТ ПЕРВОГО ЛИЦА
    /// Пока игрок вселён в зомби из списка, перед камерой висят руки базового архетипа
    /// того же пола, что и зомби; во время удара они сдвигаются и масштабируются.
    /// </summary>
    public static class FpArms
    {
        /// <summary>Классы зомби (по началу имени), для которых показываются руки</summary>
        private static readonly string[] Allowed = new[]
        {
            "zombieArlene", "zombieBiker", "zombieBoe", "zombieBowler", "zombieBurnt",
            "zombieBusinessMan", "zombieDarlene", "zombieInmate", "zombieJanitor", "zombieJoe",
            "zombieLab", "zombieLumberjack", "zombieMaleHazmat", "zombieMarlene", "zombieMoe", "zombieNurse",
            "zombiePartyGirl", "zombieSkateboarder", "zombieSoldier", "zombieSteve",
            "zombieTomClark", "zombieUtilityWorker", "zombieYo",
        };

        /// <summary>Цвет рук - ставится в _Tint материалов</summary>
        public static Color Tint = new Color(0.6f, 0.6f, 0.6f, 1f);

        /// <summary>Триггер аниматора для удара из консоли</summary>
        public static string PunchTrigger = "WeaponFire";
        /// <summary>
        /// Parameter values pushed into each new rig's animator by Show. Set adds or overwrites
        /// entries, so a value changed from the console survives Rebuild.
        /// </summary>
        private static readonly Dictionary<string, float> _animParams = new Dictionary<string, float>
        {
            { "IsAlive", 1 }, { "IsFPV", 1 }, { "WeaponHoldType", 0 },
        };

        /// <summary>Сдвиг рук относительно родителя во время удара</summary>
        public static Vector3 Offset = new Vector3(0f, -1.7f, 0.02f);

        /// <summary>Угол обзора, под который подобран размер рук</summary>
        public static float ArmsFov = 45f;
        /// <summary>Сдвиг рук в покое</summary>
        public static Vector3 IdleOffset = new Vector3(0f, -1.55f, 0.05f);

        /// <summary>Крепить руки прямо к камере (иначе к UFPSRoot)</summary>
        public static bool ParentCamera = true;

        /// <summary>Оставлять ли на материалах рук текстуру _Albedo</summary>
        public static bool Albedo;

        /// <summary>
        /// Seconds for the swing blend in Tick to move fully between 0 and 1. At 0.02 s per frame
        /// each step is 0.02/0.12 ≈ 0.167, so a full change takes about six frames.
        /// </summary>
        public const float BlendTime = 0.12f;
        public const float SwingTime = 0.6f;

        /// <summary>Скелет в кадре и его кости</summary>
        private static GameObject _rig;
        private static SDCSUtils.TransformCatalog _bones;
        /// <summary>
        /// Records whether the player camera already drew the HoldingItem layer before Show turned
        /// it on. Hide turns the layer back off only when this is false.
        /// </summary>
        private static bool _layerWasShown;
        private static Animator Anim
        {
            // Looked up on every access. It is null whenever no rig exists, which the console
            // helpers report as no arms.
            get { return _rig != null ? _rig.GetComponent<Animator>() : null; }
        }

        /// <summary>Проставить параметр ЛЮБОГО типа по имени</summary>
        private static bool SetParam(Animator _a, string _name, float _v)
        {
            // Scans the controller's parameters for the first one with this name and sets it
            // according to its declared type. It returns false when no parameter matches, so
            // callers can report the miss.
            foreach (var p in _a.parameters)
            {
                if (p.name != _name) continue;
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: _a.SetFloat(_name, _v); break;
                    // Int truncates toward zero, so 1.9 becomes 1. Bool is true for any non-zero
                    // value. Any other type is treated as a trigger and fired whatever the value.
                    case AnimatorControllerParameterType.Int: _a.SetInteger(_name, (int)_v); break;
                    case AnimatorControllerParameterType.Bool: _a.SetBool(_name, _v != 0f); break;
                    default: _a.SetTrigger(_name); break;
                }
                return true;
            }
            return false;
        }

        /// <summary>Руки сейчас показаны</summary>
        public static bool Active { get { return _rig != null; } }

        /// <summary>Какой вид у зомби - мужской или женский (SoundAlert «femalezombie»)</summary>
        public static bool IsFemale(EntityAlive _z)
        {
            EntityClass ec;
            // A missing entity, class entry or property set counts as male, so the male archetype
            // is the fallback.
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out ec) || ec?.Properties == null) return false;
            string sa = ec.Properties.GetString("SoundAlert");
            // Case-insensitive substring match, so values such as femalezombie or Female both
            // count as female.
            return sa != null && sa.ToLowerInvariant().Contains("female");
        }

        /// <summary>
        /// Decides whether this zombie gets arms. Its class name must begin with one of the Allowed
        /// prefixes and must not contain Crawler anywhere. Unknown or unnamed classes are refused.
        /// </summary>
        public static bool Allows(EntityAlive _z)
        {
            EntityClass ec;
            if (_z == null || !EntityClass.list.TryGetValue(_z.entityClass, out ec) || ec == null || ec.entityClassName == null) return false;
            string n = ec.entityClassName;
            // The Crawler check runs first, so a crawler whose name starts with an allowed prefix
            // is still refused.
            if (n.Contains("Crawler")) return false;
            foreach (string s in Allowed) if (n.StartsWith(s)) return true;
            return false;
        }

        /// <summary>
        /// Builds the arms for the given zombie, with the archetype chosen by IsFemale. It does
        /// nothing while arms already exist, so applying new settings needs Hide first, which
        /// Rebuild does.
        /// </summary>
        public static void Show(EntityPlayerLocal _player, EntityAlive _z)
        {
            if (Active || _player == null || _z == null) return;
            Archetype a = Archetype.GetArchetype(IsFemale(_z) ? "BaseFemale" : "BaseMale");
            Transform root = _player.cameraTransform;
            if (a == null || root == null)
            {
                Debug.LogWarning("[NecromancerTome] FpArms: нет архетипа или камеры - рук не будет");
                return;
            }

            Transform mount;
            if (ParentCamera)
            {
                mount = root;
            }
            else
            {
                // Falls back to the camera itself when no UFPSRoot child is found.
                Transform inUfps = root.FindInChildren("UFPSRoot");
                mount = inUfps != null ? inUfps : root;
            }
            // SDCSUtils keeps the archetype and the asset owner in shared static fields during
            // setup. They are saved here and restored in finally, so other rig builders see their
            // earlier values even if setup throws.
            Archetype prevArch = SDCSUtils.tmpArchetype;
            SDCSUtils.AssetRefs prevOwn = SDCSUtils.tmpAssetsOwner;
            try
            {
                SDCSUtils.tmpArchetype = a;
                // setupRig assigns _rig and _bones through ref, and the asset owner can only be
                // taken once the rig exists, hence this order.
                SDCSUtils.setupRig(ref _rig, ref _bones, SDCSUtils.baseRigFPPrefab, mount, SDCSUtils.FPAnimController);
                SDCSUtils.tmpAssetsOwner = SDCSUtils.GetAssetOwnerForRig(_rig);
                SDCSUtils.setupBase(_rig, _bones, SDCSUtils.basePartsFP, true);
            }
            finally
            {
                SDCSUtils.tmpArchetype = prevArch;
                SDCSUtils.tmpAssetsOwner = prevOwn;
            }
            // The rig starts at the swing offset. Tick overwrites its position and scale on every
            // frame after this.
            _rig.transform.SetLocalPositionAndRotation(Offset, Quaternion.identity);

            // снимаем со скелета все скрипты; DestroyImmediate, чтобы ни один не успел отработать
            int u = 0;
            // Every MonoBehaviour under the rig, inactive ones included, is destroyed over two
            // passes. u counts them only for the log below.
            for (int retry = 0; retry < 2; ++retry)
            {
                foreach (var mb in _rig.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null) { UnityEngine.Object.DestroyImmediate(mb); ++u; }
            }
            // The rig is activated only after the scripts are gone, so none of them receives an
            // enable callback.
            _rig.SetActive(true);

            // скелету нужен собственный аниматор
            Animator myAnim = _rig.GetComponent<Animator>();
            if (myAnim != null)
            {
                myAnim.enabled = true;
                // AlwaysAnimate keeps the animator updating even when its renderers are culled.
                // Rebind resets it to the new hierarchy before the stored parameters are applied.
                myAnim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                myAnim.Rebind();
                foreach (var kv in _animParams) SetParam(myAnim, kv.Key, kv.Value);
            }
            Debug.Log("[NecromancerTome] FpArms: снято скриптов " + u + ", аниматор "
                + (myAnim != null ? myAnim.runtimeAnimatorController?.name : "нет"));
            _rig.name = "necroZombieArmsFP";

            // Renderers are moved to the HoldingItem layer, which the player camera is told to
            // draw further below.
            int hold = LayerMask.NameToLayer("HoldingItem");
            int tintedMats = 0;
            // тонируем материалы
            foreach (var smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                smr.gameObject.layer = hold;
                // sharedMaterials is used, so no per-renderer material instances are created. Only
                // materials with a _Tint colour are changed and counted.
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat != null && mat.HasColor("_Tint"))
                    {
                        mat.SetColor("_Tint", Tint);
                        // With Albedo false, the _Albedo texture is cleared so the material shows
                        // only the tint colour.
                        if (!Albedo && mat.HasProperty("_Albedo")) mat.SetTexture("_Albedo", null);
                        ++tintedMats;
                    }
                }
            }
            // Colliders are disabled. Hinge joints with no connected body have their objects
            // deactivated together with their children.
            foreach (var cl in _rig.GetComponentsInChildren<Collider>(true)) cl.enabled = false;
            // суставы без точки крепления выключаем
            foreach (var j in _rig.GetComponentsInChildren<HingeJoint>(true))
                if (j.connectedBody == null) j.gameObject.SetActive(false);

            // If the player camera is missing, this records false, so Hide will later switch the
            // layer off.
            _layerWasShown = _player.playerCamera != null && (_player.playerCamera.cullingMask & (1 << hold)) != 0;
            _player.ShowHoldingItemLayer(true);

            Debug.Log("[NecromancerTome] FpArms: руки " + a.Name + " для " + _z.EntityName + ", серых материалов " + tintedMats + ", родитель " + mount.name);
        }

        /// <summary>Снимок того, что сидит перед камерой - вызывается из консоли</summary>
        public static string Dump()
        {
            // Builds a console snapshot. It lists the rig's parent and offset, then for each
            // renderer its state, layer and bounds centre in Camera.main space (world space when
            // there is no main camera), then whether each camera draws HoldingItem.
            if (_rig == null) return "рук нет (вид от третьего лица или зомби не из списка)";
            Camera cam = Camera.main;
            Transform rigParent = _rig.transform.parent;
            string s = "активны " + _rig.activeInHierarchy
                + ", родитель " + (rigParent != null ? rigParent.name + (rigParent.gameObject.activeInHierarchy ? "" : " (ВЫКЛЮЧЕН)") : "нет")
                + ", сдвиг " + _rig.transform.localPosition.ToString("F2");
            foreach (SkinnedMeshRenderer smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Vector3 c = cam != null ? cam.transform.InverseTransformPoint(smr.bounds.center) : smr.bounds.center;
                s += "\n  " + smr.name + ": вкл " + smr.enabled + "/" + smr.gameObject.activeInHierarchy
                    + ", виден " + smr.isVisible + ", слой " + LayerMask.LayerToName(smr.gameObject.layer)
                    + ", центр от камеры " + c.ToString("F2") + ", размер " + smr.bounds.size.ToString("F2");
            }
            foreach (Camera c in Camera.allCameras)
                s += "\n  камера " + c.name + (c == cam ? " (main)" : "") + ": слой HoldingItem "
                    + ((c.cullingMask & (1 << LayerMask.NameToLayer("HoldingItem"))) != 0 ? "рисует" : "нет")
                    + ", near " + c.nearClipPlane.ToString("F3");
            return s;
        }

        /// <summary>
        /// Sets one animator parameter on the current arms. The value is stored for future rigs
        /// only after it was found and set, so a misspelt name is not remembered.
        /// </summary>
        public static string Set(string _name, float _v)
        {
            Animator a = Anim;
            if (a == null) return "рук нет";
            if (!SetParam(a, _name, _v)) return "нет параметра " + _name;
            _animParams[_name] = _v;   // следующая рука получит то же значение
            return _name + " = " + _v.ToString(CultureInfo.InvariantCulture);
        }

        public static void Punch()
        {
            Animator a = Anim;
            // Does nothing when there are no arms or the trigger name is empty.
            if (a != null && !string.IsNullOrEmpty(PunchTrigger)) a.SetTrigger(PunchTrigger);
        }

        private static bool _inAttack;
        private static float _impactAt;        // момент удара - из RaycastTime состояния атаки
        /// <summary>
        /// Swing blend from 0 (idle) to 1 (attack pose). Tick moves it and reads it to scale and
        /// place the arms.
        /// </summary>
        private static float _blend;

        /// <summary>Начало взмаха: запоминаем момент удара</summary>
        public static void OnSwingEnter(float _raycastTime)
        {
            _inAttack = true;
            // The impact time is at least 0.01 s ahead, so a RaycastTime of 0 or less still fires
            // on a later Tick. For example, at time 10 with RaycastTime 0.3 the impact is due at
            // 10.3.
            _impactAt = Time.time + Mathf.Max(0.01f, _raycastTime);
        }

        public static void OnSwingExit()
        {
            _inAttack = false;
        }

        /// <summary>Атака закончилась - принудительное попадание больше не нужно</summary>
        public static void OnZombieHit()
        {
            // Called from the melee hold-update patch once a possessed attack has ended.
            Possession.ForceImpact = false;
        }

        /// <summary>Каждый кадр: момент удара и сдвиг рук</summary>
        public static void Tick(Camera _cam)
        {
            if (_rig == null) return;
            // Fires Possession.FpImpact once per swing. Zero means no impact is pending, and Hide
            // also sets it to zero.
            if (_impactAt > 0f && Time.time >= _impactAt)
            {
                _impactAt = 0f;
                Possession.FpImpact();
            }
            // подгонка размера рук под текущий угол обзора
            float arms = 1f;
            // Ratio of half-angle tangents. A camera FOV of 90 with ArmsFov 45 gives 1 / 0.414 ≈
            // 2.41, and equal FOVs give 1. Without a camera, or with ArmsFov at 1 or below, the
            // arms keep size 1.
            if (_cam != null && ArmsFov > 1f) arms = Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                / Mathf.Tan(ArmsFov * 0.5f * Mathf.Deg2Rad);
            _blend = Mathf.MoveTowards(_blend, _inAttack ? 1f : 0f, Time.deltaTime / BlendTime);
            // Scale along x and y goes from 1 at rest to the FOV ratio during a swing, while z
            // stays 1.
            float baseArms = Mathf.Lerp(1f, arms, _blend);
            _rig.transform.localScale = new Vector3(baseArms, baseArms, 1f);
            // Position blends from IdleOffset to Offset, with x and y scaled by the ratio. At FOV
            // 45 and blend 1 this is (0, -1.7, 0.02); at blend 0.5 it is (0, -1.625, 0.035).
            _rig.transform.localPosition = Vector3.Lerp(
                IdleOffset,
                new Vector3(Offset.x * arms, Offset.y * arms, Offset.z),
                _blend);
        }

        /// <summary>Сработать триггер аниматора по имени</summary>
        public static string Trigger(string _name)
        {
            Animator a = Anim;
            if (a == null) return "рук нет";
            // Fires the trigger without checking that the controller has it.
            a.SetTrigger(_name);
            return "триггер " + _name;
        }

        /// <summary>Что живёт в аниматоре рук - слои, клипы и параметры</summary>
        public static string DumpAnim()
        {
            Animator a = Anim;
            if (a == null) return "рук нет";
            // Lists each layer with its name, weight and current clips with their weights, then
            // every parameter with its value. Triggers show only the word trigger.
            string s = "аниматор вкл " + a.enabled + ", контроллер " + a.runtimeAnimatorController?.name + ", слоёв " + a.layerCount;
            for (int i = 0; i < a.layerCount; ++i)
            {
                string cl = "";
                foreach (AnimatorClipInfo ci in a.GetCurrentAnimatorClipInfo(i)) cl += " " + ci.clip?.name + "(" + ci.weight.ToString("F2") + ")";
                s += "\n  слой " + i + " " + a.GetLayerName(i) + " вес " + a.GetLayerWeight(i).ToString("F2") + ":" + cl;
            }
            foreach (var p in a.parameters)
            {
                string v = p.type == AnimatorControllerParameterType.Float ? a.GetFloat(p.name).ToString("F2", CultureInfo.InvariantCulture)
                    : p.type == AnimatorControllerParameterType.Int ? a.GetInteger(p.name).ToString()
                    : p.type == AnimatorControllerParameterType.Bool ? a.GetBool(p.name).ToString() : "trigger";
                s += "\n  " + p.name + " = " + v;
            }
            return s;
        }

        /// <summary>Свойства всех материалов рук</summary>
        public static string DumpMat()
        {
            // Lists every shader property of every material on the arms: colours, texture names
            // (or -), and every other kind read through GetFloat.
            if (_rig == null) return "рук нет";
            string s = "";
            foreach (SkinnedMeshRenderer smr in _rig.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null) continue;
                    s += "\n  " + smr.name + " / " + mat.name + " / " + mat.shader.name + ":";
                    for (int i = 0; i < mat.shader.GetPropertyCount(); ++i)
                    {
                        UnityEngine.Rendering.ShaderPropertyType t = mat.shader.GetPropertyType(i);
                        string n = mat.shader.GetPropertyName(i);
                        if (t == UnityEngine.Rendering.ShaderPropertyType.Color) s += " " + n + "=" + mat.GetColor(n);
                        else if (t == UnityEngine.Rendering.ShaderPropertyType.Texture) s += " " + n + "[" + (mat.GetTexture(n) != null ? mat.GetTexture(n).name : "-") + "]";
                        else s += " " + n + "=" + mat.GetFloat(n).ToString("F2", CultureInfo.InvariantCulture);
                    }
                }
            return s;
        }

        /// <summary>После смены настроек: пересоздаём руки для текущего зомби</summary>
        public static void Rebuild()
        {
            // Acts only while arms exist and a possession with a body is active. Hide runs before
            // Show because Show ignores calls while arms are shown.
            if (_rig == null || !Possession.Active || Possession.Body == null) return;
            EntityPlayerLocal p = Possession.Player;
            Hide(p);
            Show(p, Possession.Body);
        }

        /// <summary>Убрать руки и вернуть слой HoldingItem, как был</summary>
        public static void Hide(EntityPlayerLocal _player)
        {
            if (_rig == null) return;
            // Turns the HoldingItem layer off only if Show found it off.
            if (!_layerWasShown) _player?.ShowHoldingItemLayer(false);
            SDCSUtils.UnloadViz(_rig);
            _rig = null;
            _bones = null;
            // Clears the pending impact and the swing flag, so the next rig starts idle.
            _impactAt = 0f; _inAttack = false;
            Debug.Log("[NecromancerTome] FpArms: руки убраны");
        }
    }
}
