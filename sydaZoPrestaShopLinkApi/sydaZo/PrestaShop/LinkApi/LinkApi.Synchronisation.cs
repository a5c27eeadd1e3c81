/*
 * Runs one synchronisation with the PrestaShop site. Sync first honours a full-resync request from
 * the site or the caller by resetting checkpoints, imports remote changes, and then has Execute
 * write one XML import document from the selected Prepare steps. Each element has a SyncInfo
 * checkpoint. A Syncer reads the database clock up front, filters rows modified after the
 * checkpoint and, on Commit, moves the checkpoint to that clock. Execute then uploads missing
 * photos in batches and sends the XML as an enqueued job, or calls api_run when almost nothing was
 * written. Checkpoints are saved only after the upload succeeds.
 */
using System;
using System.Collections.Generic;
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
        #region Synchronisation
        /// <summary>
        /// Checkpoint for one element: Elt is the element name and LM the last-modified timestamp
        /// text compared in SQL. Reset moves LM back to a fixed early timestamp so that every row
        /// counts as changed.
        /// </summary>
        public class SyncInfo
        {
            public string Elt;
            public string LM;
            public void Reset()
            {
                LM = "2000-01-01 00:00:00";
            }

            public static SyncInfo Empty(string elt)
            {
                return new SyncInfo() { Elt = elt, LM = "" };
            }
        }

        /// <summary>
        /// Builds a changed-since filter for one element from the modification columns of one or
        /// more tables, and advances the element's checkpoint on Commit.
        /// </summary>
        private class Syncer
        {

            private SyncInfo _SyncInfo;
            public SyncInfo SyncInfo { get { return _SyncInfo; } }
            private string[] _SQLLastModifFields;
            private string _SQLLastModifBuiltField;
            private string _CurrentTime;

            public Syncer( ContexteMetier ctx, SyncInfo syncInfo, params string[] SQLLastModifFields)
            {
                // The UTC time is read from the database before any rows are fetched, so the
                // checkpoint set by Commit is no later than the moment the rows were read.
                foreach ( var r in ctx.SqlQueryListString("SELECT (current_timestamp at time zone 'utc')::TEXT"))
                    _CurrentTime = r;
                _SyncInfo = syncInfo;
                _SQLLastModifFields = SQLLastModifFields;
                var SQLLastModifBuilder = new StringBuilder();
                SQLLastModifBuilder.Append("GREATEST(");
                // For the fields ("critmod", "modele.t_lastmodif") this builds
                // GREATEST(critmod.t_lastmodif, modele.t_lastmodif)::TEXT: a bare table name gets
                // .t_lastmodif added, and a dotted name is used as it stands.
                foreach (var t in _SQLLastModifFields)
                {
                    if (!t.Contains("."))
                    {
                        SQLLastModifBuilder.Append(t);
                        SQLLastModifBuilder.Append(".t_lastmodif");
                    } else
                        SQLLastModifBuilder.Append(t);
                    SQLLastModifBuilder.Append(", ");
                }
                // Drops the separator left after the last field.
                SQLLastModifBuilder.Remove(SQLLastModifBuilder.Length - 2, 2);
                SQLLastModifBuilder.Append(")::TEXT");
                _SQLLastModifBuiltField = SQLLastModifBuilder.ToString();
            }

            public string GetSQLWhere()
            {
                // Both sides are compared as text, so the ordering holds only while both
                // timestamps use the same fixed-width format.
                return string.Format("({0} > '{1}')", _SQLLastModifBuiltField, _SyncInfo.LM);
            }

            public void Commit()
            {
                // Changes only the in-memory checkpoint; SaveSyncInfos writes it to the database.
                _SyncInfo.LM = _CurrentTime;
            }
        }

        /// <summary>
        /// Reloads the checkpoints, resets those of the chosen groups and saves them at once;
        /// elements not listed keep their checkpoints. Warehouses are reset by both the stock group
        /// and the catalog group.
        /// </summary>
        public void ResyncAll( ContexteMetier ctx, bool resyncCatalog = true, bool resyncStock = true, bool resyncClient = true)
        {
            LoadSyncInfos( ctx);
            if (resyncStock)
            {
                // Supprime la date pour les entrepots dans la synchronisation
                GetSyncInfo("warehouses").Reset();
                // Supprime la date pour les stocks dans la synchronisation
                GetSyncInfo("stocks").Reset();
                // Suppression la date des promotions dans la synchronisation
                GetSyncInfo("promos").Reset();
            }
            if (resyncCatalog)
            {
                GetSyncInfo("warehouses").Reset();
                // Suppression des dates des marques
                GetSyncInfo("marques").Reset();
                // Suppression des dates des caegories
                GetSyncInfo("saisons").Reset();
                GetSyncInfo("collections").Reset();
                GetSyncInfo("categorie1").Reset();
                GetSyncInfo("categorie2").Reset();
                GetSyncInfo("categorie3").Reset();
                GetSyncInfo("categorie4").Reset();
                GetSyncInfo("rfs").Reset();
                // Suppression de la date des modèles/produits dans la synchronisation
                GetSyncInfo("produits").Reset();
            }
            if ( resyncClient)
            {
                // Supprime la date pour les bons dans la synchronisation
                GetSyncInfo("bons").Reset();
                // Supprime la date pour les clients dans la synchronisation
                GetSyncInfo("clients").Reset();
                GetSyncInfo("adresses").Reset();
            }
            SaveSyncInfos( ctx);
        }

        public void Sync( ContexteMetier ctx, bool resyncAll = false, bool syncCatalog = true, bool syncStock = true, bool syncClient = true, bool importChange = true)
        {
            // Demande de synchronisation complète depuis le site
            if (_Informations.resync > 0)
            {
                // Supprime la demande de resyncronisation totale
                using (ctx.Logs.DoAndLog("Demande de synchronisation totale provenant du site"))
                {
                    // Every group is reset here whatever the sync flags say. The site's request is
                    // acknowledged with resync_ok=1 only after the reset has been saved, so a
                    // failure before that leaves the request pending.
                    ResyncAll(ctx);
                    SendToAPI(ctx, "api_info&resync_ok=1");
                }
            }

            // Forcage en paramètre de la synchronisation totale
            if (resyncAll)
            {
                // Supprime la demande de resyncronisation totale
                using ( ctx.Logs.Do("Marquage de la synchronisation totale"))
                    ResyncAll( ctx, syncCatalog, syncStock, syncClient);
            }

            // Remote changes are imported when asked, and also whenever stock is synced.
            // Checkpoints are reloaded first, which picks up any reset saved above.
            if (importChange || syncStock)
            {
                // Télécharge les modifications des clients et commabdes
                LoadSyncInfos(ctx);
                ImportChanges(ctx);
            }

            // Télécharge les nouvelles données
            Execute(ctx, "Synchronisation",
                (ExecuteOnStreamArgs args) =>
                {
                    // Sections are written in this order: catalog, then stock and promos, then
                    // clients and bons. All of them share the same args, including StockDone.
                    if (syncCatalog)
                        PrepareCatalog(args);
                    if (syncStock)
                    {
                        PrepareStock(args);
                        PreparePromos(args);
                    }
                    if (syncClient)
                    {
                        PrepareClient(args);
                        PrepareBons(args);
                    }
                });
        }

        /// <summary>
        /// Decides, for each configured level, whether it is sent to the site, from rows that hold
        /// one value per level in configuration order. With no rows, every level is false.
        /// </summary>
        public bool[] LevelsUses(List<string[]> data)
        {
            var conf = Configuration._SpecificConfig;
            bool[] ret = new bool[conf.ParametrageNiveaux.Length];
            // Niveau 1
            if (data.Count > 0)
            {
                // Under the default setting a level counts when its value varies across rows.
                // Under other settings except Toujours, it counts when two rows match on every
                // other level, so only this level tells them apart. Under Toujours, it counts when
                // any value differs from "16384".
                for (var i = 0; i < conf.ParametrageNiveaux.Length; i++)
                    if (conf.ParametrageNiveaux[i] != PrestaShopNiveauDetail.Toujours)
                    {
                        // Niveau automatique ou désactivé d'office
                        ret[i] = conf.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique;

                        if (conf.ParametrageNiveaux[i] == default(PrestaShopNiveauDetail))
                        {
                            bool isInUse = false;
                            // Calcul si le niveau est utile ou pas
                            var first = data[0][i];
                            foreach (var d in data)
                                if (d[i] != first)
                                {
                                    isInUse = true;
                                    break;
                                }
                                else
                                    first = d[i];
                            ret[i] = isInUse;
                        }
                        else
                        {
                            // Calcul si le niveau est utile ou pas
                            bool isInUse = false;
                            // For level 0 with rows [S,Red] and [M,Red], both keys are "Red;", so
                            // level 0 is needed; with rows [S,Red] and [S,Blue] the keys "Red;"
                            // and "Blue;" differ, so it is not.
                            Dictionary<string, int> decli = new Dictionary<string, int>();

                            foreach (var d in data)
                            {
                                var sb = new StringBuilder();
                                for (var j = 0; j < d.Length; j++)
                                    if ( j != i)
                                    {
                                        sb.Append(d[j]);
                                        sb.Append( ";");
                                    }
                                var st =  sb.ToString();
                                if (decli.ContainsKey(st))
                                {
                                    isInUse = true;
                                    break;
                                }
                                else
                                    decli.Add(st, 1);
                            }

                            ret[i] = isInUse;
                        }
                    } else
                    {
                        ret[i] = false;
                        foreach (var d in data)
                            if (d[i] != "16384")
                            {
                                ret[i] = true;
                                break;
                            }
                    }
            }

            return ret;
        }

        private delegate void ExecuteOnStreamDelegate(ExecuteOnStreamArgs args);
        /// <summary>
        /// State handed to each Prepare step: the open XML writer, the photo collector whose ids
        /// Execute uploads afterwards, and the StockDone set shared by all steps of one run.
        /// </summary>
        private class ExecuteOnStreamArgs
        {
            public ContexteMetier ctx;
            public XmlWriter xmlOutput;
            public PhotosManager photosManager;
            public ClassificationManager classificationManager;
            public HashSet<long> StockDone = new HashSet<long>();
        }

        private void Execute(ContexteMetier ctx, string infoStr, ExecuteOnStreamDelegate callback)
        {
            using (ctx.Logs.Do(infoStr))
            {
                // Active t'on la compression ?
                var useZip = _PolarisLinkVersion.support_zip;

                // Chargement des informations de sychronisation
                bool useCompression = false;
                // Reloads the checkpoints so that the Prepare steps start from the stored state.
                LoadSyncInfos( ctx);
                // Construction le fichier XML en mémoire
                Stream outputStream;
                // In debug mode the payload goes to a temp file whose name is logged for
                // inspection; otherwise it goes to a TmpStream created with the upload limit.
                if (ctx.Logs.DebugMode)
                {
                    var tempFilename = ctx.GetTempFilename();
                    ctx.Logs.Debug("Fichier transmis à Prestashop : {0}", tempFilename);
                    outputStream = File.Open(tempFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                }
                else
                    outputStream = TmpStream.CreateWith(_LinkApiMaxUploadSize);
                using (outputStream)
                {
                    // Applique les photos
                    var executeOnStreamArgs = new ExecuteOnStreamArgs() { ctx = ctx, photosManager = new PhotosManager() };
                    using (ctx.Logs.Do("Préparation"))
                    {
                        // Construit le fichier XML
                        var settings = new XmlWriterSettings();
                        // Writes UTF-8 without a byte order mark, indented with tabs.
                        settings.Encoding = new UTF8Encoding(false);
                        settings.IndentChars = "\t";
                        settings.Indent = true;
                        settings.CloseOutput = true;
                        // When the module supports zip, the XML passes through a GZipStream into
                        // outputStream; otherwise it is written straight into it.
                        using (StatsStream xmlStream = useZip ? new StatsStream(new GZipStream(new NonClosingStream(outputStream), CompressionMode.Compress)) :
                                                         new StatsStream(new NonClosingStream(outputStream)))
                        {
                            using (XmlWriter xmlOutput = XmlWriter.Create(xmlStream, settings))
                            {
                                executeOnStreamArgs.xmlOutput = xmlOutput;
                                xmlOutput.WriteStartDocument();
                                xmlOutput.WriteStartElement("import");
                                // The callback writes all of its sections inside the single
                                // <import> root element.
                                callback(executeOnStreamArgs);
                                xmlOutput.WriteEndElement();
                            }
                            // Empèche de compresser des données trop petites
                            useCompression = xmlStream.Written > 55;
                        }
                        // The writer and the compressor are disposed first, which writes the gzip
                        // trailer; the flush then pushes everything into outputStream before it is
                        // read for upload.
                        outputStream.Flush();
                    }

                    // Upload de(s) photo(s) si nécessaire
                    if (executeOnStreamArgs.photosManager.NbPhotos > 0)
                    {
                        using (ctx.Logs.Do("Photos"))
                        {
                            // Avec l'API, on peut planter si on trasferet trop de photos à la fois
                            Queue<ulong> workToDo = new Queue<ulong>(executeOnStreamArgs.photosManager.Photos);
                            // nbDone counts photos already on the site as well as photos sent,
                            // against totalToDo, for the progress percentage.
                            int nbDone = 0;
                            int totalToDo = executeOnStreamArgs.photosManager.NbPhotos;
                            while (workToDo.Count > 0)
                            {
                                List<ulong> chunk = new List<ulong>();
                                // Ids are taken in batches of at most QueueIterationCount: 2500
                                // photos give batches of 1000, 1000 and 500.
                                while (chunk.Count < QueueIterationCount && workToDo.Count > 0)
                                    chunk.Add(workToDo.Dequeue());

                                if (chunk.Count > 0)
                                {
                                    // Calcule le diff de photo à envoyer (via etag (autre que md5))
                                    Dictionary<ulong, string> eTags = new Dictionary<ulong, string>();
                                    // The local tag is the md5 and the size joined by a dash, read
                                    // for the batch's ids. An id with no photo row gets no tag and
                                    // is never sent.
                                    using (ctx.Logs.Do("Recherche des photos manquantes"))
                                    {
                                        // Calcul les infos de photos
                                        ctx.SQLReader(string.Format(@"SELECT no_photo, CONCAT(md5, '-', size::varchar) FROM photo WHERE no_photo IN ({0})",
                                            StringSQL.GenerationIN(chunk)), result => eTags.Add(Convert.ToUInt64(result.DataReader.GetString(0)), result.DataReader.GetString(1)));


                                        using (MemoryStream str = new MemoryStream())
                                        {
                                            // The id list is gzipped only when zip is supported
                                            // and the batch has more than 100 ids; the content
                                            // type tells the module which form it receives.
                                            var useCompressStream = useZip && chunk.Count > 100;
                                            Stream ns = useCompressStream ?
                                                    new GZipStream(new NonClosingStream(str), CompressionMode.Compress) :
                                                    new NonClosingStream(str);

                                            // Disposing the writer flushes the comma-separated ids
                                            // into str; SendToAPI rewinds str before sending it.
                                            using (StreamWriter sw = new StreamWriter(ns))
                                                sw.Write(string.Join(",", chunk));
                                            foreach (var info in SerializableJSON<LinkApiPhotosResponse[]>.LoadFromJSON(SendToAPI(ctx, "api_photoInfo", str, useCompressStream ? "application/gzip" : "text/plain")))
                                            {
                                                // A photo whose etag on the site matches the local
                                                // tag counts as done and is removed, so eTags keeps
                                                // only the photos to send.
                                                if (eTags.ContainsKey(info.id_polaris) && eTags[info.id_polaris] == info.etag)
                                                {
                                                    nbDone++;
                                                    eTags.Remove(info.id_polaris);
                                                }
                                            }
                                        }
                                    }

                                    // Envoi ensuite les photos manquantes
                                    using (ctx.Logs.Do("Envoi des photos"))
                                    {
                                        // Each remaining photo is sent with its id and local tag.
                                        // A photo with no stream is skipped but still counted in
                                        // the progress.
                                        foreach ( var v in eTags)
                                        {
                                            nbDone++;
                                            ctx.Logs.DoStep("chargement {0}/{1} ({2}%)", nbDone, totalToDo, totalToDo > 0 ? nbDone * 100 / totalToDo : 0);
                                            var file = ralrifen_Systeme.Utilitaire.MetierSequencePhoto.GetPhotoStream(ctx, v.Key, PhotoSize.tsPhotoOriginale);
                                            if (file != null)
                                            {
                                                ctx.Logs.DoStep("envoi {0}/{1} ({2}%)", nbDone, totalToDo, totalToDo > 0 ? nbDone * 100 / totalToDo : 0);
                                                using (file)
                                                {
                                                    SendToAPI(ctx, $"api_storePhoto&id={v.Key}&etag={v.Value}", file);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Checkpoints are saved only after the upload returns, so a failure leaves the
                    // stored ones unchanged and the next run sends the same changes again.
                    using (ctx.Logs.Do("Envoi des données au serveur"))
                    {
                        // Envoi en version morceau pour éviter les blocages
                        if (useCompression)
                        {
                            // The enqueue reply must parse as an enqueue result; any other text is
                            // reported with the reply in the exception message.
                            string id = SendPartsToApi(ctx, "api_enqueueJob", outputStream, useZip ? "application/gzip" : "application/xml");

                            // Non répétable par paquet
                            try
                            {
                                SerializableJSON<LinkAPIEnqueueResult>.LoadFromJSON(id);
                            } catch
                            {
                                throw new Exception("Le serveur a retourné une erreur non reconnue : " + id);
                            }
                        } else
                            SendToAPI(ctx, "api_run");

                        // Enregistre la synchronisation
                        SaveSyncInfos( ctx);
                    }
                }
            }
        }

        #endregion
    }
}
