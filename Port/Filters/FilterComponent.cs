/*
 * Gathers the choice of sales days for a report: the connections to query, a date range cut to
 * whole days, a till range or all tills, and shop codes. CreateForEntvte is the only way to fill
 * it, because every setter is private.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;

namespace Filters
{
    /// <summary>Le choix des journées de vente (entvte) d'une édition : période, caisses et magasins (codes).</summary>
    public class FilterComponent
    {
        public List<ContexteMetier> Connexions { get; private set; }
        public DateTime DateDebut { get; private set; }
        public DateTime DateFin { get; private set; }
        public bool ToutesCaisses { get; private set; }
        public int CaisseDebut { get; private set; }
        public int CaisseFin { get; private set; }
        public List<string> Magasins { get; private set; }

        public static FilterComponent CreateForEntvte(List<ContexteMetier> connexions, ParametresUtilisateur parametres, DateTime from, DateTime to,
            bool allTills, int tillFrom, int tillTo, List<string> shops)
        {
            return new FilterComponent()
            {
                Connexions = connexions, DateDebut = from.Date, DateFin = to.Date,
                ToutesCaisses = allTills, CaisseDebut = tillFrom, CaisseFin = tillTo, Magasins = shops ?? new List<string>()
            };
        }
    }
}
