// Stand-in for the game's crafting and inventory screen (Recipe, CraftingStation, InventoryGui, InventoryGrid,
// InventoryElement, UIGroupHandler), written from the plugin's calls; not the real game.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using StandIn;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public static readonly List<Recipe> s_all = new List<Recipe>();
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> s_all = new List<CraftingStation>();
    public string m_name = "";
    public bool m_upgrader;
    public float m_rangeBuild = 20f;
    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);
    public static bool HaveBuildStationInRange(string name, Vector3 point) =>
        s_all.Exists(s => s && s.m_name == name && (s.transform.position - point).magnitude <= s.m_rangeBuild);
}

// The selected recipe and, for an upgrade, the item it upgrades.
public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item) { Recipe = recipe; ItemData = item; }
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
}

public class UIGroupHandler : MonoBehaviour { }

public class InventoryElement
{
    public Button m_button;
    public TMP_Text m_amount;
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public UIGroupHandler m_uiGroup;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory != inventory || m_elements.Count != inventory.GetWidth() * inventory.GetHeight())
        {
            foreach (var e in m_elements) Object.Destroy(e.m_button.gameObject);
            m_elements.Clear();
            m_inventory = inventory;
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    var pos = new Vector2i(x, y);
                    var button = Ui.Button(transform, "Slot " + x + "," + y, "", x * 64, y * 64, 60, 60,
                        () => InventoryGui.instance.OnSelectedItem(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select));
                    m_elements.Add(new InventoryElement { m_button = button, m_amount = button.GetComponentInChildren<TMP_Text>(true), Position = pos });
                }
        }
        UpdateGui(player, dragItem);
    }

    /// <summary>
    /// Only each slot's stack count is written here, and player and dragItem are ignored, while the
    /// game also draws item icons, durability, equipped marks and the dragged item.
    /// </summary>
    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        foreach (var e in m_elements)
        {
            var item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_amount.text = item == null ? "" : item.m_stack.ToString();
        }
    }

    /// <summary>
    /// Empty in this stub, so nothing can be dragged, while the game starts dragging the slot's
    /// item.
    /// </summary>
    void OnBeginDrag(InventoryElement element) { }
    void EquipHovered() { }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container, m_crafting, m_info;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_weight, m_containerWeight, m_containerName, m_craftingTitle, m_recipeName;
    public Button m_takeAllButton, m_stackAllButton, m_craftButton;
    public RectTransform m_splitDialog;
    public GameObject m_root;
    public readonly List<GameObject> m_requirementElements = new List<GameObject>();
    public readonly List<Button> m_recipeButtons = new List<Button>();
    public readonly List<Recipe> m_availableRecipes = new List<Recipe>();
    public Container m_currentContainer;
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem, m_dragItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public float m_craftTimer = -1f, m_craftDuration = 0.5f;
    public UIGroupHandler m_activeGroup;
    bool m_visible;

    public InventoryGrid ContainerGrid => m_containerGrid;
    /// <summary>
    /// Always false in this stub, while the game reports true while a split amount is being
    /// dropped.
    /// </summary>
    public bool IsSplitDropping => false;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (m_currentContainer && m_currentContainer != container) m_currentContainer.SetInUse(false);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        m_visible = true;
        m_root.SetActive(true);
        m_container.gameObject.SetActive(container);
        if (container) m_containerName.text = container.m_name;
        UpdateGrids(player);
        UpdateCraftingPanel(false);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_root.SetActive(false);
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_craftTimer = -1f;
        if (Player.m_localPlayer) Player.m_localPlayer.m_currentStation = null;
    }

    // Tab opens the bag; Escape, Tab or the pad's B closes the screen.
    void Update()
    {
        var player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player && ZInput.GetKeyDown(KeyCode.Tab) && player.TakeInput()) Show(null);
            return;
        }
        if (!player || ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab) || ZInput.GetButtonDown("JoyButtonB")) { Hide(); return; }
        UpdateRecipe(player, Time.deltaTime);
        UpdateGrids(player);
    }

    void UpdateGrids(Player player)
    {
        if (!player) return;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        m_weight.text = player.GetInventory().GetAllItems().Count + "/" + player.GetInventory().GetWidth() * player.GetInventory().GetHeight();
        if (!m_currentContainer) return;
        var inv = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inv, player, m_dragItem);
        m_containerWeight.text = inv.GetAllItems().Count + "/" + inv.GetWidth() * inv.GetHeight();
    }

    /// <summary>
    /// playSound is ignored in this stub, while the game can play a sound when the focus group
    /// changes.
    /// </summary>
    public void SetActiveGroup(UIGroupHandler group, bool playSound) => m_activeGroup = group;

    // ---- crafting panel ----
    public void UpdateCraftingPanel(bool focusView)
    {
        var player = Player.m_localPlayer;
        var station = player ? player.GetCurrentCraftingStation() : null;
        m_crafting.gameObject.SetActive(station);
        if (!station) return;
        m_craftingTitle.text = station.m_name;
        m_availableRecipes.Clear();
        foreach (var r in Recipe.s_all)
            if (r && r.m_item && (!r.m_craftingStation || r.m_craftingStation.m_name == station.m_name)) m_availableRecipes.Add(r);
        for (int i = 0; i < m_availableRecipes.Count; i++)
        {
            if (i == m_recipeButtons.Count)
            {
                int index = i;
                m_recipeButtons.Add(Ui.Button(m_crafting, "Recipe " + i, "", 16, 60 + i * 44, 300, 40, () => SetRecipe(index, false)));
            }
            m_recipeButtons[i].gameObject.SetActive(true);
            m_recipeButtons[i].GetComponentInChildren<TMP_Text>(true).text = Localization.instance.Localize(m_availableRecipes[i].m_item.m_itemData.m_shared.m_name);
        }
        for (int i = m_availableRecipes.Count; i < m_recipeButtons.Count; i++) m_recipeButtons[i].gameObject.SetActive(false);
        if (!m_availableRecipes.Contains(m_selectedRecipe.Recipe))
            m_selectedRecipe = new RecipeDataPair(m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null, null);
        var recipe = m_selectedRecipe.Recipe;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        m_recipeName.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + " x" + recipe.m_amount * amount : "";
        SetupRequirementList(quality, player);
        m_craftButton.interactable = recipe && m_craftTimer < 0 && player.HaveRequirements(recipe, false, quality, amount);
    }

    void SetupRequirementList(int quality, Player player)
    {
        var recipe = m_selectedRecipe.Recipe;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1, shown = 0;
        if (recipe)
            foreach (var req in recipe.m_resources)
            {
                if (shown == m_requirementElements.Count) m_requirementElements.Add(Ui.Text(m_crafting, "Requirement " + shown, "", 340, 110 + shown * 36, 400, 32).gameObject);
                if (SetupRequirement(m_requirementElements[shown].transform, req, player, true, quality, amount)) shown++;
            }
        for (int i = shown; i < m_requirementElements.Count; i++) m_requirementElements[i].SetActive(false);
    }

    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (!req.m_resItem) { elementRoot.gameObject.SetActive(false); return false; }
        elementRoot.gameObject.SetActive(true);
        int need = craft ? req.GetAmount(quality) * craftMultiplier : req.GetAmount(0);
        int have = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
        elementRoot.GetComponent<TMP_Text>().text = Localization.instance.Localize(req.m_resItem.m_itemData.m_shared.m_name) + "  " + have + "/" + need;
        return true;
    }

    public void SetRecipe(int index, bool center)
    {
        if (index < 0 || index >= m_availableRecipes.Count) return;
        m_selectedRecipe = new RecipeDataPair(m_availableRecipes[index], null);
        UpdateCraftingPanel(false);
    }

    public void OnCraftPressed()
    {
        var recipe = m_selectedRecipe.Recipe;
        if (!Player.m_localPlayer || !recipe || m_craftTimer >= 0) return;
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
        m_craftButton.interactable = false;
    }

    void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0) return;
        if (!m_craftRecipe) { m_craftTimer = -1f; return; }
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
        UpdateCraftingPanel(false);
    }

    void DoCrafting(Player player)
    {
        Inventory inv = player.GetInventory();
        Recipe recipe = m_craftRecipe;
        if (!recipe) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        int amount = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(recipe, false, quality, amount) && !player.NoCostCheat()) return;
        bool cheated = inv.ItemCheated(recipe.m_resources, -1, true);
        string output = recipe.m_item.m_itemData.m_shared.m_name;
        int before = inv.CountItems(output, quality, false);
        if (m_craftUpgradeItem != null) inv.RemoveItem(m_craftUpgradeItem);
        if (recipe.m_requireOnlyOneIngredient)
        {
            ItemDrop.ItemData first = player.GetFirstRequiredItem(inv, recipe, quality, out int need, out int extra, amount);
            if (first == null) return;
            if (inv.CountItems(first.m_shared.m_name, first.m_quality, true) < need) return;
            inv.RemoveItem(first.m_shared.m_name, need, first.m_quality, true);
        }
        else player.ConsumeResources(recipe.m_resources, quality, -1, amount);
        inv.AddItem(recipe.m_item.gameObject.name, recipe.m_amount * amount, quality, 0, player.GetPlayerID(), player.GetPlayerName(),
            new Vector2i(-1, -1), cheated, true, true);
        int made = inv.CountItems(output, quality, false) - before;
        UpdateCraftingPanel(false);
        player.Message(MessageHud.MessageType.TopLeft, made > 0 ? "Crafted " + output + " x" + made : "Crafted " + output + ": dropped, the bag is full");
    }

    // ---- item grid actions ----
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (item == null || !player || mod != InventoryGrid.Modifier.Move || !m_currentContainer) return;
        var from = grid.GetInventory();
        var to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
        if (to.AddItem(item.Clone())) from.RemoveItem(item);
    }

    /// <summary>
    /// Empty in this stub, while a right click in the game uses or equips the item.
    /// </summary>
    void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
    void OnReleasedItem() => m_dragItem = null;
    void OnDropOutside() => m_dragItem = null;
    public void OnTakeAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.TakeAll(Player.m_localPlayer); }
    public void OnStackAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.StackAll(Player.m_localPlayer); }
    /// <summary>
    /// Empty in this stub, while the game repairs worn items at the current crafting station.
    /// </summary>
    void OnRepairPressed() { }
    void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) => m_dragItem = item;
    /// <summary>
    /// This stub only shows the dialog and ignores item and fromInventory, while the game first
    /// sets the dialog's slider and amount for that stack.
    /// </summary>
    void ShowSplitDialog(ItemDrop.ItemData item, Inventory fromInventory) => m_splitDialog.gameObject.SetActive(true);
}
