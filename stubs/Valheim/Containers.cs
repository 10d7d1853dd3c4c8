// Stand-in for the game's chest (Container) and cart (Wagon), written from the plugin's calls; not the real
// game. A chest keeps its items as bytes in its ZDO: every change of its inventory saves them there.
using UnityEngine;

/// <summary>
/// Opening goes through the chest's ZDO owner, which grants it by handing over ownership; this stub
/// then calls RPC_OpenResponse directly, where the game sends the answer to the asker as an RPC.
/// </summary>
public class Wagon : MonoBehaviour
{
    public bool m_inUse;
    public bool InUse() => m_inUse;
}

public class Container : MonoBehaviour, Hoverable
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true;
    public ZNetView m_rootObjectOverride;
    public Wagon m_wagon;
    public bool m_inUse;
    ZNetView m_nview;
    Inventory m_inventory;
    bool m_loading;

    void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public bool m_private;
    // A private chest opens for its builder only.
    public bool CheckAccess(long playerID) => !m_private || GetComponent<Piece>() is Piece p && p && p.GetCreator() == playerID;

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid()) return;
        Save();
    }

    void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    bool Load()
    {
        var bytes = m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (bytes == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(bytes)); }
        finally { m_loading = false; }
        return true;
    }

    public string GetHoverText()
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, false))
            return m_name + "\nNo access (ward)";
        return m_name + (m_inUse || (m_nview && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) != 0) ? " (in use)" : " (" +
            m_inventory.GetAllItems().Count + "/" + m_width * m_height + ")") + "\n[E] Open";
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        long playerID = character is Player p ? p.GetPlayerID() : 0;
        if (!CheckAccess(playerID)) { character.Message(MessageHud.MessageType.Center, "You can't open this"); return true; }
        if (m_nview.IsOwner()) { if (!m_inUse) InventoryGui.instance.Show(this); else character.Message(MessageHud.MessageType.Center, "In use"); }
        else m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "RPC_RequestOpen", playerID);
        return true;
    }

    // Runs at the owner: hands the chest to the asking peer unless someone has it open.
    public void RPC_RequestOpen(long uid, long playerID)
    {
        var zdo = m_nview.GetZDO();
        long owner = zdo.GetOwner();
        // Unlike the game, which also refuses while the attached Wagon is in use, this stub never
        // consults m_wagon.
        bool granted = !m_inUse && zdo.GetInt(ZDOVars.s_inUse) == 0;
        if (granted) zdo.SetOwner(uid);
        RPC_OpenResponse(owner, granted);
    }

    // Runs at the asking peer; uid is the peer that answered.
    public void RPC_OpenResponse(long uid, bool granted)
    {
        if (!Player.m_localPlayer) return;
        if (granted) InventoryGui.instance.Show(this);
        else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "In use");
    }

    public void TakeAll(Humanoid character)
    {
        var items = m_inventory.GetAllItems().ToArray();
        foreach (var item in items)
            if (character.GetInventory().AddItem(item.Clone())) m_inventory.RemoveItem(item);
    }

    public void StackAll(Humanoid character)
    {
        var bag = character.GetInventory();
        foreach (var item in bag.GetAllItems().ToArray())
            if (!item.m_equipped && m_inventory.HaveItem(item.m_shared.m_name, false) && m_inventory.AddItem(item.Clone())) bag.RemoveItem(item);
    }
}
