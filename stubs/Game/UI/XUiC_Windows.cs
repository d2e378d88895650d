// Stand-in for 7 Days to Die's single XUi windows and widgets (HUD bars, compass, map, main menu, buttons, prompts, recipes, vehicle, sign) (the real game cannot be had here); only what src/ uses.
using System.Collections.Generic;
using UnityEngine;

public enum HUDStatTypes { Health, Stamina }

public partial class XUiC_HUDStatBar : XUiController
{
    public HUDStatTypes statType;

    public override void Update(float _dt)
    {
        base.Update(_dt);
    }
}

public partial class XUiC_CompassWindow : XUiController
{
    public override void Update(float _dt)
    {
        base.Update(_dt);
    }
}

// Nothing is drawn: the map keeps the world position it is centred on.
public partial class XUiC_MapArea : XUiController
{
    public Vector3 mapMiddlePosition;

    // The map opens centred on the player, and the player icon centres it again.
    public override void OnOpen()
    {
        base.OnOpen();
        CentreOnPlayer();
    }

    public virtual void onPlayerIconPressed(XUiController _sender, int _mouseButton)
    {
        CentreOnPlayer();
    }

    private void CentreOnPlayer()
    {
        EntityPlayerLocal player = xui?.playerUI?.entityPlayer;
        if (player != null) PositionMapAt(player.GetPosition());
    }

    public void PositionMapAt(Vector3 _worldPosition)
    {
        mapMiddlePosition = _worldPosition;
    }
}

public partial class XUiC_MainMenu : XUiController
{
    public override void OnOpen()
    {
        base.OnOpen();
    }
}

public partial class XUiC_SimpleButton : XUiController
{
    public event XUiEvent_OnPressEventHandler OnPressed;
    public string Text;
    public bool Enabled = true;

    public void Press(int _mouseButton = -1)
    {
        if (Enabled)
        {
            OnPressed?.Invoke(this, _mouseButton);
        }
    }
}

// The "press E to ..." line; Text is what it shows now (null when hidden), Shown every text it showed.
public partial class XUiC_InteractionPrompt : XUiController
{
    public static string Text;
    public static readonly List<string> Shown = new List<string>();

    public static void SetText(LocalPlayerUI _playerUi, string _text)
    {
        Text = _text;
        if (_text != null)
        {
            Shown.Add(_text);
        }
    }
}

// The sign window: Text is what the player types in it (the sign's text at first); OK sets it on the sign and closes.
public partial class XUiC_SignWindow : XUiController
{
    public const string WindowName = "signText";

    public TEFeatureSignable sign;
    public string Text;

    public static void Open(XUi _xui, TEFeatureSignable _sign)
    {
        XUiC_SignWindow window = _xui.FindOrAddWindowGroup<XUiC_SignWindow>(WindowName);
        window.sign = _sign;
        window.Text = _sign.GetAuthoredText().Text;
        _xui.playerUI.windowManager.Open(WindowName, true);
    }

    public void Ok()
    {
        sign.SetText(Text);
        xui.playerUI.windowManager.Close(windowGroup);
    }
}

// The side list of collected items and skill notices; keeps what it was given.
public partial class XUiC_CollectedItemList : XUiController
{
    public List<ItemStack> RemovedItemStacks = new List<ItemStack>();
    public List<ProgressionValue> CraftingSkillNotifications = new List<ProgressionValue>();

    public void RemoveItemStack(ItemStack _stack)
    {
        RemovedItemStacks.Add(_stack);
    }

    public void AddCraftingSkillNotification(ProgressionValue _skill, bool _flag)
    {
        CraftingSkillNotifications.Add(_skill);
    }
}

// The crafting window's list: the recipe the player picks goes to a free stack of the window to be crafted.
public partial class XUiC_RecipeList : XUiController
{
    public void Pick(Recipe _recipe)
    {
        foreach (XUiController c in windowGroup.Controller.Children)
        {
            if (c is XUiC_RecipeStack stack && stack.recipe == null)
            {
                stack.SetRecipe(_recipe);
                return;
            }
        }
    }
}

// A stack of the crafting queue: its recipe is crafted on the window's next update and handed over.
public partial class XUiC_RecipeStack : XUiController
{
    public Recipe recipe;

    public virtual bool SetRecipe(Recipe _recipe, bool recipeModification = false)
    {
        recipe = _recipe;
        return true;
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
        if (recipe != null && outputStack())
        {
            recipe = null;
        }
    }

    // The crafted stack goes to the player's backpack, or the toolbelt when the backpack is full.
    public virtual bool outputStack()
    {
        EntityPlayerLocal player = xui?.playerUI?.entityPlayer;
        if (recipe == null || player == null)
        {
            return false;
        }
        ItemStack stack = new ItemStack(new ItemValue(recipe.itemValueType), recipe.count);
        return player.bag.AddItem(stack) || player.inventory.AddItem(stack, out _);
    }
}

public partial class XUiC_VehicleFrameWindow : XUiController
{
    public EntityVehicle Vehicle;
    public XUiV_Button btnRefuel_Background;

    // The refuel button is the window's child btnRefuel.
    public override void Init()
    {
        base.Init();
        btnRefuel_Background = GetChildById("btnRefuel")?.ViewComponent as XUiV_Button;
    }

    // The window opens on the vehicle the player uses.
    public override void OnOpen()
    {
        Vehicle = xui.Vehicle.CurrentVehicle;
        base.OnOpen();
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
    }

    // No binding of this window is known here.
    public virtual bool GetBindingValueInternal(ref string value, string bindingName)
    {
        return false;
    }
}
