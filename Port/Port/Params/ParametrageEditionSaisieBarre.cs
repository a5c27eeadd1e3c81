namespace Port.Params
{
    /// <summary>Présentation d'une saisie par codes-barres imprimée.</summary>
    public class ParametrageEditionSaisieBarre
    {
        /// <summary>Critères de l'article imprimés avec chaque ligne.</summary>
        public enum TAffichageCriteres
        {
            Aucun,
            Taille
        }

        /// <summary>Ordre des lignes.</summary>
        public enum TTriCriteres
        {
            Saisie,
            Code
        }

        public TAffichageCriteres AffichageCriteres;
        public bool AfficherCodeModele;
        public bool AfficherLibelleModele;
        public TTriCriteres TriCriteres;
    }
}
