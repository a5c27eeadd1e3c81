/*
 * Checks the rules the printer port applies when it renders output. Each test builds data on a
 * database context, calls one driver print method, then reads back the printed text by a string
 * that contains the unique marker m and checks which lines are present or hidden. The tests cover
 * prices and loyalty lines, paper output when email fails, restoring gift-voucher parameters,
 * templates for barcode entries, and the settings window. Tests in the same xUnit collection never
 * run in parallel, so they do not mix their output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Port;
using Port.Params;
using ralrifen_GestionStock.Metier.Mouvement;
using RepGestionBase.Metier;
using TemplateObjet.ParamsControl;
using Xunit;
using static Tests.PortOutils;

namespace Tests
{
    /// <summary>Les règles du port imprimante : prix, fidélité, repli sur papier, bons cadeaux, saisies, fenêtre de réglage.</summary>
    [Collection("Port")]
    public class PortReglesTests
    {
        [Fact]
        public void Ticket_AvecOuSansPrix_AvecLaFidelite()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            // The sale carries a loyalty card, so the normal ticket must show the customer, the
            // card and the points. The marker in the article name lets Imprime match only this
            // ticket.
            var no = Vente(ctx, m, Carte(ctx, m));
            Driver().PrintTicket(ctx, no, false);
            var avec = Imprime("Article " + m);
            foreach (var attendu in new[] { "12,50 €", "Client : M. Jean Nom" + m, "Carte : CC" + m, "Points : 42", "Vous avez 42 points", "Merci " + m })
                Assert.Contains(attendu, avec);

            // Passing true prints a gift ticket: prices and the payment line disappear, but the
            // loyalty points stay.
            Driver().PrintTicket(ctx, no, true);
            var sans = Imprime("Article " + m);
            Assert.Contains("TICKET CADEAU", sans);
            Assert.Contains("Points : 42", sans);
            Assert.DoesNotContain("12,50", sans);
            Assert.DoesNotContain("Espèces", sans);

            // A second sale with a fresh marker and no card checks that the loyalty lines are left
            // out entirely instead of printing empty.
            var m2 = Marque();
            Driver().PrintTicket(ctx, Vente(ctx, m2), false);
            var sansCarte = Imprime("Article " + m2);
            Assert.DoesNotContain("Points", sansCarte);
            Assert.DoesNotContain("Client", sansCarte);
        }

        [Fact]
        public void EnvoiImpossible_LeTicketSortSurPapier()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var no = Vente(ctx, m, Carte(ctx, m), postEmail: true);
            // Sending fails because SMTP points at a closed port. The assertion still expects the
            // total on paper, so a failed send must not lose the ticket.
            Smtp(ctx, "1"); // port fermé
            Driver(email: true).PrintTicket(ctx, no, false);
            Assert.Contains("TOTAL 32,25 €", Imprime("Article " + m));
        }

        [Fact]
        public void BonCadeau_ParametresRendus_EditionMultipleComptee()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var p = ctx.UserParams;
            // The plain key and its "fin" variant get different values, so the assertions can tell
            // which set the print used.
            foreach (var cle in new[] { "Titre", "Textdebut", "TextFin" })
            {
                p.SetValue("ParamsBonscadeaux" + cle, cle + " " + m);
                p.SetValue("ParamsBonscadeaux" + cle + "fin", cle + " fin " + m);
            }
            p.SetValue("ParamsBonscadeauxSupport", "1"); // EditionMultiple
            var no = Inserer(ctx, "INSERT INTO bon (type_bon, montant, flag) VALUES (2, 30, 1) RETURNING no_bon");
            Driver().PrintBon(ctx, MetierBon.Load(ctx, no), "1");
            // The output is found by "Titre fin", so with support 1 the rendered voucher shows the
            // "fin" values in place of the plain ones.
            var texte = Imprime("Titre fin " + m);
            foreach (var attendu in new[] { "Montant : 30,00 €", "Textdebut fin " + m, "TextFin fin " + m })
                Assert.Contains(attendu, texte);
            // Une impression qui échoue (imprimante « Aucune ») rend aussi les paramètres.
            Assert.ThrowsAny<Exception>(() => new TOptionPrinterDriver().PrintBon(ctx, MetierBon.Load(ctx, no), "1"));
            // After one successful print and one failing print, the plain keys still hold their
            // original values. Any temporary change to these parameters must therefore be undone
            // even when printing throws.
            foreach (var cle in new[] { "Titre", "Textdebut", "TextFin" })
                Assert.Equal(cle + " " + m, p.GetString("ParamsBonscadeaux" + cle));
            // n_impression is 1 after one successful print and one failing print, so the failed
            // attempt must not increase it.
            Assert.Equal(1L, Convert.ToInt64(ctx.SqlScalar("SELECT n_impression FROM bon WHERE no_bon = @p0", no)));
        }

        [Fact]
        public void TicketDeTest_SansVente_LesLignesFixes()
        {
            // Sur une base sans vente, la requête de clé du ticket de test ne rend rien : la clé est NULL, pas "".
            var ctx = Base.Contexte();
            // A key query with no rows leaves only the template's fixed lines: two separators of
            // 40 dashes and the closing thanks.
            var rendu = new CustomReports.CustomReport(ctx, "TICKET_CAISSE_DEFAUT").BuildAndRender(ctx, null, null, null, "SELECT no_ligvte FROM ligvte WHERE false");
            Assert.Equal(new[] { new string('-', 40), new string('-', 40), "Merci de votre visite" }, rendu.Lignes);
        }

        [Fact]
        public void SaisiesParCodesBarres_UnModeleParNature()
        {
            var ctx = Base.Contexte();
            // Each entry type maps to the title its own template must print. The loop creates one
            // entry per type and checks both the title and the article line.
            var titres = new Dictionary<TypeSaisie, string>
            {
                { TypeSaisie.ChangementPrix, "CHANGEMENT DE PRIX" }, { TypeSaisie.Inventaire, "INVENTAIRE" },
                { TypeSaisie.Livraison, "RÉCEPTION DE LIVRAISON" }, { TypeSaisie.RetourFournisseur, "RETOUR FOURNISSEUR" }, { TypeSaisie.Transfert, "TRANSFERT" }
            };
            // Model code, model label and criteria shown as size are all switched on, so the
            // expected line reads code, model, label, then size (XL).
            var edition = new ParametrageEditionSaisieBarre
            {
                AfficherCodeModele = true, AfficherLibelleModele = true,
                AffichageCriteres = ParametrageEditionSaisieBarre.TAffichageCriteres.Taille, TriCriteres = ParametrageEditionSaisieBarre.TTriCriteres.Code
            };
            foreach (var t in titres)
            {
                var m = Marque();
                var no = Saisie(ctx, m, t.Key);
                // The collection initializer No_Entetes = { ... } calls Add on the existing list,
                // so OptionSaisieBarre must create that list itself.
                Driver().PrintSaisieBarre(ctx, new OptionSaisieBarre { No_Entetes = { no.ToString() }, TypeSaisie = t.Key, OptionsEdition = edition });
                var texte = Imprime("C1" + m);
                Assert.Contains(t.Value + " n° " + no, texte);
                Assert.Contains("C1" + m + " MOD" + m + " Pull " + m + " XL", texte);
            }
        }

        [Fact]
        public void SaisieParCodesBarres_ListeVideOuBonDeTransfert()
        {
            // Imprimante « Aucune » : toute impression lève une exception.
            var aucune = new TOptionPrinterDriver();
            var ctx = Base.Contexte();
            // With at least one header the job reaches the printer "Aucune" and throws.
            Assert.ThrowsAny<Exception>(() => aucune.PrintSaisieBarre(ctx, new OptionSaisieBarre { No_Entetes = { "1" }, TypeSaisie = TypeSaisie.Inventaire }));
            // A null or default header list returns without printing, so no exception is raised
            // even though there is no printer.
            aucune.PrintSaisieBarre(ctx, new OptionSaisieBarre { No_Entetes = null });
            aucune.PrintSaisieBarre(ctx, new OptionSaisieBarre());
            // BonTransfert raises NotImplementedException specifically, not the generic printer
            // failure.
            Assert.Throws<NotImplementedException>(() => aucune.PrintSaisieBarre(ctx, new OptionSaisieBarre { No_Entetes = { "1" }, TypeSaisie = TypeSaisie.BonTransfert }));
        }

        [Fact]
        public void FenetreDeReglage_ChoisitImprimanteEtEmail()
        {
            var driver = new TOptionPrinterDriver();
            bool rendu = false;
            // The flag records that ApresParentReactive fired once the window closed and the
            // parent was enabled again.
            driver.ApresParentReactive += (s, e) => rendu = true;
            using (var parent = new Form())
            {
                parent.Show();
                // Param opens the settings window owned by parent and disables parent while the
                // window is open.
                driver.Param(parent);
                var fenetre = parent.OwnedForms.OfType<SaisieParamDriver>().Single();
                Assert.False(parent.Enabled);
                Assert.Null(fenetre.Selected);
                // Picking a list entry and ticking Email change the driver at once, with no
                // confirm step.
                fenetre.Selected = fenetre.Liste.Single(t => t.Item1 == Imprimante);
                fenetre.Email = true;
                Assert.Equal(Imprimante, driver.PrinterName);
                Assert.True(driver.Email);
                // Closing the window must re-enable the parent and raise ApresParentReactive.
                fenetre.Close();
                Assert.True(parent.Enabled);
                Assert.True(rendu);
            }
        }
    }
}
