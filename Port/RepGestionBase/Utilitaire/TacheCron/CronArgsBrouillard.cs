using System;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>Arguments du brouillard de caisse (le Z).</summary>
    public class CronArgsBrouillard
    {
        /// <summary>Ce que le Z contient.</summary>
        [Flags]
        public enum BrouillardOptions
        {
            Transformation = 1,
            Click = 2,
            /// <summary>Les bons utilisés et émis.</summary>
            Bon = 4,
            RemiseBanque = 8,
            RemiseEntreeSortie = 16,
            /// <summary>Un seul bloc pour toute la période au lieu d'un par jour.</summary>
            CumulZ = 32,
            /// <summary>Une ligne de fin d'édition.</summary>
            EditionFin = 64
        }
    }
}
