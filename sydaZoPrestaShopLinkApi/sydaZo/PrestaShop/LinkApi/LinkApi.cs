/*
 * Moves data both ways between the back-office database and a PrepaShop store, using XML.
 * ImportChanges pulls the changes feed since the last saved date and passes each customer or order
 * element to CustomerImport or OrderImport. Those classes write members, cards, sales days, debits
 * and settlements. The Prepare methods run the other way: each selects rows through its own sync
 * info, writes elements into the shared args.xmlOutput writer, and commits its sync point only
 * after all rows are written. PrepareCatalog drives the rest by handing the numbers it saw to the
 * stock, promotion, brand, category, collection, season and classification passes. The tax-rate
 * cache and PhotosManager hold state shared across those passes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using logger;
using System.IO;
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
using System.Xml;
using NetworkLayer.Utilitaires;
using System.IO.Compression;

namespace sydaZo.PrestaShop.LinkApi
{
    public partial class LinkApi
    {
        #region Import clients & commandes
        /// <summary>
        /// Imports the top-level customer and order elements in document order. The sync date moves
        /// to the date the store sends, or to server time, only when every import succeeds. A
        /// single failure restores the previous date, so the next run asks for the same window
        /// again. OrderImport skips orders already recorded, and CustomerImport reloads existing
        /// members by mail, so a repeated window does not duplicate orders.
        /// </summary>
        public void ImportChanges( ContexteMetier ctx)
        {
            var importSyncInfo = GetSyncInfo( "changes");
            // since keeps the starting date of this run so it can be restored when any record
            // fails to import.
            var since = importSyncInfo.LM;
            bool imported = true;
            using (ctx.Logs.Do("Téléchargement des modifications des clients et commandes depuis le {0}", importSyncInfo.LM))
            {
                // The request asks for everything changed after the stored date, and the whole
                // reply is kept as one XML string.
                var response = SendToAPI( ctx, $"api_pullchanges&since={importSyncInfo.LM}");
                // Comments, processing instructions and whitespace are skipped so that only
                // elements reach the depth-1 switch below, and XmlSerializer starts on the element
                // it expects.
                var settings = new XmlReaderSettings();
                settings.IgnoreComments = true;
                settings.IgnoreProcessingInstructions = true;
                settings.IgnoreWhitespace = true;
                int nb = 0;
                using (XmlReader reader = XmlReader.Create(new StringReader(response), settings))
                {
                    // seek to top element
                    while (reader.Read() && reader.Name != "changes") ;
                    // When the feed carries a date attribute, it becomes the next starting point;
                    // otherwise server time is used. LM only changes in memory here and may still
                    // be restored further down.
                    if (reader.Name == "changes")
                    {
                        if (reader.AttributeCount > 0)
                        {
                            var at = reader.GetAttribute( "date");
                            if (at != null)
                                importSyncInfo.LM = at;
                            else
                                importSyncInfo.LM = _ServerTime.Value.FormatSQLDateTime();
                        }
                        else
                            importSyncInfo.LM = _ServerTime.Value.FormatSQLDateTime();
                    }
                    // Walks the children of the changes element, which sit at depth 1. Deserialize
                    // consumes a whole customer or order element and leaves the reader on the
                    // following node, which is why those cases continue without calling Read. Any
                    // other depth-1 node is passed with one Read. Nodes at other depths fall
                    // through to the Read at the bottom, which ends the loop at end of input.
                    while (true)
                    {
                        if (reader.Depth == 1)
                        {
                            switch (reader.Name)
                            {
                                case "customer":
                                    // imported stays true only if every Import returns true. A
                                    // compound &= always evaluates its right side, so records
                                    // after a failure are still imported.
                                    imported &= (new XmlSerializer(typeof( CustomerImport)).Deserialize( reader) as CustomerImport).Import( this, ctx);
                                    // nb counts records read, whether they succeeded or not, and
                                    // decides below whether the sync info is persisted.
                                    nb++;
                                    continue;
                                case "order":
                                    imported &= (new XmlSerializer(typeof( OrderImport)).Deserialize( reader) as OrderImport).Import( this, ctx);
                                    nb++;
                                    continue;
                                default: 
                                    // A failed Read here means end of input: break leaves only the
                                    // switch, and the Read at the bottom then fails too, which
                                    // ends the loop.
                                    if ( reader.Read())
                                        continue;
                                break;
                            }
                        }
                        if (!reader.Read())
                            break;
                    }
                    
                }
                // Un client ou une commande en échec garde la date : la boutique les renvoie à la synchronisation suivante
                if (!imported)
                    importSyncInfo.LM = since;
                // Sync info is persisted only when at least one customer or order was read, so an
                // empty feed changes nothing on disk.
                if ( nb > 0)
                {
                    SaveSyncInfos( ctx);
                }
            }
        }

        /// <summary>
        /// A customer element of the changes feed, filled by XmlSerializer from child elements of
        /// the same names. Import finds or creates the member by mail and copies every non-empty
        /// field onto it, so absent feed fields never clear existing member data.
        /// </summary>
        [XmlRoot("customer")]
        public class CustomerImport 
        {
            /// <summary>
            /// title defaults to empty, so a feed without a title leaves the member's ident
            /// untouched.
            /// </summary>
            public string title = "";
            public string firstname;
            public string lastname;
            public DateTime? birthday;
            public string notes;
            /// <summary>
            /// optin defaults to 0, so a customer element without optin still takes the zero branch
            /// in Import.
            /// </summary>
            public int? optin = 0;
            /// <summary>
            /// Every address of the customer is listed; the first one is the main mail used for the
            /// log scope, for new members and for SetMembreMail.
            /// </summary>
            [XmlArray(ElementName ="mails"), XmlArrayItem(ElementName ="mail")]
            public string[] mails;

            public long FindNoPaysFromISO( string iso)
            {
                return 16384;
            }

            /// <summary>
            /// Returns false only after logging a caught exception. A customer without any mail is
            /// ignored and counts as success. The member is looked up by each mail in turn,
            /// stopping at the first lookup that yields a member number. If none does, client keeps
            /// the result of the last lookup, which is then treated as a creation and gets default
            /// values before the feed fields are applied.
            /// </summary>
            public bool Import(LinkApi lnkApi, ContexteMetier ctx)
            {
                string mail = "";
                // Only the first address decides whether anything happens: an empty first entry
                // skips the customer even if later addresses are filled.
                if (mails != null && mails.Length > 0)
                    mail = mails[0];
                if ( mail != "")
                {
                    using (ctx.Logs.Do("Importation du client {0}", mail))
                    {
                        try
                        {
                            MetierClient client = null;
                            if ( mails != null)
                            {
                                foreach (var mailtest in mails)
                                {
                                    // The loop stops at the first mail whose lookup has a member
                                    // number; otherwise client holds the last lookup.
                                    client = MetierClient.LoadMail(ctx, mailtest, null);
                                    if (client.GetMembreNoMembre() != null)
                                        break;
                                }
                            }

                            // A new member gets placeholder names, the main mail, SetMembreChef,
                            // and the configured store, card type and country. The feed values
                            // then overwrite whatever they can.
                            if ( client.IsCreation())
                            {
                                client.SetMembreIdent("");
                                client.SetMembreNom("INCONNU");
                                client.SetMembrePrenom("INCONNU");
                                client.SetMembreMail(mail);
                                client.SetMembreChef();
                                client.SetFamilleClientNoMagasin(lnkApi.Configuration.NoMagasinRef);
                                client.SetNoTypeCarte(lnkApi.Configuration.NoTypeCarte);
                                // The country comes from the configuration for every new member;
                                // the customer feed carries no country.
                                client.SetAdressesNoPays(Convert.ToInt64(lnkApi.Configuration.NoPaysMagRef));
                            }

                            // Info client
                            if (title != null && title != "")
                                client.SetMembreIdent(title);
                            if (lastname != null && lastname != "")
                                client.SetMembreNom(lastname);
                            if (firstname != null && firstname != "")
                                client.SetMembrePrenom(firstname);
                            if (mail != null && mail != "")
                                client.SetMembreMail(mail);
                            if (notes != null && notes != "")
                                client.SetMembreMemo(notes);
                            // The list is driven in reverse of the value: optin 0 adds the member
                            // to list 0x8000, and any other value removes it. PrepareClient writes
                            // the same inversion on export, sending optin 1 when the member flag
                            // is 0.
                            if (optin != null)
                                if ( optin.Value == 0)
                                    client.AddListDiffustion(0x8000);
                                else
                                    client.RemoveListDiffustion(0x8000);

                            // Anniversaire
                            if (birthday != null)
                                if (birthday.Value.Year > 1900)
                                    client.SetMembreDateDeNaissance(birthday);

                            // Sauvegarde le client
                            if ( client.IsChanged())
                            {
                                // IsCreation is checked again only to choose the log message; both
                                // cases go through the same Sauvegarde.
                                if ( client.IsCreation())
                                    ctx.Logs.Info("Importation du nouveau client {0}", mail);
                                else
                                    ctx.Logs.Info("Importation des changements pour le client {0}", mail);
                                // Saving happens only when IsChanged reports a change, so
                                // re-importing identical data writes nothing.
                                client.Sauvegarde( ctx);
                            }
                        } catch (Exception e)
                        {
                            // Any failure, including one raised by Sauvegarde, is logged with the
                            // mail and returned as false, so ImportChanges keeps the previous sync
                            // date.
                            ctx.Logs.Error(e, "Erreur lors de l'importation du client {0}", mail);
                            return false;
                        }
                    }
                }
                return true;
            }
        }


        /// <summary>
        /// An order element of the changes feed. Import turns it into one debit on the sales day of
        /// its first payment. The debit gets a line per product, extra lines for shipping and
        /// wrapping, then payment, voucher and discount settlements, and finally a correcting entry
        /// when rounding leaves lines and settlements apart.
        /// </summary>
        [XmlRoot("order")]
        public class OrderImport
        {
            /// <summary>
            /// id comes from the id attribute and builds both the tag and the label searched for
            /// duplicates; reference only appears in messages and in the debit label.
            /// </summary>
            [XmlAttribute( "id")] public int id;
            /// <summary>
            /// The order-level payment type, used only when the feed carries no payments list.
            /// </summary>
            public string payment = "?";
            /// <summary>
            /// date and the payment dates are SQL-format strings parsed with
            /// StringSQL.FromSQLDateTime and converted to local time.
            /// </summary>
            public string date;
            public string reference;

            public string mail;

            /// <summary>
            /// Vouchers are store discounts or voucher numbers, each with its amount as element
            /// text.
            /// </summary>
            [XmlArray(ElementName = "vouchers"), XmlArrayItem(ElementName = "voucher")]
            public Voucher[] vouchers;

            [XmlArray(ElementName = "payments"), XmlArrayItem(ElementName = "payment")]
            public Payment[] payments;

            /// <summary>
            /// Amounts are tax-included or tax-excluded as named; the rates are percentages, turned
            /// into factors such as 1.20 for 20 in Import.
            /// </summary>
            public decimal total_discounts_tax_incl;
            public decimal total_discounts_tax_excl;

            public decimal total_products_tax_incl;
            public decimal total_products_tax_excl;

            public decimal total_shipping_tax_incl;
            public decimal total_shipping_tax_excl;
            public decimal total_shipping_tax_rate;

            public decimal total_wrapping_tax_incl;
            public decimal total_wrapping_tax_excl;
            public decimal total_wrapping_tax_rate;

            public decimal total_tax_incl;
            public decimal total_paid;

            /// <summary>
            /// details are the product elements inside a details wrapper. An order without them is
            /// skipped as incomplete.
            /// </summary>
            [XmlArrayItem(ElementName = "product")]
            public Detail[] details;

            /// <summary>
            /// Returns true on success and also when the order is skipped as incomplete or already
            /// imported; returns false only after logging an exception. Two checks prevent double
            /// import. The first is a debit already carrying the tag. The second is a sales line,
            /// dated on or after the booking date, whose label matches the pattern built from the
            /// site code and order id.
            /// </summary>
            public bool Import(LinkApi lnkApi, ContexteMetier ctx)
            {
                if (reference == null || details == null)
                    return true;
                var conf = lnkApi.Configuration;
                using (ctx.Logs.Do("Importation de la commande #{0}", reference))
                {
                    // The debit label shows the store reference; the duplicate label check further
                    // down uses the numeric id instead.
                    string description = string.Format("Commande PrestaShop {0} #{1}", conf.CodedNoSite, reference);
                    try
                    {
                        // For site code ABC and order 1234 the tag is prestashop:ABC/1234. It is
                        // stored on the debit and is what LoadTag finds on the next run.
                        var tag = string.Format("prestashop:{0}/{1}", conf.CodedNoSite, id);


                        // Any debit already holding this tag means the order was imported before;
                        // returning true lets the sync date advance past it.
                        if (MetierDebit.LoadTag(ctx, tag, true, true).Count > 0)
                            return true;

                        // Vérifie que la vente n'existe pas déjà
                        DateTime dvalue = RepCommon.StringSQL.FromSQLDateTime( date);
                        // dtstart is the order date in local time. dt becomes the date of the
                        // first listed payment, when there is one, and is the day the sale is
                        // booked on.
                        var dtstart = dvalue.ToLocalTime();
                        var dt = dtstart;
                        if (payments != null)
                            foreach (var p in payments)
                            {
                                dvalue = RepCommon.StringSQL.FromSQLDateTime( p.date);
                                dt = dvalue.ToLocalTime();
                                break;
                            }

                        // The row callback clears okToImport, so one matching row is enough to
                        // skip. The ILIKE patterns accept the label alone or followed by a space,
                        // comma or dash and more text. A label for order 12 is therefore not
                        // matched by order 123, because 3 follows the 12 directly.
                        bool okToImport = true;
                        ctx.SQLReader(string.Format(@"SELECT l.no_ligvte 
                                                FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) 
                                                WHERE e.date_vte >= '{1}' AND (
                                                    l.libelle ILIKE '{0}' OR 
                                                    l.libelle ILIKE '{0} %' OR 
                                                    l.libelle ILIKE '{0},%' OR 
                                                    l.libelle ILIKE '{0}-%')",
                                                    FormatString.SqlEscape( $"Commande PrestaShop {conf.CodedNoSite} n°{id}"),
                                                    RepCommon.StringSQL.FormatSQLDate( dt)), result =>
                                                    {
                                                        okToImport = false;
                                                    });
                        if (!okToImport)
                            return true;
                        // The audit entry is written only after both duplicate checks pass, just
                        // before any data is created.
                        ctx.Logs.NF525.Audit140_ImportationDonnees( tag, null);

                        // Recherche la journée sinon il la crée
                        var journee = MetierJourneeVente.AutoCreateVente(ctx, dt, conf.NoMagasinRef, (short)conf.CodeCaisse, true, true);
                        // The sales day found or created for dt, in the reference store and till,
                        // is saved before the debit is attached to it. The log shows both the
                        // order date and the day actually used, which can differ.
                        journee.Sauvegarde( ctx);
                        ctx.Logs.Info("Importation de la commande #{0} du {1} en date du {2}", reference, dtstart.ToShortDateString(), journee.GetEntVteDateVte().ToShortDateString());

                        // Ecriture du débit
                        var debit = journee.CreateDebit(ctx, conf.NoVendeur);
                        // The label carries the order reference, the tag is what the first
                        // duplicate check looks up, and the internet flag marks the sale as
                        // online.
                        debit.SetLigVteLibelle(description);
                        debit.SetLigVteTag(tag);
                        debit.SetVenteInternet(true);
                        // A customer mail links the debit to the member's card. An unknown mail,
                        // or a blank one, leaves the sale without a member.
                        if (mail != null && mail.Trim() != "" )
                        {
                            var client = MetierClient.LoadMail(ctx, mail);
                            if (client.GetMembreNoMembre() != null)
                            {
                                debit.AddCarte(ctx, null, client.GetMembreNoMembre());
                                // When IsCarte is still false after AddCarte, the member had no
                                // usable card. A card of the configured type, issued on the
                                // booking date, is created and saved, and AddCarte is tried again.
                                if (!debit.IsCarte())
                                {
                                    MetierCarteClient carte = new MetierCarteClient();
                                    carte.SetCarteClientDateEmit(dt);
                                    carte.SetCarteClientNoTypeCarte(ctx, conf.NoTypeCarte);
                                    carte.SetCarteClientNoMembre(client.GetMembreNoMembre());
                                    carte.Sauvegarde(ctx, false);

                                    debit.AddCarte(ctx, null, client.GetMembreNoMembre());
                                }
                            }
                        }

                        // Saisie des produits
                        decimal calcTotal = decimal.Zero;

                        // calcTotal sums the line totals and calcTotal2 the settlements. Both are
                        // rounded and compared at the end to absorb rounding gaps.
                        foreach (var detail in details)
                        {
                            // eantype and code_found keep the best barcode match. The callback
                            // stops overwriting them once a type 0 code (matched against the sku)
                            // has been seen, so a sku match wins over an ean13 match. For rows (1,
                            // A), (0, B), (1, C) the result is B.
                            int eantype = -1;
                            string code_found = null;
                            // Only codes attached to a colour-size reference with a size whose
                            // label is neither '.' nor empty are considered, the same size filter
                            // PrepareStock uses.
                            ctx.SQLReader(string.Format(@"SELECT c.type, c.code, cc.no_critmod, cc.no_libtaille                                            
                                            FROM code AS c
                                            LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code)
                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                            LEFT JOIN critmod AS cr ON (cr.no_critmod = cc.no_critmod)
                                            LEFT JOIN modele AS m ON (m.no_modele = cr.no_modele)
                                            WHERE ((c.type = 0 AND c.code = '{0}') OR (c.type = 1 AND c.code = '{1}')) AND cc.no_critmod IS NOT NULL AND cc.no_libtaille IS NOT NULL AND lt.libelle <> '.' AND lt.libelle <> ''",
                                            FormatString.SqlEscape( detail.ean),
                                            FormatString.SqlEscape( detail.gencode),
                                            conf.NoPaysMagRef), 
                                            result =>
                                            {
                                                if ( eantype != 0 )
                                                {
                                                    eantype = result.DataReader.GetInt16(0);
                                                    code_found = result.DataReader.GetString(1).Trim();
                                                }
                                            });
                            // With no database match, the order's own codes are used, ean13 first,
                            // then sku. AddDetail then resolves the code with the
                            // tkConsultOrCreateIfNotFound action.
                            if (code_found == null)
                            {
                                code_found = detail.gencode;
                                if (code_found == null || code_found.Trim() == "")
                                    code_found = detail.ean;
                            }

                            MetierDebit.DetVte ligne;
                            // A product line with no usable code is booked on the RFS_Divers
                            // article at the store's unit price.
                            if (code_found==null || code_found.Trim() == "")
                                ligne = debit.AddDetail(ctx, conf.RFS_Divers.No, detail.qty, detail.product_price_tax_incl);
                            else
                                ligne = debit.AddDetail(ctx, code_found, ralrifen_GestionStock.QueVeuxTu.TAction.tkConsultOrCreateIfNotFound, detail.qty, detail.product_price_tax_incl);
                            // Taxe1 is a factor: a tax_rate of 20 gives 1.20, and 5.5 gives 1.055.
                            ligne.Taxe1 = 1 + (detail.tax_rate / 100);

                            // PVT is replaced by the store's line total rounded to cents, so
                            // reductions applied by the store are kept; a total of 26.973 becomes
                            // 26.97.
                            ligne.PVT = Math.Round( detail.total_price_tax_incl, 2);
                            calcTotal += ligne.PVT;
                        }

                        // Ligne frais de port
                        if (total_shipping_tax_incl != 0)
                        {
                            // Shipping becomes one unit of the RFS_FraisDePort article at the
                            // tax-included amount; the PVT that AddDetail sets joins the lines
                            // total.
                            var ligne = debit.AddDetail(ctx, conf.RFS_FraisDePort.No, 1, total_shipping_tax_incl);
                            ligne.Taxe1 = 1 + (total_shipping_tax_rate / 100);
                            calcTotal += ligne.PVT;
                        }

                        // Ligne d'emballage
                        if (total_wrapping_tax_incl != 0)
                        {
                            // Wrapping follows the same rule with the RFS_Emballage article and
                            // the wrapping tax rate.
                            var ligne = debit.AddDetail(ctx, conf.RFS_Emballage.No, 1, total_wrapping_tax_incl);
                            ligne.Taxe1 = 1 + (total_wrapping_tax_rate / 100);
                            calcTotal += ligne.PVT;
                        }

                        // Remises / réglements
                        decimal calcTotal2 = 0;

                        // An order without a payments list gets one payment built from the
                        // order-level type, date and total_paid, so the loop below always has at
                        // least one entry.
                        if (payments == null || payments.Length < 1 )
                            payments = new Payment[] { new Payment()
                            {
                                date = date, amount = total_paid, type = payment
                            }};

                        foreach (var p in payments)
                        {
                            // With the last argument false, GetNoReglementFor returns 0 for a type
                            // that has no mapping. The second call, with true, gives the
                            // substitute mode named in the warning.
                            var noreg = conf.GetNoReglementFor(ctx, p.type, false);
                            if (noreg == 0)
                            {
                                ctx.Logs.Warning(string.Format("Règlement PrestaShop type '{0}' inconnu, utilisation du mode RG en substitut.", p.type));
                                noreg = conf.GetNoReglementFor(ctx, p.type, true);
                            }
                            var paiement = debit.AddModReg(noreg, p.amount);
                            // The transaction id is copied only when the store sent one.
                            if (p.transactionId != null && p.transactionId != "")
                                paiement.TransacId = p.transactionId;
                            calcTotal2 += p.amount;
                        }

                        // A voucher without a code is a store discount booked with the
                        // 'remise_caisse' mode. A coded voucher is matched by AddBonModReg to an
                        // existing voucher; when none is found, it is booked with the 'voucher'
                        // mode instead. Every voucher amount counts in calcTotal2.
                        if (vouchers != null)
                        {
                            foreach (var v in vouchers)
                                if (v.code == null || v.code == "")
                                {
                                    // Remise du magasin
                                    debit.AddModReg(conf.GetNoReglementFor(ctx, "remise_caisse", true), v.amount);
                                    calcTotal2 += v.amount;
                                }
                                else
                                {
                                    var bon = debit.AddBonModReg(ctx, v.code);
                                    if (bon != null)
                                    {
                                        // A matched voucher takes the amount the store applied,
                                        // not its own face value.
                                        bon.Rg = v.amount;
                                        calcTotal2 += bon.Rg;
                                    }
                                    else
                                    {
                                        // Le bon n'existe pas -> ajouter en remise caisse
                                        debit.AddModReg(conf.GetNoReglementFor(ctx, "voucher", true), v.amount);
                                        calcTotal2 += v.amount;
                                    }
                                }
                        }

                        // The order's overall discount is booked as one more 'remise_caisse'
                        // settlement and counted with the settlements.
                        if ( total_discounts_tax_incl != decimal.Zero)
                        {
                            debit.AddModReg(conf.GetNoReglementFor(ctx, "remise_caisse", true), total_discounts_tax_incl);
                            calcTotal2 += total_discounts_tax_incl;
                        }

                        // Ajout de diférentiel d'arrondi
                        calcTotal = Math.Round( calcTotal, 2);
                        calcTotal2 = Math.Round( calcTotal2, 2);
                        // The totals are compared at cent precision. When settlements fall short,
                        // a 'remise_caisse' settlement, fetched with the extra true argument,
                        // covers the gap. When settlements exceed the lines, an RFS_Divers line is
                        // added. For lines of 100.00, settlements of 99.98 add a 0.02 settlement,
                        // and settlements of 100.03 add a 0.03 line.
                        if ( calcTotal != calcTotal2 )
                        {
                            if (calcTotal2 < calcTotal)
                            {
                                debit.AddModReg( conf.GetNoReglementFor(ctx, "remise_caisse", true, true), calcTotal - calcTotal2);
                            }
                            else
                            {
                                debit.AddDetail(ctx, conf.RFS_Divers.No, 1, calcTotal2 - calcTotal);
                            }
                        }

                        // validation
                        debit.Sauvegarde(ctx, false);

                    } catch (Exception e)
                    {
                        // The whole order sits in one try block, so a failure at any step returns
                        // false after logging; ImportChanges then keeps the old sync date and the
                        // order is offered again.
                        ctx.Logs.Error(e, "Erreur lors de l'importation de la commande #{0}", reference);
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// One product line of an order. ean is read from the sku attribute and gencode from
            /// the ean13 attribute. Both default to empty strings when the attribute is absent.
            /// </summary>
            public class Detail
            {
                public string warehouse;
                /// <summary>
                /// qty is the quantity passed to AddDetail for every product line.
                /// </summary>
                public int qty;

                [XmlAttribute("sku")] public string ean = "";
                [XmlAttribute("ean13")] public string gencode = "";

                /// <summary>
                /// tax_rate is a percentage. product_price_tax_incl is the unit price given to
                /// AddDetail, and total_price_tax_incl becomes the line total.
                /// </summary>
                public decimal tax_rate;

                public decimal product_price_tax_excl;
                public decimal product_price_tax_incl;

                public decimal unit_price_tax_excl;
                public decimal unit_price_tax_incl;

                public decimal total_price_tax_excl;
                public decimal total_price_tax_incl;

                public decimal reduction_percent;
                public decimal reduction_amount_tax_excl;
                public decimal reduction_amount_tax_incl;
            }

            /// <summary>
            /// The voucher amount is the element text. An empty or absent code marks a store
            /// discount rather than a voucher number.
            /// </summary>
            public class Voucher
            {
                [XmlAttribute("code")] public string code;
                [XmlText] public decimal amount;
            }

            /// <summary>
            /// type selects the settlement mode through GetNoReglementFor, and date books the sale
            /// when this is the first payment. tid is copied to the settlement, and the element
            /// text is the amount.
            /// </summary>
            public class Payment
            {
                [XmlAttribute("type")] public string type;
                [XmlAttribute("date")] public string date;
                [XmlAttribute("tid")] public string transactionId;
                [XmlText] public decimal amount;
            }


        }
        #endregion

        #region clients
        /// <summary>
        /// Writes a customer element for every member with a mail in a store of the company, as
        /// selected by the clients sync filter. A member in quarantine, or whose family is, is sent
        /// as deleted with only its mail. The Syncer is committed only after the reader finishes,
        /// so an exception while writing leaves the sync point where it was.
        /// </summary>
        private void PrepareClient(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des clients"))
            {
                var syncInfo = new Syncer( args.ctx, GetSyncInfo("clients"), "m", "fc");
                var xmlOutput = args.xmlOutput;
                int done = 0;
                // The birthday columns come from the numbered set chosen by CritAnniv: with
                // CritAnniv 1 they are jj1, mm1 and aa1. Rows are ordered by mail.
                args.ctx.SQLReader(string.Format(@"SELECT 
                                    m.mail, m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, m.memo, fc.date_create, m.flag AS optin, m.jj{1} AS birthday, m.mm{1} AS birthmonth, m.aa{1} AS birthyear, 
                                    (m.quarantaine = 0 AND fc.quarantaine = 0) AS published
                                FROM membre AS m
                                    LEFT JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient)
                                WHERE
                                    {0} AND mail IS NOT NULL AND mail <> '' AND
                                    fc.no_magasin IN ({2})
                                ORDER BY mail", syncInfo.GetSQLWhere(), 
                                                Configuration._SpecificConfig.CritAnniv,
                                                StringSQL.GenerationIN( Configuration.NosMagasinSociete)), row =>
                {
                    var dr = row.DataReader;
                                
                    xmlOutput.WriteStartElement( "customer");
                    xmlOutput.WriteAttributeString("mail", dr.GetString("mail"));
                    // published is true only when neither the member nor its family is in
                    // quarantine.
                    if (dr.GetBoolean("published"))
                    {
                        if (dr.GetString("ident") != "")
                            xmlOutput.WriteElementString("title", dr.GetString("ident").ToUpper());
                        // Last names are sent upper-cased and first names through StylePrenom, so
                        // the store sees a normalised form whatever the database holds.
                        xmlOutput.WriteElementString("lastname", dr.GetString("nom").ToUpper());
                        xmlOutput.WriteElementString("firstname", dr.GetString("prenom").StylePrenom());
                        xmlOutput.WriteElementString("phone", dr.GetString("tel1"));
                        xmlOutput.WriteElementString("mobile", dr.GetString("tel2"));
                        // The exported optin is 1 when the member flag is 0 and 0 otherwise,
                        // matching the inversion applied on import.
                        xmlOutput.WriteElementString("optin", dr.GetInt32("optin") == 0 ? "1" : "0");
                        xmlOutput.WriteElementString("memo", dr.GetString("memo"));

                        // Anniversaire
                        var dt = new DateTime(1800, 1, 1);
                        // The birth date is built on a base in year 1800. A four-digit year such
                        // as 1985 is used as is, and a two-digit year such as 85 becomes 2085. A
                        // year of 0 keeps the base year, so no birthdate is written. Month and day
                        // values of 0 or 1 both leave the first month and the first day.
                        if (dr.GetInt32("birthyear") > 99)
                            dt = dt.AddYears(dr.GetInt32("birthyear") - 1800);
                        else if (dr.GetInt32("birthyear") > 0)
                            dt = dt.AddYears(200).AddYears(dr.GetInt32("birthyear"));
                        if (dr.GetInt32("birthmonth") > 1)
                            dt = dt.AddMonths(dr.GetInt32("birthmonth") - 1);
                        if (dr.GetInt32("birthday") > 1)
                            dt = dt.AddDays(dr.GetInt32("birthday") - 1);
                        if (dt.Year > 1900)
                            xmlOutput.WriteElementString("birthdate", dt.FormatSQLDate());
                        // Date d'apparition sur le site                        
                        xmlOutput.WriteElementString("date_add", dr.GetDateTime("date_create").FormatSQLDate());
                    } else
                    {
                        // XmlWriter requires attributes before any child content, which holds here
                        // because nothing else was written for an unpublished member.
                        xmlOutput.WriteAttributeString("deleted", "1");
                    }
                    xmlOutput.WriteEndElement();
                    // done only feeds the log line; the sync point is committed even when no
                    // member was written.
                    done++;
                });
                if ( done > 0)
                    args.ctx.Logs.Info("{0} clients préparés", done);
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }
        #endregion

        #region catalogue
        /// <summary>
        /// Adds to productsList the numbers returned by modeleQuery once its {0} is replaced by a
        /// subquery of elt rows changed after the sync point. With si, the site table si_elt for
        /// the configured site also counts through GREATEST, which ignores the NULL of a missing
        /// site row. For niveau1 the result is: SELECT c.no_modele FROM critmod AS c WHERE
        /// c.no_niveau1 IN (SELECT e.no_niveau1 FROM niveau1 AS e LEFT JOIN si_niveau1 AS se ...
        /// WHERE GREATEST(e.t_lastmodif, se.t_lastmodif)::TEXT &gt; 'LM').
        /// </summary>
        private void PrepareCatalogAddProductIf(ContexteMetier ctx, HashSet<long> productsList,
            SyncInfo syncInfo, string modeleQuery, string elt, bool si = true, string lastmodifField = "t_lastmodif", string si_lastmodifField = "t_lastmodif")
        {
            StringBuilder queryBuilder = new StringBuilder();
            queryBuilder.Append("SELECT e.no_");
            queryBuilder.Append(elt);
            queryBuilder.Append(" FROM ");
            queryBuilder.Append(elt);
            queryBuilder.Append(" AS e ");
            // The site join is limited to the configured site, so changes made for other sites do
            // not queue a model.
            if (si)
                queryBuilder.AppendFormat(" LEFT JOIN si_{0} AS se ON (se.no_{0} = e.no_{0} AND se.no_si_site = {1})", elt, Configuration.NoSite);
            queryBuilder.Append(" WHERE ");
            queryBuilder.AppendFormat("{0} > '{1}'", si ?
                        $"GREATEST(e.{lastmodifField}, se.{si_lastmodifField})::TEXT" :
                        $"e.{lastmodifField}::TEXT", syncInfo.LM);
            // A HashSet is filled, so a model reached through several tables is queued only once.
            foreach (var no in ctx.SqlQueryListInt64(string.Format(modeleQuery, queryBuilder.ToString())))
                productsList.Add(no);
        }

        /// <summary>
        /// Maps a tax group number to its current rate. Once LoadTauxTVA has run, the map stays
        /// loaded for the life of the object.
        /// </summary>
        private Dictionary<string, decimal> _TauxTaxes;
        /// <summary>
        /// Loads only on the first call. For each tax group of the reference country, it keeps the
        /// highest rate of the first-order tax that is current and out of quarantine. Rates are
        /// fractions: callers divide prices by 1 + rate and multiply the rate by 100 for display.
        /// </summary>
        private void LoadTauxTVA(ContexteMetier ctx)
        {
            if (_TauxTaxes != null)
                return;
            _TauxTaxes = new Dictionary<string, decimal>();
            ctx.SQLReader(string.Format(@"SELECT t.no_groupe_taxe AS id, MAX(tt.taux) AS tx FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe) WHERE tt.quarantaine = 0 AND NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.ordre = 1 AND t.quarantaine = 0 GROUP BY t.no_groupe_taxe", Configuration.NoPaysMagRef),
                data => _TauxTaxes.Add(data.DataReader.GetString("id"), data.DataReader.GetDecimal("tx")));
        }
        /// <summary>
        /// Throws unless LoadTauxTVA ran first. An unknown group gives 0, which leaves prices
        /// tax-included.
        /// </summary>
        private decimal GetTauxTVA(string noGroupTaxes)
        {
            if (_TauxTaxes == null)
                throw new Exception("les taxes n'ont pas été préchargées");
            if ( _TauxTaxes.ContainsKey( noGroupTaxes))
                return _TauxTaxes[noGroupTaxes];
            return Decimal.Zero;
        }

        // Met en file d'attente le produit d'un article s'il n'est pas déjà synchronisé
        private void PrepareCatalog(ExecuteOnStreamArgs args, IEnumerable<string> products = null)
        {
            // Cumul totaux
            HashSet<string> modeles = new HashSet<string>();
            // These sets collect numbers seen on published articles. After the product pass they
            // drive the promotion, brand, category, collection, season and classification passes,
            // so those entities are sent with their products even when their own rows did not
            // change.
            HashSet<string> manufacturers = new HashSet<string>();
            var classifications = new HashSet<string>();
            var categories1 = new HashSet<string>();
            var categories2 = new HashSet<string>();
            var categories3 = new HashSet<string>();
            var categories4 = new HashSet<string>();
            var collections = new HashSet<string>();
            var saisons = new HashSet<string>();

            // Works in three stages: find the models that changed, render them chunk by chunk,
            // then run the dependent passes with what was seen. The product sync point is
            // committed last, after every dependent pass, so a failure anywhere leaves the next
            // run to compute the same work again.
            using (args.ctx.Logs.Do("Préparation des informations des produits"))
            {
                args.ctx.Logs.DoStep("calcul travail à faire");
                var xmlOutput = args.xmlOutput;

                // Calcul du travail à faire : modèles dont au moins un article est à jour ou dont
                //  une caractéristique a été modifiée
                Syncer syncInfoProduits = null;
                HashSet<long> modelesToDo = new HashSet<long>();
                // With no product list, a model is queued when any of these changed after the
                // product sync point: its sizes, levels 1 to 4, colour-size references, articles,
                // collection, its own row, or a photo of its photo sequence. Articles count only
                // by insertion date. When a list is given, no product sync info is created and
                // none is committed.
                if (products == null)
                {
                    syncInfoProduits = new Syncer(args.ctx, GetSyncInfo("produits"), "mo");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critcode AS cc LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod) WHERE cc.no_libtaille IN ({0})", "libtaille", false);
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau1 IN ({0})", "niveau1");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau2 IN ({0})", "niveau2");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau3 IN ({0})", "niveau3");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau4 IN ({0})", "niveau4");
                    // critmod rows use t_lastmaj for their own timestamp and t_lastmodif for their
                    // site rows.
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_critmod IN ({0})", "critmod", true, "t_lastmaj");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM article AS a LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) WHERE a.no_article IN ({0})", "article", false, "t_dateinsert");
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_collection IN ({0})", "collection", false);
                    PrepareCatalogAddProductIf(args.ctx, modelesToDo, syncInfoProduits.SyncInfo, "{0}", "modele");
                    // Photos need their own query. A change to a photo, to its place in a sequence
                    // or to the sequence itself marks every colour-size reference using that
                    // sequence.
                    var query = string.Format(@"SELECT c.no_modele FROM critmod AS c WHERE c.no_sequencephoto IN (
                                                SELECT s.no_sequencephoto
                                                FROM photo AS p
                                                LEFT JOIN listesequencephoto AS lsp ON(lsp.no_photo = p.no_photo) 
                                                LEFT JOIN sequencephoto AS s ON(s.no_sequencephoto = lsp.no_sequencephoto) 
                                                WHERE {0} > '{1}'
                                            )", $"GREATEST(s.t_lastmodif, lsp.t_lastmodif, p.t_lastmodif)::TEXT", syncInfoProduits.SyncInfo.LM);
                    foreach (var no in args.ctx.SqlQueryListInt64( query))
                        modelesToDo.Add(no);
                }

                // Copying into a queue lets the set be released; models are then taken
                // QueueIterationCount at a time.
                Queue<long> selectedModeles = new Queue<long>( modelesToDo);


                HashSet<long> critmodsToDo = new HashSet<long>();
                // Tax rates must be loaded before InfoModele and InfoDeclinaison call GetTauxTVA.
                // The classification tree is built once per args and shared with
                // PrepareClassification.
                LoadTauxTVA( args.ctx);
                if ( args.classificationManager == null)
                    args.classificationManager = new ClassificationManager(args.ctx, Configuration.NoSite);
                modelesToDo = null;

                int done = 0;
                int total = selectedModeles.Count;

                // noProduitQuery decides what one product is. By default it is a model; a model
                // definition splits it by each listed level. Definition [1, 3] gives
                // CONCAT(mo.no_modele::VARCHAR, '-', crit.no_niveau1::VARCHAR, '-',
                // crit.no_niveau3::VARCHAR), for example 42-7-3.
                var noProduitQuery = "mo.no_modele";
                if ( Configuration._SpecificConfig._ModeleDefinition != null && Configuration._SpecificConfig._ModeleDefinition.Length > 0)
                {
                    noProduitQuery = "CONCAT("+noProduitQuery+"::VARCHAR";
                    foreach (var no in Configuration._SpecificConfig._ModeleDefinition)
                        noProduitQuery += ", '-', crit.no_niveau" + no.ToString() + "::VARCHAR";
                    noProduitQuery += ")";
                }

                // Progress is reported before each chunk. total is above zero whenever the loop
                // runs, so the percentage never divides by zero.
                while (selectedModeles.Count > 0)
                {
                    // Rapport de progression
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    List<long> chunk = new List<long>();
                    while (chunk.Count < QueueIterationCount && selectedModeles.Count > 0)
                        chunk.Add(selectedModeles.Dequeue());

                    if (chunk.Count > 0)
                    {
                        InfoModele currentModele = null;
                        // Returns one row per article of the reference store for the chunk's
                        // models; published tells whether the article is in the published list.
                        // ref and ean13 join codes of type 0 and type 1 with commas, and ean13 is
                        // NULL under NoEANSync. themes packs seven ';'-separated fields per theme,
                        // joined by '¤', with ';' inside labels replaced by ','. photos lists
                        // photo numbers in sequence order.
                        args.ctx.SQLReader(string.Format(@"SELECT 
                                            {5} AS no, 
                                            crit.no_critmod, art.no_article,
                                            (art.no_article IN ({2})) AS published,

                                            (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 0) AS ref,
                                            {4} AS ean13,
                                
                                            lt.libelle AS lt_libelle, lt.ordre AS lt_ordre, mo.poids AS mo_poids, mo.volume AS mo_volume, mo.ecotaxeht AS mo_ecotaxeht, simo.description AS simo_description,
                                            grtaille.libelle AS grtaille_libelle,
                                            simo.summary AS simo_summary,
                                            mo.no_groupe_taxe AS mo_taxes, mo.flag AS mo_flag,
                                            mo.no_modele AS mo_no_modele,
                                            mo.code_modele AS mo_code_modele, simo.libelle AS simo_libelle, mo.libelle AS mo_libelle, 
                                            ma.no_marque AS ma_no_marque, ma.nom AS ma_nom, sima.libelle as sima_libelle,
                                            mo.no_classification AS mo_no_classification,
                                            cat1.no_categorie1 AS cat1_no_categorie1, cat1.libelle AS cat1_libelle, sicat1.libelle AS sicat1_libelle, 
                                            cat2.no_categorie2 AS cat2_no_categorie2, cat2.libelle AS cat2_libelle, sicat2.libelle AS sicat2_libelle, 
                                            cat3.no_categorie3 AS cat3_no_categorie3, cat3.libelle AS cat3_libelle, sicat3.libelle AS sicat3_libelle, 
                                            cat4.no_categorie4 AS cat4_no_categorie4, cat4.libelle AS cat4_libelle, sicat4.libelle AS sicat4_libelle,

                                            niv1.no_niveau1 AS niv1_no_niveau1, niv1.libelle AS niv1_libelle, siniv1.libelle AS siniv1_libelle, siniv1.generic_name AS siniv1_generic_name, siniv1.code_couleur AS siniv1_code_couleur,
                                            niv2.no_niveau2 AS niv2_no_niveau2, niv2.libelle AS niv2_libelle, siniv2.libelle AS siniv2_libelle, siniv2.generic_name AS siniv2_generic_name, siniv2.code_couleur AS siniv2_code_couleur,
                                            niv3.no_niveau3 AS niv3_no_niveau3, niv3.libelle AS niv3_libelle, siniv3.libelle AS siniv3_libelle, siniv3.generic_name AS siniv3_generic_name, siniv3.code_couleur AS siniv3_code_couleur,
                                            niv4.no_niveau4 AS niv4_no_niveau4, niv4.libelle AS niv4_libelle, siniv4.libelle AS siniv4_libelle, siniv4.generic_name AS siniv4_generic_name, siniv4.code_couleur AS siniv4_code_couleur,
                                            col.no_collection AS col_no_collection, col.libelle AS col_libelle,
                                            saison.no_saison AS saison_no_saison, saison.libelle AS saison_libelle,

                                            art.pva AS art_pva, art.paht AS art_paht,
                                            (SELECT STRING_AGG(CONCAT(th.no_theme::TEXT, ';', th.quarantaine::TEXT, ';', REPLACE(th.libelle, ';', ',') , ';', REPLACE(sith.libelle, ';', ','), ';', gt.no_groupetheme::TEXT, ';', gt.quarantaine::TEXT, ';', REPLACE(gt.libelle, ';', ',')), '¤') 
                                                FROM thememodele AS tm 
                                                LEFT JOIN theme As th ON (th.no_theme = tm.no_theme)
                                                LEFT JOIN si_theme As sith ON (sith.no_theme = th.no_theme AND sith.no_si_site = {0})
                                                LEFT JOIN groupetheme As gt ON (gt.no_groupetheme = th.no_groupetheme)
                                                WHERE tm.no_modele = mo.no_modele) AS themes,

                                            (SELECT STRING_AGG(lsp.no_photo::VARCHAR, ',' ORDER BY lsp.index) FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = crit.no_sequencephoto) AS photos

                                        FROM article AS art
                                            LEFT JOIN libtaille AS lt ON (lt.no_libtaille = art.no_libtaille)
                                            LEFT JOIN grille_taille AS grtaille ON (grtaille.no_grille_taille = lt.no_grille_taille)
                                            LEFT JOIN critmod AS crit ON (crit.no_critmod = art.no_critmod)

                                            LEFT JOIN niveau1 AS niv1 ON (niv1.no_niveau1 = crit.no_niveau1)
                                            LEFT JOIN niveau2 AS niv2 ON (niv2.no_niveau2 = crit.no_niveau2)
                                            LEFT JOIN niveau3 AS niv3 ON (niv3.no_niveau3 = crit.no_niveau3)
                                            LEFT JOIN niveau4 AS niv4 ON (niv4.no_niveau4 = crit.no_niveau4)
                                            LEFT JOIN collection AS col ON (col.no_collection = crit.no_collection)
                                            LEFT JOIN saison ON (saison.no_saison = crit.no_saison)

                                            LEFT JOIN modele AS mo ON (mo.no_modele = crit.no_modele)
                                            LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque)
                                            LEFT JOIN categorie1 AS cat1 ON (cat1.no_categorie1 = mo.no_categorie1)
                                            LEFT JOIN categorie2 AS cat2 ON (cat2.no_categorie2 = mo.no_categorie2)
                                            LEFT JOIN categorie3 AS cat3 ON (cat3.no_categorie3 = mo.no_categorie3)
                                            LEFT JOIN categorie4 AS cat4 ON (cat4.no_categorie4 = mo.no_categorie4)                                            

                                            LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = crit.no_critmod AND sicrit.no_si_site = {0})
                                            LEFT JOIN si_niveau1 AS siniv1 ON (siniv1.no_niveau1 = crit.no_niveau1 AND siniv1.no_si_site = {0})
                                            LEFT JOIN si_niveau2 AS siniv2 ON (siniv2.no_niveau2 = crit.no_niveau2 AND siniv2.no_si_site = {0})
                                            LEFT JOIN si_niveau3 AS siniv3 ON (siniv3.no_niveau3 = crit.no_niveau3 AND siniv3.no_si_site = {0})
                                            LEFT JOIN si_niveau4 AS siniv4 ON (siniv4.no_niveau4 = crit.no_niveau4 AND siniv4.no_si_site = {0})
                                            LEFT JOIN si_modele AS simo ON (simo.no_modele = mo.no_modele AND simo.no_si_site = {0})
                                            LEFT JOIN si_marque AS sima ON (sima.no_marque = ma.no_marque AND sima.no_si_site = {0})
                                            LEFT JOIN si_categorie1 AS sicat1 ON (sicat1.no_categorie1 = cat1.no_categorie1 AND sicat1.no_si_site = {0})
                                            LEFT JOIN si_categorie2 AS sicat2 ON (sicat2.no_categorie2 = cat2.no_categorie2 AND sicat2.no_si_site = {0})
                                            LEFT JOIN si_categorie3 AS sicat3 ON (sicat3.no_categorie3 = cat3.no_categorie3 AND sicat3.no_si_site = {0})
                                            LEFT JOIN si_categorie4 AS sicat4 ON (sicat4.no_categorie4 = cat4.no_categorie4 AND sicat4.no_si_site = {0})
                                        WHERE
                                            mo.no_modele IN ({1}) AND art.no_magasin = {3}
                                        ORDER BY mo.no_modele, art.no_critmod, lt.ordre", Configuration.NoSite, RepCommon.StringSQL.GenerationIN( chunk), GetSQLPublishedProducts("article.no_article"), Configuration.NoMagasinRef,
                                        (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoEANSync) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 1)",
                                        noProduitQuery), row =>
                        {
                            var data = row.DataReader;
                        
                            // Rows are grouped on consecutive values of no. When no changes, the
                            // previous product is rendered and a new InfoModele starts from the
                            // current row, which also becomes its first article.
                            if (currentModele == null || currentModele.No != data.GetString("no"))
                            {
                                if (currentModele != null)
                                    currentModele.Render( xmlOutput);
                                currentModele = new InfoModele(this, row.DataReader, args.photosManager, args.classificationManager);
                            }

                            // Ajoute un produit
                            currentModele.Add(data);

                            // Marque terminé
                            critmodsToDo.Add(data.GetInt64("no_critmod"));

                            // Récupère les informations pour alimenter les infos de hierarchie
                            if (data.GetBoolean("published"))
                            {
                                // Every colour-size reference seen, published or not, goes to
                                // critmodsToDo for the stock pass. Only published rows feed the
                                // hierarchy sets.
                                modeles.Add(data.GetString("mo_no_modele"));

                                manufacturers.Add(data.GetString("ma_no_marque"));
                                categories1.Add(data.GetString("cat1_no_categorie1"));
                                categories2.Add(data.GetString("cat2_no_categorie2"));
                                categories3.Add(data.GetString("cat3_no_categorie3"));
                                categories4.Add(data.GetString("cat4_no_categorie4"));

                                collections.Add(data.GetString("col_no_collection"));
                                saisons.Add(data.GetString("saison_no_saison"));

                                classifications.Add(data.GetString("mo_no_classification"));
                            }
                        });
                
                        // Renders the last product of the chunk, which the row callback never
                        // flushes.
                        if (currentModele != null)
                            currentModele.Render( xmlOutput);
                        // done counts models dequeued, not rows or products.
                        done += chunk.Count;
                    }
                }

                if (done > 0)
                    args.ctx.Logs.Info("{0} modèles préparés", done);

                // Stocks et promotions
                PrepareStock(args, critmodsToDo);
                // Stock has just been prepared for the colour-size references of the rendered
                // products. Promotions get the published model numbers, so both passes skip their
                // own sync queries and commit nothing.
                PreparePromos(args, modeles);

                // Préparation des informations de marque
                PrepareManufacturer(args, manufacturers);

                // Préparation des informations de catégories
                PrepareCategorie(args, 1, categories1);
                // Each category level has its own table, sync info and element type.
                PrepareCategorie(args, 2, categories2);
                PrepareCategorie(args, 3, categories3);
                PrepareCategorie(args, 4, categories4);

                // Préparation des informations de saison
                PrepareCollections(args, collections);

                // Préparation des informations de saison
                PrepareSaisons(args, saisons);

                // Préparation des informations de classification
                PrepareClassification(args, classifications);

                // Enregistre la synchronisation
                if (syncInfoProduits != null)
                    syncInfoProduits.Commit();
            }
        }
        #endregion

        #region marques, saisons, collections et catégories
        /// <summary>
        /// Writes a manufacturer element for each brand changed since the brands sync point or
        /// listed in includeList. published chooses between a full element and a deleted one. The
        /// name prefers the site label over the brand name, and photos are sent and registered only
        /// when accept_photos is above zero.
        /// </summary>
        private void PrepareManufacturer(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            using (args.ctx.Logs.Do("Préparation des informations des marques"))
            {
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("marques"), "m", "sim");
                var xmlOutput = args.xmlOutput;

                args.ctx.SQLReader(string.Format(@"SELECT m.no_marque AS m_no_marque, m.nom AS m_nom, sim.libelle AS sim_libelle, sim.description,
                                            (SELECT STRING_AGG(lsp.no_photo::VARCHAR, ',' ORDER BY lsp.index) FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sim.no_sequencephoto) AS photos,
                                            m.no_marque IN ({2}) AS published
                            FROM marque AS m 
                                LEFT JOIN si_marque AS sim ON (sim.no_marque = m.no_marque AND sim.no_si_site = {1})
                            WHERE
                                {0} OR m.no_marque IN ({3})
                            ORDER BY sim.libelle, m.nom", syncInfo.GetSQLWhere(), Configuration.NoSite,
                                            GetSQLPublishedProducts("modele.no_marque"),
                                            includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN( includeList) : "0"), row =>
                {
                    var data = row.DataReader;
                    xmlOutput.WriteStartElement( "manufacturer");
                    xmlOutput.WriteAttributeString("ref", data.GetString("m_no_marque"));
                    if (data.GetBoolean("published"))
                    {
                        xmlOutput.WriteElementString("name", data.GetFirstNonEmpty("sim_libelle", "m_nom"));
                        xmlOutput.WriteElementString("description", data.GetString("description"));
                        if (_Informations.accept_photos > 0)
                        {
                            xmlOutput.WriteElementString("photos", data.GetString("photos"));
                            // Registering the photos lets the photo pass send every photo
                            // referenced by the elements written.
                            args.photosManager.Add(data.GetString("photos"));
                        }
                    } else
                        xmlOutput.WriteAttributeString("deleted", "1");
                    xmlOutput.WriteEndElement();
                });
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }

        // Préparation des saisons
        private void PrepareSaisons(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            // Seasons are sent as category elements of type season. They are chosen by the seasons
            // sync filter or by includeList, and are published when their number is in the list
            // that GetSQLPublishedProducts builds for critmod.no_saison.
            using (args.ctx.Logs.Do("Préparation des informations des saisons"))
            {
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("saisons"), "t");
                var xmlOutput = args.xmlOutput;

                // Unlike brands, seasons have no site table, so only the base label is sent.
                args.ctx.SQLReader(string.Format(@"SELECT t.no_saison, t.libelle, t.no_saison IN ({1}) AS published FROM saison AS t WHERE {0} OR t.no_saison IN ({2})",
                                                    syncInfo.GetSQLWhere(),
                                                    GetSQLPublishedProducts("critmod.no_saison"),
                                                    includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"), row =>
                {
                    var data = row.DataReader;
                    xmlOutput.WriteStartElement("category");
                    xmlOutput.WriteAttributeString("type", "season");
                    xmlOutput.WriteAttributeString("ref", data.GetString("no_saison"));
                    if (data.GetBoolean("published"))
                    {
                        xmlOutput.WriteElementString("name", data.GetString("libelle"));
                    } else
                        xmlOutput.WriteAttributeString("deleted", "1");
                    xmlOutput.WriteEndElement();
                });
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }

        // Préparation des collections
        private void PrepareCollections(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            // Collections follow the same rule as seasons, with type collection and the published
            // list built for critmod.no_collection.
            using (args.ctx.Logs.Do("Préparation des informations des collections"))
            {
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("collections"), "t");
                var xmlOutput = args.xmlOutput;

                args.ctx.SQLReader(string.Format(@"SELECT t.no_collection, t.libelle, t.no_collection IN ({1}) AS published FROM collection AS t WHERE {0} OR t.no_collection IN ({2})",
                                                    syncInfo.GetSQLWhere(),
                                                    GetSQLPublishedProducts("critmod.no_collection"),
                                                    includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"), row =>
                {
                    var data = row.DataReader;
                    xmlOutput.WriteStartElement("category");
                    xmlOutput.WriteAttributeString("type", "collection");
                    xmlOutput.WriteAttributeString("ref", data.GetString("no_collection"));
                    if (data.GetBoolean("published"))
                    {
                        xmlOutput.WriteElementString("name", data.GetString("libelle"));
                    }
                    else
                        xmlOutput.WriteAttributeString("deleted", "1");
                    xmlOutput.WriteEndElement();
                });
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }


        // Préparation des classifications
        private void PrepareClassification(ExecuteOnStreamArgs args, HashSet<string> includeList = null)
        {
            // Works in two queries. The first collects classifications changed since the sync
            // point or passed in, marks the published ones in the shared ClassificationManager,
            // and adds every ancestor to includeList. The second renders them ordered by tree
            // level, so parents come before children. includeList is the caller's set and grows
            // here.
            using (args.ctx.Logs.Do("Préparation des informations des classifications de produits"))
            {
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("classification"), "cl", "sicl");
                var xmlOutput = args.xmlOutput;

                if (includeList == null)
                    includeList = new HashSet<string>();
                // The manager may already exist from PrepareCatalog, in which case its Published
                // flags set there still count.
                if (args.classificationManager == null)
                    args.classificationManager = new ClassificationManager(args.ctx, Configuration.NoSite);
                
                // Chargement de tous les articles à précharger + leurs parents
                args.ctx.SQLReader(string.Format(@"SELECT cl.no_classification, cl.no_classification IN ({2}) AS published 
                            FROM classification AS cl 
                                LEFT JOIN si_classification AS sicl ON (sicl.no_classification = cl.no_classification AND sicl.no_si_site = {0})
                            WHERE {1} OR cl.no_classification IN ({3})",
                                            Configuration.NoSite,
                                            syncInfo.GetSQLWhere(),
                                            GetSQLPublishedProducts("modele.no_classification"),
                                            includeList.Count > 0 ? string.Join(", ", includeList) : "0"), row =>
                {
                    var no = row.DataReader.GetString("no_classification");
                    includeList.Add( no);

                    var data = args.classificationManager.GetInfoCategory(no);
                    // SetPublished climbs to the root, so a published classification keeps its
                    // whole ancestry published.
                    if ( data != null && row.DataReader.GetBoolean("published"))
                        data.SetPublished();

                    // Retrouve les parents
                    while (data != null)
                    {
                        // Ancestors are added even when unchanged, so the store always receives
                        // the full path of every sent classification.
                        includeList.Add(data.No);
                        data = data.Parent;
                    }
                });
                // Chargement de tous les articles 
                if (includeList.Count > 0)
                {
                    // Runs only when something was collected; the photos column follows the site's
                    // photo sequence.
                    args.ctx.SQLReader(string.Format(@"SELECT cl.no_classification AS cl_no_classification, cl.libelle AS cl_libelle, sicl.libelle AS sicl_libelle, cl.no_classificationlien AS no_lien,                                            
                                            sicl.description,
                                            (SELECT STRING_AGG(lsp.no_photo::VARCHAR, ',' ORDER BY lsp.index) FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sicl.no_sequencephoto) AS photos
                            FROM classification AS cl
                                LEFT JOIN si_classification AS sicl ON (sicl.no_classification = cl.no_classification AND sicl.no_si_site = {1})
                            WHERE
                                cl.no_classification IN ({0})
                            ORDER BY cl.t_niveau, sicl.libelle, cl.libelle"
                                    , StringSQL.GenerationIN( includeList), Configuration.NoSite), row =>
                    {
                        var data = row.DataReader;
                        var no = data.GetString("cl_no_classification");
                        xmlOutput.WriteStartElement("category");
                        xmlOutput.WriteAttributeString("type", "c");
                        xmlOutput.WriteAttributeString("ref", no);
                        var cat = args.classificationManager.GetInfoCategory(no);
                        // A classification unknown to the manager, or never marked published, is
                        // sent as deleted.
                        if (cat != null && cat.Published)
                        {
                            // parent carries no_classificationlien, the number of the parent
                            // classification, which the store uses to rebuild the tree.
                            xmlOutput.WriteElementString("parent", data.GetString("no_lien"));
                            xmlOutput.WriteElementString("name", data.GetFirstNonEmpty("sicl_libelle", "cl_libelle"));
                            xmlOutput.WriteElementString("description", data.GetString("description"));
                            if (_Informations.accept_photos > 0)
                            {
                                xmlOutput.WriteElementString("photos", data.GetString("photos"));
                                args.photosManager.Add(data.GetString("photos"));
                            }
                        }
                        else
                            xmlOutput.WriteAttributeString("deleted", "1");
                        xmlOutput.WriteEndElement();
                    });
                }

                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }

        // Préparation des catégories niveau 1
        private void PrepareCategorie(ExecuteOnStreamArgs args, int noCategory, HashSet<string> includeList = null)
        {
            // noCategory picks the table: 2 means categorie2 with site table si_categorie2, sync
            // info categorie2, published test on modele.no_categorie2 and element type c2. Rows
            // whose site label and base label are both empty are skipped entirely, even when they
            // would be sent as deleted.
            using (args.ctx.Logs.Do("Préparation des informations des catégories {0}", noCategory))
            {
                var tableName = "categorie" + noCategory;
                var syncInfo = new Syncer(args.ctx, GetSyncInfo( tableName), "c", "sic");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT c.no_{0} AS c_no, c.libelle AS c_libelle, sic.libelle AS sic_libelle, sic.description AS sic_description, sic.summary AS sic_summary, 
                                            (SELECT STRING_AGG(lsp.no_photo::VARCHAR, ',' ORDER BY lsp.index) FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sic.no_sequencephoto) AS photos,
                                            c.no_{0} IN ({3}) AS published
                            FROM {0} AS c
                                LEFT JOIN si_{0} AS sic ON (sic.no_{0} = c.no_{0} AND sic.no_si_site = {1})
                            WHERE
                                {2} OR c.no_{0} IN ({4})
                            ",
                                                tableName,
                                                Configuration.NoSite,
                                                syncInfo.GetSQLWhere(),
                                                GetSQLPublishedProducts("modele.no_" + tableName),
                                                includeList != null && includeList.Count > 0 ? StringSQL.GenerationIN(includeList) : "0"), row =>
                {
                    var data = row.DataReader;
                    var cat = data.GetFirstNonEmpty("sic_libelle", "c_libelle");
                    // GetFirstNonEmpty may give null or empty when both labels are blank; both
                    // cases are skipped.
                    if (cat != "" && cat != null)
                    {
                        xmlOutput.WriteStartElement("category");
                        xmlOutput.WriteAttributeString("type", "c" + noCategory);
                        xmlOutput.WriteAttributeString("ref", data.GetString("c_no"));
                        if (data.GetBoolean("published"))
                        {
                            xmlOutput.WriteElementString("name", cat);
                            // meta is the site summary and description the site description; both
                            // come only from the site table.
                            xmlOutput.WriteElementString("meta", data.GetString("sic_summary"));
                            xmlOutput.WriteElementString("description", data.GetString("sic_description"));
                            if (_Informations.accept_photos > 0)
                            {
                                xmlOutput.WriteElementString("photos", data.GetString("photos"));
                                args.photosManager.Add(data.GetString("photos"));
                            }
                        }
                        else
                            xmlOutput.WriteAttributeString("deleted", "1");
                        xmlOutput.WriteEndElement();
                    }
                });
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }
        #endregion

        #region classes internes d'aide
        /// <summary>
        /// A common base giving a number and a Render method. It lets IsAlreadyInList compare
        /// categories and references by No.
        /// </summary>
        private abstract class InfoNoRenderer
        {
            public string No;
            public abstract void Render(XmlWriter xmlOutput);
        }

        /// <summary>
        /// Loads the whole classification tree of one site once, keyed by number. Rows are ordered
        /// by t_niveau, so a parent is normally already in _Data when its child is read; a parent
        /// not found yet gives the child a null Parent. Labels prefer the site label.
        /// </summary>
        private class ClassificationManager
        {
            Dictionary<string, InfoCategory> _Data = new Dictionary<string, InfoCategory>();

            public ClassificationManager(ContexteMetier ctx, long noSiSite)
            {
                ctx.SQLReader(string.Format(@"SELECT cl.no_classification, cl.no_classificationlien, cl.libelle, sicl.libelle AS s_libelle
                                                FROM classification AS cl 
                                                LEFT JOIN si_classification AS sicl ON (sicl.no_classification = cl.no_classification AND sicl.no_si_site = {0})
                                                ORDER BY t_niveau ASC", noSiSite), r =>
                    {
                        var data = r.DataReader;
                        var parent = data.GetString("no_classificationlien");
                        // Assigning through the indexer lets a repeated number replace the earlier
                        // entry instead of throwing.
                        _Data[data.GetString("no_classification")] = new InfoCategory( "c", data.GetString("no_classification"), 
                                                                                        data.GetFirstNonEmpty("s_libelle", "libelle"), 
                                                                                        parent != null ? GetInfoCategory( parent) : null);
                    });
            }

            /// <summary>
            /// Returns null for an unknown number, which callers treat as having no classification.
            /// </summary>
            public InfoCategory GetInfoCategory(string no)
            {
                if (_Data.ContainsKey( no))
                    return _Data[no];
                return null;
            }
        }

        /// <summary>
        /// One level value of an article, written as lvl1 to lvl4. Render writes the label with an
        /// optional colour attribute, then a g_ element when a generic name exists. An empty label
        /// writes nothing, generic name included. Elt lvl1 with label Rouge, generic Red and colour
        /// C1 gives &lt;lvl1 color="C1"&gt;Rouge&lt;/lvl1&gt;&lt;g_lvl1
        /// color="C1"&gt;Red&lt;/g_lvl1&gt;.
        /// </summary>
        private class InfoNiveau
        {
            public string Elt;
            public string No, Libelle, GenericName, Couleur;
            public InfoNiveau( string elt, string no, string libelle, string generic_name, string color)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                GenericName = generic_name;
                Couleur = color;
            }

            public void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "")
                    return;
                xmlOutput.WriteStartElement( Elt);
                if ( Couleur != null && Couleur != "")
                    xmlOutput.WriteAttributeString("color", Couleur);
                xmlOutput.WriteString(Libelle);
                xmlOutput.WriteEndElement();
                if (GenericName != "" && GenericName != null)
                {
                    xmlOutput.WriteStartElement("g_" + Elt);
                    if (Couleur != null && Couleur != "")
                        xmlOutput.WriteAttributeString("color", Couleur);
                    xmlOutput.WriteString(GenericName);
                    xmlOutput.WriteEndElement();
                }
            }
        }
        /// <summary>
        /// A category entry that can sit in a tree. SetPublished marks the entry and every
        /// ancestor. Render nests the parent's element inside its own before the name. For child 5
        /// under root 2: &lt;category type="c" ref="5"&gt;&lt;category type="c"
        /// ref="2"&gt;&lt;name&gt;Root&lt;/name&gt;&lt;/category&gt;&lt;name&gt;Child&lt;/name&gt;&lt;/category&gt;.
        /// An empty label renders nothing, parents included.
        /// </summary>
        private class InfoCategory : InfoNoRenderer
        {
            public InfoCategory Parent;
            public string Elt;
            public string Libelle;
            public bool Published = false;

            public InfoCategory(string elt, string no, string libelle, InfoCategory parent = null)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                Parent = parent;
            }

            /// <summary>
            /// The recursion ends at the root, whose Parent is null.
            /// </summary>
            public void SetPublished()
            {
                Published = true;
                if (Parent != null)
                    Parent.SetPublished();
            }

            public override void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "")
                    return;
                xmlOutput.WriteStartElement("category");
                xmlOutput.WriteAttributeString("type", Elt);
                xmlOutput.WriteAttributeString("ref", No);
                if (Parent != null)
                    Parent.Render(xmlOutput);
                xmlOutput.WriteElementString("name", Libelle);
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// A reference with a label, used for brands, tags and tag groups. Deleted adds deleted=1
        /// and drops the name. With a parent, the parent is nested first and the name goes in a
        /// name element; without one, DisplayNameTag chooses between a name element and plain text.
        /// A brand renders as &lt;manufacturer ref="3"&gt;Label&lt;/manufacturer&gt;, and a tag as
        /// &lt;tag ref="8"&gt;&lt;grouptag
        /// ref="2"&gt;&lt;name&gt;Group&lt;/name&gt;&lt;/grouptag&gt;&lt;name&gt;Tag&lt;/name&gt;&lt;/tag&gt;.
        /// </summary>
        private class InfoRefLib : InfoNoRenderer
        {
            public InfoRefLib Parent;
            public string Elt;
            public string Libelle;
            public bool DisplayNameTag;
            public bool Deleted;

            public InfoRefLib(string elt, string no, string libelle, InfoRefLib parent = null, bool displayNameTag = false)
            {
                Elt = elt;
                No = no;
                Libelle = libelle;
                Parent = parent;
                DisplayNameTag = displayNameTag;
            }

            // Render for category, marque, tags, classification
            public override void Render(XmlWriter xmlOutput)
            {
                if (Libelle == null || Libelle == "")
                    return;
                xmlOutput.WriteStartElement(Elt);
                xmlOutput.WriteAttributeString("ref", No);
                if (Deleted)
                    xmlOutput.WriteAttributeString("deleted", "1");
                if (Parent != null)
                {
                    Parent.Render(xmlOutput);
                    if (!Deleted)
                        xmlOutput.WriteElementString("name", Libelle);
                } else
                    if (!Deleted)
                    {
                        if (DisplayNameTag)
                            xmlOutput.WriteElementString("name", Libelle);
                        else
                            xmlOutput.WriteString(Libelle);
                    }
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// One article of a product, built from one row. An unpublished article reads only its
        /// codes and renders as deleted, leaving its Niveaux entries null. A published one also
        /// reads its size, the four levels, and the prices and photos the options allow.
        /// </summary>
        private class InfoDeclinaison
        {
            public InfoNiveau[] Niveaux = new InfoNiveau[4];
            public string Reference;
            public string Ean;
            public string Taille;
            public int TailleOrdre;
            public decimal PA;
            public decimal PVA;
            public string PhotosList;
            public bool Published;

            public InfoDeclinaison(LinkApi lnkApi, IDataReader data, PhotosManager photoManager)
            {
                Published = data.GetBoolean("published");
                Reference = data.GetString("ref");
                Ean = data.GetString("ean13");

                if (Published)
                {

                    // The size label is upper-cased; lt_ordre becomes the position attribute.
                    Taille = data.GetString("lt_libelle").ToUpper();
                    TailleOrdre = data.GetInt32("lt_ordre");


                    // Column names are built per level. For i = 2 they are niv2_no_niveau2, a
                    // label from siniv2_libelle or niv2_libelle, siniv2_generic_name and
                    // siniv2_code_couleur.
                    for (int i = 1; i <= 4; i++)
                    {
                        var k = "niv" + i + "_";
                        Niveaux[i - 1] = new InfoNiveau("lvl" + i, data.GetString(k + "no_niveau" + i),
                                                        data.GetFirstNonEmpty("si" + k + "libelle", k + "libelle").UcFirst(),
                                                        data.GetString("si" + k + "generic_name").UcFirst(),
                                                        data.GetString("si" + k + "code_couleur"));
                    }
                    // The purchase price is kept only with ReceivePurchasePrices, and otherwise
                    // stays 0, so no wp element is written.
                    if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ReceivePurchasePrices) > 0)
                    {
                        PA = data.GetDecimal("art_paht");
                    }
                    // Unless DontManagePrice is set, the selling price is made tax-free with the
                    // model's group rate: 120 with a rate of 0.20 gives 100.
                    if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0)
                    {
                        var taxrate = lnkApi.GetTauxTVA(data.GetString("mo_taxes"));
                        PVA = data.GetDecimal("art_pva") / (1 + taxrate);
                    }

                    if (lnkApi._Informations.accept_photos > 0)
                    {
                        PhotosList = data.GetString("photos");
                        photoManager.Add(PhotosList);
                    }
                }
            }

            /// <summary>
            /// useNiveaux is null only when no article of the product is published, and it is read
            /// only for a published article, so the two stay consistent. A level is written when
            /// flagged as used and when its number is not the string 16384.
            /// </summary>
            public void Render(bool[] useNiveaux, XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("article");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean!=null && Ean != "")
                    xmlOutput.WriteAttributeString("ean", Ean);

                if (Published)
                {
                    // Déclinaisons de l'article
                    for (int i = 0; i < useNiveaux.Length; i++)
                    {
                        if (useNiveaux[i] && Niveaux[i].No != "16384")
                            Niveaux[i].Render(xmlOutput);
                    }

                    // Taille
                    xmlOutput.WriteStartElement("size");
                    // position lets the store order sizes by lt_ordre rather than alphabetically.
                    xmlOutput.WriteAttributeString("position", TailleOrdre.ToString());
                    xmlOutput.WriteString(Taille);
                    xmlOutput.WriteEndElement();

                    // Prix
                    if (PA > decimal.Zero)
                        xmlOutput.WriteElementString("wp", PA.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));
                    // Prices use five decimals and invariant culture, for example 83.33333, and
                    // are written only when above zero.
                    if (PVA > decimal.Zero)
                        xmlOutput.WriteElementString("sp", PVA.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));

                    // Photos
                    xmlOutput.WriteElementString("photos", PhotosList);
                }
                else
                    xmlOutput.WriteAttributeString("deleted", "1");
                xmlOutput.WriteEndElement();
            }

        }

        /// <summary>
        /// Collects distinct photo numbers from comma-separated lists across all passes. Blank or
        /// non-numeric entries are ignored, and a null list adds nothing: "12, 7,,x,12" adds 12 and
        /// 7.
        /// </summary>
        private class PhotosManager
        {
            HashSet<ulong> _Photos = new HashSet<ulong>();

            public int NbPhotos { get { return _Photos.Count; } }
            public IEnumerable<ulong> Photos { get { return _Photos; } }

            public void Add( string photos)
            {
                if (photos == null)
                    return;
                foreach (var p in photos.Split(','))
                {
                    ulong id = 0;
                    if ( p.Trim() != "" && ulong.TryParse( p.Trim(), out id))
                        _Photos.Add(id);
                }
            }
        }
        
        /// <summary>
        /// Accumulates one product from consecutive rows. The constructor reads model-wide data
        /// from the first row, Add appends each article and any collection or season not yet seen,
        /// and Render writes the product element with all its articles. It relies on LoadTauxTVA
        /// having run and shares the run's PhotosManager.
        /// </summary>
        private class InfoModele
        {
            LinkApi LnkApi;
            PhotosManager PhotoManager;

            public List<InfoCategory> Categories = new List<InfoCategory>();
            public List<InfoCategory> Collections = new List<InfoCategory>();
            public List<InfoCategory> Saisons = new List<InfoCategory>();
            public List<InfoRefLib> Themes = new List<InfoRefLib>();
            public List<InfoDeclinaison> Declinaisons = new List<InfoDeclinaison>();
            public string No, NoModele;
            public TypeModeles TypeModele;
            public string CodeModele, Libelle;
            public InfoRefLib Marque;
            public int []Volume;
            public int Poids;
            public string NoGroupeTaxes;
            public string CodePaysTaxes;
            public decimal TauxTaxe;
            public decimal Ecotaxe;
            public string MetaDescription, Description, GrilleTaille;


            /// <summary>
            /// A linear search by No; a null list counts as empty.
            /// </summary>
            private static bool IsAlreadyInList(IEnumerable<InfoNoRenderer> list, string no)
            {
                if (list != null)
                    foreach (var item in list)
                        if (item.No == no)
                            return true;
                return false;
            }

            internal InfoModele(LinkApi lnkApi, IDataReader data, PhotosManager photoManager, ClassificationManager classificationManager)
            {
                LnkApi = lnkApi;
                PhotoManager = photoManager;

                // No is the product key from noProduitQuery, while NoModele stays the plain model
                // number, sent as the group attribute.
                No = data.GetString("no");
                NoModele = data.GetString("mo_no_modele");
                CodeModele = data.GetString("mo_code_modele");
                Libelle = data.GetFirstNonEmpty("simo_libelle", "mo_libelle", "mo_code_modele");
                GrilleTaille = data.GetString("grtaille_libelle");

                // Capacites supplementaires
                if (lnkApi.Configuration._SpecificConfig._ModeleDefinition != null && lnkApi.Configuration._SpecificConfig._ModeleDefinition.Length > 0)
                {
                    // With a model definition, each defined level's label is appended to the code:
                    // code AB12 with level label Rouge gives AB12 - Rouge. With
                    // ConcatenateLevelsInName, the name gets the same labels separated by spaces.
                    // Blank level labels are skipped.
                    foreach (var i in lnkApi.Configuration._SpecificConfig._ModeleDefinition)
                    {
                        var t = data.GetFirstNonEmpty("siniv" + i + "_libelle", "niv" + i + "_libelle");
                        if (t != null && t.Trim() != "")
                            CodeModele += " - " + t.Trim();
                    }

                    // Ajout au libelle
                    if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ConcatenateLevelsInName) == PrestaShopSyncOptions.ConcatenateLevelsInName)
                        foreach (var i in lnkApi.Configuration._SpecificConfig._ModeleDefinition)
                        {
                            var t = data.GetFirstNonEmpty("siniv" + i + "_libelle", "niv" + i + "_libelle");
                            if (t != null && t.Trim() != "")
                                Libelle += " " + t.Trim();
                        }
                }

                // Marque
                Marque = new InfoRefLib("manufacturer", data.GetString("ma_no_marque"), 
                                        data.GetFirstNonEmpty( "sima_libelle", "ma_nom"));

                // Categories
                Categories.Add(new InfoCategory("c1", data.GetString("cat1_no_categorie1"), 
                                                data.GetFirstNonEmpty( "sicat1_libelle", "cat1_libelle")));
                // Categories 1 to 4 come from the model, not from the article, so every row of the
                // product carries the same values.
                Categories.Add(new InfoCategory("c2", data.GetString("cat2_no_categorie2"), 
                                                data.GetFirstNonEmpty( "sicat2_libelle", "cat2_libelle")));
                Categories.Add(new InfoCategory("c3", data.GetString("cat3_no_categorie3"), 
                                                data.GetFirstNonEmpty("sicat3_libelle", "cat3_libelle")));
                Categories.Add(new InfoCategory("c4", data.GetString("cat4_no_categorie4"), 
                                                data.GetFirstNonEmpty("sicat4_libelle", "cat4_libelle")));
                // Classification
                var classification = classificationManager.GetInfoCategory( data.GetString("mo_no_classification"));
                // The classification object comes from the shared manager, so it renders with its
                // parents and shares its Published flag with PrepareClassification.
                if ( classification != null)
                    Categories.Add( classification);

                // Thèmes
                var themes = data.GetString("themes");
                // Each theme entry has seven fields: theme number, theme quarantine, theme label,
                // site label, group number, group quarantine, group label. Entries with another
                // count are skipped; the SQL replaced ';' in labels so the count holds. A group in
                // quarantine is marked deleted, and the tag takes the first non-empty of site
                // label and theme label through PremiereChaineNonVide.
                if (themes != null)
                {
                    foreach (var th in themes.Split('¤'))
                    {
                        var items = th.Split(';');
                        if (items.Length == 7)
                        {
                            var group = new InfoRefLib("grouptag", items[4], items[6], null, true);
                            group.Deleted = items[5] != "0";
                            var item = new InfoRefLib("tag", items[0], FormatString.PremiereChaineNonVide(new string[] { items[3], items[2] }), group, true);
                            Themes.Add(item);
                        }
                    }
                }

                // Volume
                Volume = data.GetValue("mo_volume") as int[];
                // Volume stays null unless mo_volume reads as an int array; Render then writes no
                // dimensions.
                if ( data.GetValue("mo_poids") != null)
                    Poids = data.GetInt32("mo_poids");

                // Taxes
                CodePaysTaxes = lnkApi.Configuration.PaysMagRefISOCode;
                var tva = data.GetString("mo_taxes");
                // GetGroupeTaxeOnPrestaShop gives the store-side tax rule. TauxTaxe is the
                // fraction times 100, so 0.20 becomes 20.
                NoGroupeTaxes = lnkApi.Configuration._SpecificConfig.GetGroupeTaxeOnPrestaShop(Convert.ToInt64(tva), false);
                TauxTaxe = lnkApi.GetTauxTVA(tva) * 100;
                Ecotaxe = data.GetDecimal("mo_ecotaxeht");

                // Description
                MetaDescription = data.GetString("simo_summary");
                Description = data.GetString("simo_description");

                // Carte cadeau
                TypeModele = (TypeModeles)data.GetInt32("mo_flag");
            }

            /// <summary>
            /// Called for every row, the first one included. Collections and seasons are
            /// deduplicated per product by number, while every row adds one article.
            /// </summary>
            public void Add(IDataReader data)
            {
                if (!IsAlreadyInList(Collections, data.GetString("col_no_collection")))
                {
                    Collections.Add(new InfoCategory("collection", data.GetString("col_no_collection"), 
                                                    data.GetFirstNonEmpty("col_libelle")));
                }
                if (!IsAlreadyInList(Saisons, data.GetString("saison_no_saison")))
                {
                    Saisons.Add(new InfoCategory("season", data.GetString("saison_no_saison"), 
                                                    data.GetFirstNonEmpty("saison_libelle")));
                }
                Declinaisons.Add(new InfoDeclinaison(LnkApi, data, PhotoManager));
            }

            /// <summary>
            /// A product counts as published when at least one article is. An unpublished product
            /// writes only its articles, each marked deleted. Dimensions are divided by 10 and
            /// weight by 1000 with two decimals, so a width of 250 gives 25.00 and a weight of 1500
            /// gives 1.50.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                bool published = false;
                foreach (var d in Declinaisons)
                    published |= d.Published;

                bool[] niveauxUsed = null;
                xmlOutput.WriteStartElement("product");
                if ( published)
                {
                    xmlOutput.WriteAttributeString("group", NoModele);
                    xmlOutput.WriteElementString("reference", CodeModele.ToUpper());
                    xmlOutput.WriteElementString("name", Libelle);
                    // TypeModele is a flag set; the service type is sent whenever the tmServices
                    // bit is present.
                    if ((TypeModele & TypeModeles.tmServices) > 0)
                    {
                        xmlOutput.WriteElementString("type", "service");
                    }
                    if ( GrilleTaille != null)
                        xmlOutput.WriteElementString("sizegrid", GrilleTaille);
                    Marque.Render(xmlOutput);
                    foreach (var cat in Categories)
                        cat.Render(xmlOutput);
                    foreach (var cat in Saisons)
                        cat.Render(xmlOutput);
                    foreach (var cat in Collections)
                        cat.Render(xmlOutput);
                    foreach (var cat in Themes)
                        cat.Render(xmlOutput);

                    // The volume array is read as depth, width, height, and all three are written
                    // once any of them is non-zero.
                    if (Volume != null && (Volume[0] != 0 || Volume[1] != 0 || Volume[2] != 0))
                    {
                        xmlOutput.WriteElementString("width", ((decimal)Volume[1] / 10).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                        xmlOutput.WriteElementString("height", ((decimal)Volume[2] / 10).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                        xmlOutput.WriteElementString("depth", ((decimal)Volume[0] / 10).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    if (Poids != 0)
                        xmlOutput.WriteElementString("weight", ((decimal)Poids / 1000).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

                    // The vat element carries the country code, the store rule when known, and the
                    // percentage with two decimals.
                    xmlOutput.WriteStartElement("vat");
                    xmlOutput.WriteAttributeString("country", CodePaysTaxes);
                    if ( NoGroupeTaxes != "" && NoGroupeTaxes != null)
                        xmlOutput.WriteAttributeString("rule", NoGroupeTaxes);
                    xmlOutput.WriteString(TauxTaxe.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                    xmlOutput.WriteEndElement();

                    xmlOutput.WriteElementString("ecotax", Ecotaxe.ToString("F5", System.Globalization.CultureInfo.InvariantCulture));

                    xmlOutput.WriteElementString("meta", MetaDescription);
                    xmlOutput.WriteElementString("description", Description);

                    // Vérifie l'usage des niveaux
                    List<string[]> used = new List<string[]>();
                    // For each published article, the four level numbers and the size go to
                    // LevelsUses, whose flags decide which levels every article writes.
                    foreach (var d in Declinaisons)
                        if (d.Published)
                        {
                            used.Add(new string[] { d.Niveaux[0].No, d.Niveaux[1].No, d.Niveaux[2].No, d.Niveaux[3].No, d.Taille });
                        }
                    niveauxUsed = LnkApi.LevelsUses(used);
                }


                // Articles are written whether the product is published or not, so deletions still
                // reach the store.
                xmlOutput.WriteStartElement("articles");
                foreach (var d in Declinaisons)
                    d.Render( niveauxUsed, xmlOutput);
                xmlOutput.WriteEndElement();
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Defaults are accept_photos 1 and resync 0. Taxes lists tax rule groups by id and name.
        /// </summary>
        public class LinkApiInformation
        {
            public int accept_photos = 1;
            public int resync = 0;

            public TaxesInformations[] Taxes;

            public class TaxesInformations
            {
                public string id_tax_rules_group;
                public string name;
            }
        }
        #endregion

        #region Promos
        /// <summary>
        /// Does nothing without the SyncPromos option. With no model list, it asks for models with
        /// promotion price rows changed since the promos sync point and commits that point at the
        /// end. With a list, it uses the list as is and commits nothing. Each chunk writes one
        /// productdiscounts element per product.
        /// </summary>
        private void PreparePromos(ExecuteOnStreamArgs args, IEnumerable<string> modeles = null)
        {
            if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncPromos) == 0)
                return;
            using (args.ctx.Logs.Do("Préparation des informations de promotions"))
            {
                var xmlOutput = args.xmlOutput;

                Syncer syncInfo = null;
                HashSet<string> modelesToDo;
                if ( modeles == null)
                {
                    modelesToDo = new HashSet<string>();
                    syncInfo = new Syncer(args.ctx, GetSyncInfo("promos"), "sp", "sm", "se");
                    // Le plus rapide est de calculer la liste de modèles à mettre à jour
                    foreach ( var m in args.ctx.SqlQueryListString(string.Format( @"SELECT DISTINCT c.no_modele
                            FROM soldeprix AS sp
                                LEFT JOIN article AS a ON (a.no_article = sp.no_article)
                                LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)                            
                            WHERE {0}", syncInfo.GetSQLWhere())))
                                modelesToDo.Add(m);
                } else
                    modelesToDo = new HashSet<string>(modeles);

                // Calcul du numéro de produit
                var noProduitQuery = "c.no_modele";
                // Builds the same product key as PrepareCatalog, with alias c, so discounts attach
                // to the same products.
                if (Configuration._SpecificConfig._ModeleDefinition != null && Configuration._SpecificConfig._ModeleDefinition.Length > 0)
                {
                    noProduitQuery = "CONCAT(" + noProduitQuery + "::VARCHAR";
                    foreach (var no in Configuration._SpecificConfig._ModeleDefinition)
                        noProduitQuery += ", '-', c.no_niveau" + no.ToString() + "::VARCHAR";
                    noProduitQuery += ")";
                }

                Queue<string> selectedModeles = new Queue<string>( modelesToDo);
                modelesToDo = null;
                int done = 0;
                int total = selectedModeles.Count;
                while (selectedModeles.Count > 0)
                {
                    // Rapport de progression
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    List<string> chunk = new List<string>();
                    while (chunk.Count < QueueIterationCount && selectedModeles.Count > 0)
                        chunk.Add(selectedModeles.Dequeue());

                    if (chunk.Count > 0)
                    {
                        Dictionary<string, InfoPromoProduct> discounts = new Dictionary<string, InfoPromoProduct>();
                        // Returns one row per promotional price of a published article of the
                        // reference store. active is true only for an internet promotion without a
                        // code whose header, store and price rows are all out of quarantine.
                        // date_fin is read as date7 so InfoPromo can treat it as the end after
                        // markdown 6.
                        args.ctx.SQLReader( string.Format(@"SELECT {4} AS no,
                                sm.no_soldemagasin, 
                                art.no_critmod,
                                c.no_modele,
                                sp.no_article, 
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 0) AS ref,
                                {3} AS ean13,
                                mo.no_groupe_taxe AS mo_taxes,
                                sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin AS date7, 
                                sp.p1, sp.pvs1, sp.p2, sp.pvs2, sp.p3, sp.pvs3, sp.p4, sp.pvs4, sp.p5, sp.pvs5, sp.p6, sp.pvs6, 
                                se.promotion, se.ndemarque,
                                se.libelle,
                                (se.internet AND se.code = '' AND se.quarantaine = 0 AND sm.quarantaine = 0 AND sp.quarantaine = 0) AS active
                            FROM soldeprix AS sp
                                LEFT JOIN article AS art ON (art.no_article = sp.no_article)
                                LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)                             
                                LEFT JOIN critmod AS c ON (c.no_critmod = art.no_critmod)
                                LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele)
                            WHERE                                 
                                c.no_modele IN ({0}) AND sm.no_magasin = {1} AND sp.no_article IN ({2})
                            ORDER BY sm.no_soldemagasin, art.no_critmod, sp.no_article",
                                                StringSQL.GenerationIN( chunk),
                                                Configuration.NoMagasinRef,
                                                GetSQLPublishedProducts("article.no_article"),
                                                (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoEANSync) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 1)",
                                                noProduitQuery), row =>
                                                    {
                                                        var data = row.DataReader;
                                                        var no = data.GetString("no");
                                                        // Rows are grouped by product key in a dictionary,
                                                        // so row order does not split a product.
                                                        if (!discounts.ContainsKey(no))
                                                        {
                                                            discounts.Add(no, new InfoPromoProduct(args.ctx, this, data));
                                                        }
                                                        discounts[no].Add(args.ctx, this, data);
                                                    });
                        foreach (var d in discounts.Values)
                            d.Render(xmlOutput);
                        // done counts models dequeued, as in PrepareCatalog.
                        done += chunk.Count;
                    }
                }
                if ( done > 0)
                    args.ctx.Logs.Info("{0} prix promotionnels préparés", done);
                // Enregistre la synchronisation
                if (syncInfo != null)
                    syncInfo.Commit();
            }
        }
        /// <summary>
        /// Markdown d reads columns pvs{d} and p{d}. p is a fraction, so p2 = 0.3 renders as 30.00.
        /// An inactive row renders as deleted with no value.
        /// </summary>
        private class InfoPromoArticle
        {
            public string Reference;
            public string Ean;
            public decimal Prix, Pourcentage;
            public bool Active;

            public InfoPromoArticle(ContexteMetier ctx, LinkApi lnkApi, IDataReader data, int demarque)
            {
                Active = data.GetBoolean( "active");
                Reference = data.GetString("ref");
                Ean = data.GetString( "ean13");
                var tva = data.GetString("mo_taxes");
                var taux = lnkApi.GetTauxTVA(tva);
                Prix = data.GetDecimal("pvs" + demarque) / (1 + taux);
                Pourcentage = data.GetDecimal("p" + demarque) * 100;
            }

            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("discount");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean != null && Ean != "")
                    xmlOutput.WriteAttributeString("ean", Ean);
                if (!Active)
                    xmlOutput.WriteAttributeString("deleted", "1");
                else
                    xmlOutput.WriteString(Pourcentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// One markdown step of one store promotion. It runs from date{d} to one second before
        /// date{d+1}. When that date is missing, before year 2000, or d is 6, it ends at the last
        /// second of date_fin. For sales (promotion false), the start and a non-final end move 8
        /// hours later. Steps starting at midnight therefore run from 08:00:00 to 07:59:59 the next
        /// day.
        /// </summary>
        private class InfoPromo
        {
            public string Libelle;
            public DateTime From, To;
            public bool Solde;
            public int Demarque;
            public List<InfoPromoArticle> Articles = new List<InfoPromoArticle>();

            public InfoPromo(ContexteMetier ctx, LinkApi lnkApi, IDataReader data, int demarque)
            {
                Demarque = demarque;
                Libelle = data.GetString("libelle");
                Solde = !data.GetBoolean("promotion");

                From = data.GetDateTime("date" + demarque);
                var to = data.GetOptDateTime("date" + (demarque + 1));
                // Markdown 6 has no date7 successor of its own, so it always ends with date_fin.
                if (to == null || to.Value.Year < 2000 || demarque == 6)
                {
                    to = data.GetDateTime("date7");
                    To = to.Value.AddDays(1).AddSeconds(-1);
                }
                else
                {
                    To = to.Value.AddSeconds(-1);
                    if (Solde)
                        To = To.AddHours(8);
                }
                if (Solde)
                {
                    From = From.AddHours(8);
                }
            }

            public void Add(ContexteMetier ctx, LinkApi lnkApi, IDataReader data)
            {
                Articles.Add(new InfoPromoArticle(ctx, lnkApi, data, Demarque));
            }

            /// <summary>
            /// type is always percentage with tax 1, matching the percentage value that
            /// InfoPromoArticle writes.
            /// </summary>
            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("discounts");
                xmlOutput.WriteAttributeString("from", From.FormatSQLDateTime());
                xmlOutput.WriteAttributeString("to", To.FormatSQLDateTime());
                xmlOutput.WriteAttributeString("solde", Solde ? "1" : "0");
                xmlOutput.WriteAttributeString("type", "percentage");
                xmlOutput.WriteAttributeString("tax", "1");
                xmlOutput.WriteAttributeString("name", Libelle);
                foreach (var p in Articles)
                    p.Render(xmlOutput);
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Holds the promotions of one product, keyed by store promotion number and markdown index,
        /// for example 57/2. Each row is added to every markdown from 1 to ndemarque, so an article
        /// with three markdowns appears in three discounts elements.
        /// </summary>
        private class InfoPromoProduct
        {
            public Dictionary<string, InfoPromo> Promotions = new Dictionary<string, InfoPromo>();
            public InfoPromoProduct(ContexteMetier ctx, LinkApi lnkApi, IDataReader data)
            {
            }

            public void Add(ContexteMetier ctx, LinkApi lnkApi, IDataReader data)
            {
                // no_soldemagasin nbdemarque no_article, pv, pvs, 

                for (int i = 1; i <= data.GetInt32("ndemarque"); i++)
                {
                    var idPromo = new StringBuilder();
                    idPromo.Append(data.GetString("no_soldemagasin"));
                    idPromo.Append("/");
                    idPromo.Append(i);
                    var key = idPromo.ToString();
                    if (!Promotions.ContainsKey( key))
                    {
                        Promotions.Add(key, new InfoPromo(ctx, lnkApi, data, i));
                    }
                    // Both a new and an existing step receive the article, so every row lands in
                    // every step it belongs to.
                    Promotions[key].Add(ctx, lnkApi, data);
                }
            }

            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("productdiscounts");
                foreach (var d in Promotions.Values)
                    d.Render(xmlOutput);
                xmlOutput.WriteEndElement();
            }

        }
        #endregion

        #region stocks      
        /// <summary>
        /// Sends the stock stores changed since the warehouses sync point, with address and phones,
        /// ordered by store code. It runs at the start of every PrepareStock call.
        /// </summary>
        private void PrepareWarehouse(ExecuteOnStreamArgs args)
        {
            using (args.ctx.Logs.Do("Préparation des informations des entrepôts"))
            {
                var syncInfo = new Syncer(args.ctx, GetSyncInfo("warehouses"), "m");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(string.Format(@"SELECT m.code_magasin AS m_code, m.nom AS m_nom,
                                m.adresse1 AS address1, m.adresse2 AS address2, m.code_postal AS postcode, m.ville AS city, p.pays AS country, 
                                m.tel1 AS phone, m.tel2 AS phone_mobile
                            FROM magasin AS m                                
                                LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                            WHERE
                                {0} AND m.no_magasin IN ({1}) 
                            ORDER BY m.code_magasin", syncInfo.GetSQLWhere(),
                                            StringSQL.GenerationIN( Configuration.NosMagasinStock)), row =>
                {
                    var data = row.DataReader;
                    xmlOutput.WriteStartElement("warehouse");
                    xmlOutput.WriteAttributeString("code", data.GetString("m_code"));
                    xmlOutput.WriteElementString("name", data.GetString("m_nom"));
                    xmlOutput.WriteElementString("address1", data.GetString("address1"));
                    xmlOutput.WriteElementString("address2", data.GetString("address2"));
                    xmlOutput.WriteElementString("postcode", data.GetString("postcode"));
                    xmlOutput.WriteElementString("city", data.GetString("city"));
                    xmlOutput.WriteElementString("country", data.GetString("country"));
                    xmlOutput.WriteElementString("phone", data.GetString("phone"));
                    xmlOutput.WriteElementString("phone_mobile", data.GetString("phone_mobile"));
                    xmlOutput.WriteEndElement();
                });
                // Enregistre la synchronisation
                syncInfo.Commit();
            }
        }

        /// <summary>
        /// The quantity of one article in one store, keyed by the numeric store code and rendered
        /// as &lt;warehouse code="12"&gt;5&lt;/warehouse&gt;.
        /// </summary>
        private class InfoStockWarehouse
        {
            public int Code,
                Stock;

            public InfoStockWarehouse(IDataReader data)
            {
                Code = data.GetInt32("code_magasin");
                Stock = data.GetInt32("qte");
            }

            public void Render(XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("warehouse");
                xmlOutput.WriteAttributeString("code", Code.ToString());
                xmlOutput.WriteValue(Stock);
                xmlOutput.WriteEndElement();
            }
        }
        
        /// <summary>
        /// The stock of one colour-size reference and size across the stock stores. Prices come
        /// from the reference store row and are tax-free. The element writes purchase and selling
        /// prices with two decimals under the options, then one warehouse child per store unless
        /// NoStockSync is set.
        /// </summary>
        private class InfoStock
        {
            public string NoLibTaille;
            public string NoCritmod;
            public string Reference;
            public string Ean;
            public decimal PA;
            public decimal PVA;

            public List<InfoStockWarehouse> Stocks = new List<InfoStockWarehouse>();

            public InfoStock(IDataReader data)
            {
                NoCritmod = data.GetString("no_critmod");
                NoLibTaille = data.GetString("no_libtaille");
                Reference = data.GetString("ref");
                Ean = data.GetString("ean13");
            }

            public void Add(LinkApi lnkApi, IDataReader data)
            {
                // stocks
                var stock = new InfoStockWarehouse(data);

                // Only the reference store row sets prices. PA and PVA stay 0 when that store has
                // no row, and zero prices are not written.
                if (stock.Code == lnkApi.Configuration.CodeMagasinRef)
                {
                    PA = data.GetDecimal("paht");
                    var pva = data.GetDecimal("pva");
                    var tva = data.GetString("mo_taxes");
                    var taux = lnkApi.GetTauxTVA(tva);
                    PVA = pva / (1 + taux);
                }

                Stocks.Add(stock);
            }

            public void Render(LinkApi lnkApi, XmlWriter xmlOutput)
            {
                xmlOutput.WriteStartElement("stock");
                xmlOutput.WriteAttributeString("sku", Reference);
                if (Ean != null && Ean != "")
                    xmlOutput.WriteAttributeString("ean", Ean);

                if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ReceivePurchasePrices) > 0 && PA>0)
                    xmlOutput.WriteElementString("wp", PA.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 && PVA > decimal.Zero)
                    xmlOutput.WriteElementString("sp", PVA.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

                if ((lnkApi.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
                    // Stocks
                    foreach (var st in Stocks)
                        st.Render(xmlOutput);
                xmlOutput.WriteEndElement();
            }
        }

        /// <summary>
        /// Without critmods, the stocks sync filter on article picks the colour-size references to
        /// send and is committed at the end. With critmods, those are used and nothing is
        /// committed. args.StockDone holds references already sent in this run: they are dropped
        /// from chunks, and every handled reference is added at the end so a later call skips it.
        /// </summary>
        private void PrepareStock(ExecuteOnStreamArgs args, IEnumerable<long> critmods = null)
        {
            PrepareWarehouse(args);

            using (args.ctx.Logs.Do("Préparation des informations de stock"))
            {
                var xmlOutput = args.xmlOutput;

                Syncer syncInfo = null;
                HashSet<long> articlesToDo = new HashSet<long>();
                if (critmods == null)
                {
                    // Calcul du travail à faire
                    syncInfo = new Syncer(args.ctx, GetSyncInfo("stocks"), "article");
                    // Every matching article yields its no_critmod, and the set removes
                    // duplicates.
                    foreach ( var row in args.ctx.SqlQueryListInt64(string.Format(@"SELECT no_critmod FROM article WHERE {0}", syncInfo.GetSQLWhere())))
                        articlesToDo.Add(row);
                }
                else
                    articlesToDo = new HashSet<long>(critmods);

                Queue<long> selectedArticles = new Queue<long>(articlesToDo);

                // Prices in InfoStock need the tax rates, which may not be loaded yet when
                // PrepareStock runs on its own.
                LoadTauxTVA( args.ctx);

                int done = 0;
                int total = selectedArticles.Count;
                while (selectedArticles.Count > 0)
                {
                    // Rapport de progression
                    args.ctx.Logs.DoStep("{0}/{1} ({2}%)", done, total, (done * 100) / total);

                    List<long> chunk = new List<long>();
                    while (chunk.Count < QueueIterationCount && selectedArticles.Count > 0)
                    {
                        var no = selectedArticles.Dequeue();
                        // A chunk can end up empty when all its entries were already done; the
                        // loop then simply moves on through the queue.
                        if (!args.StockDone.Contains(no))
                            chunk.Add(no);
                    }

                    if ( chunk.Count>0)
                    {
                        InfoStock currentStock = null;
                        // The available quantity is stock minus qrev plus qtrarep, for example 10
                        // - 2 + 1 = 9. Articles, stores and sizes in quarantine, and sizes
                        // labelled '.' or empty, are left out. Rows are ordered by reference, size
                        // and store, so each size's stores come together.
                        args.ctx.SQLReader(string.Format(@"SELECT 
                                article.no_critmod, 
                                article.no_libtaille,
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 0) AS ref,
                                {3} AS ean13,
                                m.code_magasin, 
                                article.stock - article.qrev + article.qtrarep AS qte,
                                article.pva, article.paht, mo.no_groupe_taxe AS mo_taxes
                            FROM article AS article
                                LEFT JOIN magasin AS m ON (m.no_magasin = article.no_magasin)
                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = article.no_libtaille)
                                LEFT JOIN critmod AS c ON (c.no_critmod = article.no_critmod)
                                LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {2})
                                LEFT JOIN modele AS mo ON (mo.no_modele = c.no_modele)
                            WHERE 
                                article.no_magasin IN ({1}) AND
                                article.quarantaine = 0 AND m.quarantaine = 0 AND lt.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND 
                                article.no_critmod IN ({0})
                            ORDER BY article.no_critmod, article.no_libtaille, article.no_magasin",
                                        StringSQL.GenerationIN( chunk), 
                                        StringSQL.GenerationIN( Configuration.NosMagasinStock), Configuration.NoSite,
                                        (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoEANSync) > 0 ? "NULL" : "(SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 1)"), row =>
                            {
                                var data = row.DataReader;
                                // A new InfoStock starts whenever the reference or size changes;
                                // the previous one is rendered at that point.
                                if (currentStock == null ||
                                    currentStock.NoCritmod != data.GetString("no_critmod") ||
                                    currentStock.NoLibTaille != data.GetString("no_libtaille"))
                                {
                                    if (currentStock != null)
                                        currentStock.Render(this, xmlOutput);
                                    currentStock = new InfoStock(data);
                                }
                                currentStock.Add(this, data);
                            });

                        // Renders the last reference of the chunk, which the row callback never
                        // flushes.
                        if ( currentStock != null)
                            currentStock.Render(this, xmlOutput);

                        // done counts references placed in chunks; those skipped through StockDone
                        // are not counted.
                        done += chunk.Count;
                    }
                }
                if ( done > 0)
                    args.ctx.Logs.Info("{0} articles préparés", done);
                // Enregistre la synchronisation
                if (syncInfo != null)
                    syncInfo.Commit();
                // Marque les articles comme étant déjà passés
                foreach (var article in articlesToDo)
                    args.StockDone.Add(article);
            }
        }
        #endregion

    }
}
