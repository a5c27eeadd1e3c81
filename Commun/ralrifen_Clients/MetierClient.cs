/*
 * Handles a customer (membre) and their family. LoadMail fills the object from the first member
 * with a matching mail; if none matches, the object stays in creation mode. Every setter goes
 * through Changer, which marks the object changed only when the value really differs. Sauvegarde
 * either inserts a family, the member and a new card, or updates the member row, and then clears
 * the changed mark. The shop, country and card type are used only when a customer is created.
 */
using System;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_Clients
{
    /// <summary>
    /// Un client : le membre (table membre), sa famille (familleclient : magasin, pays) et, à la création,
    /// sa carte. Les bits de membre.flag sont les listes de diffusion dont le membre est retiré.
    /// La date de naissance est le critère d'anniversaire 1 (jj1, mm1, aa1).
    /// </summary>
    public class MetierClient
    {
        /// <summary>
        /// Null means the member is not in the database yet; IsCreation tests this field.
        /// </summary>
        private long? _NoMembre;
        private long? _NoMagasin, _NoTypeCarte, _NoPays;
        /// <summary>
        /// Text fields default to "" so a new member is inserted with empty strings rather than
        /// nulls; only _Mail stays null unless it is set.
        /// </summary>
        private string _Ident = "", _Nom = "", _Prenom = "", _Mail, _Memo = "";
        private bool _Chef;
        /// <summary>
        /// A bit mask: AddListDiffustion sets bits and RemoveListDiffustion clears them.
        /// </summary>
        private int _Flag;
        private int? _Jour, _Mois, _Annee;
        /// <summary>
        /// Set by Changer and cleared only at the end of Sauvegarde.
        /// </summary>
        private bool _Changed;

        /// <summary>Le membre qui a cette adresse e-mail ; sinon un nouveau client, en création.</summary>
        public static MetierClient LoadMail(ContexteMetier ctx, string mail, object filtre = null)
        {
            var client = new MetierClient();
            // The mail is trimmed, and both sides are lower-cased. Quarantined members are
            // ignored. When several members share the mail, the lowest no_membre wins.
            ctx.SQLReader(@"SELECT m.no_membre, m.ident, m.nom, m.prenom, m.mail, m.memo, m.chef, m.flag, m.jj1, m.mm1, m.aa1
                            FROM membre AS m WHERE LOWER(m.mail) = LOWER(@p0) AND m.quarantaine = 0 ORDER BY m.no_membre LIMIT 1", r =>
            {
                var d = r.DataReader;
                client._NoMembre = d.GetInt64("no_membre");
                client._Ident = d.GetString("ident");
                client._Nom = d.GetString("nom");
                client._Prenom = d.GetString("prenom");
                client._Mail = d.GetString("mail");
                client._Memo = d.GetString("memo");
                client._Chef = d.GetBoolean("chef");
                client._Flag = d.GetInt32("flag");
                // With "as", a null jj1, mm1 or aa1 gives a null part of the birth date.
                client._Jour = d.GetValue("jj1") as int?;
                client._Mois = d.GetValue("mm1") as int?;
                client._Annee = d.GetValue("aa1") as int?;
            }, mail.Trim());
            return client;
        }

        public long? GetMembreNoMembre() { return _NoMembre; }
        public bool IsCreation() { return _NoMembre == null; }
        public bool IsChanged() { return _Changed; }

        /// <summary>
        /// object.Equals also handles nulls and boxed int? values. Setting the name "Dupont" on a
        /// member already named "Dupont" leaves _Changed false.
        /// </summary>
        private void Changer<T>(ref T champ, T valeur)
        {
            if (!Equals(champ, valeur))
            {
                champ = valeur;
                _Changed = true;
            }
        }

        public void SetMembreIdent(string ident) { Changer(ref _Ident, ident); }
        public void SetMembreNom(string nom) { Changer(ref _Nom, nom); }
        public void SetMembrePrenom(string prenom) { Changer(ref _Prenom, prenom); }
        public void SetMembreMail(string mail) { Changer(ref _Mail, mail); }
        public void SetMembreMemo(string memo) { Changer(ref _Memo, memo); }
        /// <summary>Le membre devient le chef de sa famille.</summary>
        public void SetMembreChef() { Changer(ref _Chef, true); }
        public void SetFamilleClientNoMagasin(long noMagasin) { Changer(ref _NoMagasin, noMagasin); }
        public void SetNoTypeCarte(long noTypeCarte) { Changer(ref _NoTypeCarte, noTypeCarte); }
        public void SetAdressesNoPays(long noPays) { Changer(ref _NoPays, noPays); }
        /// <summary>
        /// For example, a flag of 5 (binary 101) with list 2 (binary 010) becomes 7 (binary 111).
        /// Adding bits that are already set changes nothing.
        /// </summary>
        public void AddListDiffustion(int liste) { Changer(ref _Flag, _Flag | liste); }
        /// <summary>
        /// For example, removing 4 from 7 leaves 3. Removing bits that are not set changes nothing.
        /// </summary>
        public void RemoveListDiffustion(int liste) { Changer(ref _Flag, _Flag & ~liste); }

        /// <summary>
        /// A null date clears all three parts. Each part is compared on its own, so changing only
        /// the year still marks the member changed.
        /// </summary>
        public void SetMembreDateDeNaissance(DateTime? date)
        {
            Changer(ref _Jour, date.HasValue ? date.Value.Day : (int?)null);
            Changer(ref _Mois, date.HasValue ? date.Value.Month : (int?)null);
            Changer(ref _Annee, date.HasValue ? date.Value.Year : (int?)null);
        }

        /// <summary>
        /// Un client en création : sa famille, le membre et sa carte du type donné sont ajoutés ;
        /// sinon le membre est mis à jour.
        /// </summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            if (IsCreation())
            {
                // The family is inserted first because the member row needs its number.
                var noFamille = Convert.ToInt64(ctx.SqlScalar("INSERT INTO familleclient (no_magasin, no_pays) VALUES (@p0, @p1) RETURNING no_familleclient", _NoMagasin, _NoPays));
                _NoMembre = Convert.ToInt64(ctx.SqlScalar(@"INSERT INTO membre (no_familleclient, ident, nom, prenom, mail, memo, chef, flag, jj1, mm1, aa1)
                    VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10) RETURNING no_membre",
                    noFamille, _Ident, _Nom, _Prenom, _Mail, _Memo, _Chef, _Flag, _Jour, _Mois, _Annee));
                var carte = new MetierCarteClient();
                // If no card type was set, 0 is stored.
                carte.SetCarteClientNoTypeCarte(ctx, _NoTypeCarte ?? 0);
                carte.SetCarteClientNoMembre(_NoMembre);
                // The card is saved after the member so that it carries the new no_membre.
                carte.Sauvegarde(ctx, false);
            }
            else
                ctx.SqlExecute(@"UPDATE membre SET ident = @p1, nom = @p2, prenom = @p3, mail = @p4, memo = @p5, chef = @p6, flag = @p7, jj1 = @p8, mm1 = @p9, aa1 = @p10
                    WHERE no_membre = @p0", _NoMembre, _Ident, _Nom, _Prenom, _Mail, _Memo, _Chef, _Flag, _Jour, _Mois, _Annee);
            // Reached after either the insert or the update, so IsChanged stays false until the
            // next real change.
            _Changed = false;
        }
    }
}
