using GUI_2;
using HarmonyLib;
using InControl;
using UnityEngine;
using static XUiC_Radial;

namespace NecromancerTome
{
    // Режим духа змеи: через радиал ножа-ритуала игрок ночью покидает тело за часть здоровья.
    // Рядом спавнится змея-дух, которой управляет SnakeControl. Тело падает в рэгдолл,
    // а камера на время режима переходит в третье лицо.
    // Выход - перезарядка, утро, кровавый прилив, смерть тела или завершение SnakeControl.
    // После выхода ждём подъёма тела и только тогда возвращаем вид от первого лица.
    public static class SnakeMode
    {
        public const string KnifeName = "necroWpnBladeNecroKnife";
        public const string SnakeClassName = "necroSnakeSpirit";
        public const float HealthCost = 0.95f;
        public const float Gap = 1f;                 // зазор между змеей и телом в режиме
        public const float PlayerRadius = 0.4f;      // радиус капсулы игрока
        public const float RagdollDelay = 0.25f;

        /// <summary>
        /// Read by the radial patches to hide the knife radial while the mode is active.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// -1 means no snake is tracked.
        /// </summary>
        private static int _snakeId = -1;
        private static float _sweepTimer;
        private static float _ragdollAt;             // >0 - Time.time, когда валить тело (даём FPV скрыть кадр ухода)
        private static bool _placeSnake;             // поставить змею у тела на ближайшем кадре, когда Origin доступен
        private static Vector3 _snakeDir;            // куда смотрит змея
        public const string DayIcon = "ui_game_symbol_clock";
        private static bool _waitStandUp;            // ждём подъёма на ноги после выхода; камеру от первого лица включаем только тогда
        private static float _standUpDeadline;

        /// <summary>
        /// Starting far in the past lets the very first hint show at once.
        /// </summary>
        private static float _bloodTideHintAt = -100f;
        public const float BloodTideHintPeriod = 2f;


        public static void Init()
        {
            // Each call adds another handler, so this should run once.
            ModEvents.UnityUpdate.RegisterHandler(OnUnityUpdate);
            SnakeCrosshair.Create();
            NecroBurst.OnBurst += SnakeControl.OnBurst;
        }


        public static bool IsNight()
        {
            var _world = GameManager.Instance?.World;
            return _world != null && _world.IsDark();
        }


        public static bool IsBloodTide()
        {
            var _world = GameManager.Instance?.World;
            return _world != null && GameUtils.IsBloodMoonTime(_world.worldTime,
                (_world.DuskHour, _world.DawnHour), GameStats.GetInt(EnumGameStats.BloodMoonDay));
        }


        public static void BloodTideHint(EntityPlayerLocal _player)
        {
            // подсказка о приливе - не чаще раза в BloodTideHintPeriod секунд
            if (_player == null || Time.time - _bloodTideHintAt < BloodTideHintPeriod)
            {
                return;
            }

            _bloodTideHintAt = Time.time;
            GameManager.ShowTooltip(_player, Localization.Get("necroBloodTide"), false, false, 0f);
        }


        public static bool IsKnife(ItemClass _item)
        {
            return _item != null && _item.Name == KnifeName;
        }


