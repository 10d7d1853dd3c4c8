// Stand-in for the game's building types (Piece and its requirements, the hammer's build menu BuildUi and
// BuildUiPieceButton, and the HUD with hover name and piece description), written from the plugin's calls;
// not the real game.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using StandIn;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    void Awake()
    {
        var view = GetComponent<ZNetView>();
        if (view && view.IsValid()) m_creator = view.GetZDO().GetLong(ZDOVars.s_creator);
    }

    public long GetCreator() => m_creator;

    public void SetCreator(long uid)
    {
        m_creator = uid;
        var view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Piece Piece { get; set; }
    public Button m_button;

    public void UpdateRequirements()
    {
        var player = Player.m_localPlayer;
        m_button.interactable = player && Piece && player.HaveRequirements(Piece, Player.RequirementMode.CanBuild);
    }
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    public GameObject m_root;
    public List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    public BuildUiPieceButton m_specialPieceButton;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public void OpenBuildMenu()
    {
        var player = Player.m_localPlayer;
        if (!player || player.m_buildPieces == null) return;
        m_root.SetActive(true);
        var pieces = player.m_buildPieces.m_pieces;
        for (int i = 0; i < pieces.Count; i++)
        {
            if (i == m_pieceButtons.Count)
            {
                int index = i;
                var button = Ui.Button(m_root.transform, "Piece " + i, "", 20 + i % 6 * 160, 50 + i / 6 * 50, 150, 44, () => Select(index));
                var piece = button.gameObject.AddComponent<BuildUiPieceButton>();
                piece.m_button = button;
                m_pieceButtons.Add(piece);
            }
            var b = m_pieceButtons[i];
            b.gameObject.SetActive(true);
            b.Piece = pieces[i].GetComponent<Piece>();
            b.GetComponentInChildren<TMP_Text>(true).text = b.Piece.m_name;
            b.UpdateRequirements();
        }
        for (int i = pieces.Count; i < m_pieceButtons.Count; i++) m_pieceButtons[i].gameObject.SetActive(false);
    }

    void Select(int index)
    {
        var player = Player.m_localPlayer;
        if (player && player.m_buildPieces != null) player.m_buildPieces.m_selected = index;
    }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (m_root.activeSelf && (!player || !player.InPlaceMode())) m_root.SetActive(false);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName, m_pieceDescription;
    public GameObject m_pieceInfo;
    public readonly List<GameObject> m_requirementElements = new List<GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        var player = Player.m_localPlayer;
        UpdateCrosshair(player, 0f);
        var piece = player && player.InPlaceMode() ? player.GetSelectedPiece() : null;
        m_pieceInfo.SetActive(piece);
        if (piece) SetupPieceInfo(piece);
    }

    /// <summary>
    /// bowDrawPercentage is ignored and only the hover text is set in this stub, while the game's
    /// crosshair also shows how far a bow is drawn.
    /// </summary>
    void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        var hover = player ? player.GetHoverObject() : null;
        var hoverable = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }

    void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece.m_name;
        int shown = 0;
        foreach (var req in piece.m_resources)
        {
            if (shown == m_requirementElements.Count) m_requirementElements.Add(Ui.Text(m_pieceInfo.transform, "Requirement " + shown, "", 0, 80 + shown * 32, 360, 30).gameObject);
            if (InventoryGui.SetupRequirement(m_requirementElements[shown].transform, req, Player.m_localPlayer, false, 0, 1)) shown++;
        }
        for (int i = shown; i < m_requirementElements.Count; i++) m_requirementElements[i].SetActive(false);
    }
}
