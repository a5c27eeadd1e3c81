/*
 * Exports vouchers to XML, one "voucher" element per row of a single query that joins each voucher
 * to its member, client family, currency and code. A Syncer built from the "bons" sync info
 * supplies part of the WHERE clause and is committed only after every row has been written. A
 * "published" flag computed in SQL picks the output for each row: either full details or just a
 * deleted marker.
 */
using System;
using System.Globalization;
using System.Text;

using logger;
using TemplateObjet.API;
using TemplateObjet;
using LoadResources;
using RepGestionBase;
using RepCommon;
using RepGestionSQL;
using static RepGestionSQL.SQLReader;
using System.Data;
using ralrifen_Systeme;
using ralrifen_Clients;
using ralrifen_Ventes;
using System.Net.Http;
using RepMetier;
using ralrifen_GestionStock;
using ralrifen_Parametrage;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using NetworkLayer.Utilitaires;
using System.IO.Compression;

namespace sydaZo.PrestaShop.LinkApi
{
    public partial class LinkApi
    {
        #region bons
        private void PrepareBons(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des bons"))
            {
                // The "b" and "m" aliases given here must match the query's "bon AS b" and "membre
                // AS m", because the text from GetSQLWhere is placed in that query's WHERE clause.
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("bons"), "b", "m");
                var xmlOutput = args.xmlOutput;
                                
                // A row counts as published only if all of these hold: it has a positive amount or
                // percentage; it has no member, or its member has a non-empty mail and no
                // quarantine; it has no return number and no return date; it is not quarantined;
                // and its type is one of the three listed. Because of the left joins, a voucher
                // with no member has a NULL no_magasin and always passes the store filter.
                args.ctx.SQLReader(string.Format(@"SELECT 
                                                    COALESCE(m.mail, '') AS mail,
                                                    c.code,
                                                    b.date_emis,
                                                    b.date_validite,
                                                    b.montant,
                                                    b.pourcentage,
                                                    b.libelle,
                                                    b.type_bon, 
                                                    mo.nom AS monnaie_nom,
                                                    mo.symbole AS monnaie_symbole,
                                                    mo.code_int AS monnaie_code,
                                                        (   
                                                            (b.montant > 0 OR (b.pourcentage IS NOT NULL AND b.pourcentage > 0)) AND
                                                            (b.no_membre IS NULL OR (b.no_membre IS NOT NULL AND m.mail <> '' AND m.mail IS NOT NULL AND m.quarantaine = 0)) AND                                                             
                                                            b.n_retour = 0 AND 
                                                            b.date_retour IS NULL AND 
                                                            b.quarantaine = 0 AND 
                                                            b.type_bon IN ({0})                                                            
                                                        ) AS published
                                                    FROM bon AS b 
                                                        LEFT JOIN membre AS m ON (m.no_membre = b.no_membre)
                                                        LEFT JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient)
                                                        LEFT JOIN monnaies AS mo ON (mo.no_monnaies = b.no_monnaies)
                                                        LEFT JOIN code AS c ON (c.no_code = b.no_code)                                    
                                                    WHERE {1} AND (fc.no_magasin IS NULL OR fc.no_magasin IN ({2}))",
                                                StringSQL.GenerationIN( new int[] { (int)TypeBon.tbMediaAchat, (int)TypeBon.tbMediaVente, (int)TypeBon.tbBonFidelite}),                                                
                                                syncInfo.GetSQLWhere(),
                                                StringSQL.GenerationIN( Configuration.NosMagasinSociete)), row =>
                {
                    var dr = row.DataReader;
                                
                    xmlOutput.WriteStartElement( "voucher");
                    // The code is trimmed before use, while "for" is never null because the query
                    // turns a missing mail into an empty string.
                    xmlOutput.WriteAttributeString("ref", dr.GetString("code").Trim());
                    xmlOutput.WriteAttributeString("for", dr.GetString("mail"));
                    // Unpublished rows are still written, with only ref, for and deleted="1", so
                    // the receiving side can drop vouchers that no longer qualify.
                    if (dr.GetBoolean("published"))
                    {
                        xmlOutput.WriteElementString("name", dr.GetString("libelle"));
                        xmlOutput.WriteElementString("type", dr.GetString("type_bon"));
                        xmlOutput.WriteElementString("emit_date", dr.GetDateTime("date_emis").FormatSQLDate());
                        var validTo = dr.GetDateTime("date_validite").FormatSQLDate();
                        // The test compares the formatted text, not the DateTime, so valid_until
                        // is left out whenever that text sorts at or below "1980".
                        if ( validTo.CompareTo( "1980")>0)
                            xmlOutput.WriteElementString("valid_until", validTo);
                        var pourcent = dr.GetString("pourcentage");
                        // The percentage is read as a string, and null, empty or "0" all mean the
                        // voucher is treated as a fixed amount.
                        if (pourcent != null && pourcent != "" && pourcent != "0") 
                        {
                            // The stored value is a fraction scaled by 100 and printed with a dot
                            // and two decimals, so 0.15 becomes "15.00".
                            xmlOutput.WriteElementString("percentage", string.Format(CultureInfo.InvariantCulture, "{0:F2}", Convert.ToDecimal( pourcent) * 100));
                        }
                        else
                        {
                            // The amount uses the invariant culture, so 12.5 is written as "12.50"
                            // whatever the server locale. The currency code and symbol are trimmed
                            // into attributes, and the currency name becomes the element text.
                            xmlOutput.WriteElementString("amount", string.Format(CultureInfo.InvariantCulture, "{0:F2}", dr.GetDecimal("montant")));
                            xmlOutput.WriteStartElement("currency");
                            xmlOutput.WriteAttributeString("code", dr.GetString("monnaie_code").Trim());
                            xmlOutput.WriteAttributeString("symb", dr.GetString("monnaie_symbole").Trim());
                            xmlOutput.WriteValue(dr.GetString("monnaie_nom"));
                            xmlOutput.WriteEndElement();
                        }
                    } else
                    {
                        xmlOutput.WriteAttributeString("deleted", "1");
                    }
                    // This closes the voucher element in both branches, keeping the XML balanced
                    // for every row.
                    xmlOutput.WriteEndElement();
                });

                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }

        #endregion
    }
}
