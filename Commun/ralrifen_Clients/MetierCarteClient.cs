/*
 * Holds one loyalty card in memory. Load fills it from carteclient, joined to the member, the
 * barcode and the card type. Sauvegarde writes a card that has not been saved yet: it inserts the
 * card, then creates a code row "CC" plus the card number with type 2, and links that code to the
 * card. The setters change memory only. A loaded or already saved card is never written again,
 * because NoCarteClient is then set.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_Clients
{
    /// <summary>Une carte client (table carteclient), son code-barres et le membre qui la porte.</summary>
    public class MetierCarteClient
    {
        private long? _NoMembre, _NoTypeCarte;
        private DateTime _DateEmit = DateTime.Now;
        private decimal _Points;
        private string _Ident, _Nom, _Prenom, _Mail;
        private readonly List<CodeCarte> _Codes = new List<CodeCarte>();

        /// <summary>
        /// Stays null until the card is loaded or inserted; Sauvegarde treats any value here as
        /// meaning the card already exists.
        /// </summary>
        internal long? NoCarteClient { get; private set; }
        /// <summary>
        /// Defaults to "" when the card type has no text, so it can always be passed as a format
        /// string to string.Format.
        /// </summary>
        internal string TexteFidelite { get; private set; } = "";

        public static MetierCarteClient Load(ContexteMetier ctx, long noCarteClient)
        {
            // The number is set even if no row matches. The other fields then keep their defaults,
            // and a later Sauvegarde does nothing.
            var carte = new MetierCarteClient() { NoCarteClient = noCarteClient };
            ctx.SQLReader(@"SELECT c.no_membre, c.no_typecarte, c.date_emit, c.points, m.ident, m.nom, m.prenom, m.mail, co.code, t.texte_fidelite
                            FROM carteclient AS c LEFT JOIN membre AS m ON (m.no_membre = c.no_membre)
                                LEFT JOIN code AS co ON (co.no_code = c.no_code) LEFT JOIN typecarte AS t ON (t.no_typecarte = c.no_typecarte)
                            WHERE c.no_carteclient = @p0", r =>
            {
                var d = r.DataReader;
                // With "as", a DBNull value becomes a null long?.
                carte._NoMembre = d.GetValue("no_membre") as long?;
                carte._NoTypeCarte = d.GetValue("no_typecarte") as long?;
                carte._DateEmit = d.GetDateTime("date_emit");
                carte._Points = d.GetDecimal("points");
                carte._Ident = d.GetString("ident");
                carte._Nom = d.GetString("nom");
                carte._Prenom = d.GetString("prenom");
                carte._Mail = d.GetString("mail");
                carte.TexteFidelite = d.GetString("texte_fidelite") ?? "";
                // Because of the LEFT JOIN, a card without a barcode leaves the code list empty.
                if (d.GetString("code") != null)
                    carte._Codes.Add(new CodeCarte() { Code = d.GetString("code") });
            }, noCarteClient);
            return carte;
        }

        public void SetCarteClientDateEmit(DateTime date) { _DateEmit = date; }
        public void SetCarteClientNoTypeCarte(ContexteMetier ctx, long noTypeCarte) { _NoTypeCarte = noTypeCarte; }
        public void SetCarteClientNoMembre(long? noMembre) { _NoMembre = noMembre; }

        /// <summary>Enregistre une carte nouvelle avec son code-barres (code de type 2, « CC » suivi du numéro de carte).</summary>
        public void Sauvegarde(ContexteMetier ctx, bool imprimer)
        {
            if (NoCarteClient.HasValue)
                return;
            NoCarteClient = Convert.ToInt64(ctx.SqlScalar("INSERT INTO carteclient (no_membre, no_typecarte, date_emit) VALUES (@p0, @p1, @p2) RETURNING no_carteclient",
                _NoMembre, _NoTypeCarte, _DateEmit));
            // For example, card 1234 gets the barcode "CC1234".
            var code = "CC" + NoCarteClient.Value;
            // The inner INSERT into code runs first, as an argument, and the no_code it returns is
            // what the UPDATE stores on the card.
            ctx.SqlExecute("UPDATE carteclient SET no_code = @p0 WHERE no_carteclient = @p1",
                Convert.ToInt64(ctx.SqlScalar("INSERT INTO code (code, type) VALUES (@p0, 2) RETURNING no_code", code)), NoCarteClient);
            _Codes.Add(new CodeCarte() { Code = code });
        }

        /// <summary>Les points de fidélité de la carte, arrondis à l'entier inférieur.</summary>
        public int GetPointFlottantRestant(DateTime date)
        {
            // Rounds toward minus infinity: 12.75 points give 12, and -0.5 gives -1.
            return (int)Math.Floor(_Points);
        }

        /// <summary>
        /// Returns the card's own list, so a caller that changes it changes the card.
        /// </summary>
        public List<CodeCarte> GetCodes() { return _Codes; }
        public bool IsMembre() { return _NoMembre.HasValue; }
        public string GetMembreMail1() { return _Mail; }
        public string GetMembreIdent() { return _Ident; }
        public string GetMembreNom() { return _Nom; }
        public string GetMembrePrenom() { return _Prenom; }
    }
}