        public static void Enter(EntityPlayerLocal _player)
        {
            // Refuse while either mode is active, when the body is dead, or when it is attached to
            // another entity.
            if (Active || MindPalace.Active || _player == null || _player.IsDead() || _player.AttachedToEntity != null)
            {
                return;
            }

            if (!IsNight())
            {
                Debug.Log("[NecromancerTome] SnakeMode: днём дух змеи недоступен");
                return;
            }

            if (IsBloodTide())
            {
                BloodTideHint(_player);
                Debug.Log("[NecromancerTome] SnakeMode: кровавый прилив - дух не покидает тело");
                return;
            }

            var _world = GameManager.Instance.World;
            // Bail out before any health is taken if the entity class is unknown.
            if (EntityClass.list[EntityClass.FromString(SnakeClassName)] == null)
            {
                Debug.LogWarning("[NecromancerTome] SnakeMode: класс '" + SnakeClassName + "' не найден");
                return;
            }

            // The cost is rounded up from max health. With 100 max health the cost is 95. Health
            // never drops below 1, so entering cannot kill the body.
            var _cost = Mathf.CeilToInt(_player.GetMaxHealth() * HealthCost);
            _player.Health = Mathf.Max(1, _player.Health - _cost);

            var _spot = FindFreeSpot(_world, _player, out _snakeDir);
            var _yaw = Quaternion.LookRotation(_snakeDir).eulerAngles.y;
            var _entity = EntityFactory.CreateEntity(EntityClass.FromString(SnakeClassName), _spot, new Vector3(0f, _yaw, 0f));
            _world.SpawnEntityInWorld(_entity);
            _snakeId = _entity.entityId;
            _placeSnake = true; // точная позиция - на следующем кадре, когда Origin уже доступен

            // от первого лица змея ниже головы - третье лицо на время режима
            _player.SetFirstPersonView(false, true);
            _ragdollAt = Time.time + RagdollDelay;
            _waitStandUp = false; // если режим переоткрыли во время подъёма - не выкидывать из FPV по таймеру
            Active = true;
            Debug.Log("[NecromancerTome] SnakeMode: вход, здоровье " + _player.Health + ", змея " + _snakeId);
        }


        // 8 направлений веером от взгляда игрока, дистанции 1.5-3.5 м;
        // свободна должна быть и сама точка, и середина пути до неё
        private static Vector3 FindFreeSpot(World _world, EntityPlayerLocal _player, out Vector3 _dir)
        {
            var _yaw = _player.rotation.y;
            var _pos = _player.position;
            for (int _i = 0; _i < 8; _i++)
            {
                // Offsets run 0, +1, -1, +2, -2, +3, -3, +4 for i = 0..7, so directions fan out
                // alternately around the view and end at 4 × 45 = 180°, straight behind the
                // player.
                var _off = (_i + 1) / 2 * (_i % 2 == 0 ? -1 : 1);
                var _d = Quaternion.Euler(0f, _yaw + _off * 45f, 0f) * Vector3.forward;
                // Only three radii are tried: 1.5, 2.5 and 3.5 m.
                for (float _r = 1.5f; _r <= 3.5f; _r += 1f)
                {
                    var _p = _pos + _d * _r;
                    if (IsFree(_world, _p) && IsFree(_world, (_pos + _p) * 0.5f))
                    {
                        _dir = _d;
                        return _p;
                    }
                }
            }
            // The fallback spot is not checked for free blocks.
            _dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            return _pos + _dir * 1.5f; // всё занято - прямо перед игроком
        }


        private static bool IsFree(World _world, Vector3 _pos)
        {
            var _block = World.worldToBlockPos(_pos);
            // Both the block and the one above must be passable, giving a two-block-high column.
            return !_world.GetBlock(_block).Block.IsCollideMovement
                && !_world.GetBlock(_block + Vector3i.up).Block.IsCollideMovement;
        }


