// PrestaShopStub : stand-in for the shop's link module, used for tests and tries
// only. The real shop is not available here; this small HTTP server answers the module's
// controllers the way the client expects them.
//
// Usage : mono PrestaShopStub.exe <port> <apiKey> <dataFolder>
//
// Data folder :
//   settings.json   optional, read at every request (module, version, api_enabled, support_zip,
//                   max_upload, accept_photos, resync)
//   changes/*.xml   <customer>/<order> elements served by api_pullchanges
//   photos/         <id>.bin + <id>.etag stored by api_storePhoto
//   parts/          partial uploads in progress (<jobid>.part + <jobid>.type)
//   imports/        finished import documents (<jobid>.xml)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrestaShopStub
{
    internal static class Programme
    {
        private const string NomModule = "polarislink";
        private const string Utilisateur = "linkapi";
        private const string FormatDate = "yyyy-MM-dd HH:mm:ss";

        private static int port;
        private static string cleApi;
        private static string dossier;

        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: PrestaShopStub.exe <port> <apiKey> <dataFolder>");
                return 1;
            }
            port = int.Parse(args[0], CultureInfo.InvariantCulture);
            cleApi = args[1];
            dossier = Path.GetFullPath(args[2]);
            Directory.CreateDirectory(dossier);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            var ecoute = new HttpListener();
            ecoute.Prefixes.Add("http://127.0.0.1:" + port + "/");
            ecoute.Start();
            Console.WriteLine("PrestaShopStub listening on http://127.0.0.1:" + port + "/ data=" + dossier);

            // Requests are handled one at a time: simple and enough for tests.
            while (true)
            {
                HttpListenerContext ctx = ecoute.GetContext();
                Traiter(ctx);
            }
        }

        // ---------------------------------------------------------------- dispatch

        private static void Traiter(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            int statut;
            long recu = 0;
            try
            {
                byte[] corps = LireTout(req.InputStream);
                recu = corps.Length;
                statut = Repondre(ctx, corps);
            }
            catch (Exception ex)
            {
                statut = 500;
                try { Envoyer(ctx.Response, 500, Json(new JObject { ["error"] = 2, ["msg"] = ex.Message })); }
                catch { /* connection gone */ }
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + req.HttpMethod
                + " " + req.RawUrl + " -> " + statut + " (" + recu + " bytes in)");
        }

        private static int Repondre(HttpListenerContext ctx, byte[] corps)
        {
            HttpListenerRequest req = ctx.Request;
            string brut = req.RawUrl ?? "/";
            int pos = brut.IndexOf('?');
            string chemin = pos < 0 ? brut : brut.Substring(0, pos);
            string requete = pos < 0 ? "" : brut.Substring(pos);   // with the '?'

            if (chemin != "/index.php")
            {
                if (chemin.EndsWith("/index.php", StringComparison.Ordinal))
                {   // The shop has moved: permanent redirect to the right address.
                    ctx.Response.Headers["Location"] = "http://127.0.0.1:" + port + "/index.php" + requete;
                    return Envoyer(ctx.Response, 301, Json(new JObject { ["error"] = 0, ["msg"] = "Moved Permanently" }));
                }
                return Envoyer(ctx.Response, 404, "Not Found");
            }

            Dictionary<string, string> q = AnalyserRequete(requete);
            JObject reglages = LireReglages();
            // Only this one module name is dispatched, and any other fc or module value gets a
            // plain-text 404. A real PrestaShop shop routes all its front controllers through
            // index.php.
            if (Param(q, "fc") != "module" || Param(q, "module") != NomModule || !(bool)reglages["module"])
                return Envoyer(ctx.Response, 404, "Not Found");

            string controleur = Param(q, "controller");
            if (controleur == "api_version")
            {
                return Envoyer(ctx.Response, 200, Json(new JObject
                {
                    ["api_enabled"] = reglages["api_enabled"],
                    ["support_zip"] = reglages["support_zip"],
                    ["version"] = reglages["version"],
                    ["max_upload"] = reglages["max_upload"],
                }));
            }

            if (!Authentifie(req))
            {
                ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"" + Utilisateur + "\"";
                return Envoyer(ctx.Response, 401, Json(new JObject { ["error"] = 401, ["msg"] = "authentication required" }));
            }

            string reponse;
            switch (controleur)
            {
                case "api_info": reponse = Info(q, reglages); break;
                case "api_pullchanges": return Envoyer(ctx.Response, 200, PullChanges(q), "text/xml; charset=utf-8");
                case "api_photoInfo": reponse = PhotoInfo(Decompresser(corps, req.ContentType)); break;
                case "api_storePhoto": reponse = StorePhoto(q, corps); break;
                case "api_enqueueJob": reponse = EnqueueJob(q, req, corps); break;
                case "api_run":
                    reponse = Json(new JObject { ["error"] = 0, ["msg"] = Fichiers("imports", "*.xml").Length + " job(s)" });
                    break;
                default:
                    reponse = Json(new JObject { ["error"] = 1, ["msg"] = "unknown controller " + controleur });
                    break;
            }
            return Envoyer(ctx.Response, 200, reponse);
        }

        // ---------------------------------------------------------------- controllers

        private static string Info(Dictionary<string, string> q, JObject reglages)
        {
            if (Param(q, "resync_ok") == "1")
            {
                string fichier = Path.Combine(dossier, "settings.json");
                JObject surDisque = File.Exists(fichier) ? JObject.Parse(File.ReadAllText(fichier)) : new JObject();
                surDisque["resync"] = 0;
                File.WriteAllText(fichier, surDisque.ToString(Formatting.Indented));
                reglages["resync"] = 0;
            }
            return Json(new JObject
            {
                ["accept_photos"] = reglages["accept_photos"],
                ["resync"] = reglages["resync"],
                ["Taxes"] = new JArray(),
            });
        }

        private static string PullChanges(Dictionary<string, string> q)
        {
            string texte = Param(q, "since");
            DateTime depuis = string.IsNullOrEmpty(texte) ? DateTime.MinValue
                : DateTime.ParseExact(texte, FormatDate, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<changes date=\"").Append(DateTime.UtcNow.ToString(FormatDate, CultureInfo.InvariantCulture)).Append("\">");
            IEnumerable<FileInfo> fichiers = Fichiers("changes", "*.xml")
                .Select(f => new FileInfo(f))
                .Where(f => f.LastWriteTimeUtc > depuis)
                .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal);
            foreach (FileInfo f in fichiers)
            {
                XElement racine = XDocument.Load(f.FullName).Root;   // the declaration is dropped here
                IEnumerable<XElement> elements = racine.Name.LocalName == "changes" ? racine.Elements() : new[] { racine };
                foreach (XElement e in elements)
                    sb.Append(e.ToString(SaveOptions.DisableFormatting));
            }
            sb.Append("</changes>");
            return sb.ToString();
        }

        private static string PhotoInfo(byte[] corps)
        {
            var liste = new JArray();
            foreach (string morceau in Encoding.UTF8.GetString(corps).Split(','))
            {
                if (!ulong.TryParse(morceau.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out ulong id))
                    continue;
                string photo = Path.Combine(Dossier("photos"), id + ".bin");
                if (!File.Exists(photo))
                    continue;
                string fEtag = Path.Combine(Dossier("photos"), id + ".etag");
                liste.Add(new JObject { ["id_polaris"] = id, ["etag"] = File.Exists(fEtag) ? File.ReadAllText(fEtag) : "" });
            }
            return Json(liste);
        }

        private static string StorePhoto(Dictionary<string, string> q, byte[] corps)
        {
            ulong id = ulong.Parse(Param(q, "id"), NumberStyles.None, CultureInfo.InvariantCulture);
            File.WriteAllBytes(Path.Combine(Dossier("photos"), id + ".bin"), corps);
            File.WriteAllText(Path.Combine(Dossier("photos"), id + ".etag"), Param(q, "etag"));
            return Json(new JObject { ["id"] = id.ToString(CultureInfo.InvariantCulture), ["len"] = corps.Length });
        }

        private static string EnqueueJob(Dictionary<string, string> q, HttpListenerRequest req, byte[] corps)
        {
            string id = Param(q, "id");
            long debut = string.IsNullOrEmpty(Param(q, "startAt")) ? 0 : long.Parse(Param(q, "startAt"), CultureInfo.InvariantCulture);

            if (Param(q, "partial") == "1")
            {   // one chunk of a partial upload
                if (string.IsNullOrEmpty(id))
                {
                    if (debut != 0)
                        return ErreurPartie("first part must start at 0, not " + debut);
                    id = NouvelId();
                    File.WriteAllBytes(CheminPart(id, ".part"), new byte[0]);
                    File.WriteAllText(CheminPart(id, ".type"), req.ContentType ?? "");
                }
                if (!EstIdValide(id) || !File.Exists(CheminPart(id, ".part")))
                    return ErreurPartie("unknown partial job " + id);
                long longueur = new FileInfo(CheminPart(id, ".part")).Length;
                if (debut != longueur)
                    return ErreurPartie("startAt " + debut + " does not match part length " + longueur);
                using (var fs = new FileStream(CheminPart(id, ".part"), FileMode.Append))
                    fs.Write(corps, 0, corps.Length);
                return Json(new JObject { ["id"] = id, ["len"] = longueur + corps.Length });
            }

            if (!string.IsNullOrEmpty(id))
            {   // end of parts: reassemble
                if (!EstIdValide(id) || !File.Exists(CheminPart(id, ".part")))
                    return ErreurPartie("unknown partial job " + id);
                byte[] tout = File.ReadAllBytes(CheminPart(id, ".part"));
                if (debut != tout.Length)
                    return ErreurPartie("total " + debut + " does not match part length " + tout.Length);
                string type = File.ReadAllText(CheminPart(id, ".type"));
                File.WriteAllBytes(Path.Combine(Dossier("imports"), id + ".xml"), Decompresser(tout, type));
                File.Delete(CheminPart(id, ".part"));
                File.Delete(CheminPart(id, ".type"));
                return Json(new JObject { ["id"] = id, ["len"] = tout.Length });
            }

            // whole document in one request
            id = NouvelId();
            File.WriteAllBytes(Path.Combine(Dossier("imports"), id + ".xml"), Decompresser(corps, req.ContentType));
            return Json(new JObject { ["id"] = id, ["len"] = corps.Length });
        }

        private static string ErreurPartie(string message) => Json(new JObject { ["error"] = 3, ["msg"] = message });

        // ---------------------------------------------------------------- helpers

        /// <summary>Next job id: persisted counter, zero-padded so that file names sort in arrival order.</summary>
        private static string NouvelId()
        {
            string fichier = Path.Combine(dossier, "job_counter.txt");
            long n = File.Exists(fichier) ? long.Parse(File.ReadAllText(fichier).Trim(), CultureInfo.InvariantCulture) : 0;
            n++;
            File.WriteAllText(fichier, n.ToString(CultureInfo.InvariantCulture));
            return n.ToString("000000", CultureInfo.InvariantCulture);
        }

        private static bool EstIdValide(string id) => id.Length > 0 && id.All(char.IsDigit);
        private static string CheminPart(string id, string extension) => Path.Combine(Dossier("parts"), id + extension);

        private static string Dossier(string nom) => Directory.CreateDirectory(Path.Combine(dossier, nom)).FullName;
        private static string[] Fichiers(string sousDossier, string motif) => Directory.GetFiles(Dossier(sousDossier), motif);

        private static JObject LireReglages()
        {
            var reglages = new JObject
            {
                ["module"] = true, ["version"] = "3.12.0", ["api_enabled"] = true, ["support_zip"] = true,
                ["max_upload"] = 4000000, ["accept_photos"] = 1, ["resync"] = 0,
            };
            string fichier = Path.Combine(dossier, "settings.json");
            if (File.Exists(fichier))
                reglages.Merge(JObject.Parse(File.ReadAllText(fichier)));
            return reglages;
        }

        private static bool Authentifie(HttpListenerRequest req)
        {
            string entete = req.Headers["Authorization"];
            if (entete == null || !entete.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(entete.Substring(6).Trim())) == Utilisateur + ":" + cleApi; }
            catch (FormatException) { return false; }
        }

        private static Dictionary<string, string> AnalyserRequete(string requete)
        {
            var q = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string paire in requete.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int egal = paire.IndexOf('=');
                string cle = Decoder(egal < 0 ? paire : paire.Substring(0, egal));
                q[cle] = egal < 0 ? "" : Decoder(paire.Substring(egal + 1));
            }
            return q;
        }

        private static string Decoder(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
        private static string Param(Dictionary<string, string> q, string cle) => q.TryGetValue(cle, out string v) ? v : null;

        private static byte[] Decompresser(byte[] corps, string typeContenu)
        {
            if (typeContenu == null || !typeContenu.StartsWith("application/gzip", StringComparison.OrdinalIgnoreCase))
                return corps;
            using (var gz = new GZipStream(new MemoryStream(corps), CompressionMode.Decompress))
                return LireTout(gz);
        }

        private static byte[] LireTout(Stream flux)
        {
            var ms = new MemoryStream();
            flux.CopyTo(ms);
            return ms.ToArray();
        }

        private static string Json(JToken jeton) => jeton.ToString(Formatting.None);

        private static int Envoyer(HttpListenerResponse rep, int statut, string contenu, string type = "application/json; charset=utf-8")
        {
            byte[] octets = Encoding.UTF8.GetBytes(contenu);
            rep.StatusCode = statut;
            rep.ContentType = type;
            rep.ContentLength64 = octets.Length;
            rep.OutputStream.Write(octets, 0, octets.Length);
            rep.OutputStream.Close();
            return statut;
        }
    }
}
