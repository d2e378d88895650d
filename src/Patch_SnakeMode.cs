using HarmonyLib;
using UnityEngine;

namespace NecromancerTome;

/// <summary>Змейка - прицел из игрового атласа UIAtlas или свой PNG; при опасности для тела
/// поверх мигает предупреждение. Если спрайта нет - прицел не рисуется.</summary>
public class SnakeCrosshair : MonoBehaviour
{
    public const string Sprite = "ui_game_symbol_twitch_vision_effects"; //прицел из игрового атласа
    private static readonly Color Idle = new Color(0.85f, 0.95f, 1f, 0.8f);
    private static readonly Color OnTarget = new Color(1f, 0.15f, 0.1f, 1f);
    /// <summary>свой PNG в папке Resources мода - подхватывается сам</summary>
    public const string CustomFile = "necrosnake_crosshair.png";
    /// <summary>исходный спрайт прицела: выгружается один раз в папку ForPainting рядом с модом,
    /// если такая папка есть</summary>
    public const string ExportFile = "snake_crosshair_original.png";

    private INGUIAtlas _atlas;
    private UISpriteData _sprite;
    private bool _failed;

    private static string ModDir => System.IO.Path.GetDirectoryName(typeof(SnakeCrosshair).Assembly.Location);

    public static void Create()
    {
        var go = new GameObject("NecroSnakeCrosshair");
        DontDestroyOnLoad(go);
        go.AddComponent<SnakeCrosshair>();
    }

    private void OnGUI()
    {
        // Only the Repaint pass draws. The other OnGUI passes of the frame return here.
        if (!SnakeControl.Controlling || GameManager.Instance == null || GameManager.Instance.World == null || Event.current.type != EventType.Repaint || !Resolve())
            return;
        if (SnakeControl.BodyDanger)
            DrawBodyDanger();
        var tex = _custom != null ? (Texture)_custom : _atlas.texture; //свой PNG или спрайт атласа
        // The code counts sprite y from the top of the atlas, while UV v counts from the bottom.
        // With a 1024 px high atlas, a sprite at y=100 with height 24 gives v = 1 - 124/1024 ≈
        // 0.879.
        var uv = _custom != null
            ? new Rect(0f, 0f, 1f, 1f)
            : new Rect(_sprite.x / (float)tex.width, 1f - (_sprite.y + _sprite.height) / (float)tex.height, _sprite.width / (float)tex.width, _sprite.height / (float)tex.height);
        var ratio = _custom != null ? _custom.width / (float)_custom.height : _sprite.width / (float)_sprite.height;
        //высота 32px при 1080p, ширина - по пропорции картинки
        float h = 32 * Screen.height / 1080f;
        float w = h * ratio;
        var rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        var saved = GUI.color;
        // The danger text is already drawn above this point, so only the crosshair blinks: one
        // second shown, one second hidden. GUI.color has not changed yet, so returning needs no
        // restore.
        if (SnakeControl.BodyDanger && Mathf.FloorToInt(Time.unscaledTime) % 2 == 1)
            return; //мигание: при опасности каждую вторую секунду прицел не рисуется
        GUI.color = SnakeControl.Target != null ? OnTarget : Idle; //красный при наведении на цель
        GUI.DrawTextureWithTexCoords(rect, tex, uv);
        GUI.color = saved;
    }

    /// <summary>надпись об опасности для тела: красная, с чёрной тенью, чуть ниже прицела</summary>
    private GUIStyle _dangerStyle;

