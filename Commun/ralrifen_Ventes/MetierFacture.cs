namespace ralrifen_Ventes
{
    /// <summary>La facture d'une vente.</summary>
    public class MetierFacture
    {
    }
}
