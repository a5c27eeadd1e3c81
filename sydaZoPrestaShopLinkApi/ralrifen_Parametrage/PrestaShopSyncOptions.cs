/*
 * Flag values combine bitwise, so each option is a distinct power of two and a site can hold
 * several at once.
 */
using System;

namespace ralrifen_Parametrage
{
    /// <summary>Options de synchronisation d'un site PrestaShop.</summary>
    [Flags]
    public enum PrestaShopSyncOptions
    {
        ReceivePurchasePrices = 1,
        DontManagePrice = 2,
        ConcatenateLevelsInName = 4,
        SyncPromos = 8,
        NoEANSync = 16,
        NoStockSync = 32
    }
}