        // сдвигаем змею вдоль _snakeDir так, чтобы между капсулой игрока и ближней гранью модели остался Gap;
        // false - модель ещё не загружена, пробуем снова на следующем кадре
        private static bool PlaceSnake(EntityPlayerLocal _player, EntityAlive _snake)
        {
            var _model = _snake.emodel != null ? _snake.emodel.GetModelTransform() : null;
            var _renderers = _model != null ? _model.GetComponentsInChildren<Renderer>() : null;
            if (_renderers == null || _renderers.Length == 0)
            {
                return false;
            }

            // бокс всей модели, а не только первого рендерера
            var _bounds = _renderers[0].bounds;
            for (int _i = 1; _i < _renderers.Length; _i++)
            {
                _bounds.Encapsulate(_renderers[_i].bounds);
            }

            // Renderer bounds are in scene space, which is shifted by Origin, so the player
            // position is moved into the same space before the two are compared.
            var _playerPos = _player.position - Origin.position;
            // глубина бокса у самого игрока - от его капсулы до ближней грани, а не полширины всей модели
            var _closest = _bounds.ClosestPoint(new Vector3(_playerPos.x, _bounds.center.y, _playerPos.z));
            var _depth = new Vector2(_closest.x - _playerPos.x, _closest.z - _playerPos.z).magnitude - PlayerRadius;
            // The shift is Gap minus the measured depth. With depth 1.8 m the snake moves 0.8 m
            // back toward the body; with depth 0.4 m it moves 0.6 m away.
            var _want = _snake.position + _snakeDir * (Gap - _depth);
            // If the target cell is blocked, the snake stays at its spawn spot, but true is still
            // returned, so placement is not retried.
            if (IsFree(GameManager.Instance.World, _want))
            {
                _snake.SetPosition(_want, true);
            }

            Debug.Log("[NecromancerTome] SnakeMode: змея " + _bounds.size.ToString("F2")
                + ", зазор был " + _depth.ToString("F2") + " м"
                + ", сдвиг " + (Gap - _depth).ToString("F2") + " м");
            return true;
        }


        public static void Exit(EntityPlayerLocal _player)
        {
            RemoveSnake();
            Active = false;
            // A dead body gets no stand-up wait, so first-person view is not restored here.
            if (_player == null || _player.IsDead())
            {
                return;
            }

            // рэгдолл заканчиваем сразу, тело встаёт; вид от первого лица вернём после подъёма
            _ragdollAt = 0f;
            // Setting ragdollTime to the full duration is what ends the current ragdoll.
            _player.emodel.ragdollTime = _player.emodel.ragdollDuration;
            _waitStandUp = true;
            _standUpDeadline = Time.time + 5f; // страховка: не застрять в третьем лице навсегда
            Debug.Log("[NecromancerTome] SnakeMode: выход");
        }


        public static EntityAlive Snake(World _world)
        {
            if (_snakeId == -1 || _world == null)
            {
                return null;
            }
            return _world.GetEntity(_snakeId) as EntityAlive;
        }


        private static void RemoveSnake()
        {
            // SnakeControl.End is called even when no snake exists.
            SnakeControl.End();
            var _world = GameManager.Instance.World;
            if (_snakeId != -1 && _world != null && _world.GetEntity(_snakeId) != null)
            {
                _world.RemoveEntity(_snakeId, EnumRemoveEntityReason.Unloaded);
            }
            _snakeId = -1;
        }


