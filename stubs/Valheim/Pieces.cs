// Stand-in for the game's build pieces and crafting stations, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly;
    public bool m_noInWater;
    public bool m_waterPiece;
    public EffectList m_placeEffect = new();
    public ZNetView m_nview;
    public long m_creator;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.Valid()) m_creator = m_nview.GetZDO().GetLong("creator");
    }

    public void SetCreator(long uid, string platformUserID)
    {
        m_creator = uid;
        if (m_nview.Owned()) m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public bool m_craftRequireRoof = true;
    public bool m_craftRequireFire;
    public List<GameObject> m_attachedExtensions = new();

    public int GetExtentionCount(bool checkExtensionLevel = false)
    {
        m_attachedExtensions.RemoveAll(extension => extension == null);
        return m_attachedExtensions.Count;
    }

    public int GetLevel(bool checkExtensionLevel = false) => 1 + GetExtentionCount(checkExtensionLevel);
}
