using System;
using System.Collections.Generic;
using LoadResources;
using ralrifen_Parametrage;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.PrestaShop
{
    /// <summary>
    /// La configuration d'un site PrestaShop : ses réglages (JSON de si_site.parametres) et ce qui se
    /// déduit de son magasin de référence (si_site.no_magasin).
    /// </summary>
    public class PrestaShopWebSiteConfiguration
    {
        /// <summary>Les réglages du site ; les clés JSON sont les noms des champs.</summary>
        public class SpecificConfig
        {
            public string URL;
            public string APIKey;
            public PrestaShopNiveauDetail[] ParametrageNiveaux = new PrestaShopNiveauDetail[4];
            /// <summary>Le critère d'anniversaire des membres (colonnes jjN, mmN, aaN).</summary>
            public int CritAnniv = 1;
            /// <summary>Les niveaux qui, avec le modèle, forment un produit du site.</summary>
            public int[] _ModeleDefinition;
            public PrestaShopSyncOptions Options;
            /// <summary>Groupe de taxe du magasin (no_groupe_taxe) → règle de taxe du site.</summary>
            public Dictionary<string, string> GroupesTaxes = new Dictionary<string, string>();
            public long NoTypeCarte;
            public int CodeCaisse;
            public long NoVendeur;
            /// <summary>Le mode de règlement pris pour un type de paiement du site inconnu.</summary>
            public long NoReglementSubstitut;
            /// <summary>Le mode de règlement des écarts d'arrondi.</summary>
            public long NoReglementArrondi;

            public string GetGroupeTaxeOnPrestaShop(long noGroupeTaxe, bool obligatoire)
            {
                string groupe;
                if (GroupesTaxes.TryGetValue(noGroupeTaxe.ToString(), out groupe))
                    return groupe;
                if (obligatoire)
                    throw new LException("Le groupe de taxe {0} n'a pas de règle de taxe sur le site", noGroupeTaxe);
                return "";
            }
        }

        /// <summary>Une référence hors stock (table rfs).</summary>
        public class ReferenceHorsStock
        {
            public long No;
        }

        public SpecificConfig _SpecificConfig;
        public long NoSite, NoMagasinRef, NoPaysMagRef;
        public int CodeMagasinRef;
        public string PaysMagRefISOCode;
        /// <summary>Les magasins de la société du magasin de référence.</summary>
        public List<long> NosMagasinSociete = new List<long>();
        /// <summary>Ceux dont le stock est publié : les magasins de la société hors quarantaine.</summary>
        public List<long> NosMagasinStock = new List<long>();
        /// <summary>Les références hors stock de codes DIVERS, PORT et EMBALLAGE.</summary>
        public ReferenceHorsStock RFS_Divers, RFS_FraisDePort, RFS_Emballage;

        public string CodedNoSite { get { return NoSite.ToString(); } }
        public long NoTypeCarte { get { return _SpecificConfig.NoTypeCarte; } }
        public int CodeCaisse { get { return _SpecificConfig.CodeCaisse; } }
        public long NoVendeur { get { return _SpecificConfig.NoVendeur; } }

        public static PrestaShopWebSiteConfiguration Load(ContexteMetier ctx, long noSite)
        {
            PrestaShopWebSiteConfiguration conf = null;
            long? noSociete = null;
            ctx.SQLReader(@"SELECT s.no_magasin, s.parametres, m.code_magasin, m.no_pays, p.code_iso, m.no_societe
                            FROM si_site AS s JOIN magasin AS m ON (m.no_magasin = s.no_magasin) LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                            WHERE s.no_si_site = @p0", r =>
            {
                var d = r.DataReader;
                conf = new PrestaShopWebSiteConfiguration()
                {
                    NoSite = noSite,
                    NoMagasinRef = d.GetInt64("no_magasin"),
                    _SpecificConfig = SerializableJSON<SpecificConfig>.LoadFromJSON(d.GetString("parametres")) ?? new SpecificConfig(),
                    CodeMagasinRef = d.GetInt32("code_magasin"),
                    NoPaysMagRef = d.GetInt64("no_pays"),
                    PaysMagRefISOCode = d.GetString("code_iso")
                };
                noSociete = d.GetValue("no_societe") as long?;
            }, noSite);
            if (conf == null)
                throw new LException("Le site {0} n'existe pas", noSite);
            ctx.SQLReader("SELECT no_magasin, quarantaine FROM magasin WHERE no_societe = @p0 OR no_magasin = @p1 ORDER BY no_magasin", r =>
            {
                conf.NosMagasinSociete.Add(r.DataReader.GetInt64(0));
                if (r.DataReader.GetInt32(1) == 0)
                    conf.NosMagasinStock.Add(r.DataReader.GetInt64(0));
            }, noSociete, conf.NoMagasinRef);
            conf.RFS_Divers = conf.ReferenceHorsStockDeCode(ctx, "DIVERS");
            conf.RFS_FraisDePort = conf.ReferenceHorsStockDeCode(ctx, "PORT");
            conf.RFS_Emballage = conf.ReferenceHorsStockDeCode(ctx, "EMBALLAGE");
            return conf;
        }

        private ReferenceHorsStock ReferenceHorsStockDeCode(ContexteMetier ctx, string code)
        {
            return new ReferenceHorsStock() { No = Convert.ToInt64(ctx.SqlScalar("SELECT no_rfs FROM rfs WHERE code = @p0", code) ?? 0L) };
        }

        /// <summary>
        /// Le mode de règlement d'un type de paiement du site (reglement.code_web) ; quand il est inconnu,
        /// le mode de substitution si substitut, sinon 0. Les écarts d'arrondi ont leur propre mode.
        /// </summary>
        public long GetNoReglementFor(ContexteMetier ctx, string type, bool substitut, bool arrondi = false)
        {
            if (arrondi)
                return _SpecificConfig.NoReglementArrondi;
            var no = ctx.SqlScalar("SELECT no_reglement FROM reglement WHERE code_web = @p0 ORDER BY no_reglement LIMIT 1", type);
            if (no != null)
                return Convert.ToInt64(no);
            return substitut ? _SpecificConfig.NoReglementSubstitut : 0;
        }
    }
}