        private static void OnUnityUpdate(ref ModEvents.SUnityUpdateData _data)
        {
            var _world = GameManager.Instance?.World;
            if (_world == null)
            {
                Active = false;     // мёртвые ссылки перезагрузки мира
                _snakeId = -1;
                SnakeControl.End();
                return;
            }

            var _player = _world.GetPrimaryPlayer();

            // после выхода ждём, пока тело встанет, и только тогда возвращаем вид от первого лица
            if (!Active)
            {
                if (_waitStandUp && _player != null)
                {
                    // The five-second deadline from Exit restores first-person view even if the
                    // ragdoll never reports inactive.
                    if (!_player.emodel.IsRagdollActive || Time.time > _standUpDeadline)
                    {
                        _waitStandUp = false;
                        _player.SetFirstPersonView(true, true);
                    }
                }

                SweepStraySnakes(_world);
                return;
            }

            if (_player == null)
            {
                return;
            }

            // смерть тела в режиме - снимаем режим без подъёма
            if (_player.IsDead())
            {
                // Unlike Exit, this path leaves _waitStandUp untouched and does not cut the
                // ragdoll short.
                RemoveSnake();
                Active = false;
                Debug.Log("[NecromancerTome] SnakeMode: тело убито, режим снят");
                return;
            }

            var _snake = _world.GetEntity(_snakeId) as EntityAlive;
            if (_snake == null)
            {
                Exit(_player);
                return;
            }
            // The snake is refilled to max health every frame while the mode is active.
            _snake.Health = _snake.GetMaxHealth();

            if (!IsNight())
            {
                Debug.Log("[NecromancerTome] SnakeMode: наступило утро - обратно в тело");
                Exit(_player);
                return;
            }

            if (IsBloodTide())
            {
                BloodTideHint(_player);
                Debug.Log("[NecromancerTome] SnakeMode: кровавый прилив - дух выброшен в тело");
                Exit(_player);
                return;
            }

            // Begin runs only once, on the frame placement succeeds. SnakeControl.Update below
            // runs every frame, including the frames before Begin.
            if (_placeSnake && PlaceSnake(_player, _snake))
            {
                _placeSnake = false;
                SnakeControl.Begin(_player, _snake);
            }

            if (SnakeControl.Update(_player, _snake))
            {
                Exit(_player);
                return;
            }

            // Until the delayed first ragdoll fires, _ragdollAt is above zero, so the re-ragdoll
            // branch below cannot act early.
            if (_ragdollAt > 0f)
            {
                if (Time.time >= _ragdollAt)
                {
                    _ragdollAt = 0f;
                    // The very long duration keeps the body down until Exit cuts it short.
                    _player.emodel.DoRagdoll(default(EModelBase.RagdollMode), 999999f, EnumBodyPartHit.None, Vector3.zero, Vector3.zero, false);
                    Debug.Log("[NecromancerTome] SnakeMode: тело упало, рэгдолл " + _player.emodel.IsRagdollActive);
                }
            }
            // тело поднялось само - валим снова
            else if (!_player.emodel.IsRagdollActive)
            {
                _player.emodel.DoRagdoll(default(EModelBase.RagdollMode), 999999f, EnumBodyPartHit.None, Vector3.zero, Vector3.zero, false);
            }

            // перезарядка - выход из режима
            var _actions = _player.playerInput;
            // Reload counts only once the body is down, so a press during the first RagdollDelay
            // seconds does not exit.
            if (_ragdollAt <= 0f && _player.emodel.IsRagdollActive && _actions != null)
            {
                if (_actions.Reload.WasPressed || _actions.PermanentActions.Reload.WasPressed)
                {
                    Exit(_player);
                }
            }
        }


        // вне режима сервер подчищает оставшихся змей; при других игроках в мире змея может быть их, в их режиме
        private static void SweepStraySnakes(World _world)
        {
            // The sweep runs at most once every 2 seconds.
            _sweepTimer += Time.deltaTime;
            if (_sweepTimer < 2f)
            {
                return;
            }
            _sweepTimer = 0f;

            // Only the server sweeps, and only while there is at most one player in the world.
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer || _world.Players.list.Count > 1)
            {
                return;
            }

            int _cls = EntityClass.FromString(SnakeClassName);
            for (int _i = _world.Entities.list.Count - 1; _i >= 0; _i--)
            {
                var _entity = _world.Entities.list[_i];
                // снимаем оставшийся бафф зрения змеи
                var _alive = _entity as EntityAlive;
                // The object cast compares the reference only, bypassing UnityEngine.Object's
                // overloaded null check.
                if ((object)_alive != null && _alive.Buffs != null
                    && _alive.Buffs.HasBuff("buffNecroSnakeSight"))
                {
                    // This strips the buff from any living entity that has it, the player
                    // included, on every sweep.
                    _alive.Buffs.RemoveBuff("buffNecroSnakeSight", -1, true);
                }
                if (_entity != null && _entity.entityClass == _cls)
                {
                    _world.RemoveEntity(_entity.entityId, EnumRemoveEntityReason.Unloaded);
                }
            }
        }


        public static void OnRadialCommand(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context)
        {
            // Index 0, the human slot, needs no action here.
            if (_commandIndex == 1)
            {
                Enter(_sender.xui.playerUI.entityPlayer);
            }
            else if (_commandIndex == 2)
            {
                MindPalace.Enter(_sender.xui.playerUI.entityPlayer);
            }
        }
    }
}
