/*
 * Opens and drives the HTTP connection to the link module on the PrestaShop site. The constructor
 * runs Init, which finds the module URL by following redirects by hand, reads the module version
 * and upload limit, and then fetches site information. SendToAPI is the single request path: it
 * PUTs a stream or GETs, counts bytes sent and received, records the server clock and retries
 * transport errors. SendPartsToApi splits large job uploads into partial calls on top of it. A
 * shared HttpClient, created lazily with Basic credentials for the resolved _ModuleURL, serves
 * every call after the probe, so the URL must be final before the first GetWebClient call.
 */
using logger;
using LoadResources;
using ralrifen_Systeme;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Serialization;
using TemplateObjet.API;
using TemplateObjet;
using NetworkLayer.Utilitaires;
using NetworkLayer;
using System.Diagnostics;
using static RepGestionSQL.SQLReader;
using System.Data;

using RepCommon;
using System.Web;
using ralrifen_Systeme.Utilitaire;

namespace sydaZo.PrestaShop.LinkApi
{
    public partial class LinkApi
    {
        /// <summary>
        /// Version record from the module, set only when Init receives an enabled API with a
        /// version string; later code reads it without a null check.
        /// </summary>
        private LinkApiVersion _PolarisLinkVersion;
        /// <summary>
        /// Site information decoded from the api_info reply at the end of Init.
        /// </summary>
        private LinkApiInformation _Informations;
        public LinkApiInformation Informations { get { return _Informations; } }

        /// <summary>
        /// Running totals kept by SendToAPI over every call and retry: received counts characters
        /// of response text, sent counts the request stream length on each attempt.
        /// </summary>
        private long _StatsReceive;
        public long StatsReceive { get { return _StatsReceive; } }
        private long _StatsSent;
        public long StatsSent { get { return _StatsSent; } }
        /// <summary>
        /// Last Date header seen on any response, stored as a DateTime; it stays null until a
        /// response carries one.
        /// </summary>
        private DateTime? _ServerTime;

        /// <summary>
        /// Site settings that supply the URL, the API key, the site and store numbers and the level
        /// settings used throughout the class.
        /// </summary>
        internal readonly PrestaShopWebSiteConfiguration Configuration;

        /// <summary>
        /// Serves two roles: the number of photo ids checked per batch in Execute and the wait
        /// passed to CancelableSleep between retries.
        /// </summary>
        private const int QueueIterationCount = 1000;
        /// <summary>
        /// Base URL ending in "controller=", to which SendToAPI appends the service name and its
        /// query; it is empty until Init resolves it.
        /// </summary>
        private String _ModuleURL = "";
        /// <summary>
        /// Upper bound in bytes for one upload. Init lowers it to the module's max_upload when that
        /// is smaller, and both the part size in SendPartsToApi and the temp stream in Execute use
        /// it.
        /// </summary>
        private int _LinkApiMaxUploadSize = 4000000;

        /// <summary>
        /// Configuration is assigned before Init because Init reads the site URL and API key from
        /// it; Init makes network calls, so the constructor can throw.
        /// </summary>
        public LinkApi(ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration)
        {
            Configuration = configuration;

            Init(ctx);
        }

        /// <summary>
        /// JSON shape of the api_version reply.
        /// </summary>
        public class LinkApiVersion
        {
            public bool api_enabled;
            public bool support_zip;
            public string version;
            
            public int max_upload;

            private Version _api_version;
            /// <summary>
            /// Parsed lazily from version and cached; it stays null while version is null, and a
            /// string Version cannot parse makes the getter throw.
            /// </summary>
            public Version api_version { 
                get {
                    if (_api_version == null && version != null)
                        _api_version = new Version(version);
                    return _api_version;
                } 
            }
        }

        /// <summary>
        /// Error payload. SendToAPI treats a body that starts with {"error": and has a non-zero
        /// code as fatal.
        /// </summary>
        public class LinkApiError
        {
            public int error;
            public string msg;
        }

