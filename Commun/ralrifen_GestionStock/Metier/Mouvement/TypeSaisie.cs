/*
 * Lists the six kinds of barcode entry a stock input can be.
 */
namespace ralrifen_GestionStock.Metier.Mouvement
{
    /// <summary>Nature d'une saisie par codes-barres.</summary>
    public enum TypeSaisie
    {
        BonTransfert,
        ChangementPrix,
        Inventaire,
        Livraison,
        RetourFournisseur,
        Transfert
    }
}
