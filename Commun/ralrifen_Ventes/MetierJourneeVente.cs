/*
 * Finds, creates or reloads one sales day of a till in a shop, keyed by shop number, till code and
 * date in the entvte table, and keeps the shop name with it. AutoCreateVente looks the day up and
 * may return an unsaved day whose number is still null. Sauvegarde then inserts that day and
 * records the generated number, so it must run before anything needs NoEntVte. Load rebuilds a day
 * from its number, and CreateDebit starts a sale tied to this day.
 */
using System;
using System.Globalization;
using LoadResources;
using RepGestionBase;

namespace ralrifen_Ventes
{
    /// <summary>La journée de vente d'une caisse d'un magasin (table entvte).</summary>
    public class MetierJourneeVente
    {
        /// <summary>
        /// Stays null until the day is found in entvte or inserted by Sauvegarde. Sauvegarde
        /// inserts only while it is null, so calling it twice adds one row.
        /// </summary>
        private long? _NoEntVte;
        private long _NoMagasin;
        private short _CodeCaisse;
        private DateTime _DateVte;
        private string _NomMagasin;

        internal long? NoEntVte { get { return _NoEntVte; } }
        internal long NoMagasin { get { return _NoMagasin; } }

        /// <summary>
        /// La journée de ce magasin, de cette caisse et de cette date ; quand elle n'existe pas encore, une
        /// nouvelle journée (enregistrée par Sauvegarde) si creer, sinon null.
        /// </summary>
        public static MetierJourneeVente AutoCreateVente(ContexteMetier ctx, DateTime date, long noMagasin, short codeCaisse, bool creer, bool ouverte)
        {
            // Only the date part is kept and queried, so a call at 14:35 and one at 09:00 on the
            // same day find the same row.
            var journee = new MetierJourneeVente() { _NoMagasin = noMagasin, _CodeCaisse = codeCaisse, _DateVte = date.Date };
            ctx.SQLReader("SELECT no_entvte FROM entvte WHERE no_magasin = @p0 AND code_caisse = @p1 AND date_vte = @p2",
                r => journee._NoEntVte = r.DataReader.GetInt64(0), noMagasin, codeCaisse, date.Date);
            // Unless the reader callback set a number, no row was found. Without creer nothing
            // more is read; with creer the day is returned unsaved, with NoEntVte still null.
            if (journee._NoEntVte == null && !creer)
                return null;
            journee._NomMagasin = (string)ctx.SqlScalar("SELECT nom FROM magasin WHERE no_magasin = @p0", noMagasin);
            return journee;
        }

        internal static MetierJourneeVente Load(ContexteMetier ctx, long noEntVte)
        {
            var journee = new MetierJourneeVente() { _NoEntVte = noEntVte };
            ctx.SQLReader("SELECT e.no_magasin, e.code_caisse, e.date_vte, m.nom FROM entvte AS e LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) WHERE e.no_entvte = @p0",
                r =>
                {
                    journee._NoMagasin = r.DataReader.GetInt64(0);
                    journee._CodeCaisse = r.DataReader.GetInt16(1);
                    journee._DateVte = r.DataReader.GetDateTime(2);
                    journee._NomMagasin = r.DataReader.GetString(3);
                }, noEntVte);
            return journee;
        }

        public void Sauvegarde(ContexteMetier ctx)
        {
            if (_NoEntVte == null)
                _NoEntVte = Convert.ToInt64(ctx.SqlScalar("INSERT INTO entvte (no_magasin, code_caisse, date_vte) VALUES (@p0, @p1, @p2) RETURNING no_entvte",
                    _NoMagasin, _CodeCaisse, _DateVte));
        }

        public DateTime GetEntVteDateVte()
        {
            return _DateVte;
        }

        public string GetNomMagasin()
        {
            return _NomMagasin;
        }

        public NumberFormatInfo GetNumberFormatInfo()
        {
            return LoadPack.CurrentCulture.NumberFormat;
        }

        /// <summary>Une nouvelle vente de cette journée, faite par ce vendeur.</summary>
        public MetierDebit CreateDebit(ContexteMetier ctx, long noVendeur)
        {
            return new MetierDebit(this, noVendeur);
        }
    }
}
