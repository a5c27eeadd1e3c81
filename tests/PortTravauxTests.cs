/*
 * Runs each print job of the printer port once, using rows the test inserts, and checks the text
 * that comes out on the print queue or in a PDF sent by email. Every test follows the same path:
 * take a context and a unique marker m, create data through Vente, Saisie, Carte or Inserer, call
 * one driver method, then fetch the output by a string containing m. Email cases first call
 * Smtp(ctx) and read the PDF sent to the card holder's address. Amounts are checked in French
 * format, such as "32,25 €".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Port;
using Port.Params;
using ralrifen_GestionStock.Metier.Mouvement;
using ralrifen_GestionStock.Metier.Vente;
using ralrifen_Ventes;
using RepGestionBase.Metier;
using Xunit;
using static Tests.PortOutils;

namespace Tests
{
    /// <summary>Chaque travail du port imprimante, sur la file CUPS ou par e-mail, avec les données que le test crée.</summary>
    [Collection("Port")]
    public class PortTravauxTests
    {
        [Fact]
        public void Reglages()
        {
            // A new driver has no printer ("Aucune"), no email, and is not virtual.
            var driver = new TOptionPrinterDriver();
            Assert.Equal("Imprimante Windows Aucune", driver.ParamToString());
            Assert.False(driver.IsVirtuel);
            // Once a printer name and email are set, the summary lists both and IsVirtuel turns
            // true.
            driver.PrinterName = "Ticket";
            driver.Email = true;
            Assert.Equal("Imprimante Windows Ticket + Email", driver.ParamToString());
            Assert.True(driver.IsVirtuel);
            Assert.Equal(TypeDePort.Printer, driver.TypeDePort);
            // The assembly table is indexed by TypePortParam cast to int. Each entry is a
            // "namespace.Type,Assembly" string that locates the ticket or log band renderer.
            Assert.Equal("ImpressionDirect.Ticket.TicketEpson,ImpressionDirect", ParamPort.OptionPort.Assembly[(int)driver.TypePortParam].Ticket);
            Assert.Equal("ImpressionDirect.BandeCaisse.LogBand,ImpressionDirect", ParamPort.OptionPort.Assembly[(int)TypePortParam.Printer].LogBand);
        }

        [Fact]
        public void TicketDeVente_PapierEtPdfParEmail()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            // postEmail: true marks the sale for email, but a driver created without email still
            // prints on paper.
            var no = Vente(ctx, m, Carte(ctx, m), postEmail: true);
            Driver().PrintTicket(ctx, no, false);
            var papier = Imprime("Article " + m);
            Assert.Contains("Magasin " + m, papier);
            Assert.Contains("Ticket n° " + no, papier);
            Assert.Contains("TOTAL 32,25 €", papier);
            // Cash of 12,25 plus the 20,00 cheque that the Z test shows on the same kind of sale
            // gives the total: 12,25 + 20,00 = 32,25.
            Assert.Contains("Espèces : 12,25 €", papier);

            Smtp(ctx);
            // This overload takes the loaded sale instead of its number. The PDF is read from the
            // mailbox returned by Destinataire for the marker.
            Driver(email: true).PrintTicket(ctx, MetierDebit.LoadLigVte(ctx, no, true, true), false);
            var pdf = PdfRecu(Destinataire(m));
            Assert.Contains("Article " + m, pdf);
            Assert.Contains("25,00 €", pdf);
        }

        [Fact]
        public void CartePrepayee()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            // The code row, with type 2, is what the prepaid card references. Its text "CP" + m is
            // also the string Imprime uses to find the printout.
            var code = Inserer(ctx, "INSERT INTO code (code, type) VALUES (@p0, 2) RETURNING no_code", "CP" + m);
            var no = Inserer(ctx, "INSERT INTO cpcarte (no_code, valeur, date_depart, date_validite) VALUES (@p0, 50, '2025-01-02', '2026-01-02') RETURNING no_cpcarte", code);
            Driver().TicketCartePrePayer(ctx, MetierCPCarte.Load(ctx, no), null);
            var texte = Imprime("CP" + m);
            Assert.Contains("CARTE PRÉPAYÉE n° " + no, texte);
            Assert.Contains("Valeur : 50,00 €", texte);
            // The expected dates use the current culture's short date pattern ({0:d}), not the
            // French culture Fr used elsewhere.
            Assert.Contains(string.Format("Valable du {0:d} au {1:d}", new DateTime(2025, 1, 2), new DateTime(2026, 1, 2)), texte);
        }

        [Fact]
        public void TicketDeService()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var vente = MetierDebit.LoadLigVte(ctx, Vente(ctx, m), true, true);
            var service = Inserer(ctx, "INSERT INTO service (titre, texte_ticket) VALUES (@p0, 'Retouche sous 8 jours') RETURNING no_service", "Ourlet " + m);
            // The free lines are printed exactly as given. The last argument, 77, appears as the
            // service number, and the date appears as the planned date.
            Driver().TicketService(ctx, MetierTicketService.Load(ctx, service), vente, new[] { "Longueur 80 cm", "Fil bleu" }, new DateTime(2025, 3, 4), 1, 77);
            var texte = Imprime("Ourlet " + m);
            foreach (var attendu in new[] { "Magasin " + m, "Retouche sous 8 jours", "Longueur 80 cm", "Fil bleu", "N° de service : 77", string.Format("Prévu le {0:d}", new DateTime(2025, 3, 4)) })
                Assert.Contains(attendu, texte);
        }

        [Fact]
        public void BandeDeCaisse()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var no = Vente(ctx, m);
            Driver().PrintBandeCaisse(ctx, MetierDebit.LoadLigVte(ctx, no, true, true));
            var texte = Imprime("Article " + m);
            Assert.Contains("C3 n° " + no, texte);
            // The band line shows the article code, the label, quantity 2 and the amount 25,00.
            Assert.Contains("A1 Article " + m + " 2 25,00", texte);
            Assert.Contains("= Espèces 12,25", texte);
        }

        [Fact]
        public void Cheque()
        {
            var m = Marque();
            // The decimal 123.45m must come out in French form as 123,45 €.
            Driver().PrintCheque(Base.Contexte(), new OptionCheque { Date = new DateTime(2025, 5, 6), Montant = 123.45m, OrdreCheque = "Fournisseur " + m, Ville = "Lyon" });
            var texte = Imprime("Fournisseur " + m);
            Assert.Contains("Payez contre ce chèque : 123,45 €", texte);
            Assert.Contains(string.Format("À Lyon, le {0:d}", new DateTime(2025, 5, 6)), texte);
        }

        [Fact]
        public void Z_ParJourOuCumule_AvecLesBons()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var no = Vente(ctx, m);
            var code = CodeMagasin(ctx, no);
            // A voucher of 15 is tied to the sale through modreg, so the Z report has a used
            // voucher to list.
            var bon = Inserer(ctx, "INSERT INTO bon (type_bon, montant) VALUES (1, 15) RETURNING no_bon");
            ctx.SqlExecute("INSERT INTO modreg (no_ligvte, no_bon, rg) VALUES (@p0, @p1, 15)", no, bon);
            var mags = new List<string> { code };
            // This is the per-day call for registers 3 to 3. Yesterday has no sale and prints
            // "Ventes : 0", while today prints the one sale of 32,25, split into cash and cheque.
            Driver().PrintZ(ctx, DateTime.Today.AddDays(-1), DateTime.Today, mags, false, 3, 3, false, true, false);
            // The report is found by its store-list heading, "magasins" followed by the store
            // code.
            var texte = Imprime("magasins " + code);
            Assert.Contains("Caisses 3 à 3", texte);
            Assert.Contains(string.Format(Fr, "Journée du {0:d}", DateTime.Today.AddDays(-1)), texte);
            Assert.Contains("Ventes : 0 - Total : 0,00", texte);
            Assert.Contains("Ventes : 1 - Total : 32,25", texte);
            Assert.Contains("Espèces : 12,25", texte);
            Assert.Contains("Chèque : 20,00", texte);
            Assert.Contains("Bon utilisé n° " + bon + " : 15,00", texte);
            Assert.Contains("Fin d'édition", texte);

            // The fifth argument is now true and the later flags differ. The output becomes a
            // single date range with no per-day heading and no used-voucher line.
            Driver().PrintZ(ctx, DateTime.Today.AddDays(-1), DateTime.Today, mags, true, 0, 0, false, false, false, true);
            texte = Imprime("magasins " + code);
            Assert.Contains(string.Format(Fr, "Du {0:d} au {1:d}", DateTime.Today.AddDays(-1), DateTime.Today), texte);
            Assert.DoesNotContain("Journée", texte);
            Assert.DoesNotContain("Bon utilisé", texte);
        }

        [Fact]
        public void OuvertureDuTiroir_ImprimeUnePageVide()
        {
            int avant = NombreImpressions();
            Driver().OpenTiroir(Base.Contexte());
            // The drawer job prints an empty page that may arrive late. The loop checks the print
            // count every 500 ms for at most 120 rounds, about one minute, and stops as soon as
            // the count changes.
            for (int i = 0; i < 120 && NombreImpressions() == avant; i++)
                System.Threading.Thread.Sleep(500);
            // Exactly one new job must appear, so the drawer opens once per call.
            Assert.Equal(avant + 1, NombreImpressions());
        }

        [Fact]
        public void BandeDuJournal()
        {
            var m = Marque();
            Driver().PrintLogBand(Base.Contexte(), new List<string> { "Ouverture " + m, "Fermeture " + m });
            var texte = Imprime("Ouverture " + m);
            Assert.Contains("JOURNAL", texte);
            Assert.Contains("Fermeture " + m, texte);
        }

        [Fact]
        public void Bon_PapierEtPdfParEmail()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            // With an empty title the voucher still prints "Bon d'achat". The start text is
            // checked in the body.
            ctx.UserParams.SetValue("ParamsBonsMediaAchatTitre", "");
            ctx.UserParams.SetValue("ParamsBonsMediaAchatTextdebut", "Offert par " + m);
            var code = Inserer(ctx, "INSERT INTO code (code, type) VALUES (@p0, 2) RETURNING no_code", "BA" + m);
            var no = Inserer(ctx, "INSERT INTO bon (type_bon, montant, no_code, date_validite) VALUES (1, 20, @p0, '2030-01-01') RETURNING no_bon", code);
            Driver().PrintBon(ctx, MetierBon.Load(ctx, no), "1");
            var texte = Imprime("BA" + m);
            foreach (var attendu in new[] { "Bon d'achat", "Offert par " + m, "Bon n° " + no, "Montant : 20,00 €", string.Format(Fr, "Valable jusqu'au {0:d}", new DateTime(2030, 1, 1)) })
                Assert.Contains(attendu, texte);

            Smtp(ctx);
            var vente = MetierDebit.LoadLigVte(ctx, Vente(ctx, m, Carte(ctx, m), postEmail: true), true, true);
            // The overload that takes a sale sends the voucher as a PDF to the sale's card holder,
            // and the PDF shows the voucher code.
            Driver(email: true).PrintBon(ctx, MetierBon.Load(ctx, no), "1", vente);
            Assert.Contains("Code : BA" + m, PdfRecu(Destinataire(m)));
        }

        [Fact]
        public void ChequeDiffere()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var vente = MetierDebit.LoadLigVte(ctx, Vente(ctx, m, Carte(ctx, m)), true, true);
            // Exactly one of the sale's payments must have a deferred date, or Single throws. Its
            // cash-in date is expected 30 days from today.
            Driver().PrintBonCD(ctx, vente.ModRegs.Single(r => r.Date_Dif.HasValue));
            var texte = Imprime("Nom" + m);
            Assert.Contains("Magasin " + m, texte);
            Assert.Contains("Montant : 20,00 €", texte);
            Assert.Contains(string.Format("À encaisser le {0:d}", DateTime.Today.AddDays(30)), texte);
            Assert.Contains("Client : M. Jean Nom" + m, texte);
        }

        [Fact]
        public void EditionDesVentes()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var no = Vente(ctx, m);
            var code = CodeMagasin(ctx, no);
            // The store list, registers 1 to 5, the hour window from midnight to 23:59, and the
            // sale number range from no to no each appear in a header line checked below.
            Driver().EditionDesVente(ctx, DateTime.Today, DateTime.Today, new List<string> { code }, false, 1, 5, true,
                true, DateTime.Today, DateTime.Today.AddHours(23).AddMinutes(59), true, no, no);
            var texte = Imprime("Article " + m);
            Assert.Contains("Magasin " + code, texte);
            Assert.Contains("Caisses 1 à 5", texte);
            Assert.Contains("Heures de 00:00 à 23:59", texte);
            Assert.Contains(string.Format("Ventes n° {0} à {0}", no), texte);
            Assert.Contains("Ventes : 1 - Total : 32,25 €", texte);
        }

        [Fact]
        public void MessageDefectueux_AvecOuSansCode()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var modele = Inserer(ctx, "INSERT INTO modele (code_modele, libelle) VALUES ('M1', @p0) RETURNING no_modele", "Veste " + m);
            var critmod = Inserer(ctx, "INSERT INTO critmod (no_modele) VALUES (@p0) RETURNING no_critmod", modele);
            // The EAN code is linked to the model through critmod and critcode, so the driver can
            // go from the barcode to the label "Veste " + m.
            var code = Inserer(ctx, "INSERT INTO code (code) VALUES (@p0) RETURNING no_code", "EAN" + m);
            ctx.SqlExecute("INSERT INTO critcode (no_code, no_critmod) VALUES (@p0, @p1)", code, critmod);
            Driver().MessageDefectueur(ctx, "Couture " + m, "EAN" + m);
            var texte = Imprime("Couture " + m);
            Assert.Contains("ARTICLE DÉFECTUEUX", texte);
            Assert.Contains("Article : Veste " + m, texte);

            // An empty barcode finds no article and prints "Code : 0" instead of an article line.
            Driver().MessageDefectueur(ctx, "Tache " + m, "");
            Assert.Contains("Code : 0", Imprime("Tache " + m));
        }

        [Fact]
        public void TestImpressionTicket_ImprimeLaDerniereVente()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var no = Vente(ctx, m);
            // No sale number is passed, so the test ticket uses the latest sale, which is the one
            // just created.
            Driver().TestImpressionTicket(ctx);
            Assert.Contains("Ticket n° " + no, Imprime("Article " + m));
        }

        [Fact]
        public void TicketDeTransfert()
        {
            var ctx = Base.Contexte();
            var m = Marque();
            var saisie = Saisie(ctx, m, TypeSaisie.Transfert);
            // Here No_Entetes gets a new list instead of having items added to the default one.
            Driver().ImpressionTransfert(ctx, new OptionSaisieBarre { No_Entetes = new List<string> { saisie.ToString() }, TypeSaisie = TypeSaisie.Transfert });
            var texte = Imprime("C1" + m);
            Assert.Contains("TICKET DE TRANSFERT n° " + saisie, texte);
            Assert.Contains("De : Magasin " + m, texte);
            Assert.Contains("Vers : Magasin D" + m, texte);
            Assert.Contains("Total : 5 articles", texte);
        }
    }
}
