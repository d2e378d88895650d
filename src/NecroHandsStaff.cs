/*
 * bare-hand gestures for the local first-person player: a radial menu on the hand picks a gesture,
 * and the hand's attack then scares off or possesses the zombie closest to the crosshair. The
 * gesture is kept in shared static state (Hold, a per-frame target cache and a pending pif-paf
 * shot). HandPoseDriver.LateUpdate calls HandHolds.Update and then HandPose.Apply each frame, so
 * pose changes and delayed shots are resolved before bones are written over the animation; nothing
 * runs per frame until HandPose.Init has created the driver object. Harmony patches add the radial
 * entries, replace the melee swing with Cast, and tint the crosshair red when the gesture has a
 * valid target. A console command writes the first-person rig's bone tree and animator state to
 * the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>hand gestures for the bare hand: deny scares the aimed zombie off, pif-paf possesses it</summary>
    public static class HandHolds
    {
        /// <summary>
        /// IsHand compares against this exact name, so any other item, or none, keeps every gesture
        /// off
        /// </summary>
        public const string HandItem = "meleeHandPlayer";
        /// <summary>
        /// these values are also the radial entry and command indices, and OnRadialCommand only
        /// accepts 0 to 2
        /// </summary>
        public const int None = 0;
        public const int Deny = 1;
        public const int PifPaf = 2;
        /// <summary>
        /// FindTarget skips zombies farther than this from the eye to their chest; both gestures
        /// use it
        /// </summary>
        public const float DenyRange = 25f;
        /// <summary>
        /// FindTarget also starts its best angle here, so a zombie at 12 degrees or more off the
        /// view axis never qualifies
        /// </summary>
        public const float DenyConeDeg = 12f;
        /// <summary>
        /// these three are handed to ScareFrom unchanged, which decides how they are used
        /// </summary>
        public const float DenyFarDistance = 40f;
        public const float DenyMaxSeconds = 25f;
        public const float DenySpeed = 2.2f;
        /// <summary>
        /// seconds between casts; both gestures share the one timer in _nextCast
        /// </summary>
        public const float Cooldown = 0.6f;
        public const string DenySound = "snakeattack";
        public const string PifPafFailSound = "glassdestroy";
        public const string PifPafPossessSound = "lockpick_success";

        /// <summary>
        /// the gesture picked in the radial; it survives item switches, but Current reports None
        /// unless the hand is held
        /// </summary>
        public static int Hold;
        static float _nextCast;
        /// <summary>
        /// victim captured at cast time, resolved by PifPafShot when Time.time reaches _pifPafAt;
        /// -1 there means no shot is pending
        /// </summary>
        static EntityAlive _pifPafVictim;
        static EntityAlive _target;
        /// <summary>
        /// the gesture whose pose was last applied; starting at -1 makes the first Update apply
        /// something, since Current never returns -1
        /// </summary>
        static int _applied = -1;
        /// <summary>
        /// entity id of the primary player last seen, -1 for none; any change, including to or from
        /// no player, resets all gesture state
        /// </summary>
        static int _playerId = -1;
        static float _pifPafAt = -1f;
        static readonly FastTags<TagGroup.Global> ZombieTag = FastTags<TagGroup.Global>.Parse("zombie");
        static readonly FastTags<TagGroup.Global> FlyerTag = FastTags<TagGroup.Global>.Parse("vulture");
        /// <summary>
        /// Time.frameCount at which _target was last computed
        /// </summary>
        static int _targetFrame = -1;

        public static bool IsHand(ItemClass _item)
        {
            return _item != null && _item.Name == HandItem;
        }

        /// <summary>
        /// effective gesture: Hold only while the hand is held, the player is alive and none of
        /// snake mode, mind palace or possession is active. The null checks come first, so a
        /// missing player or buffs returns None
        /// </summary>
        public static int Current(EntityPlayerLocal _player)
        {
            if (_player == null || _player.Buffs == null || !IsHand(_player.inventory?.holdingItem)
                || SnakeMode.Active || MindPalace.Active || Possession.Active || _player.IsDead())
            {
                return None;
            }
            return Hold;
        }

        /// <summary>
        /// the player-change branch returns early, so after a reset the pose is only rebuilt on a
        /// later frame once Hold is picked again
        /// </summary>
        public static void Update()
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            int playerId = player != null ? player.entityId : -1;
            if (playerId != _playerId)
            {
                _playerId = playerId;
                Hold = None;
                _applied = None;
                _target = null;
                _targetFrame = -1;
                _pifPafVictim = null;
                _pifPafAt = -1f;
                HandPose.ResetAll();
                return;
            }
            // the pending shot fires on the first frame at or after its time; a player change
            // clears it in the branch above before it can fire
            if (_pifPafAt >= 0f && Time.time >= _pifPafAt)
            {
                PifPafShot(player);
            }
            int hold = Current(player);
            // presets clear and rebuild the override dictionaries, so they only run when the
            // gesture changes; Apply reapplies the stored pose every frame anyway
            if (hold == _applied)
            {
                return;
            }
            _applied = hold;
            if (hold == Deny)
            {
                HandPose.PresetDeny();
                return;
            }
            if (hold == PifPaf)
            {
                HandPose.PresetPifPaf();
                return;
            }
            // the override dictionaries keep their contents, but Apply ignores them while Enabled
            // is false and releases any frozen bones
            HandPose.Enabled = false;
        }

        /// <summary>
        /// the pending state is cleared first, so each shot resolves once. The gesture is checked
        /// again because the player may have dropped the hand or switched gesture during the delay.
        /// Possession is tried only on a living victim that CanPossess allows; otherwise the fail
        /// sound plays
        /// </summary>
        static void PifPafShot(EntityPlayerLocal _player)
        {
            EntityAlive victim = _pifPafVictim;
            _pifPafVictim = null;
            _pifPafAt = -1f;
            if (Current(_player) != PifPaf)
            {
                return;
            }
            if (victim != null && !victim.IsDead() && Possession.CanPossess(victim) && Possession.Enter(_player, victim))
            {
                _player.PlayOneShot(PifPafPossessSound, false, false, false, null, 1f);
                return;
            }
            _player.PlayOneShot(PifPafFailSound, false, false, false, null, 1f);
            Debug.Log("[NecromancerTome] HandHolds: пиф-паф - " + (victim == null ? "в прицеле нет зомби" : victim.EntityName + " не гуманоид"));
        }

        /// <summary>
        /// indices outside 0 to 2 are ignored and leave Hold unchanged
        /// </summary>
        public static void OnRadialCommand(XUiC_Radial _sender, int _commandIndex, XUiC_Radial.RadialContextAbs _context)
        {
            if (_commandIndex >= None && _commandIndex <= PifPaf)
            {
                Hold = _commandIndex;
            }
        }

        /// <summary>
        /// the cooldown is checked before anything else, so a blocked cast plays no jab or sound.
        /// Pif-paf takes the target now and resolves it 0.125 s later in Update through PifPafShot.
        /// Deny plays its jab and sound on every world, but stops for the blood tide hint or on a
        /// remote world before any zombie AI is changed
        /// </summary>
        public static void Cast(EntityPlayerLocal _player, int _hold)
        {
            if (Time.time < _nextCast)
            {
                return;
            }
            _nextCast = Time.time + Cooldown;
            if (_hold == PifPaf)
            {
                HandPose.Jab();
                _pifPafVictim = Target(_player);
                _pifPafAt = Time.time + 0.125f;
                return;
            }
            HandPose.Jab();
            _player.PlayOneShot(DenySound, false, false, false, null, 1f);
            World world = _player.world;
            if (SnakeMode.IsBloodTide())
            {
                SnakeMode.BloodTideHint(_player);
                return;
            }
            if (world.IsRemote())
            {
                return;
            }
            EntityAlive target = Target(_player);
            if (target != null)
            {
                // vultures are not scared away; they only drop the player as a target
                if (target.HasAnyTags(FlyerTag))
                {
                    NecroFleeSnakeTask.ForgetNow(target, _player);
                    Debug.Log("[NecromancerTome] HandHolds: стервятник " + target.entityId + " отрицание - потерял цель");
                    return;
                }
                NecroFleeSnakeTask.ScareFrom(target, _player, DenyMaxSeconds, DenySpeed, DenyFarDistance);
            }
        }

        public static bool IsZombie(EntityAlive _e)
        {
            return _e != null && _e.HasAnyTags(ZombieTag);
        }

        /// <summary>the zombie under the crosshair, looked up once per frame</summary>
        public static EntityAlive Target(EntityPlayerLocal _player)
        {
            // the scan is cached per Time.frameCount, so the crosshair prefix, a cast and a
            // pif-paf capture in the same frame share one result and one set of raycasts
            if (_targetFrame != Time.frameCount)
            {
                _targetFrame = Time.frameCount;
                _target = FindTarget(_player.world, _player);
            }
            return _target;
        }

        /// <summary>
        /// the eye and target are in world coordinates with Origin.position added, so the ray start
        /// is shifted back into Unity space. The ray stops 0.3 short so a hit right at the target
        /// point does not count, and trigger colliders are ignored. Returns true when no WallMask
        /// collider is hit
        /// </summary>
        static bool Visible(Vector3 _eye, Vector3 _to)
        {
            Vector3 delta = _to - _eye;
            return !Physics.Raycast(_eye - Origin.position, delta.normalized, delta.magnitude - 0.3f, SnakeControl.WallMask, QueryTriggerInteraction.Ignore);
        }

        static EntityAlive FindTarget(World _world, EntityPlayerLocal _player)
        {
            Transform cam = _player.cameraTransform;
            if (cam == null)
            {
                return null;
            }
            // adding Origin.position turns the camera position into the world coordinates that
            // getChestPosition uses
            Vector3 eye = cam.position + Origin.position;
            Vector3 forward = cam.forward;
            EntityAlive best = null;
            float bestAngle = DenyConeDeg;
            // the smallest angle wins and distance only filters. Example: A at 10 m and 8 degrees,
            // B at 20 m and 3 degrees, both visible, gives B. On equal angles the earlier entity
            // stays, because the test is strict
            for (int i = 0; i < _world.EntityAlives.Count; i++)
            {
                EntityAlive entity = _world.EntityAlives[i];
                if (entity == null || entity.IsDead() || !IsZombie(entity))
                {
                    continue;
                }
                Vector3 toChest = entity.getChestPosition() - eye;
                float distance = toChest.magnitude;
                // the 0.1 lower bound skips a near-zero vector, whose angle would mean nothing
                if (distance > DenyRange || distance < 0.1f)
                {
                    continue;
                }
                float angle = Vector3.Angle(forward, toChest);
                // the raycast only runs for zombies that beat the current best angle, which keeps
                // the number of raycasts down
                if (angle < bestAngle && Visible(eye, entity.getChestPosition()))
                {
                    bestAngle = angle;
                    best = entity;
                }
            }
            return best;
        }
    }

    [HarmonyPatch(typeof(ItemAction), "HasRadial")]
    public static class Patch_ItemAction_HasRadial_HandHolds
    {
        /// <summary>
        /// turns a missing radial on for the bare hand, except in snake mode or mind palace; it
        /// never turns an existing radial off
        /// </summary>
        public static void Postfix(ItemAction __instance, ref bool __result)
        {
            if (!__result && !SnakeMode.Active && !MindPalace.Active && HandHolds.IsHand(__instance.item))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemAction), "SetupRadial")]
    public static class Patch_ItemAction_SetupRadial_HandHolds
    {
        /// <summary>
        /// for the hand, builds three entries whose command indices equal the gesture constants,
        /// marks the current gesture as selected, wires OnRadialCommand, and returns false so the
        /// original setup is skipped. Every other item runs the original untouched
        /// </summary>
        public static bool Prefix(ItemAction __instance, XUiC_Radial _xuiRadialWindow, EntityPlayerLocal _epl)
        {
            if (!HandHolds.IsHand(__instance.item))
            {
                return true;
            }
            int hold = HandHolds.Hold;
            _xuiRadialWindow.ResetRadialEntries();
            _xuiRadialWindow.CreateRadialEntry(HandHolds.None, "ui_game_symbol_hand", "UIAtlas", "", Localization.Get("necroHoldNone", false, null), hold == HandHolds.None);
            _xuiRadialWindow.CreateRadialEntry(HandHolds.Deny, "ui_game_symbol_run", "UIAtlas", "", Localization.Get("necroHoldDeny", false, null), hold == HandHolds.Deny);
            _xuiRadialWindow.CreateRadialEntry(HandHolds.PifPaf, "ui_game_symbol_pistol", "UIAtlas", "", Localization.Get("necroHoldPifPaf", false, null), hold == HandHolds.PifPaf);
            _xuiRadialWindow.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(_epl.playerInput.Reload), HandHolds.OnRadialCommand, null, hold, false, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemActionDynamicMelee), "ExecuteAction")]
    public static class Patch_ItemActionDynamicMelee_ExecuteAction_HandHolds
    {
        /// <summary>
        /// only the local player is handled. While a gesture is active with the hand, the original
        /// melee action is suppressed on both press and release, and Cast runs only on the press of
        /// action index 0
        /// </summary>
        public static bool Prefix(ItemActionData _actionData, bool _bReleased)
        {
            EntityPlayerLocal player = _actionData?.invData?.holdingEntity as EntityPlayerLocal;
            if ((object)player == null)
            {
                return true;
            }
            int hold = HandHolds.Current(player);
            if (hold == HandHolds.None || !HandHolds.IsHand(_actionData.invData.item))
            {
                return true;
            }
            if (!_bReleased && _actionData.indexInEntityOfAction == 0)
            {
                HandHolds.Cast(player, hold);
            }
            return false;
        }
    }

    // the crosshair turns red while a gesture has a valid target
    [HarmonyPatch(typeof(EntityPlayerLocal), "guiDrawCrosshair")]
    public static class Patch_EntityPlayerLocal_guiDrawCrosshair_HandHolds
    {
        static readonly Color Red = new Color(1f, 0.15f, 0.1f);

        /// <summary>
        /// swaps red into the shared crosshairColors slot the player chose, for the duration of the
        /// draw, and keeps the old colour in __state for Postfix. Deny needs any target, pif-paf
        /// needs one CanPossess accepts, and nothing is swapped while possessing
        /// </summary>
        public static void Prefix(EntityPlayerLocal __instance, out Color? __state)
        {
            __state = null;
            if (Possession.Active)
            {
                return;
            }
            int hold = HandHolds.Current(__instance);
            EntityAlive target = hold == HandHolds.None ? null : HandHolds.Target(__instance);
            if (target == null || hold == HandHolds.PifPaf && !Possession.CanPossess(target))
            {
                return;
            }
            // an out-of-range preference falls back to slot 0; Postfix computes the same index, so
            // it restores the slot that was changed
            int index = GamePrefs.GetInt(EnumGamePrefs.OptionsUiCrosshairColor);
            if (index < 0 || index >= EntityPlayerLocal.crosshairColors.Count)
            {
                index = 0;
            }
            __state = EntityPlayerLocal.crosshairColors[index];
            EntityPlayerLocal.crosshairColors[index] = Red;
        }

        /// <summary>
        /// a null state means Prefix swapped nothing, so there is nothing to restore
        /// </summary>
        public static void Postfix(Color? __state)
        {
            if (!__state.HasValue)
            {
                return;
            }
            int index = GamePrefs.GetInt(EnumGamePrefs.OptionsUiCrosshairColor);
            if (index < 0 || index >= EntityPlayerLocal.crosshairColors.Count)
            {
                index = 0;
            }
            EntityPlayerLocal.crosshairColors[index] = __state.Value;
        }
    }

    /// <summary>
    /// Preserve keeps Unity's code stripping from removing this class, which is only reached by
    /// reflection
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroBones : ConsoleCmdAbstract
    {
        const string Tag = "[NecromancerTome] necrobones: ";

        public override string[] getCommands()
        {
            return new[] { "necrobones" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: дерево костей рук от первого лица и параметры аниматора - в лог";
        }

        /// <summary>
        /// the full output goes to the Unity log: held item and view mode, the rig path, an
        /// indented bone tree, animator parameters and the current clips per layer. The console
        /// only gets the bone count and a pointer to the log
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            EntityPlayerLocal player = GameManager.Instance.World?.GetPrimaryPlayer();
            if (player == null)
            {
                return;
            }
            EModelSDCS model = player.emodel as EModelSDCS;
            if ((object)model == null || model.baseRigFP == null)
            {
                SingletonMonoBehaviour<SdtdConsole>.Instance.Output("риг рук от первого лица не найден (EModelSDCS.baseRigFP)");
                return;
            }
            Transform rig = model.baseRigFP.transform;
            ItemClass item = player.inventory?.holdingItem;
            string held = item == null ? "ничего" : item.GetItemName() + ", HoldType " + item.HoldType.Value;
            Debug.Log(Tag + "в руке " + held + ", вид от первого лица " + model.IsFPV);
            Debug.Log(Tag + "путь рига: " + PathOf(rig));
            int count = 0;
            StringBuilder sb = new StringBuilder();
            Dump(rig, 0, sb, ref count);
            // the tree is built in one buffer and then split, so each bone becomes its own tagged
            // log line; the empty piece after the final newline is skipped
            foreach (string line in sb.ToString().Split('\n', StringSplitOptions.None))
            {
                if (line.Length > 0)
                {
                    Debug.Log(Tag + line);
                }
            }
            // inactive children are searched for an Animator first, then the rig's parents
            Animator animator = rig.GetComponentInChildren<Animator>(true) ?? rig.GetComponentInParent<Animator>();
            if (animator != null)
            {
                Debug.Log(Tag + "аниматор на " + animator.name + ", контроллер "
                    + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "нет"));
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    // triggers have no readable value, so they print as the word trigger
                    string value = parameter.type == AnimatorControllerParameterType.Float ? animator.GetFloat(parameter.nameHash).ToString("0.###")
                        : parameter.type == AnimatorControllerParameterType.Int ? animator.GetInteger(parameter.nameHash).ToString()
                        : parameter.type == AnimatorControllerParameterType.Bool ? animator.GetBool(parameter.nameHash).ToString()
                        : "trigger";
                    Debug.Log(Tag + "  параметр " + parameter.name + " (" + parameter.type + ") = " + value);
                }
                for (int layer = 0; layer < animator.layerCount; layer++)
                {
                    string clips = "";
                    foreach (AnimatorClipInfo info in animator.GetCurrentAnimatorClipInfo(layer))
                    {
                        // clips are joined with their blend weights, e.g. two clips at 0.75 and
                        // 0.25 give "A x0.75, B x0.25"
                        clips = clips + (clips.Length > 0 ? ", " : "") + (info.clip != null ? info.clip.name : "?") + " x" + info.weight.ToString("0.##");
                    }
                    Debug.Log(Tag + "  слой " + layer + " " + animator.GetLayerName(layer) + " вес " + animator.GetLayerWeight(layer).ToString("0.##") + ": " + clips);
                }
            }
            else
            {
                Debug.Log(Tag + "аниматор не найден");
            }
            SingletonMonoBehaviour<SdtdConsole>.Instance.Output("костей рук: " + count + " - дерево и параметры аниматора в логе (строки necrobones)");
        }

        /// <summary>
        /// depth-first and parent first: each transform, the root included, adds one to _count and
        /// one line indented two spaces per depth level, with rotation to one decimal and position
        /// to three
        /// </summary>
        static void Dump(Transform _t, int _depth, StringBuilder _sb, ref int _count)
        {
            _count++;
            Vector3 rotation = _t.localEulerAngles;
            Vector3 position = _t.localPosition;
            _sb.Append(new string(' ', _depth * 2)).Append(_t.name).Append(_t.gameObject.activeSelf ? "" : " [выкл]")
                .Append("  пов. ").Append(rotation.x.ToString("0.#")).Append(' ').Append(rotation.y.ToString("0.#")).Append(' ').Append(rotation.z.ToString("0.#"))
                .Append("  поз. ").Append(position.x.ToString("0.###")).Append(' ').Append(position.y.ToString("0.###")).Append(' ').Append(position.z.ToString("0.###"))
                .Append('\n');
            for (int i = 0; i < _t.childCount; i++)
            {
                Dump(_t.GetChild(i), _depth + 1, _sb, ref _count);
            }
        }

        /// <summary>
        /// prepends each parent's name up to the scene root, e.g. C under B under A gives "A/B/C"
        /// </summary>
        static string PathOf(Transform _t)
        {
            string path = _t.name;
            for (Transform parent = _t.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            return path;
        }
    }

    /// <summary>first-person hand poses: per-bone rotation overrides, camera-relative overrides and a short jab</summary>
    public static class HandPose
    {
        /// <summary>
        /// while false, Apply only releases frozen bones and writes nothing
        /// </summary>
        public static bool Enabled;
        /// <summary>
        /// the rig whose bones are cached in _bones; a different rig object triggers a rebuild
        /// </summary>
        static GameObject _rig;
        static GameObject _host;
        /// <summary>
        /// the rig the frozen snapshot belongs to
        /// </summary>
        static GameObject _frozenRig;
        public const float JabTime = 0.25f;
        /// <summary>
        /// fraction of the full swing toward the view axis reached at the peak of a jab
        /// </summary>
        public const float JabAmount = 0.35f;

        /// <summary>
        /// bone name to local Euler angles, written to localRotation every frame
        /// </summary>
        public static readonly Dictionary<string, Vector3> Overrides = new Dictionary<string, Vector3>();
        static readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        /// <summary>
        /// bone name to a rotation relative to the camera; the bone's world rotation becomes
        /// cam.rotation times this value
        /// </summary>
        public static readonly Dictionary<string, Quaternion> CamOverrides = new Dictionary<string, Quaternion>();
        public static bool Freeze = true;
        /// <summary>
        /// _frozen, _frozenPos and _frozenRot are parallel lists indexed together
        /// </summary>
        static readonly List<Transform> _frozen = new List<Transform>();
        static readonly List<Vector3> _frozenPos = new List<Vector3>();
        static readonly List<Quaternion> _frozenRot = new List<Quaternion>();
        static readonly int ItemActionIndexHash = Animator.StringToHash("ItemActionIndex");
        static float _jabStart = -1f;
        static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };

        /// <summary>
        /// safe to call more than once; the host object survives scene loads and carries the
        /// per-frame driver
        /// </summary>
        public static void Init()
        {
            if (_host != null)
            {
                return;
            }
            _host = new GameObject("NecroHandPose");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<HandPoseDriver>();
        }

        /// <summary>
        /// on a duplicate name the first transform that GetComponentsInChildren returns wins. If a
        /// cached bone was destroyed, _rig is cleared so the next call rebuilds the cache, while
        /// this call returns the destroyed reference, which Unity compares equal to null. An
        /// unknown name returns null
        /// </summary>
        public static Transform Bone(string _name)
        {
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            GameObject rig = ((object)player == null ? null : player.emodel as EModelSDCS)?.baseRigFP;
            if (rig == null)
            {
                return null;
            }
            if (rig != _rig)
            {
                _rig = rig;
                _bones.Clear();
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                {
                    if (!_bones.ContainsKey(t.name))
                    {
                        _bones[t.name] = t;
                    }
                }
            }
            if (_bones.TryGetValue(_name, out Transform bone) && bone == null)
            {
                _rig = null;
            }
            return bone;
        }

        public static Transform Camera()
        {
            return GameManager.Instance?.World?.GetPrimaryPlayer()?.cameraTransform;
        }

        /// <summary>
        /// drops every pose, jab, snapshot and bone cache, so a new player starts with an unposed
        /// hand
        /// </summary>
        public static void ResetAll()
        {
            Enabled = false;
            Overrides.Clear();
            CamOverrides.Clear();
            _jabStart = -1f;
            Unfreeze();
            _bones.Clear();
            _rig = null;
        }

        /// <summary>
        /// only forgets the snapshot; bones go back to the animator's pose on its next update
        /// because nothing restores them
        /// </summary>
        public static void Unfreeze()
        {
            _frozen.Clear();
            _frozenPos.Clear();
            _frozenRot.Clear();
            _frozenRig = null;
        }

        // holds the whole rig in the pose it had when the gesture took over, so the idle animation does not move it
        static void FreezeBones()
        {
            Transform hips = Bone("Hips");
            if (hips == null)
            {
                return;
            }
            if (_frozenRig != _rig || _frozen.Count == 0 || _frozen[0] == null)
            {
                Unfreeze();
                Animator animator = _rig.GetComponent<Animator>();
                if (animator != null && (animator.GetInteger(ItemActionIndexHash) != -1 || animator.IsInTransition(0)))
                {
                    return;
                }
                foreach (Transform t in hips.GetComponentsInChildren<Transform>(true))
                {
                    _frozen.Add(t);
                    _frozenPos.Add(t.localPosition);
                    _frozenRot.Add(t.localRotation);
                }
                _frozenRig = _rig;
                Debug.Log("[NecromancerTome] HandPose: заморожено костей " + _frozen.Count);
                return;
            }
            for (int i = 0; i < _frozen.Count; i++)
            {
                Transform t = _frozen[i];
                if (t != null)
                {
                    t.localPosition = _frozenPos[i];
                    t.localRotation = _frozenRot[i];
                }
            }
        }

        public static void Apply()
        {
            // empty dictionaries count as off, just like Enabled being false
            if (!Enabled || Overrides.Count == 0 && CamOverrides.Count == 0)
            {
                if (_frozen.Count > 0)
                {
                    Unfreeze();
                }
                return;
            }
            // the snapshot is written first, so the overrides below win over it
            if (Freeze)
            {
                FreezeBones();
            }
            foreach (KeyValuePair<string, Vector3> entry in Overrides)
            {
                Transform bone = Bone(entry.Key);
                if (bone != null)
                {
                    bone.localRotation = Quaternion.Euler(entry.Value);
                }
            }
            // the camera is only looked up when a camera-relative bone or a running jab needs it
            Transform cam = CamOverrides.Count > 0 || _jabStart >= 0f ? Camera() : null;
            // the jab runs before the camera-relative bones, and those set world rotation, so a
            // camera-relative hand keeps its orientation while the arm swings
            ApplyJab(cam);
            if (cam != null)
            {
                foreach (KeyValuePair<string, Quaternion> entry in CamOverrides)
                {
                    Transform bone = Bone(entry.Key);
                    if (bone != null)
                    {
                        bone.rotation = cam.rotation * entry.Value;
                    }
                }
            }
        }

        /// <summary>
        /// a jab during a running jab restarts the swing from zero
        /// </summary>
        public static void Jab()
        {
            _jabStart = Time.time;
        }

        // swings the right arm toward the view axis and back over JabTime
        static void ApplyJab(Transform _cam)
        {
            if (_jabStart < 0f)
            {
                return;
            }
            float progress = (Time.time - _jabStart) / JabTime;
            if (progress >= 1f)
            {
                _jabStart = -1f;
                return;
            }
            Transform arm = Bone("RightArm");
            Transform hand = Bone("RightHand");
            if (_cam == null || arm == null || hand == null)
            {
                return;
            }
            Vector3 armToHand = hand.position - arm.position;
            // the point on the camera's forward line level with the hand; the swing turns the
            // arm-to-hand direction toward it
            Vector3 onAxis = _cam.position + _cam.forward * Vector3.Dot(hand.position - _cam.position, _cam.forward);
            Quaternion toAxis = Quaternion.FromToRotation(armToHand, onAxis - arm.position);
            // the partial rotation is premultiplied, so it is applied in world space on top of the
            // arm's current rotation
            arm.rotation = Quaternion.Slerp(Quaternion.identity, toAxis, Mathf.Sin(progress * Mathf.PI) * JabAmount) * arm.rotation;
        }

        /// <summary>
        /// starts from a palm whose forward points along the camera's right and whose up points
        /// along its forward. It then applies tilt about z, back about x and turn about y, in that
        /// order, all about camera-local axes
        /// </summary>
        public static Quaternion PalmToCamera(float _tilt, float _back, float _turn)
        {
            Quaternion palm = Quaternion.LookRotation(Vector3.right, Vector3.forward);
            return Quaternion.AngleAxis(_turn, Vector3.up) * Quaternion.AngleAxis(_back, Vector3.right) * Quaternion.AngleAxis(_tilt, Vector3.forward) * palm;
        }

        /// <summary>
        /// writes all three joints of the four fingers on one side. Curl goes on z for every joint;
        /// spread goes on y only for the first joint, scaled by finger, e.g. spread 12 gives index
        /// 12, middle 4, ring -4, pinky -12. The thumb is not touched
        /// </summary>
        public static void SetFingers(string _side, float _curl, float _spread)
        {
            float[] spreadSign = { 1f, 1f / 3f, -1f / 3f, -1f };
            for (int finger = 0; finger < Fingers.Length; finger++)
            {
                for (int joint = 1; joint <= 3; joint++)
                {
                    Overrides[_side + "Hand" + Fingers[finger] + joint] = new Vector3(0f, joint == 1 ? _spread * spreadSign[finger] : 0f, _curl);
                }
            }
        }

        /// <summary>
        /// clears Overrides only; CamOverrides and the frozen snapshot stay as they are
        /// </summary>
        public static void PresetOpen()
        {
            Overrides.Clear();
            Overrides["RightArm"] = new Vector3(330.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"] = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"] = new Vector3(0f, 88.4f, 0f);
            Overrides["RightHand"] = new Vector3(13.3f, 325.8f, 7.7f);
            SetFingers("Right", 3f, 0f);
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 40.6f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 0f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 0f);
            Enabled = true;
        }

        static void LeftArmDown()
        {
            Overrides["LeftArm"] = new Vector3(30f, 13.6f, 57.3f);
        }

        /// <summary>
        /// SetFingers spreads all four fingers, then middle and ring are overwritten with a strong
        /// curl, so index and pinky stay extended. Unfreeze makes the next Apply take a fresh
        /// snapshot
        /// </summary>
        public static void PresetDeny()
        {
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightArm"] = new Vector3(345.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"] = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"] = new Vector3(0f, 88.4f, 0f);
            Overrides["RightHand"] = new Vector3(45f, 0f, 0f);
            SetFingers("Right", 3f, 12f);
            for (int joint = 1; joint <= 3; joint++)
            {
                float curl = joint == 3 ? 55f : 80f;
                Overrides["RightHandMiddle" + joint] = new Vector3(0f, 0f, curl);
                Overrides["RightHandRing" + joint] = new Vector3(0f, 0f, curl);
            }
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 75f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 40f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 30f);
            LeftArmDown();
            Unfreeze();
            Enabled = true;
        }

        /// <summary>
        /// the right hand's orientation is camera-relative, so it stays fixed to the view; index
        /// and middle stay nearly straight, ring and pinky curl, and only the listed bones are set
        /// </summary>
        public static void PresetPifPaf()
        {
            Overrides.Clear();
            CamOverrides.Clear();
            Overrides["RightArm"] = new Vector3(330.8f, 34.9f, 24.3f);
            Overrides["RightArmRoll"] = new Vector3(349.7f, 0f, 0f);
            Overrides["RightForeArm"] = new Vector3(0f, 88.4f, 0f);
            CamOverrides["RightHand"] = PalmToCamera(-90f, 0f, -119f);
            for (int joint = 1; joint <= 3; joint++)
            {
                Overrides["RightHandIndex" + joint] = new Vector3(0f, joint == 1 ? -3f : 0f, 3f);
                Overrides["RightHandMiddle" + joint] = new Vector3(0f, joint == 1 ? 2f : 0f, 3f);
                float curl = joint == 3 ? 55f : 80f;
                Overrides["RightHandRing" + joint] = new Vector3(0f, 0f, curl);
                Overrides["RightHandPinky" + joint] = new Vector3(0f, 0f, curl);
            }
            Overrides["RightHandThumb1"] = new Vector3(55f, 68.6f, 20f);
            Overrides["RightHandThumb2"] = new Vector3(0f, 0f, 0f);
            Overrides["RightHandThumb3"] = new Vector3(0f, 0f, 0f);
            LeftArmDown();
            Unfreeze();
            Enabled = true;
        }

        /// <summary>
        /// invariant culture with one decimal, e.g. 12.345 gives "12.3" whatever the system locale
        /// </summary>
        public static string F(float _v)
        {
            return _v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string F(Vector3 _v)
        {
            return F(_v.x) + " " + F(_v.y) + " " + F(_v.z);
        }
    }

    public class HandPoseDriver : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after the animators have updated this frame, so the bone writes override
        /// the animation for rendering. Update runs before Apply so a changed preset or a pending
        /// shot takes effect in the same frame
        /// </summary>
        void LateUpdate()
        {
            HandHolds.Update();
            HandPose.Apply();
            HeldTweak.Apply();
        }
    }
}