    private void DrawBodyDanger()
    {
        // Built lazily inside OnGUI because Unity allows GUI.skin to be read only there.
        if (_dangerStyle == null)
            _dangerStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
        // Recomputed on every call so a resolution change applies at once. For example 26 px at
        // 1080 becomes 35 px at 1440.
        _dangerStyle.fontSize = Mathf.RoundToInt(26 * Screen.height / 1080f); //база 1080
        var text = Localization.Get("necroSnakeBodyDanger", false);
        //по центру, чуть ниже прицела
        var top = Screen.height * 0.5f + 40f * Screen.height / 1080f;
        var rect = new Rect(0f, top, Screen.width, 60f * Screen.height / 1080f);
        var saved = GUI.color;
        GUI.color = new Color(0, 0, 0, 0.8f); //чёрная тень
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, _dangerStyle);
        GUI.color = OnTarget; //красный текст
        GUI.Label(rect, text, _dangerStyle);
        GUI.color = saved;
    }

    /// <summary>
    /// The result is cached once the sprite is found. After one failure it never tries again. While
    /// the player UI does not exist yet it returns false and tries again on the next Repaint.
    /// </summary>
    private bool Resolve()
    {
        if (_sprite != null)
            return true;
        if (_failed)
            return false;
        var ui = LocalPlayerUI.GetUIForPrimaryPlayer()?.xui;
        if (ui == null)
            return false;
        _atlas = ui.GetAtlasByName("UIAtlas", Sprite);
        _sprite = _atlas?.GetSprite(Sprite);
        if (_sprite == null || _atlas.texture == null)
        {
            _failed = true;
            // Cleared so the first check in Resolve cannot report success when the atlas texture
            // is missing.
            _sprite = null;
            Debug.LogWarning("[NecromancerTome] SnakeCrosshair: спрайт '" + Sprite + "' не найден");
            return false;
        }
        Debug.Log("[NecromancerTome] SnakeCrosshair: прицел '" + Sprite + "' " + _sprite.width + "x" + _sprite.height);
        // These run once, on the first successful Resolve.
        LoadCustom();
        ExportOnce();
        return true;
    }

    private Texture2D _custom;

    /// <summary>свой PNG из папки Resources мода</summary>
    private void LoadCustom()
    {
        var png = System.IO.Path.Combine(ModDir, "Resources", CustomFile);
        if (!System.IO.File.Exists(png))
            return;
        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the PNG's
        // own size.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(png)))
        {
            tex.filterMode = FilterMode.Bilinear; //мягкое масштабирование
            //прозрачные поля не обрезаются - картинка рисуется целиком, 1:1
            _custom = tex;
            Debug.Log("[NecromancerTome] SnakeCrosshair: свой значок " + tex.width + "x" + tex.height);
        }
        else
            Debug.LogWarning("[NecromancerTome] SnakeCrosshair: не прочитался " + png);
    }

    /// <summary>спрайт прицела из игрового атласа - в свой файл, чтобы его можно было перерисовать.
    /// Только если папка ForPainting есть, а файла в ней ещё нет.</summary>
    private void ExportOnce()
    {
        // The folder sits beside the mod folder, one level up from the assembly's directory.
        var dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ModDir), "_NecromancerTome_private", "ForPainting");
        var png = System.IO.Path.Combine(dir, ExportFile);
        if (!System.IO.Directory.Exists(dir) || System.IO.File.Exists(png))
            return;
        var atlas = _atlas.texture;
        var rtSaved = RenderTexture.active;
        // Copying through a render texture lets the pixels be read even when the atlas texture is
        // not CPU-readable. ReadPixels reads from RenderTexture.active.
        var rt = RenderTexture.GetTemporary(atlas.width, atlas.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        try
        {
            Graphics.Blit(atlas, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(_sprite.width, _sprite.height, TextureFormat.RGBA32, false);
            // The ReadPixels origin is at the bottom-left, hence the same y flip as the UV above.
            tex.ReadPixels(new Rect(_sprite.x, atlas.height - _sprite.y - _sprite.height, _sprite.width, _sprite.height), 0, 0);
            tex.Apply();
            System.IO.File.WriteAllBytes(png, tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
            Debug.Log("[NecromancerTome] SnakeCrosshair: спрайт выгружен в " + png);
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("[NecromancerTome] SnakeCrosshair: выгрузка не удалась: " + e.Message);
        }
        finally
        {
            // The previous active render texture is restored and the temporary one released even
            // when the export throws.
            RenderTexture.active = rtSaved;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

}

/// <summary>Спавн по биомам считается от позиции игрока: пока рулишь змейкой или сидишь в
/// мертвеце, на время SpawnUpdate игрок переносится к телу, потом возвращается.</summary>
[HarmonyPatch(typeof(SpawnManagerBiomes), "SpawnUpdate")]
public static class Patch_SpawnManagerBiomes_SpawnUpdate_Snake
{
    public static void Prefix(out Vector3 __state)
    {
        // Vector3.zero means "player not moved"; Postfix relies on it.
        __state = Vector3.zero;
        var world = GameManager.Instance.World;
        var body = SnakeControl.Controlling ? SnakeMode.Snake(world) : Possession.Active ? Possession.Body : null;
        var player = world?.GetPrimaryPlayer();
        if (player == null || body == null)
            return;
        __state = player.position;
        player.position = body.position;
    }

    public static void Postfix(Vector3 __state)
    {
        // The zero sentinel means Prefix did not move the player.
        if (__state == Vector3.zero)
            return;
        var player = GameManager.Instance.World?.GetPrimaryPlayer();
        if (player != null)
            player.position = __state;
    }
}
