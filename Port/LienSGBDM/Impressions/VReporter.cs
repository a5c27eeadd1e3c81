using System;
using System.Collections.Generic;
using System.Globalization;
using CustomReports;
using EditionsSpec.Brouillard;
using RepGestionBase;
using Options = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions;

namespace LienSGBDM.Impressions
{
    /// <summary>Les éditions calculées ici plutôt que tirées d'un modèle, imprimées comme les états.</summary>
    public static class VReporter
    {
        // Les ventes des journées, magasins et caisses choisis : @p0, @p1 dates, @p2 codes magasin (vide : tous), @p3 toutes caisses, @p4 et @p5 caisses.
        private const string Ventes = @"WITH v AS (SELECT l.no_ligvte FROM ligvte l JOIN entvte e ON e.no_entvte = l.no_entvte
            JOIN magasin m ON m.no_magasin = e.no_magasin WHERE e.date_vte BETWEEN @p0 AND @p1
            AND (cardinality(@p2) = 0 OR m.code_magasin::text = ANY(@p2)) AND (@p3 OR e.code_caisse BETWEEN @p4 AND @p5)) ";

        /// <summary>
        /// Imprime le Z (brouillard de caisse) : par jour, ou pour toute la période avec CumulZ, le nombre et le total
        /// des ventes, le total de chaque mode de règlement et, avec Bon, les bons utilisés et émis. La base n'a pas de
        /// remises en banque ni d'entrées-sorties : RemiseBanque et RemiseEntreeSortie n'ajoutent rien.
        /// </summary>
        public static void BuildAndPrintTicket(ProgressTraitment progress, BrouillardCaisse edition, CultureInfo culture, string printerName)
        {
            var f = edition.Filters;
            var ctx = f.Connexions[0];
            var options = edition.BrouillardOptions;
            bool cumul = (options & Options.CumulZ) != 0;
            var lignes = new List<string>();
            void Ecrire(string format, params object[] args) => lignes.Add(string.Format(culture, format, args));
            Ecrire("Z {0} - magasins {1}", edition.Parametres.GetString("NomMagasin"), f.Magasins.Count == 0 ? "tous" : string.Join(", ", f.Magasins));
            Ecrire(f.ToutesCaisses ? "Toutes caisses" : "Caisses {0} à {1}", f.CaisseDebut, f.CaisseFin);
            for (var jour = f.DateDebut; jour <= f.DateFin; jour = cumul ? f.DateFin.AddDays(1) : jour.AddDays(1))
            {
                progress.CancelCheck();
                var fin = cumul ? f.DateFin : jour;
                var p = new object[] { jour, fin, f.Magasins.ToArray(), f.ToutesCaisses, f.CaisseDebut, f.CaisseFin };
                Ecrire("----------------------------------------");
                Ecrire(cumul ? "Du {0:d} au {1:d}" : "Journée du {0:d}", jour, fin);
                ctx.SQLReader(Ventes + "SELECT (SELECT COUNT(*) FROM v), (SELECT COALESCE(SUM(pvt), 0) FROM detvte WHERE no_ligvte IN (SELECT no_ligvte FROM v))",
                    r => Ecrire("Ventes : {0} - Total : {1:0.00}", r.DataReader.GetInt64(0), r.DataReader.GetDecimal(1)), p);
                ctx.SQLReader(Ventes + @"SELECT COALESCE(r.libelle, 'Règlement ' || mr.no_reglement), SUM(mr.rg) FROM modreg mr
                    LEFT JOIN reglement r ON r.no_reglement = mr.no_reglement WHERE mr.no_ligvte IN (SELECT no_ligvte FROM v) AND mr.no_bon IS NULL GROUP BY 1 ORDER BY 1",
                    r => Ecrire("  {0} : {1:0.00}", r.DataReader.GetString(0), r.DataReader.GetDecimal(1)), p);
                if ((options & Options.Bon) == 0)
                    continue;
                ctx.SQLReader(Ventes + "SELECT no_bon, rg FROM modreg WHERE no_ligvte IN (SELECT no_ligvte FROM v) AND no_bon IS NOT NULL ORDER BY no_bon",
                    r => Ecrire("  Bon utilisé n° {0} : {1:0.00}", r.DataReader.GetInt64(0), r.DataReader.GetDecimal(1)), p);
                ctx.SQLReader("SELECT no_bon, montant FROM bon WHERE date_emis::date BETWEEN @p0 AND @p1 ORDER BY no_bon",
                    r => Ecrire("  Bon émis n° {0} : {1:0.00}", r.DataReader.GetInt64(0), r.DataReader.GetDecimal(1)), jour, fin);
            }
            if ((options & Options.EditionFin) != 0)
                Ecrire("*** Fin d'édition ***");
            new RapportRendu("Z", lignes).Print(printerName);
        }
    }
}
