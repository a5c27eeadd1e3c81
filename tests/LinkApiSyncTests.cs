/*
 * Tests the link to the shop module: finding it from the shop address, refusing a missing or old
 * module, cancellation and retried connections. It then checks the document Synchro sends, and how
 * a later sync, a resync or the level setting changes it. Each test opens a Boutique, prepares
 * data, gets a link from Lien() and reads the returned XML with XPath through Valeur, or reads the
 * files the shop keeps under Chemin. Url, Dossier, Chemin, Valeur and SansNiveau come from
 * Boutique through the static using.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using ralrifen_Parametrage;
using Xunit;
using static Tests.Boutique;

namespace Tests
{
    /// <summary>Connexion, export (Sync), resynchronisation et niveaux de la liaison PrestaShop, contre le stand-in.</summary>
    [Collection("Boutique")]
    public class LinkApiSyncTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("api")]
        [InlineData("ancienne/")]   // le stand-in répond 301 vers /index.php
        public void LeModuleEstTrouveDepuisLAdresseDeLaBoutique(string suite)
        {
            using (var b = new Boutique(Url + suite))
                Assert.NotNull(b.Lien().Informations);
        }

        [Theory]
        [InlineData("{\"version\":\"3.11.0\"}", "version 3.12 et supérieure")]
        [InlineData("{\"module\":false}", "n'a pas été trouvé sur votre distribution")]
        public void UnModuleAbsentOuTropAncienEstRefuse(string reglages, string message)
        {
            using (var b = new Boutique())
            {
                // The settings are written before Lien(), which must then throw with the expected
                // text; ThrowsAny also accepts derived exception types.
                b.Reglages(reglages);
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => b.Lien()).Message);
            }
        }

        [Fact]
        public void UnTraitementAnnuleNeSeConnectePas()
        {
            using (var b = new Boutique())
            {
                // Cancelled before Lien(), the link must stop with an OperationCanceledException
                // or a type derived from it.
                b.Ctx.ProgressTraitment.Cancel();
                Assert.ThrowsAny<OperationCanceledException>(() => b.Lien());
            }
        }

        [Fact]
        public void UneConnexionCoupeeEstReessayeeCinqFoisAuPlus()
        {
            // La deuxième connexion est celle de la première requête du lien après sa connexion (api_info).
            using (var b = new Boutique(Relais(n => n == 2)))
                Assert.NotNull(b.Lien().Informations);
            // With only the second connection cut, a retry lets Lien() succeed, as above. Cutting
            // every connection from the second on uses up the retries, and the error then speaks
            // of too many errors.
            using (var b = new Boutique(Relais(n => n >= 2)))
                Assert.Contains("trop d'erreur", Assert.ThrowsAny<Exception>(() => b.Lien()).Message);
        }

        /// <summary>Un relais TCP vers le stand-in qui ferme sans rien transmettre les connexions coupées (numérotées à partir de 1) ; rend son adresse.</summary>
        private static string Relais(Func<int, bool> coupee)
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint for the
            // returned address.
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            // Only the host and port of Url are used; the returned address has no path.
            var boutique = new Uri(Url);
            // A background thread, so the endless accept loop does not keep the process alive
            // after the tests.
            new Thread(() =>
            {
                for (var n = 1; ; n++)
                {
                    var client = ecoute.AcceptTcpClient();
                    // Closing at once gives the link a connection that ends without any response.
                    if (coupee(n))
                    {
                        client.Close();
                        continue;
                    }
                    var serveur = new TcpClient(boutique.Host, boutique.Port);
                    // Bytes are copied both ways. When one direction ends, the socket on the other
                    // side is closed, which also ends the opposite copy.
                    client.GetStream().CopyToAsync(serveur.GetStream()).ContinueWith(t => serveur.Close());
                    serveur.GetStream().CopyToAsync(client.GetStream()).ContinueWith(t => client.Close());
                }
            }) { IsBackground = true }.Start();
            return $"http://127.0.0.1:{((IPEndPoint)ecoute.LocalEndpoint).Port}/";
        }

        [Fact]
        public void EnModeDebugLeDocumentPasseParUnFichierEtArriveEntier()
        {
            using (var b = new Boutique())
            {
                var sku = b.Produit("debug", 20m, new[] { "bleu" }, "S")[0].Sku;
                // In debug mode the document goes through a file; finding the article's sku in the
                // result shows it arrived whole.
                b.Ctx.Logs.DebugMode = true;
                Assert.NotNull(b.Synchro(b.Lien()).XPathSelectElement($"//product/articles/article[@sku='{sku}']"));
            }
        }

        [Fact]
        public void SyncEnvoieCatalogueStocksPromotionsClientsEtBons()
        {
            using (var b = new Boutique())
            {
                // Three colours and two sizes give six articles; the Bleu and S asserted below
                // show that a[0] is blue, size S.
                var a = b.Produit("mar", 39.90m, new[] { "bleu", "rouge", "vert" }, "S", "M");
                // Unpublishing a[4]'s model must send that article with deleted=1.
                b.Publier(a[4].NoCritmod, false);
                // Depot stock 7 sits beside the store stock of 5 created with the product.
                b.StockDepot(a[0], 7);
                b.Promo(a[0], 0.2m);
                var mail = $"anne{b.NoSite}@example.org";
                var bon = b.Bon(b.Client(mail, "Durand"), 10);
                // A voucher with amount 0 and rate 0.15 is sent as a 15.00 percentage, not as an
                // amount.
                var remise = b.Bon(b.Client($"remise{b.NoSite}@example.org", "Remise"), 0, 0.15m);
                // A client in quarantine is sent as deleted.
                b.Client($"parti{b.NoSite}@example.org", "Parti", quarantaine: 1);

                var doc = b.Synchro(b.Lien());

                var produit = $"//product[articles/article/@sku='{a[0].Sku}']";
                // The reference is T, the store number, then the product name in upper case.
                Assert.Equal($"T{b.NoMagasin}-MAR", Valeur(doc, produit + "/reference"));
                Assert.Equal("FR/53/20.00", Valeur(doc, $"concat({produit}/vat/@country, '/', {produit}/vat/@rule, '/', {produit}/vat)"));
                var article = $"//article[@sku='{a[0].Sku}']";
                // sp is the price without the 20 % VAT: 39.90 / 1.20 = 33.25. The 0.2 promotion
                // goes separately into discounts as 20.00.
                Assert.Equal($"{a[0].Ean}/Bleu/S/33.25000", Valeur(doc, $"concat({article}/@ean, '/', {article}/lvl1, '/', {article}/size, '/', {article}/sp)"));
                Assert.Equal("1", Valeur(doc, $"//article[@sku='{a[4].Sku}']/@deleted"));
                var stock = $"//stock[@sku='{a[0].Sku}']";
                Assert.Equal("5/7", Valeur(doc, $"concat({stock}/warehouse[@code='{b.NoMagasin}'], '/', {stock}/warehouse[@code='{b.NoDepot}'])"));
                Assert.Equal("20.00", Valeur(doc, $"//discounts/discount[@sku='{a[0].Sku}']"));
                var client = $"//customer[@mail='{mail}']";
                // The last name goes out in upper case. The test passes only mail and last name,
                // so first name, optin and birth date come from Client itself.
                Assert.Equal("DURAND/Anne/1/1985-07-14", Valeur(doc, $"concat({client}/lastname, '/', {client}/firstname, '/', {client}/optin, '/', {client}/birthdate)"));
                Assert.Equal("1", Valeur(doc, $"//customer[@mail='parti{b.NoSite}@example.org']/@deleted"));
                Assert.Equal("10.00", Valeur(doc, $"//voucher[@ref='{bon}'][@for='{mail}']/amount"));
                Assert.Equal("15.00", Valeur(doc, $"//voucher[@ref='{remise}']/percentage"));
            }
        }

        [Fact]
        public void UnDeuxiemeSyncNEnvoieQueCeQuiAChange()
        {
            using (var b = new Boutique())
            {
                var pull = b.Produit("pull", 20m, new[] { "bleu" }, "S")[0];
                var bonnet = b.Produit("bonnet", 10m, new[] { "gris" }, "S")[0];
                var echarpe = b.Produit("echarpe", 10m, new[] { "gris" }, "S", "M")[0];
                var mail = $"anne{b.NoSite}@example.org";
                b.Client(mail, "Durand");
                // The first sync sends everything, so the second carries only what changed after
                // it.
                b.Synchro(b.Lien());
                // A stock changed directly in the table must still be detected.
                b.Ctx.SqlExecute("UPDATE article SET stock = 2 WHERE no_article = @p0", pull.No);
                // Adding size M to the bonnet's model creates a new article.
                var nouvelle = b.Taille(bonnet.NoCritmod, $"T{b.NoMagasin}-BONNET-GRIS", "M", 2, 10m);

                var doc = b.Synchro(b.Lien());

                Assert.Equal("2", Valeur(doc, $"//stock[@sku='{pull.Sku}']/warehouse[@code='{b.NoMagasin}']"));
                // Both bonnet articles are sent, the old size with the new one, since their
                // product changed.
                Assert.Equal(2, doc.XPathSelectElements($"//product/articles/article[@sku='{bonnet.Sku}' or @sku='{nouvelle.Sku}']").Count());
                // The unchanged scarf, the pull's article (only its stock changed) and the
                // unchanged client must all be absent.
                Assert.Empty(doc.XPathSelectElements($"//*[@sku='{echarpe.Sku}'] | //article[@sku='{pull.Sku}'] | //customer[@mail='{mail}']"));
            }
        }

        [Fact]
        public void SyncEnvoieLesPhotosQueLaBoutiqueNAPas()
        {
            using (var b = new Boutique())
            {
                var a = b.Produit("photo", 20m, new[] { "bleu" }, "S")[0];
                var manquante = Encoding.UTF8.GetBytes("photo manquante");
                var photos = b.Photos(a.NoCritmod, manquante, Encoding.UTF8.GetBytes("photo présente"));
                // A .bin and an .etag holding md5-size, as the photo table gives them, make the
                // second photo count as already on the shop.
                File.WriteAllText(Chemin("photos", photos[1] + ".bin"), "déjà là");
                File.WriteAllText(Chemin("photos", photos[1] + ".etag"), b.Texte("SELECT CONCAT(md5, '-', size) FROM photo WHERE no_photo = @p0", photos[1]));

                var doc = b.Synchro(b.Lien());

                // Both photo ids are listed on the article, in order and comma-separated.
                Assert.Equal(string.Join(",", photos), Valeur(doc, $"//article[@sku='{a.Sku}']/photos"));
                // The missing photo is uploaded byte for byte. The present one keeps its "déjà là"
                // content, so it was not sent again.
                Assert.Equal(manquante, File.ReadAllBytes(Chemin("photos", photos[0] + ".bin")));
                Assert.Equal("déjà là", File.ReadAllText(Chemin("photos", photos[1] + ".bin")));
            }
        }

        [Fact]
        public void UnDocumentPlusGrandQueMaxUploadArriveEnPartiesEtEntier()
        {
            using (var b = new Boutique())
            {
                // A low max_upload forces the document to be sent in several parts.
                b.Reglages("{\"max_upload\":400}");
                // Four products of two colours and three sizes give 24 skus.
                var skus = Enumerable.Range(1, 4).SelectMany(i => b.Produit("p" + i, 20m, new[] { "bleu", "rouge" }, "S", "M", "L")).Select(a => a.Sku).ToList();
                // shop.log sits in the parent folder of Dossier; trimming the final slash makes
                // GetDirectoryName return that parent. FileShare.ReadWrite lets the shop keep
                // writing to it.
                var journal = new FileStream(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Dossier).TrimEnd('/')), "shop.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Starting at the end, only lines written during this sync are read.
                journal.Seek(0, SeekOrigin.End);

                var doc = b.Synchro(b.Lien());

                // The list is filtered to skus present in the document and compared with the full
                // list, so any missing sku fails the test.
                Assert.Equal(skus, skus.Where(s => doc.XPathSelectElement($"//article[@sku='{s}']") != null));
                using (var lecteur = new StreamReader(journal))
                    Assert.True(lecteur.ReadToEnd().Split('\n').Count(l => l.Contains("api_enqueueJob&partial=1")) > 1);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ApresUneResynchronisationToutEstRenvoye(bool demandeeParLaBoutique)
        {
            using (var b = new Boutique())
            {
                var sku = b.Produit("re", 20m, new[] { "bleu" }, "S")[0].Sku;
                var mail = $"anne{b.NoSite}@example.org";
                b.Client(mail, "Durand");
                // After this first sync nothing would be sent again. The resync, asked for by the
                // shop's settings or by ResyncAll, must bring back the article, its stock and the
                // client.
                b.Synchro(b.Lien());
                if (demandeeParLaBoutique)
                    b.Reglages("{\"resync\":1}");
                var lien = b.Lien();
                if (!demandeeParLaBoutique)
                    lien.ResyncAll(b.Ctx);

                var doc = b.Synchro(lien);

                Assert.Equal(3, doc.XPathSelectElements($"//article[@sku='{sku}'] | //stock[@sku='{sku}'] | //customer[@mail='{mail}']").Count());
                if (demandeeParLaBoutique)
                    Assert.Equal(0, (int)JObject.Parse(File.ReadAllText(Chemin("", "settings.json")))["resync"]);
            }
        }

        [Theory]
        [InlineData(PrestaShopNiveauDetail.Variable, "1001")]
        [InlineData(PrestaShopNiveauDetail.Automatique, "1000")]
        [InlineData(PrestaShopNiveauDetail.Toujours, "1011")]
        public void LevelsUsesSelonLeReglageDesNiveaux(PrestaShopNiveauDetail reglage, string attendu)
        {
            using (var b = new Boutique(niveaux: (int)reglage))
            {
                // Each row is one article. The same rows must give a different set of flags for
                // each setting.
                var articles = new[] { new[] { "1", SansNiveau, "7", "a", "S" }, new[] { "2", SansNiveau, "7", "a", "S" }, new[] { "1", SansNiveau, "7", "c", "M" } };
                var usages = b.Lien().LevelsUses(articles.ToList());
                // One flag per level, written as 1 or 0 and compared as a single string.
                Assert.Equal(attendu, string.Concat(usages.Select(u => u ? "1" : "0")));
            }
        }
    }
}
