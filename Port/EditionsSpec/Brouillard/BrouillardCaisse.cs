using Filters;
using RepGestionBase;
using RepGestionBase.Utilitaire.TacheCron;

namespace EditionsSpec.Brouillard
{
    /// <summary>Le brouillard de caisse (le Z) : ce qu'il contient et les journées qu'il couvre.</summary>
    public class BrouillardCaisse
    {
        public ParametresUtilisateur Parametres { get; private set; }
        public CronArgsBrouillard.BrouillardOptions BrouillardOptions { get; set; }
        public FilterComponent Filters { get; set; }

        public BrouillardCaisse(ParametresUtilisateur parametres)
        {
            Parametres = parametres;
        }
    }
}
