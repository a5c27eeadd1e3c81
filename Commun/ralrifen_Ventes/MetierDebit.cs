/*
 * A sale. LoadLigVte rebuilds one sale from ligvte, loading its lines, payments and card only when
 * asked; LoadTag does this for each sale with a given tag. A new sale is built in memory through
 * AddDetail, AddModReg, AddBonModReg and AddCarte. Sauvegarde then writes the sale day, the
 * header, the lines (lowering stock) and the payments (marking vouchers returned), in that order,
 * because each insert needs a number returned by an earlier one. A sale that already has a number
 * is never written again. GetTextTicketFidelite fills in the card's ticket text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ralrifen_Clients;
using ralrifen_GestionStock;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Une vente (table ligvte) : ses lignes (detvte), ses règlements (modreg) et la carte du client.
    /// </summary>
    public class MetierDebit
    {
        /// <summary>
        /// Null until the sale is loaded or saved; Sauvegarde returns early when it is set.
        /// </summary>
        private long? _NoLigVte;
        private long? _NoVendeur;
        private string _Libelle = "";
        private string _Tag;
        private bool _Internet;
        private bool _PostEMail;

        public MetierJourneeVente MetierJourneeVente { get; private set; }
        public MetierCarteClient MetierCarteClient { get; private set; }
        /// <summary>
        /// Starts empty, and LoadLigVte fills it only when details are requested.
        /// </summary>
        public List<DetVte> Details { get; private set; } = new List<DetVte>();
        public List<ModReg> ModRegs { get; private set; } = new List<ModReg>();

        /// <summary>Vente dont le ticket part par e-mail plutôt que sur papier.</summary>
        public bool IsPostEMail { get { return _PostEMail; } }

        /// <summary>
        /// The sale day is needed both by Sauvegarde and by the article lookup in AddDetail.
        /// </summary>
        internal MetierDebit(MetierJourneeVente journee, long? noVendeur)
        {
            MetierJourneeVente = journee;
            _NoVendeur = noVendeur;
        }

        /// <summary>Une ligne de vente : article ou référence hors stock.</summary>
        public class DetVte
        {
            public long? NoArticle, NoRfs;
            public string Code, Libelle;
            public int Qte;
            public decimal PVU;
            /// <summary>Total TTC de la ligne.</summary>
            public decimal PVT;
            /// <summary>Multiplicateur de la taxe (1.2 pour 20 %).</summary>
            public decimal Taxe1 = 1;
        }

        /// <summary>Un règlement de la vente, par mode de règlement ou par bon.</summary>
        public class ModReg
        {
            /// <summary>
            /// AddModReg sets NoReglement and AddBonModReg sets NoBon; Sauvegarde fills No_ModReg
            /// after the insert.
            /// </summary>
            public long? No_ModReg, NoReglement, NoBon;
            public decimal Rg;
            public string TransacId;
            public DateTime? Date_Dif;
            public MetierDebit MetierDebit;
        }

        /// <summary>Les ventes qui portent ce tag.</summary>
        public static List<MetierDebit> LoadTag(ContexteMetier ctx, string tag, bool details, bool reglements)
        {
            var ventes = new List<MetierDebit>();
            // Sales are loaded one by one in number order, each with its own queries.
            foreach (var no in ctx.SqlQueryListInt64("SELECT no_ligvte FROM ligvte WHERE tag = @p0 ORDER BY no_ligvte", tag))
                ventes.Add(LoadLigVte(ctx, no, details, reglements));
            return ventes;
        }

        public static MetierDebit LoadLigVte(ContexteMetier ctx, long noLigVte, bool details, bool reglements)
        {
            // Stays null when no ligvte row matches, which leads to the ArgumentException below.
            MetierDebit vente = null;
            long? noCarte = null;
            ctx.SQLReader("SELECT no_entvte, no_vendeur, no_carteclient, libelle, tag, internet, postemail FROM ligvte WHERE no_ligvte = @p0", r =>
            {
                var d = r.DataReader;
                // Each sale loads its own sale day through MetierJourneeVente.Load.
                vente = new MetierDebit(MetierJourneeVente.Load(ctx, d.GetInt64("no_entvte")), d.GetValue("no_vendeur") as long?)
                {
                    _NoLigVte = noLigVte,
                    _Libelle = d.GetString("libelle"),
                    _Tag = d.GetString("tag"),
                    _Internet = d.GetBoolean("internet"),
                    _PostEMail = d.GetBoolean("postemail")
                };
                // Only the card number is kept here; the card itself is loaded after this reader
                // callback has finished.
                noCarte = d.GetValue("no_carteclient") as long?;
            }, noLigVte);
            if (vente == null)
                throw new ArgumentException("Vente inconnue : " + noLigVte);
            if (noCarte.HasValue)
                vente.MetierCarteClient = MetierCarteClient.Load(ctx, noCarte.Value);
            // Without details, Details stays empty, and the total given by GetTextTicketFidelite
            // is then 0.
            if (details)
                ctx.SQLReader("SELECT no_article, no_rfs, code, libelle, qte, pvu, pvt, taxe1 FROM detvte WHERE no_ligvte = @p0 ORDER BY no_detvte", r =>
                {
                    var d = r.DataReader;
                    vente.Details.Add(new DetVte()
                    {
                        NoArticle = d.GetValue("no_article") as long?, NoRfs = d.GetValue("no_rfs") as long?, Code = d.GetString("code"),
                        Libelle = d.GetString("libelle"), Qte = d.GetInt32("qte"), PVU = d.GetDecimal("pvu"), PVT = d.GetDecimal("pvt"), Taxe1 = d.GetDecimal("taxe1")
                    });
                }, noLigVte);
            if (reglements)
                ctx.SQLReader("SELECT no_modreg, no_reglement, no_bon, rg, transac_id, date_dif FROM modreg WHERE no_ligvte = @p0 ORDER BY no_modreg", r =>
                {
                    var d = r.DataReader;
                    // Each payment points back to the sale it belongs to.
                    vente.ModRegs.Add(new ModReg()
                    {
                        No_ModReg = d.GetInt64("no_modreg"), NoReglement = d.GetValue("no_reglement") as long?, NoBon = d.GetValue("no_bon") as long?,
                        Rg = d.GetDecimal("rg"), TransacId = d.GetString("transac_id"), Date_Dif = d.GetOptDateTime("date_dif"), MetierDebit = vente
                    });
                }, noLigVte);
            return vente;
        }

        public long? GetLigVteNoLigVte() { return _NoLigVte; }
        public void SetLigVteLibelle(string libelle) { _Libelle = libelle; }
        public void SetLigVteTag(string tag) { _Tag = tag; }
        public void SetVenteInternet(bool internet) { _Internet = internet; }

        public bool IsCarte() { return MetierCarteClient != null; }

        public bool IsMembre() { return IsCarte() && MetierCarteClient.IsMembre(); }

        /// <summary>Attache à la vente la carte donnée, sinon la dernière carte valide du membre.</summary>
        public void AddCarte(ContexteMetier ctx, MetierCarteClient carte, long? noMembre)
        {
            // With no card given, the member's non-quarantined card with the highest number is
            // used. If the member has no such card, or if both arguments are null, the sale keeps
            // its current card.
            if (carte == null && noMembre.HasValue)
                foreach (var no in ctx.SqlQueryListInt64("SELECT no_carteclient FROM carteclient WHERE no_membre = @p0 AND quarantaine = 0 ORDER BY no_carteclient DESC LIMIT 1", noMembre.Value))
                    carte = MetierCarteClient.Load(ctx, no);
            if (carte != null)
                MetierCarteClient = carte;
        }

        /// <summary>
        /// The line total is rounded to 2 decimals with the default banker's rounding: 3 × 1.995 =
        /// 5.985 becomes 5.98. A negative quantity gives a negative total.
        /// </summary>
        private DetVte Ajouter(DetVte ligne, int qte, decimal prix)
        {
            ligne.Qte = qte;
            ligne.PVU = prix;
            ligne.PVT = Math.Round(qte * prix, 2);
            Details.Add(ligne);
            return ligne;
        }

        /// <summary>Ligne d'une référence hors stock (frais de port, divers...).</summary>
        public DetVte AddDetail(ContexteMetier ctx, long noRfs, int qte, decimal prix)
        {
            var ligne = new DetVte() { NoRfs = noRfs };
            // An unknown no_rfs leaves Code and Libelle null, but the line is still added.
            ctx.SQLReader("SELECT code, libelle FROM rfs WHERE no_rfs = @p0", r =>
            {
                ligne.Code = r.DataReader.GetString(0);
                ligne.Libelle = r.DataReader.GetString(1);
            }, noRfs);
            return Ajouter(ligne, qte, prix);
        }

        /// <summary>
        /// Ligne de l'article qui porte ce code (référence ou EAN) dans le magasin de la journée ; l'article
        /// du magasin est créé s'il n'y existe pas encore. Un code inconnu donne une ligne sans article.
        /// </summary>
        public DetVte AddDetail(ContexteMetier ctx, string code, QueVeuxTu.TAction action, int qte, decimal prix)
        {
            // The label starts as the code, so a code that is not found still prints something.
            var ligne = new DetVte() { Code = code, Libelle = code };
            long? noCritmod = null, noLibtaille = null;
            // The trimmed code is compared with the trimmed stored code, and only the first match
            // is used. The label is the model and size labels joined by a space.
            ctx.SQLReader(@"SELECT cc.no_critmod, cc.no_libtaille, CONCAT(mo.libelle, ' ', lt.libelle)
                            FROM code AS c JOIN critcode AS cc ON (cc.no_code = c.no_code)
                                LEFT JOIN critmod AS cr ON (cr.no_critmod = cc.no_critmod) LEFT JOIN modele AS mo ON (mo.no_modele = cr.no_modele)
                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = cc.no_libtaille)
                            WHERE TRIM(c.code) = @p0 LIMIT 1", r =>
            {
                noCritmod = r.DataReader.GetInt64(0);
                noLibtaille = r.DataReader.GetInt64(1);
                ligne.Libelle = r.DataReader.GetString(2);
            }, code.Trim());
            // Only a code that was found leads to an article lookup.
            if (noCritmod.HasValue)
            {
                // The article is looked up by model and size in the shop of the sale day.
                ligne.NoArticle = ctx.SqlScalar("SELECT no_article FROM article WHERE no_critmod = @p0 AND no_libtaille = @p1 AND no_magasin = @p2 LIMIT 1",
                    noCritmod, noLibtaille, MetierJourneeVente.NoMagasin) as long?;
                // When the shop has no such article and the action asks for it, the article is
                // created with the sale price as its pva.
                if (ligne.NoArticle == null && action == QueVeuxTu.TAction.tkConsultOrCreateIfNotFound)
                    ligne.NoArticle = Convert.ToInt64(ctx.SqlScalar("INSERT INTO article (no_critmod, no_libtaille, no_magasin, pva) VALUES (@p0, @p1, @p2, @p3) RETURNING no_article",
                        noCritmod, noLibtaille, MetierJourneeVente.NoMagasin, prix));
            }
            // The line is added even when no article was found; such a line leaves stock unchanged
            // on save.
            return Ajouter(ligne, qte, prix);
        }

        public ModReg AddModReg(long noReglement, decimal montant)
        {
            var reglement = new ModReg() { NoReglement = noReglement, Rg = montant, MetierDebit = this };
            ModRegs.Add(reglement);
            return reglement;
        }

        /// <summary>Règlement par le bon qui porte ce code, de son montant ; null quand aucun bon valide n'a ce code.</summary>
        public ModReg AddBonModReg(ContexteMetier ctx, string code)
        {
            ModReg reglement = null;
            // Only a voucher that is not quarantined and not yet returned matches. The payment is
            // the voucher's whole amount.
            ctx.SQLReader(@"SELECT b.no_bon, b.montant FROM bon AS b JOIN code AS c ON (c.no_code = b.no_code)
                            WHERE TRIM(c.code) = @p0 AND b.quarantaine = 0 AND b.date_retour IS NULL LIMIT 1", r =>
            {
                reglement = new ModReg() { NoBon = r.DataReader.GetInt64(0), Rg = r.DataReader.GetDecimal(1), MetierDebit = this };
            }, code.Trim());
            // When no voucher matches, nothing is added and null is returned.
            if (reglement != null)
                ModRegs.Add(reglement);
            return reglement;
        }

        /// <summary>
        /// Enregistre la vente nouvelle avec sa journée, ses lignes et ses règlements, baisse le stock des
        /// articles vendus et marque rendus les bons utilisés.
        /// </summary>
        public void Sauvegarde(ContexteMetier ctx, bool imprimer)
        {
            // A sale that already has a number is not inserted twice.
            if (_NoLigVte.HasValue)
                return;
            // The sale day is saved first because ligvte needs its NoEntVte.
            MetierJourneeVente.Sauvegarde(ctx);
            // The card number is null when there is no card, and also when the attached card has
            // not been saved.
            _NoLigVte = Convert.ToInt64(ctx.SqlScalar(@"INSERT INTO ligvte (no_entvte, no_vendeur, no_carteclient, libelle, tag, internet, postemail)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) RETURNING no_ligvte",
                MetierJourneeVente.NoEntVte, _NoVendeur, IsCarte() ? MetierCarteClient.NoCarteClient : null, _Libelle, _Tag, _Internet, _PostEMail));
            foreach (var d in Details)
            {
                ctx.SqlExecute("INSERT INTO detvte (no_ligvte, no_article, no_rfs, code, libelle, qte, pvu, pvt, taxe1) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    _NoLigVte, d.NoArticle, d.NoRfs, d.Code, d.Libelle, d.Qte, d.PVU, d.PVT, d.Taxe1);
                // Stock drops by the quantity: selling 2 of an article with 10 in stock leaves 8.
                if (d.NoArticle.HasValue)
                    ctx.SqlExecute("UPDATE article SET stock = stock - @p0 WHERE no_article = @p1", d.Qte, d.NoArticle);
            }
            foreach (var m in ModRegs)
            {
                // The new number is stored back on the payment.
                m.No_ModReg = Convert.ToInt64(ctx.SqlScalar("INSERT INTO modreg (no_ligvte, no_reglement, no_bon, rg, transac_id, date_dif) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING no_modreg",
                    _NoLigVte, m.NoReglement, m.NoBon, m.Rg, m.TransacId, m.Date_Dif));
                // Setting date_retour makes the voucher invisible to AddBonModReg afterwards, so
                // it cannot pay twice.
                if (m.NoBon.HasValue)
                    ctx.SqlExecute("UPDATE bon SET n_retour = n_retour + 1, date_retour = now() AT TIME ZONE 'utc' WHERE no_bon = @p0", m.NoBon);
            }
        }

        /// <summary>Le texte de fidélité du type de carte, avec les points de la carte ({0}) et le total de la vente ({1}).</summary>
        public string GetTextTicketFidelite(NumberFormatInfo nfi)
        {
            // A sale without a card has no loyalty text.
            if (!IsCarte())
                return "";
            // The total is the sum of the loaded line totals.
            decimal total = 0;
            foreach (var d in Details)
                total += d.PVT;
            // For example, the text "Points {0} - total {1:0.00}" with 12.75 points and a total of
            // 45.5 gives "Points 12 - total 45.50", using the separators from nfi.
            return string.Format(nfi, MetierCarteClient.TexteFidelite, MetierCarteClient.GetPointFlottantRestant(MetierJourneeVente.GetEntVteDateVte()), total);
        }
    }
}
