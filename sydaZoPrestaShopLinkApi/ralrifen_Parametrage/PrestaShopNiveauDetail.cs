namespace ralrifen_Parametrage
{
    /// <summary>Quand un niveau (couleur...) devient une déclinaison de l'article sur le site.</summary>
    public enum PrestaShopNiveauDetail
    {
        /// <summary>Quand sa valeur change d'un article du produit à l'autre.</summary>
        Variable,
        /// <summary>Quand il faut pour distinguer les articles du produit.</summary>
        Automatique,
        /// <summary>Dès qu'un article a une valeur.</summary>
        Toujours
    }
}
