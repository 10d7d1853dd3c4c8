// Stand-in for the game's characters and world rules (Character, Humanoid, Player with crafting and
// placement, Skills, Game, ZoneSystem, PrivateArea, TombStone, MessageHud, ...), written from the plugin's
// calls; not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { string GetHoverText(); }

public class Game { public static int m_worldLevel; }

public class PlayerProfile { public static bool s_bypassCheatChecks; }

public enum GlobalKeys { NoCraftCost, NoBuildCost }

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class TerrainModifier
{
    public static bool s_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool value) => s_triggerOnPlaced = value;
}

public class Skills
{
    public enum SkillType { None, Cooking }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }
    /// <summary>
    /// This stub prints the localized text to the host console with the message type in brackets,
    /// while the game draws the message on the screen.
    /// </summary>
    public static void ShowMessage(MessageType type, string text) =>
        StandIn.Host.Print("[" + type + "] " + Localization.instance.Localize(text));
}

// A ward: inside its radius, access is denied.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>
    /// Here any active ward whose radius reaches the point denies access, whoever is asking, and
    /// flash only sends a text message. In the game, a ward lets its creator and its permitted
    /// players through, blocks only while it is enabled, and flashes its shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in s_allAreas)
            if (area && area.gameObject.activeInHierarchy && (area.transform.position - point).magnitude <= area.m_radius + radius)
            {
                if (flash && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Ward: no access");
                return false;
            }
        return true;
    }
}

public class TombStone : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "";
    /// <summary>
    /// Always false in this stub, while the game reports true once a character has died.
    /// </summary>
    public bool IsDead() => false;
    public bool IsTeleporting() => false;
    public virtual bool InPlaceMode() => false;
    // Only what the local player is told reaches the screen.
    public void Message(MessageHud.MessageType type, string msg)
    {
        if ((object)this == Player.m_localPlayer) MessageHud.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
    // Shows the equipped items on the character; the text game has nothing to draw.
    public void SetupEquipment() { }
}

// The hammer's list of pieces and the selected one.
public class PieceTable
{
    public readonly List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;
    public Piece GetSelectedPiece() => m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public long m_playerID;
    public string m_playerName = "";
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public GameObject m_hovering;
    public bool m_noPlacementCost, m_noCostCheat;
    public Vector3 m_placePos;
    public bool m_placeRequested;
    public Piece m_lastPlaced;
    public readonly Dictionary<Skills.SkillType, float> m_skills = new Dictionary<Skills.SkillType, float>();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        s_players.Add(this);
    }
    void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static Player GetPlayer(long playerID) => s_players.Find(p => p && p.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public GameObject GetHoverObject() => m_hovering && m_hovering.activeInHierarchy ? m_hovering : null;
    public bool PlacementCostDisabled => m_noPlacementCost;
    public bool NoCostCheat() => m_noCostCheat;
    public override bool InPlaceMode() => m_buildPieces != null;
    public Piece GetSelectedPiece() => m_buildPieces?.GetSelectedPiece();
    public void SetPlaceMode(PieceTable buildPieces) { m_buildPieces = buildPieces; m_placeRequested = false; }
    /// <summary>
    /// This stub adds value straight to a stored number, while the game raises a skill through the
    /// player's skills, with gain factors, levels and level-up effects.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.TryGetValue(skill, out var old); m_skills[skill] = old + value; }

    public bool TakeInput() => !InventoryGui.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible() && !Console.IsVisible();

    void Update()
    {
        if (this != m_localPlayer) return;
        UpdatePlacement(TakeInput(), Time.deltaTime);
    }

    // ---- crafting ----
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        HaveRequirementItems(recipe, discover, qualityLevel, amount);

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        bool any = false;
        foreach (var r in piece.m_resources)
        {
            if (!r.m_resItem || !Counts(r)) continue;
            int need = r.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            bool enough = m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name, -1, true) >= need;
            if (piece.m_requireOnlyOneIngredient) any |= enough;
            else if (!enough) return false;
        }
        return !piece.m_requireOnlyOneIngredient || any;
    }

    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (var r in recipe.m_resources)
        {
            if (!r.m_resItem) continue;
            int need = r.GetAmount(qualityLevel) * craftMultiplier;
            ItemDrop.ItemData item = inventory.GetItem(r.m_resItem.m_itemData.m_shared.m_name, -1, false);
            if (item != null && inventory.CountItems(item.m_shared.m_name, item.m_quality, true) >= need)
            {
                amount = need; extraAmount = 0;
                return item;
            }
        }
        amount = 0; extraAmount = 0;
        return null;
    }

    bool Counts(Piece.Requirement r)
    {
        var station = GetCurrentCraftingStation();
        return r.m_upgraderResource == (station && station.m_upgrader);
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (var r in requirements)
        {
            if (!r.m_resItem || !Counts(r)) continue;
            int amount = r.GetAmount(qualityLevel) * multiplier;
            if (amount <= 0) continue;
            m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, true);
        }
    }

    // ---- building ----
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (PlacementCostDisabled || mode == RequirementMode.IsKnown) return true;
        foreach (var r in piece.m_resources)
        {
            if (!r.m_resItem) continue;
            string name = r.m_resItem.m_itemData.m_shared.m_name;
            if (mode == RequirementMode.CanAlmostBuild) { if (!m_inventory.HaveItem(name, true)) return false; }
            else if (m_inventory.CountItems(name, -1, true) < r.GetAmount(0)) return false;
        }
        return true;
    }

    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !m_placeRequested) return;
        m_placeRequested = false;
        Piece piece = GetSelectedPiece();
        if (!takeInput || !piece) return;
        if (TryPlacePiece(piece)) ConsumeResources(piece.m_resources, 0, -1, 1);
    }

    bool TryPlacePiece(Piece piece)
    {
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, m_placePos))
        {
            Message(MessageHud.MessageType.Center, "Requires " + piece.m_craftingStation.m_name + " nearby");
            return false;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "Missing requirements");
            return false;
        }
        bool cheated = m_inventory.ItemCheated(piece.m_resources, -1, true);
        PlacePiece(piece, m_placePos, Quaternion.identity, true, cheated);
        return true;
    }

    /// <summary>
    /// doAttack and cheated are ignored here, and only the piece's object is instantiated and given
    /// a creator. In the game, placing with doAttack also swings the build tool, and placement
    /// plays the piece's place effects.
    /// </summary>
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool cheated)
    {
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        placed.SetCreator(GetPlayerID());
        m_lastPlaced = placed;
    }
}
