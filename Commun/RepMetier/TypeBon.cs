using System.ComponentModel;

namespace RepMetier
{
    /// <summary>Type d'un bon (colonne bon.type_bon).</summary>
    public enum TypeBon
    {
        [Description("Bon d'achat")] tbMediaAchat = 1,
        [Description("Chèque cadeau")] tbMediaVente = 2,
        [Description("Bon de fidélité")] tbBonFidelite = 3
    }
}
