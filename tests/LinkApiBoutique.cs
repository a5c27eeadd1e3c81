using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using RepGestionBase;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.LinkApi;

namespace Tests
{
    /// <summary>
    /// Le monde d'un test de la liaison PrestaShop : sa société (magasin de référence + dépôt), son pays et sa TVA,
    /// son site qui pointe sur le stand-in, et ce qu'il y crée (catalogue, clients, bons...). Dispose remet le
    /// stand-in en état : settings.json à {}, fichiers de changes/ et photos/ posés par le test retirés.
    /// </summary>
    public sealed class Boutique : IDisposable
    {
        public static readonly string Url = Env("GESTION_TEST_SHOP"), Dossier = Env("GESTION_TEST_SHOP_DATA");
        public const string SansNiveau = "16384";

        public readonly ContexteMetier Ctx = Base.Contexte();
        public readonly long NoPays, NoMagasin, NoDepot, NoSite, NoTypeCarte;
        public readonly int GroupeTaxe;
        private readonly List<string> _Fichiers = new List<string>();
        private readonly Dictionary<string, long> _Refs = new Dictionary<string, long>();

        public class Article { public string Sku, Ean; public long No, NoCritmod, NoLibtaille; }

        public Boutique(string url = null, int niveaux = 0)
        {
            NoPays = Id("INSERT INTO pays (pays, code_iso) VALUES ('France', 'FR') RETURNING no_pays");
            NoMagasin = Magasin("Boutique", null);
            NoDepot = Magasin("Dépôt", NoMagasin);
            var noTaxe = Id("INSERT INTO taxe (no_pays, ordre) VALUES (@p0, 1) RETURNING no_taxe", NoPays);
            GroupeTaxe = (int)noTaxe;
            Ctx.SqlExecute("UPDATE taxe SET no_groupe_taxe = no_taxe WHERE no_taxe = @p0", noTaxe);
            Ctx.SqlExecute("INSERT INTO tauxtaxe (no_taxe, taux, date_debut, date_fin) VALUES (@p0, 0.2, '2000-01-01', '2100-01-01')", noTaxe);
            NoTypeCarte = Id("INSERT INTO typecarte (libelle) VALUES ('Web') RETURNING no_typecarte");
            foreach (var code in new[] { "DIVERS", "PORT", "EMBALLAGE" })
                Ctx.SqlExecute("INSERT INTO rfs (code, libelle) SELECT @p0, @p0 WHERE NOT EXISTS (SELECT 1 FROM rfs WHERE code = @p0)", code);
            var reglages = new JObject
            {
                ["URL"] = url ?? Url, ["APIKey"] = Env("GESTION_TEST_SHOP_KEY"), ["Options"] = 8 /* SyncPromos */,
                ["ParametrageNiveaux"] = new JArray(niveaux, niveaux, niveaux, niveaux),
                ["GroupesTaxes"] = new JObject { [GroupeTaxe.ToString()] = "53" },
                ["NoTypeCarte"] = NoTypeCarte, ["CodeCaisse"] = 9, ["NoVendeur"] = 1,
                ["NoReglementSubstitut"] = Id("INSERT INTO reglement (libelle) VALUES ('Substitut') RETURNING no_reglement"),
                ["NoReglementArrondi"] = Id("INSERT INTO reglement (libelle) VALUES ('Arrondi') RETURNING no_reglement"),
            };
            NoSite = Id("INSERT INTO si_site (no_magasin, parametres) VALUES (@p0, @p1) RETURNING no_si_site", NoMagasin, reglages.ToString());
        }

        private static string Env(string nom)
        {
            return Environment.GetEnvironmentVariable(nom) ?? throw new InvalidOperationException(nom + " n'est pas défini : lancer ./test.sh");
        }

        public long Id(string sql, params object[] p) { return Convert.ToInt64(Ctx.SqlScalar(sql, p)); }

        /// <summary>Un magasin dont le code est son numéro ; sans société donnée, il fonde la sienne.</summary>
        private long Magasin(string nom, long? noSociete)
        {
            return Id(@"WITH n AS (SELECT nextval(pg_get_serial_sequence('magasin', 'no_magasin')) AS no)
                INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_societe) SELECT no, no, @p0, 'Paris', @p1, COALESCE(@p2, no) FROM n
                RETURNING no_magasin", nom, NoPays, noSociete);
        }

        public LinkApi Lien(ContexteMetier ctx = null) { ctx = ctx ?? Ctx; return new LinkApi(ctx, PrestaShopWebSiteConfiguration.Load(ctx, NoSite)); }

        /// <summary>Une synchronisation qui ne fait qu'importer les changements de la boutique (par le contexte donné, sinon celui du test).</summary>
        public void Importer(ContexteMetier ctx = null) { ctx = ctx ?? Ctx; Lien(ctx).Sync(ctx, syncCatalog: false, syncStock: false, syncClient: false); }

        public string Texte(string sql, params object[] p) { return Convert.ToString(Ctx.SqlScalar(sql, p), CultureInfo.InvariantCulture); }

