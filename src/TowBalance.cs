using UnityEngine;

namespace Solrenia.AlriRio;

internal static class TowBalance
{
    /// <summary>
    /// Centres the cart's attach point across its width, so the tow pulls straight and the art
    /// built after this faces straight back.
    /// </summary>
    internal static void BalanceStockChassis(Vagon wagon)
    {
        Transform attach = wagon.m_attachPoint;
        if (attach == null) return;
        Vector3 local = attach.localPosition;
        attach.localPosition = new Vector3(0f, local.y, local.z);
    }
}
