/*
 * Defines a placeable book block whose only activation command, read, opens NecroTomeBook for the
 * activating player. The block also writes the local primary player's display name on its spine as
 * a TextMesh child. PlaceAuthor builds or rebuilds that label whenever the block's entity
 * transform is set up. NecroAuthorFit then sizes it in LateUpdate once the text has bounds.
 * ConsoleCmdNecroAuthor edits the shared static placement values and rebuilds every existing
 * label, so changes show right away.
 */
using System;
using UnityEngine;

namespace NecromancerTome
{
    /// <summary>
    /// Книга памяти: блок, открывающий окно книги; на корешке - ник игрока.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public class BlockNecroMemoryBook : Block
    {
        /// <summary>
        /// Shared by every instance; GetBlockActivationCommands returns this same array.
        /// </summary>
        private static readonly BlockActivationCommand[] Commands =
        {
            new BlockActivationCommand(ReadCommand, "book", true),
        };

        public const string ReadCommand = "read";

        private const string FontAsset = "#@modfolder(NecromancerTome):Resources/necrobooks?UnifrakturMaguntia-Book.ttf";
        private const string AuthorChild = "NecroAuthor";

        /// <summary>
        /// Cached after the first successful load; if the load returns null, the next PlaceAuthor
        /// call tries again.
        /// </summary>
        private static Font _font;

        // Ник автора на корешке книги. Подстройка без перезапуска игры: console `necroauthor x y z | h N | w N` (позиция, высота, максимум ширины).
        public static Vector3 AuthorPos = new Vector3(0.0944f, 0.0885f, -0.1534f);
        /// <summary>
        /// Up direction of the label in the book's local space; the console command can change
        /// position, height and width, but not this value.
        /// </summary>
        public static Vector3 AuthorUp = new Vector3(-0.4226f, 0f, 0.9063f);
        public static float AuthorHeight = 0.03f;
        public static float AuthorMaxWidth = 0.21f;
        public static Color AuthorColor = new Color(0.85f, 0.06f, 0.05f, 1f);

        public override bool HasBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return true;
        }