        /// <summary>
        /// One entry of the api_photoInfo reply: a photo id and the etag stored on the site,
        /// compared with the local md5-size tag.
        /// </summary>
        public class LinkApiPhotosResponse
        {
            public ulong id_polaris;
            public string etag;
        }
        
        /// <summary>
        /// Reply to api_enqueueJob; the id from the first partial upload links the later parts
        /// together.
        /// </summary>
        public class LinkAPIEnqueueResult
        {
            public string id;
            public int len;
        }

        private void Init(ContexteMetier ctx)
        {
            try
            {
                using (ctx.Logs.Do("Interrogation version PrestaShop LinkAPI"))
                {
                    // One token covers the whole version probe, so the header read and the body
                    // read can both be cancelled.
                    var cancelToken = ctx.ProgressTraitment.CreateCancelToken();

                    // Récupère la version de l'API linkapi
                    using (var httpClient = CreateWebClient( false, false))
                    {
                        // Module controller prefix. The probe appends api_version, and the suffix
                        // is removed again afterwards so that _ModuleURL ends at "controller=".
                        var api = "index.php?fc=module&module=polarislink&controller=";
                        var queryPath = api + "api_version";
                        
                        // Normalises the configured URL to the shop root. A URL ending in "/api/"
                        // loses its last slash, then "api", which leaves it ending in "/". A root
                        // with no trailing slash gets one added.
                        var url = Configuration._SpecificConfig.URL;
                        if (url.EndsWith("/"))
                            url = url.Substring(0, url.Length - 1);

                        if (url.EndsWith("/api") )
                            url = url.Substring(0, url.Length - 3);

                        if (!url.EndsWith("/"))
                            url += "/";

                        _ModuleURL = url + queryPath;

                        // Calcul de redirect : les POST perdent leur mot de passe dans les redirects
                        int maxRedirects = 10;
                        // Redirects are followed by hand, with auto-redirect off, so that
                        // _ModuleURL ends as the final location that later authenticated calls
                        // reuse; ten hops are allowed before the method fails.
                        bool done = false;
                        while (!done)
                        {
                            if (maxRedirects-- <= 0)
                                throw new Exception("Trop de redirections dans l'appel PrestaShop par le serveur");

                            // Only the headers are awaited here; the body is read only when the
                            // status is OK.
                            var task = httpClient.GetAsync(_ModuleURL, HttpCompletionOption.ResponseHeadersRead, cancelToken);
                            task.Wait();
                            using (var response = task.Result)
                            {
                                if (response != null)
                                {
                                    if (response.StatusCode == System.Net.HttpStatusCode.MovedPermanently ||
                                        response.StatusCode == System.Net.HttpStatusCode.Redirect ||
                                        response.StatusCode == System.Net.HttpStatusCode.RedirectKeepVerb ||
                                        response.StatusCode == System.Net.HttpStatusCode.TemporaryRedirect)
                                    {
                                        // Each Location is resolved against the current URL, so
                                        // relative targets work; when there are several headers,
                                        // the last one wins.
                                        foreach (var location in response.Headers.GetValues("Location"))
                                        {
                                            _ModuleURL = new Uri(new Uri(_ModuleURL), location).AbsoluteUri;
                                        }
                                    }
                                    else
                                    {
                                        // Any status that is not a redirect ends the loop: OK is
                                        // parsed, 404 leaves the version unset and leads to the
                                        // not-found exception below, and other codes throw.
                                        done = true;
                                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                        {
                                            var task2 = response.Content.ReadAsStringAsync();
                                            task2.Wait(cancelToken);
                                            LinkApiVersion PolarisLinkVersion = null;
                                            // A body that is not valid JSON is logged as a warning
                                            // and treated as no version, which also ends in the
                                            // not-found exception below.
                                            try
                                            {
                                                PolarisLinkVersion = SerializableJSON<LinkApiVersion>.LoadFromJSON( task2.Result);
                                            } catch (Exception e)
                                            {
                                                ctx.Logs.Warning(e, "impossible d'obtenir des informations cohérentes de la passerelle, passage en mode legacy...");
                                                PolarisLinkVersion = null;
                                            }

                                            // The reply is kept only when the API is enabled and a
                                            // version string is present.
                                            if (PolarisLinkVersion != null && PolarisLinkVersion.api_enabled && PolarisLinkVersion.api_version != null)
                                            {
                                                _PolarisLinkVersion = PolarisLinkVersion;
                                                // The upload limit only ever shrinks. A module
                                                // reporting 2000000 caps parts at 2000000 bytes; one
                                                // reporting 8000000 leaves the limit at 4000000.
                                                if (_LinkApiMaxUploadSize > _PolarisLinkVersion.max_upload)
                                                    _LinkApiMaxUploadSize = _PolarisLinkVersion.max_upload;
                                            }
                                        }
                                        else if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                                        {
                                            throw new LoadResources.LException("le serveur a renvoyé un code d'erreur {0} inattendu", response.StatusCode);
                                        }
                                    }
                                }
                            }
                        }
                        // Turns "...controller=api_version" back into "...controller=" so that
                        // SendToAPI can append any service name.
                        _ModuleURL = _ModuleURL.Replace(queryPath, api);
                        if (_PolarisLinkVersion != null)
                        {
                            ctx.Logs.Info("PolarisLinkAPI version {0}{1}", _PolarisLinkVersion.version, new Uri(_ModuleURL).Scheme.ToLower() == "https" ? " (SSL)" : "");
                            // Versions are compared field by field as numbers, so "3.9" counts as
                            // lower than "3.12" and is rejected.
                            if (new Version(_PolarisLinkVersion.version) < new Version("3.12"))
                                throw new Exception(
                                    "Cette version de Polaris ne communique qu'avec les passerelles de version 3.12 et supérieure : vous devez mettre à jour votre module PolarisLink pour continuer.");

                        }
                        else
                        {
                            throw new LException("Le module PolarisLink n'a pas été trouvé sur votre distribution de Prestashop");
                        }
                    }
                }
                // Récupère l'objet info
                _Informations = SerializableJSON<LinkApiInformation>.LoadFromJSON( SendToAPI(ctx, "api_info"));
            }
            catch
            {
                // CancelCheck runs before the original exception is rethrown, so a pending
                // cancellation is checked on every failure path of Init.
                ctx.ProgressTraitment.CancelCheck();
                throw;
            }
        }

