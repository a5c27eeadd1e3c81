/*
 * Tests the import of customers and orders from change files that the Boutique helper writes and
 * the shop then serves. Each test builds its data through Boutique, writes a file with Changement,
 * runs Importer and checks the database with SQL. Orders are built by Commande and Ligne, which
 * share the Maintenant date and take b.NoSite as the order id, so the resulting sale is found by
 * the tag prestashop:{NoSite}/{NoSite}. Tests in the Boutique collection never run in parallel
 * with each other.
 */
using System;
using System.IO;
using Npgsql;
using RepGestionBase;
using Xunit;

namespace Tests
{
    /// <summary>Import des clients et des commandes que la boutique (le stand-in) sert depuis changes/.</summary>
    [Collection("Boutique")]
    public class LinkApiImportTests
    {
        [Fact]
        public void ImportClientsCreeLesNouveauxEtMetAJourLesAnciens()
        {
            using (var b = new Boutique())
            {
                string ancien = $"ancien{b.NoSite}@example.org", nouveau = $"nouveau{b.NoSite}@example.org";
                var noAncien = b.Client(ancien, "Ancien");
                // The second customer carries the old address, so the import must update noAncien
                // rather than create another member.
                b.Changement($@"<changes>
                    <customer><firstname>Jean</firstname><lastname>Neuf</lastname><mails><mail>{nouveau}</mail></mails></customer>
                    <customer><lastname>Martin</lastname><birthday>1990-05-17</birthday><notes>Client fidèle</notes><optin>0</optin><mails><mail>{ancien}</mail></mails></customer>
                </changes>");

                b.Importer();

                // CONCAT_WS drops NULLs, so a missing value shortens the string instead of leaving
                // an empty field. The birthday 1990-05-17 is split across jj1, mm1 and aa1, hence
                // 17/5/1990 with no leading zero. With optin 0 in the file, bit 32768 of flag must
                // be set.
                Assert.Equal("Martin|Client fidèle|32768|17/5/1990",
                    b.Texte("SELECT CONCAT_WS('|', nom, memo, flag & 32768, CONCAT_WS('/', jj1, mm1, aa1)) FROM membre WHERE no_membre = @p0", noAncien));
                // The new client must be attached to a family of the test's store and get a card
                // of the test's card type.
                Assert.Equal($"Neuf|Jean|{b.NoMagasin}|{b.NoTypeCarte}", b.Texte(@"SELECT CONCAT_WS('|', m.nom, m.prenom, f.no_magasin, c.no_typecarte)
                    FROM membre AS m JOIN familleclient AS f USING (no_familleclient) JOIN carteclient AS c USING (no_membre) WHERE m.mail = @p0", nouveau));
            }
        }

        [Fact]
        public void ImportCommandeCreeLaVenteSesLignesEtSesReglements()
        {
            using (var b = new Boutique())
            {
                // [0] is the only article, since the product has one colour and one size.
                var a = b.Produit("cmd", 39.90m, new[] { "bleu" }, "S")[0];
                var mail = $"anne{b.NoSite}@example.org";
                var noMembre = b.Client(mail, "Durand");
                var bon = b.Bon(noMembre, 10);
                // These are the labels the results expect: the cb payment shows as Carte bancaire
                // and the voucher without code as Remise.
                b.Reglement("Carte bancaire", "cb");
                b.Reglement("Remise", "remise_caisse");
                // Lines total 2 × 39.90 = 79.80, plus 3.00 for the empty sku, 6.00 shipping and
                // 2.00 wrapping, so 90.80. Payments and vouchers add up to 70.00 + 5.79 + 10.00 +
                // 5.00 = 90.79.
                b.Changement(Commande(b.NoSite, mail, Ligne(a.Sku, 2, "39.90") + Ligne("", 1, "3.00"),
                    $@"<payments><payment type=""cb"" date=""{Maintenant}"">70.00</payment><payment type=""inconnu"" date=""{Maintenant}"">5.79</payment></payments>
                    <vouchers><voucher code=""{bon}"">10.00</voucher><voucher>5.00</voucher></vouchers>
                    <total_shipping_tax_incl>6.00</total_shipping_tax_incl><total_shipping_tax_rate>20</total_shipping_tax_rate>
                    <total_wrapping_tax_incl>2.00</total_wrapping_tax_incl><total_wrapping_tax_rate>20</total_wrapping_tax_rate>"));

                b.Importer();

                var vente = b.Id("SELECT no_ligvte FROM ligvte WHERE tag = @p0 AND internet", $"prestashop:{b.NoSite}/{b.NoSite}");
                // The empty sku becomes DIVERS, and shipping and wrapping get their own PORT and
                // EMBALLAGE lines. r.code is NULL for these, hence the COALESCE with the detail's
                // code.
                Assert.Equal(new[] { $"{a.Sku}:2:79.80", "DIVERS:1:3.00", "PORT:1:6.00", "EMBALLAGE:1:2.00" }, b.Textes(@"SELECT CONCAT(COALESCE(r.code, d.code), ':', d.qte, ':', ROUND(d.pvt, 2))
                    FROM detvte AS d LEFT JOIN rfs AS r ON (r.no_rfs = d.no_rfs) WHERE d.no_ligvte = @p0 ORDER BY d.no_detvte", vente));
                // The 0.01 gap between the 90.80 of lines and the 90.79 received is booked as
                // Arrondi. The unknown payment type becomes Substitut, and the coded voucher shows
                // by its code.
                Assert.Equal(new[] { "Carte bancaire:70.00", "Substitut:5.79", bon + ":10.00", "Remise:5.00", "Arrondi:0.01" }, b.Textes(@"SELECT CONCAT(COALESCE(g.libelle, TRIM(c.code)), ':', ROUND(m.rg, 2))
                    FROM modreg AS m LEFT JOIN reglement AS g ON (g.no_reglement = m.no_reglement) LEFT JOIN bon ON (bon.no_bon = m.no_bon)
                        LEFT JOIN code AS c ON (c.no_code = bon.no_code)
                    WHERE m.no_ligvte = @p0 ORDER BY m.no_modreg", vente));
                // The sale's card belongs to the client found by mail, that client's voucher has
                // n_retour 1, and stock falls from 5 to 3 after the 2 sold.
                Assert.Equal($"{noMembre}|1|3", b.Texte(@"SELECT CONCAT_WS('|', c.no_membre, (SELECT n_retour FROM bon WHERE no_membre = @p1), (SELECT stock FROM article WHERE no_article = @p2))
                    FROM ligvte AS l JOIN carteclient AS c USING (no_carteclient) WHERE l.no_ligvte = @p0", vente, noMembre, a.No));
            }
        }

        [Fact]
        public void UneCommandeImporteeDeuxFoisNeDonneQuUneVente()
        {
            using (var b = new Boutique())
            {
                var a = b.Produit("double", 20m, new[] { "bleu" }, "S")[0];
                // Changement returns the written file's path, used below to move its date.
                var fichier = b.Changement(Commande(b.NoSite, "", Ligne(a.Sku, 1, "20.00"), $@"<payments><payment type=""cb"" date=""{Maintenant}"">20.00</payment></payments>"));
                b.Importer();
                File.SetLastWriteTimeUtc(fichier, DateTime.UtcNow.AddSeconds(5));   // la boutique la sert de nouveau

                b.Importer();

                // One sale and stock 4 (5 less one unit) show that the second import neither
                // duplicated the sale nor took the stock again.
                Assert.Equal("1|4", b.Texte("SELECT CONCAT_WS('|', COUNT(*), (SELECT stock FROM article WHERE no_article = @p1)) FROM ligvte WHERE tag = @p0",
                    $"prestashop:{b.NoSite}/{b.NoSite}", a.No));
            }
        }

        [Fact]
        public void UnClientEtUneCommandeEnEchecSontReprisALaSynchronisationSuivante()
        {
            using (var b = new Boutique())
            {
                var a = b.Produit("reprise", 20m, new[] { "bleu" }, "S")[0];
                var mail = $"repris{b.NoSite}@example.org";
                // The client and the order share one file, so both meet the lock in the same
                // import.
                var fichier = b.Changement($"<changes><customer><lastname>Repris</lastname><mails><mail>{mail}</mail></mails></customer>{Commande(b.NoSite, "", Ligne(a.Sku, 1, "20.00"), "")}</changes>");
                File.SetLastWriteTimeUtc(fichier, DateTime.UtcNow.AddSeconds(-2));   // plus ancien que la date des changements que rend la boutique
                // La base est occupée : une autre transaction tient les tables des clients et des ventes, l'import n'attend qu'une seconde.
                var cs = Environment.GetEnvironmentVariable("GESTION_TEST_DB");
                using (var cn = new NpgsqlConnection(cs))
                {
                    cn.Open();
                    using (cn.BeginTransaction())
                    {
                        // EXCLUSIVE mode still admits readers but blocks writes to these two
                        // tables. With lock_timeout at 1000 ms, the import's statements fail
                        // instead of waiting.
                        new NpgsqlCommand("LOCK TABLE familleclient, ligvte IN EXCLUSIVE MODE", cn).ExecuteNonQuery();
                        // The locks go when this transaction is disposed without commit, before
                        // the next import.
                        b.Importer(new ContexteMetier(cs + ";Options=-c lock_timeout=1000"));
                    }
                }

                // The file is dated before the shop's change date, so this import must retry what
                // failed. Counts of 1 show that each was created exactly once.
                b.Importer();

                Assert.Equal("1|1", b.Texte("SELECT CONCAT_WS('|', (SELECT COUNT(*) FROM membre WHERE mail = @p0), (SELECT COUNT(*) FROM ligvte WHERE tag = @p1))",
                    mail, $"prestashop:{b.NoSite}/{b.NoSite}"));
            }
        }

        /// <summary>
        /// Computed once when the class loads, so every order in a run carries the same date.
        /// </summary>
        private static readonly string Maintenant = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>Une commande de la boutique, d'id et de référence donnés, avec ses lignes et le reste de son contenu.</summary>
        private static string Commande(long id, string mail, string lignes, string reste)
        {
            // The id also gives the reference, R followed by the id. reste is inserted as is,
            // which is where payments, vouchers, shipping and wrapping go.
            return $@"<order id=""{id}""><reference>R{id}</reference><date>{Maintenant}</date><mail>{mail}</mail>{reste}<details>{lignes}</details></order>";
        }

        /// <summary>Une ligne de commande à 20 % de TVA ; une référence vide est un produit inconnu.</summary>
        private static string Ligne(string sku, int qte, string prix)
        {
            // Quantity times unit price, parsed and written with the invariant culture so a point
            // separates decimals; 2 × "39.90" gives "79.80".
            var total = (qte * decimal.Parse(prix, System.Globalization.CultureInfo.InvariantCulture)).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            return $@"<product sku=""{sku}"" ean13=""""><qty>{qte}</qty><tax_rate>20</tax_rate><product_price_tax_incl>{prix}</product_price_tax_incl><total_price_tax_incl>{total}</total_price_tax_incl></product>";
        }
    }
}