        public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return Commands;
        }

        public override string GetActivationText(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            // Falls back to "E" whenever KeyName yields null.
            return String.Format(Localization.Get("necroMemoryBookPrompt"), MindHud.KeyName((_entityFocusing as EntityPlayerLocal)?.playerInput?.PermanentActions?.Activate) ?? "E");
        }

        public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            // Any command other than read is declined; read is forwarded to the overload that
            // takes no command name.
            if (_commandName != ReadCommand)
            {
                return false;
            }
            return OnBlockActivated(_world, _blockPos, _blockValue, _player);
        }

        public override bool OnBlockActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            Open(_player);
            return true;
        }

        public static void Open(EntityPlayerLocal _player)
        {
            // Does nothing when the player has no LocalPlayerUI.
            if (LocalPlayerUI.GetUIForPlayer(_player) == null)
            {
                return;
            }
            NecroTomeBook.Open(_player);
        }

        public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
        {
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _blockValue, _ebcd);
            // PlaceAuthor runs after the base setup and inside a try, so a font or renderer
            // failure only logs a warning and the book still works.
            try
            {
                Transform t = _ebcd != null ? _ebcd.transform : null;
                if (t != null)
                {
                    PlaceAuthor(t);
                }
            }
            catch (Exception e)
            {
                // Книга цела - зримый автор лишь необязательное дополнение.
                Debug.LogWarning("[NecromancerTome] книга памяти: автор не встал - " + e.Message);
            }
        }

        // Ник игрока на корешке.
        public static void PlaceAuthor(Transform _root)
        {
            // The name comes from the world's primary player at the moment the transform is built,
            // not from whoever placed the book, so every copy shows the same local name.
            EntityPlayerLocal primary = GameManager.Instance?.World?.GetPrimaryPlayer();
            string author = primary != null ? primary.PlayerDisplayName : null;
            Transform existing = _root.Find(AuthorChild);
            // With no name, any earlier label is destroyed and the spine is left bare.
            if (string.IsNullOrEmpty(author))
            {
                if (existing != null)
                {
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
                return;
            }

            if (_font == null)
            {
                _font = DataLoader.LoadAsset<Font>(FontAsset, false);
            }

            // An existing NecroAuthor child is reused, so repeated calls update one label instead
            // of stacking copies.
            GameObject label = existing != null ? existing.gameObject : new GameObject(AuthorChild);
            label.layer = _root.gameObject.layer;
            Transform t = label.transform;
            t.SetParent(_root, false);
            t.localPosition = AuthorPos;
            // Forward points down in the book's local space, which lays the text flat; AuthorUp
            // sets which way the top of the text faces.
            t.localRotation = Quaternion.LookRotation(Vector3.down, AuthorUp.normalized);
            t.localScale = Vector3.one;

            TextMesh tm = label.GetComponent<TextMesh>() ?? label.AddComponent<TextMesh>();
            MeshRenderer r = label.GetComponent<MeshRenderer>();
            // If the font failed to load, the TextMesh keeps its default font and material.
            if (_font != null)
            {
                tm.font = _font;
                r.sharedMaterial = _font.material;
                // When the font material's shader is missing or unsupported, it is swapped for the
                // built-in GUI/Text Shader, if Shader.Find returns it.
                if (r.sharedMaterial != null
                    && (r.sharedMaterial.shader == null || !r.sharedMaterial.shader.isSupported))
                {
                    Shader ui = Shader.Find("GUI/Text Shader");
                    if (ui != null)
                    {
                        r.sharedMaterial.shader = ui;
                    }
                }
            }
            tm.text = author;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // Высокий кегль: после подгонки высота всё равно AuthorHeight.
            tm.fontSize = 96;
            tm.color = AuthorColor;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Scale is reset to one above and characterSize is fixed at 1, so NecroAuthorFit
            // always measures unscaled bounds.
            tm.characterSize = 1f;

            NecroAuthorFit fit = label.GetComponent<NecroAuthorFit>() ?? label.AddComponent<NecroAuthorFit>();
            // Re-enabled on every placement, because NecroAuthorFit turns itself off after
            // fitting.
            fit.enabled = true;
        }
    }

    /// <summary>
    /// Подгонка ника под высоту и максимум ширины корешка - один раз, как только текст построен.
    /// </summary>
    public class NecroAuthorFit : MonoBehaviour
    {
        /// <summary>
        /// Scales the label uniformly so its height equals AuthorHeight, then shrinks it further if
        /// the width would exceed AuthorMaxWidth. For bounds 0.5 high and 4 wide: s = 0.03 / 0.5 =
        /// 0.06, the width becomes 0.24, which is over 0.21, so s = 0.21 / 4 = 0.0525.
        /// </summary>
        void LateUpdate()
        {
            MeshRenderer r = GetComponent<MeshRenderer>();
            Bounds b = r != null ? r.localBounds : new Bounds();
            // The component stays enabled and tries again on the next frame.
            if (b.size.y < 0.0001f)
            {
                return; // текст ещё не построен; подождём
            }
            float s = BlockNecroMemoryBook.AuthorHeight / b.size.y;
            if (b.size.x * s > BlockNecroMemoryBook.AuthorMaxWidth)
            {
                s = BlockNecroMemoryBook.AuthorMaxWidth / b.size.x;
            }
            transform.localScale = new Vector3(s, s, s);
            // Runs only once per placement; PlaceAuthor switches it back on.
            enabled = false;
        }
    }

    [UnityEngine.Scripting.Preserve]
    public class ConsoleCmdNecroAuthor : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "necroauthor" };
        }

        public override string getDescription()
        {
            return "NecromancerTome: ник на книге памяти - x y z | h N | w N";
        }

        /// <summary>
        /// Numbers are parsed with the invariant culture, so a dot is the decimal separator. Any
        /// other argument shape changes nothing but still refreshes every label.
        /// </summary>
        public override void Execute(System.Collections.Generic.List<string> _params, CommandSenderInfo _senderInfo)
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            if (_params.Count == 3)
            {
                BlockNecroMemoryBook.AuthorPos = new Vector3(float.Parse(_params[0], inv), float.Parse(_params[1], inv), float.Parse(_params[2], inv));
            }
            else if (_params.Count == 2 && _params[0] == "h")
            {
                BlockNecroMemoryBook.AuthorHeight = float.Parse(_params[1], inv);
            }
            else if (_params.Count == 2 && _params[0] == "w")
            {
                BlockNecroMemoryBook.AuthorMaxWidth = float.Parse(_params[1], inv);
            }

            int n = 0;
            // Includes inactive objects. Each fitter's parent is a book root, which PlaceAuthor
            // rebuilds with the new values.
            foreach (NecroAuthorFit fit in UnityEngine.Object.FindObjectsOfType<NecroAuthorFit>(true))
            {
                BlockNecroMemoryBook.PlaceAuthor(fit.transform.parent);
                n++;
            }
            Vector3 p = BlockNecroMemoryBook.AuthorPos;
            SdtdConsole.Instance.Output(string.Format(inv, "автор: {0:0.####} {1:0.####} {2:0.####}, h {3}, w {4}; надписей {5}", p.x, p.y, p.z, BlockNecroMemoryBook.AuthorHeight, BlockNecroMemoryBook.AuthorMaxWidth, n));
        }
    }
}