        public string[] Textes(string sql, params object[] p) { return Ctx.SqlQueryListString(sql, p).ToArray(); }

        // ------------------------------------------------------------------ catalogue

        /// <summary>Une ligne de référentiel (marque, catégorie...) du test, créée au premier appel.</summary>
        private long Ref(string table, string libelle, string colonne = "libelle")
        {
            var cle = table + "/" + libelle;
            if (!_Refs.ContainsKey(cle))
                _Refs[cle] = Id($"INSERT INTO {table} ({colonne}) VALUES (@p0) RETURNING no_{table}", libelle);
            return _Refs[cle];
        }

        /// <summary>
        /// Un modèle publié sur le site : par couleur (niveau 1) un critmod, par taille un article du magasin de
        /// référence (stock 5) avec sa référence (sku) et son EAN.
        /// </summary>
        public List<Article> Produit(string code, decimal pva, string[] couleurs, params string[] tailles)
        {
            for (var i = 1; i <= 4; i++)
                Ctx.SqlExecute($"INSERT INTO niveau{i} (no_niveau{i}, libelle) VALUES (16384, '') ON CONFLICT DO NOTHING");
            var noModele = Id(@"INSERT INTO modele (code_modele, libelle, no_marque, no_classification, no_categorie1, no_categorie2, no_categorie3, no_categorie4, no_groupe_taxe)
                VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8) RETURNING no_modele", $"t{NoMagasin}-{code}", "Modèle " + code,
                Ref("marque", "Marque " + NoMagasin, "nom"), Ref("classification", "Vêtements"), Ref("categorie1", "Femme"), Ref("categorie2", "Pulls"),
                Ref("categorie3", "Coton"), Ref("categorie4", "Basique"), GroupeTaxe);
            var articles = new List<Article>();
            foreach (var couleur in couleurs)
            {
                var noCritmod = Id(@"INSERT INTO critmod (no_modele, no_collection, no_saison, no_niveau1, no_niveau2, no_niveau3, no_niveau4)
                    VALUES (@p0, @p1, @p2, @p3, 16384, 16384, 16384) RETURNING no_critmod", noModele, Ref("collection", "Printemps"), Ref("saison", "Été"), Ref("niveau1", couleur));
                Ctx.SqlExecute("INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (@p0, @p1, 1)", noCritmod, NoSite);
                for (var t = 0; t < tailles.Length; t++)
                    articles.Add(Taille(noCritmod, $"T{NoMagasin}-{code}-{couleur}", tailles[t], t + 1, pva));
            }
            return articles;
        }

        /// <summary>L'article du critmod dans cette taille (la même ligne libtaille pour tout le test), au magasin de référence (stock 5), avec sa référence et son EAN.</summary>
        public Article Taille(long noCritmod, string prefixe, string taille, int ordre, decimal pva)
        {
            var a = new Article() { NoCritmod = noCritmod, Sku = $"{prefixe}-{taille}".ToUpperInvariant() };
            if (!_Refs.ContainsKey("libtaille/" + taille))
                _Refs["libtaille/" + taille] = Id("INSERT INTO libtaille (libelle, ordre, no_grille_taille) VALUES (@p0, @p1, @p2) RETURNING no_libtaille",
                    taille, ordre, Ref("grille_taille", "Lettres"));
            a.NoLibtaille = _Refs["libtaille/" + taille];
            a.No = Id("INSERT INTO article (no_critmod, no_libtaille, no_magasin, pva, paht, stock) VALUES (@p0, @p1, @p2, @p3, 10, 5) RETURNING no_article",
                noCritmod, a.NoLibtaille, NoMagasin, pva);
            a.Ean = (2000000000000 + a.No).ToString();
            Code(a, a.Sku, 0);
            Code(a, a.Ean, 1);
            return a;
        }

        private void Code(Article a, string code, int type)
        {
            Ctx.SqlExecute("INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (@p0, @p1, @p2)",
                Id("INSERT INTO code (code, type) VALUES (@p0, @p1) RETURNING no_code", code, (short)type), a.NoCritmod, a.NoLibtaille);
        }

        public void Publier(long noCritmod, bool publie)
        {
            Ctx.SqlExecute("UPDATE si_critmod SET published = @p0 WHERE no_critmod = @p1 AND no_si_site = @p2", publie ? 1 : 0, noCritmod, NoSite);
        }

        /// <summary>Le même article au dépôt, avec ce stock.</summary>
        public void StockDepot(Article a, int stock)
        {
            Ctx.SqlExecute("INSERT INTO article (no_critmod, no_libtaille, no_magasin, pva, stock) VALUES (@p0, @p1, @p2, 1, @p3)", a.NoCritmod, a.NoLibtaille, NoDepot, stock);
        }

