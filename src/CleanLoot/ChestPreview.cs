/*
 * Appends a container's category line, a note when it is excluded from nearby sorting and, when
 * the preview setting is on, a slot count and contents summary to its hover text. The preview is
 * cached in static fields for one container at a time. It is rebuilt at most every 0.5 s, or 2 s
 * after a failure, and Clear resets that state.
 */
using System.Linq;
using System.Text;
using UnityEngine;
namespace CleanLoot
{
    internal static class ChestPreview
    {
        static Container current; static string preview; static float nextRefresh;
        static byte[] lastBytes; static Inventory snapshot;

        internal static void Clear()
        {
            current = null; preview = null; nextRefresh = 0f; lastBytes = null; snapshot = null;
        }

        internal static string Hover(Container c, string native)
        {
            // Any failed check returns the game's text unchanged, including a tombstone, a missing
            // view, failed access or a ward that denies access.
            var player = Player.m_localPlayer; if (!EasyCraftAndBuildFromOwnChests.Plugin.Running || EasyCraftAndBuildFromOwnChests.Plugin.HoverPreview == null ||
                c == null || player == null || c.GetComponent<TombStone>()) return native;
            var view = EasyCraftAndBuildFromOwnChests.StorageIdentity.View(c);
            if (view == null || !view.IsValid() || !Native.Access.Invoke(c, player.GetPlayerID()) ||
                (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))) return native;
            // A chest in use is skipped unless it is Native.OpenChest.
            if (c.IsInUse() && c != Native.OpenChest) return native;
            var selection = ChestAssignment.GetSelection(c);
            var suffix = "\n<color=#FFFFFF><b>" + (selection.Any ? "Chest Category: Any items"
                : CategorySummary.Describe(selection.Values, "Chest Category: ")) + "</b></color>";
            if (ChestAccess.Excluded(c)) suffix += "\n<color=#FFFFFF>Excluded from nearby sorting</color>";
            // With the preview off, the cache is left untouched.
            if (!EasyCraftAndBuildFromOwnChests.Plugin.HoverPreview.Value) return native + suffix;
            if (current != c || Time.unscaledTime >= nextRefresh)
            {
                if (current != c) { lastBytes = null; snapshot = null; }
                current = c; nextRefresh = Time.unscaledTime + 0.5f;
                try
                {
                    var inv = c.GetInventory(); if (inv == null) return native;
                    var bytes = view.GetZDO().GetByteArray(ZDOVars.s_items, null);
                    // Non-owners decode the synced ZDO bytes. The snapshot is rebuilt only when
                    // the array reference or the grid size changes.
                    if (!view.IsOwner())
                    {
                        if (bytes == null) { preview = "\nContents are syncing…"; return native + suffix + preview; }
                        if (snapshot == null || bytes != lastBytes || snapshot.GetWidth() != inv.GetWidth() || snapshot.GetHeight() != inv.GetHeight())
                        {
                            snapshot = new Inventory("Chest preview", null, inv.GetWidth(), inv.GetHeight());
                            snapshot.Load(new ZPackage(bytes)); lastBytes = bytes;
                        }
                        inv = snapshot;
                    }
                    var items = inv.GetAllItems();
                    var b = new StringBuilder("\n");
                    // For example, 12 items in a 5×4 chest read "12/20 slots". The count includes
                    // entries that the summary below filters out.
                    b.Append(items.Count).Append('/').Append(inv.GetWidth() * inv.GetHeight()).Append(" slots");
                    b.Append("\n").Append(CategorySummary.Describe(items.Where(i => i != null && i.m_shared != null && i.m_stack > 0).Select(Categories.Resolve), "Contains: "));
                    preview = b.ToString();
                }
                catch { preview = "\nContents preview unavailable"; nextRefresh = Time.unscaledTime + 2f; }
            }
            return native + suffix + preview;
        }
    }
}