        /// <summary>
        /// The Basic credentials are bound to the current _ModuleURL, so the URL must be known when
        /// this is called. The probe passes false twice to stay unauthenticated and to see redirect
        /// statuses itself.
        /// </summary>
        private HttpClient CreateWebClient(bool useCredential = true, bool autoRedirect = true)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (useCredential)
            {
                CredentialCache credentialCache = new CredentialCache();
                credentialCache.Add(new Uri(_ModuleURL), "Basic", new NetworkCredential("linkapi", Configuration._SpecificConfig.APIKey));
                handler.Credentials = credentialCache;
                // With PreAuthenticate the handler sends the Authorization header up front on
                // later requests instead of waiting for a 401 challenge each time.
                handler.PreAuthenticate = true;
            }
            handler.AllowAutoRedirect = autoRedirect;

            var httpClient = new HttpClient(handler);
            // Every request identifies itself with the product name and version.
            httpClient.DefaultRequestHeaders.Add("User-Agent", LoadPack.ProductName + " " + LoadPack.ProductVersion.ToString());
            return httpClient;
        }

        /// <summary>
        /// Created on first use by GetWebClient and reused for every later API call.
        /// </summary>
        private HttpClient _WebClient = null;
        private HttpClient GetWebClient()
        {
            var wc = _WebClient;
            if (wc == null)
            {
                wc = CreateWebClient();
                _WebClient = wc;
            }
            return wc;
        }