        /// <summary>Les photos (contenu en base, md5 et taille) d'une séquence donnée au critmod.</summary>
        public long[] Photos(long noCritmod, params byte[][] contenus)
        {
            var sequence = Id("INSERT INTO sequencephoto DEFAULT VALUES RETURNING no_sequencephoto");
            Ctx.SqlExecute("UPDATE critmod SET no_sequencephoto = @p0 WHERE no_critmod = @p1", sequence, noCritmod);
            return contenus.Select((c, i) =>
            {
                var no = Id("INSERT INTO photo (md5, size, data) VALUES (md5(@p0), @p1, @p0) RETURNING no_photo", c, c.Length);
                Ctx.SqlExecute("INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES (@p0, @p1, @p2)", sequence, no, i);
                _Fichiers.Add(Path.Combine(Dossier, "photos", no + ".bin"));
                _Fichiers.Add(Path.Combine(Dossier, "photos", no + ".etag"));
                return no;
            }).ToArray();
        }

        /// <summary>Une promotion internet de ce pourcentage sur l'article, au magasin de référence, ce mois-ci.</summary>
        public void Promo(Article a, decimal pourcentage)
        {
            var entete = Id("INSERT INTO soldeentete (libelle, promotion, ndemarque) VALUES ('Promo ' || @p0, true, 1) RETURNING no_soldeentete", a.Sku);
            var magasin = Id(@"INSERT INTO soldemagasin (no_soldeentete, no_magasin, date1, date_fin) VALUES (@p0, @p1, date_trunc('day', now()), current_date + 30)
                RETURNING no_soldemagasin", entete, NoMagasin);
            Ctx.SqlExecute("INSERT INTO soldeprix (no_soldemagasin, no_article, p1, pvs1) VALUES (@p0, @p1, @p2, 0)", magasin, a.No, pourcentage);
        }

        // ------------------------------------------------------------------ clients et bons

        /// <summary>Un client du magasin (famille + membre né le 14/07/1985), sans carte.</summary>
        public long Client(string mail, string nom, int quarantaine = 0)
        {
            var famille = Id("INSERT INTO familleclient (no_magasin, no_pays) VALUES (@p0, @p1) RETURNING no_familleclient", NoMagasin, NoPays);
            return Id(@"INSERT INTO membre (no_familleclient, nom, prenom, mail, chef, jj1, mm1, aa1, quarantaine)
                VALUES (@p0, @p1, 'anne', @p2, true, 14, 7, 1985, @p3) RETURNING no_membre", famille, nom, mail, quarantaine);
        }

        /// <summary>Un bon d'achat du membre, d'un montant ou d'un pourcentage (0.15 : 15 %) ; rend son code.</summary>
        public string Bon(long noMembre, decimal montant, decimal? pourcentage = null)
        {
            var code = $"BON{NoMagasin}-{noMembre}";
            Ctx.SqlExecute(@"INSERT INTO bon (no_membre, no_monnaies, no_code, date_emis, date_validite, montant, pourcentage, libelle, type_bon)
                VALUES (@p0, @p1, @p2, now(), now() + interval '1 year', @p3, @p4, 'Bon de bienvenue', 1)", noMembre,
                Id("INSERT INTO monnaies (nom, symbole, code_int) VALUES ('Euro', '€', 'EUR') RETURNING no_monnaies"), Id("INSERT INTO code (code, type) VALUES (@p0, 2) RETURNING no_code", code), montant, pourcentage);
            return code;
        }

        /// <summary>Le mode de règlement de ce type de paiement du site, créé s'il n'existe pas encore.</summary>
        public void Reglement(string libelle, string codeWeb)
        {
            Ctx.SqlExecute("INSERT INTO reglement (libelle, code_web) SELECT @p0, @p1 WHERE NOT EXISTS (SELECT 1 FROM reglement WHERE code_web = @p1)", libelle, codeWeb);
        }

        // ------------------------------------------------------------------ le stand-in

        public static string Chemin(string dossier, string fichier)
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Dossier, dossier)).FullName, fichier);
        }

        public void Reglages(string json) { File.WriteAllText(Chemin("", "settings.json"), json); }

        /// <summary>Pose un fichier de changements (clients, commandes) ; rend son chemin.</summary>
        public string Changement(string xml)
        {
            var fichier = Chemin("changes", $"site{NoSite}-{_Fichiers.Count}.xml");
            File.WriteAllText(fichier, xml);
            _Fichiers.Add(fichier);
            return fichier;
        }

        /// <summary>Les documents d'import arrivés au stand-in pendant l'action, en un seul &lt;import&gt;.</summary>
        public static XDocument Envoye(Action action)
        {
            var avant = new HashSet<string>(Directory.GetFiles(Chemin("imports", "")));
            action();
            var doc = new XDocument(new XElement("import"));
            foreach (var f in Directory.GetFiles(Chemin("imports", "")).Where(f => !avant.Contains(f)).OrderBy(f => f))
                doc.Root.Add(XDocument.Load(f).Root.Elements());
            return doc;
        }

        public XDocument Synchro(LinkApi lien) { return Envoye(() => lien.Sync(Ctx)); }

        /// <summary>La valeur texte du chemin XPath dans le document ("" quand il n'y est pas).</summary>
        public static string Valeur(XDocument doc, string xpath) { return (string)doc.XPathEvaluate("string(" + xpath + ")"); }

        public void Dispose()
        {
            Reglages("{}");
            foreach (var f in _Fichiers)
                File.Delete(f);
        }
    }
}
