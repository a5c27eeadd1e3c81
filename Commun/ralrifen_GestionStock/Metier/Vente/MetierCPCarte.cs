/*
 * Reads one prepaid card and its barcode through Load and exposes them through getters only.
 * Nothing is ever written back.
 */
using System;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_GestionStock.Metier.Vente
{
    /// <summary>Une carte prépayée (table cpcarte) et son code-barres.</summary>
    public class MetierCPCarte
    {
        /// <summary>
        /// Stays null when no cpcarte row has the requested number, so GetCPCarteNoCPCarte shows
        /// whether the card was found.
        /// </summary>
        private long? _No;
        private decimal _Valeur;
        private DateTime? _DateValidite, _DateDepart;
        private string _Code;

        public static MetierCPCarte Load(ContexteMetier ctx, long noCPCarte)
        {
            var carte = new MetierCPCarte();
            ctx.SQLReader("SELECT cp.no_cpcarte, cp.valeur, cp.date_validite, cp.date_depart, c.code FROM cpcarte AS cp LEFT JOIN code AS c ON (c.no_code = cp.no_code) WHERE cp.no_cpcarte = @p0", r =>
            {
                var d = r.DataReader;
                carte._No = d.GetInt64("no_cpcarte");
                carte._Valeur = d.GetDecimal("valeur");
                // GetOptDateTime keeps a missing validity date or start date as null.
                carte._DateValidite = d.GetOptDateTime("date_validite");
                carte._DateDepart = d.GetOptDateTime("date_depart");
                // Because of the LEFT JOIN, the code is null for a card without a barcode.
                carte._Code = d.GetString("code");
            }, noCPCarte);
            return carte;
        }

        public long? GetCPCarteNoCPCarte() { return _No; }
        public decimal GetCPCarteValeur() { return _Valeur; }
        public DateTime? GetCPCarteDateValidite() { return _DateValidite; }
        public DateTime? GetCPCarteDateDepart() { return _DateDepart; }
        public string GetCodeCode() { return _Code; }
    }
}