        /// <summary>
        /// Sorts a number into mobile or phone. A match on the mobile pattern wins and returns.
        /// Otherwise a match on the phone pattern fills phone. An empty, null or unmatched number
        /// leaves both ref values unchanged.
        /// </summary>
        private void FillPhone(string regExMobile, string regExPhone, string number, ref string mobile, ref string phone)
        {
            if (number != "" && number != null)
            {
                if (FormatString.IsPhone(number, regExMobile))
                {
                    mobile = number;
                    return;
                }
                if (FormatString.IsPhone(number, regExPhone))
                    phone = number;
            }
        }

        /// <summary>
        /// Works only in debug mode. It reads up to about 1000000 characters of an HTTP body, keeps
        /// the part between the &lt;body&gt; tag and &lt;/body&gt;, masks script blocks, and logs
        /// the status and the body cut to 10000 characters.
        /// </summary>
        private void DebugResponse( ULog log, WebResponse response)
        {
            if (log.DebugMode)
            {
                var httpResponse = response as HttpWebResponse;
                if (httpResponse != null)
                {
                    var buffer = new StringBuilder();
                    using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        // Pick 1M
                        while (!reader.EndOfStream && buffer.Length < 1000000)
                        {
                            var line = reader.ReadLine();
                            // A line containing <body clears the buffer, so header text is
                            // dropped; text after the tag's closing > on that line is kept.
                            if (line.Contains("<body"))
                            {
                                buffer.Clear();
                                var bodyIndex = line.IndexOf("<body");
                                bodyIndex = line.IndexOf(">", bodyIndex);
                                if (bodyIndex > 0)
                                    buffer.Append(line.Substring(bodyIndex + 1));
                            }
                            else if (line.Contains("</body>"))
                            {
                                // Text before </body> is kept and reading stops there.
                                buffer.Append(line.Substring(0, line.IndexOf("</body>")));
                                break;
                            }
                            else
                                buffer.AppendLine(line);
                        }
                    }
                    // Supprime les scripts
                    var body = new System.Text.RegularExpressions.Regex("<script(.*)</script>").Replace(buffer.ToString(), "**beeep**");
                    log.Debug( "Code réponse HTTP : {0}", (int)httpResponse.StatusCode);
                    log.Debug("Corps réponse HTTP : {0}", body.Trunc(10000, '…'));
                }
            }
        }

        /// <summary>
        /// Only api_enqueueJob payloads at or above _LinkApiMaxUploadSize are split into parts;
        /// everything else goes straight to SendToAPI.
        /// </summary>
        private String SendPartsToApi(ContexteMetier ctx, String webServiceName, Stream processStream = null, string contentType = null, int nbTries = 5)
        {
            if ( webServiceName != "api_enqueueJob" || processStream.Length < _LinkApiMaxUploadSize)
                return SendToAPI(ctx, webServiceName, processStream, contentType, nbTries);

            using (ctx.Logs.Do("Envoi vers le serveur ({0:F0}ko)", processStream != null ? processStream.Length / 1024 : 0))
            {
                // With a 9000000-byte stream and the 4000000 limit, the part count is ceil(2.25) =
                // 3: parts of 4000000, 4000000 and 1000000 bytes.
                int nbChunks = Convert.ToInt32( Math.Ceiling( (decimal)processStream.Length / _LinkApiMaxUploadSize));
                byte[] buffer = new byte[ _LinkApiMaxUploadSize];
                
                int startAt = 0;
                string linkapiId = "";

                int no = 0;
                // The stream is rewound because the caller has just written it and left its
                // position at the end.
                processStream.Seek(0, SeekOrigin.Begin);
                while (processStream.Position < processStream.Length)
                {
                    ctx.Logs.DoStep("Partie {0}/{1}", ++no, nbChunks);
                    var ltRead = processStream.Read(buffer, 0, buffer.Length);
                    if (ltRead == 0)
                        break;
                    using (MemoryStream chunk = new MemoryStream())
                    {
                        // Each part is copied into its own stream because SendToAPI rewinds and
                        // sends the whole stream it is given.
                        chunk.Write(buffer, 0, ltRead);

                        // The first part is sent with an empty id and startAt=0; the reply to that
                        // part supplies the id that every later part carries.
                        var result = SendToAPI(ctx, webServiceName + $"&partial=1&id={linkapiId}&startAt={startAt}", chunk, contentType, nbTries);

                        if (startAt == 0)
                            linkapiId = SerializableJSON<LinkAPIEnqueueResult>.LoadFromJSON(result).id;

                        // startAt is the byte offset of the next part: 0, then 4000000, then
                        // 8000000 in the example above.
                        startAt += ltRead;
                    }
                }
                // A final call with no body, no partial flag, the job id and the total length
                // closes the upload. Its reply is what the caller receives.
                return SendToAPI(ctx, webServiceName + $"&id={linkapiId}&startAt={startAt}", null, contentType, nbTries);
            }
        }

        /// <summary>
        /// Sends one request to the module: a PUT with the stream as its body when a stream is
        /// given, otherwise a GET. It returns the body text when that text looks like JSON or XML
        /// and the status is a success.
        /// </summary>
        private String SendToAPI(ContexteMetier ctx, String webServiceName, Stream processStream = null, string contentType = null, int nbTries = 5)
        {
            var webClient = GetWebClient();
            // Only transport failures are retried: an AggregateException wrapping an
            // HttpRequestException, with a CancelableSleep of QueueIterationCount between
            // attempts. Every other exception is rethrown at once.
            for (int i = 0; i <= nbTries; i++)
            {
                using (ctx.Logs.Do("Envoi vers le serveur ({0:F0}ko - essai n°{1}/{2})", processStream != null ? processStream.Length / 1024 : 0, i + 1, nbTries))
                {
                    ctx.ProgressTraitment.CancelCheck();
                    try
                    {
                        ctx.ProgressTraitment.CreateCancelToken();
                        Task<HttpResponseMessage> task;                        
                        if (processStream != null)
                        {
                            _StatsSent += processStream.Length;
                            // The stream is rewound on every attempt so that a retry sends it from
                            // the start.
                            processStream.Seek(0, SeekOrigin.Begin);
                            var content = new StreamContent(new NonClosingStream(processStream));
                            if (contentType != null)
                                content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                            task = webClient.PutAsync(_ModuleURL + webServiceName, content, ctx.ProgressTraitment.CreateCancelToken());
                        }
                        else
                            task = webClient.GetAsync(_ModuleURL + webServiceName, HttpCompletionOption.ResponseContentRead, ctx.ProgressTraitment.CreateCancelToken());
                        task.Wait();

                        // The server clock is taken from the Date header of each response that
                        // carries one.
                        if (task.Result.Headers.Date != null)
                            _ServerTime = task.Result.Headers.Date.Value.DateTime;
                        var taskResult = task.Result.Content.ReadAsStringAsync();
                        taskResult.Wait();
                        _StatsReceive += taskResult.Result.Length;
                        // Errors are detected by the start of the body. A {"error": payload with a
                        // non-zero code becomes an LException; the general catch rethrows it, so
                        // it is never retried.
                        if (taskResult.Result.StartsWith("{\"error\":"))
                        {
                            LinkApiError e = SerializableJSON<LinkApiError>.LoadFromJSON(taskResult.Result);
                            if (e.error != 0)
                            {
                                i = nbTries + 1;
                                throw new LException("Le serveur a renvoyé une erreur : {0} - {1}", e.error, e.msg);
                            }
                        }
                        // A body that does not start with [ or { or an XML declaration, such as an
                        // HTML error page, fails with the body in the message, also without retry.
                        if (!taskResult.Result.StartsWith("[") && !taskResult.Result.StartsWith("{") && !taskResult.Result.StartsWith("<?xml "))
                        {
                            i = nbTries + 1;
                            throw new LException("Le serveur a renvoyé une erreur inconnue : {0}", taskResult.Result);
                        }
                        // The status is checked only after the body checks. The
                        // HttpRequestException it throws here is not wrapped in an
                        // AggregateException, so it is rethrown and not retried.
                        task.Result.EnsureSuccessStatusCode();

                        return taskResult.Result;
                    }
                    catch (AggregateException e) when (e.InnerException is HttpRequestException)
                    {
                        // Cancellation is checked before a retry is decided; once no attempts
                        // remain, the transport error is wrapped in an LException.
                        ctx.ProgressTraitment.CancelCheck();
                        if (i + 1 < nbTries)
                        {
                            ctx.Logs.Warning(e, "erreur lors de l'envoi des informations au serveur, réessai");
                            ctx.ProgressTraitment.CancelableSleep(QueueIterationCount);
                        }
                        else
                            throw new LException("trop d'erreur lors de l'envoi des informations au serveur", e);

                        continue;
                    }
                    catch
                    {
                        ctx.ProgressTraitment.CancelCheck();
                        throw;
                    }
                }
            }
            return null;
        }

        // Chargement des informations de synchronisation
        Dictionary<string, SyncInfo> _SyncInfos;
        string _SyncInfosStr;
        /// <summary>
        /// Replaces the in-memory checkpoints with those stored as JSON in the site's checkpoint
        /// column, keyed by element name; a later duplicate name overwrites an earlier one. The raw
        /// JSON is kept so SaveSyncInfos can detect changes.
        /// </summary>
        private void LoadSyncInfos(ContexteMetier ctx)
        {
            _SyncInfos = new Dictionary<string, SyncInfo>();

            string json = "";
            ctx.SQLReader( $"SELECT checkpoint FROM si_site WHERE no_si_site = {Configuration.NoSite}", r => json = r.DataReader.GetString( 0));
            SyncInfo[] syncInfo = SerializableJSON<SyncInfo[]>.LoadFromJSON( json);
            if (syncInfo != null)
                foreach (var si in syncInfo)
                {
                    // Ajout
                    if (!_SyncInfos.ContainsKey(si.Elt))
                        _SyncInfos.Add(si.Elt, si);
                    else
                        // Mise à jour
                        _SyncInfos[si.Elt] = si;
                }
            _SyncInfosStr = json;
        }

        /// <summary>
        /// Returns the stored checkpoint, or creates and registers one at a fixed early timestamp
        /// so that the first filter built from it matches every row. LoadSyncInfos must have run
        /// first, because _SyncInfos is null until then.
        /// </summary>
        public SyncInfo GetSyncInfo(string element)
        {
            if (_SyncInfos.ContainsKey(element))
                return _SyncInfos[element];
            var syncInfo = new SyncInfo();
            syncInfo.Elt = element;
            syncInfo.LM = "2000-01-01 00:00:00";
            _SyncInfos.Add(syncInfo.Elt, syncInfo);
            return syncInfo;
        }

        // Enregistrement des informations de synchronisation
        internal void SaveSyncInfos(ContexteMetier ctx)
        {
            // Nothing is saved before LoadSyncInfos has run. The new JSON is compared with the
            // text last loaded or saved, so unchanged checkpoints cause no write.
            if (_SyncInfos == null)
                return;
            var json = SerializableJSON<IEnumerable<SyncInfo>>.ToJSON(_SyncInfos.Values);
            if (json != _SyncInfosStr)
            {
                // The checkpoint column is written through a high-priority replication update on
                // the site row. _SyncInfosStr is updated at once, so a repeat save with no changes
                // is skipped.
                var instruction = new RepGestionBase.Replication.InstructionUpdate("si_site",
                    new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("checkpoint", json) },
                    Configuration.NoSite.ToString());
                instruction.DNRAM = true;
                ctx.SendToReplicateur(instruction, RepCommon.Constantes.RepPriorities.rpHaute, RepCommon.Constantes.JobTypes.jtReplication, null, false);
                _SyncInfosStr = json;
            }
        }

        /// <summary>
        /// Removing an element's checkpoint makes the next GetSyncInfo recreate it at the early
        /// timestamp, so that element is sent again in full.
        /// </summary>
        private void SetResyncElements(ContexteMetier ctx, params string[] elements)
        {
            if (_SyncInfos == null)
                LoadSyncInfos(ctx);
            foreach (var element in elements)
            {
                if (_SyncInfos.ContainsKey(element))
                    _SyncInfos.Remove(element);
            }
            SaveSyncInfos(ctx);
        }

        // Requête des articles publiés sur le site
        private string GetSQLPublishedProducts(string sqlFieldSelect = "critmod.no_critmod", string sqlWhere = null, string leftJoinAdd = null)
        {
            // Placeholders: {0} is the selected columns, {1} the site number, {2} the reference
            // store and {3} the extra joins. The left joins combined with equality tests in WHERE
            // drop rows with no joined row, because NULL = 0 is not true. A product needs every
            // linked level, category, collection, season and classification out of quarantine, a
            // size label that is neither '.' nor empty, a positive pva, and published > 0 for this
            // site.
            var query = string.Format(@"SELECT DISTINCT {0} 
                    FROM article 
                    LEFT JOIN critmod ON (critmod.no_critmod = article.no_critmod)
                    LEFT JOIN modele ON (modele.no_modele = critmod.no_modele)
                    LEFT JOIN si_critmod ON (si_critmod.no_critmod = critmod.no_critmod AND si_critmod.no_si_site = {1})
                    LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille)
                    LEFT JOIN classification ON (classification.no_classification = modele.no_classification)                    
                    LEFT JOIN categorie1 ON (categorie1.no_categorie1 = modele.no_categorie1)
                    LEFT JOIN categorie2 ON (categorie2.no_categorie2 = modele.no_categorie2)
                    LEFT JOIN categorie3 ON (categorie3.no_categorie3 = modele.no_categorie3)
                    LEFT JOIN categorie4 ON (categorie4.no_categorie4 = modele.no_categorie4)
                    LEFT JOIN collection ON (collection.no_collection = critmod.no_collection)
                    LEFT JOIN saison ON (saison.no_saison = critmod.no_saison)
                    LEFT JOIN niveau1 ON (niveau1.no_niveau1 = critmod.no_niveau1)
                    LEFT JOIN niveau2 ON (niveau2.no_niveau2 = critmod.no_niveau2)
                    LEFT JOIN niveau3 ON (niveau3.no_niveau3 = critmod.no_niveau3)
                    LEFT JOIN niveau4 ON (niveau4.no_niveau4 = critmod.no_niveau4)
                    {3}
                    WHERE
                        article.quarantaine = 0 AND critmod.quarantaine = 0 AND modele.quarantaine = 0 AND si_critmod.published > 0 AND
                        libtaille.quarantaine = 0 AND libtaille.libelle <> '.' AND libtaille.libelle <> '' AND
                        article.no_magasin = {2} AND article.pva > 0 AND collection.quarantaine = 0 AND saison.quarantaine = 0 AND 
                        classification.quarantaine = 0 AND
                        niveau1.quarantaine = 0 AND niveau2.quarantaine = 0 AND niveau3.quarantaine = 0 AND niveau4.quarantaine = 0 AND
                        categorie1.quarantaine = 0 AND categorie2.quarantaine = 0 AND categorie3.quarantaine = 0 AND categorie4.quarantaine = 0                        
                    ", sqlFieldSelect, Configuration.NoSite, Configuration.NoMagasinRef, leftJoinAdd);
            // Extra conditions are added in parentheses, so an OR inside them cannot widen the
            // base filter.
            if (sqlWhere != null)
                query = query + " AND (" + sqlWhere + ")";
            return query;
        }
    }
}
