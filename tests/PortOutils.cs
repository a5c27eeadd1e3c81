using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Port;
using ralrifen_GestionStock.Metier.Mouvement;
using RepGestionBase;
using Xunit;

namespace Tests
{
    /// <summary>Les tests du port imprimante passent seuls, l'un après l'autre : ils partagent la file CUPS, le serveur SMTP et ses paramètres.</summary>
    [CollectionDefinition("Port", DisableParallelization = true)]
    public class PortCollection
    {
    }

    /// <summary>
    /// Outils des tests du port : la file CUPS de test.sh (GESTION_TEST_PRINTER, qui écrit un PDF par travail dans
    /// GESTION_TEST_PRINTER_OUT), le serveur SMTP (GESTION_TEST_SMTP_PORT, Maildir GESTION_TEST_MAILDIR) et les données.
    /// </summary>
    public static class PortOutils
    {
        private static readonly Dictionary<string, long> Tailles = new Dictionary<string, long>();
        private static readonly Dictionary<string, string> Textes = new Dictionary<string, string>();
        private static readonly HashSet<string> Lus = new HashSet<string>();
        private static readonly Random Hasard = new Random();

        /// <summary>La culture du programme, celle des valeurs lues en base dans les impressions.</summary>
        public static readonly System.Globalization.CultureInfo Fr = LoadResources.LoadPack.CurrentCulture;

        public static string Imprimante { get { return Environment.GetEnvironmentVariable("GESTION_TEST_PRINTER"); } }
        private static string Sortie { get { return Environment.GetEnvironmentVariable("GESTION_TEST_PRINTER_OUT"); } }

        public static TOptionPrinterDriver Driver(bool email = false)
        {
            return new TOptionPrinterDriver { PrinterName = Imprimante, Email = email };
        }

        /// <summary>Un texte unique, à retrouver dans ce qu'imprime le test.</summary>
        public static string Marque()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static int NombreImpressions()
        {
            return Directory.GetFiles(Sortie, "*.pdf").Length;
        }

        /// <summary>Attend (60 s au plus) une impression non encore lue qui contient la marque, et rend son texte.</summary>
        public static string Imprime(string marque)
        {
            for (int i = 0; i < 120; i++)
            {
                foreach (var f in Directory.GetFiles(Sortie, "*.pdf").Where(f => !Lus.Contains(f)))
                {
                    var t = TexteStable(f);
                    if (t != null && t.Contains(marque))
                    {
                        Lus.Add(f);
                        return t;
                    }
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("Aucune impression ne contient " + marque);
        }

        // Le texte d'un PDF de la file, une fois sa taille stable d'un passage à l'autre.
        private static string TexteStable(string f)
        {
            string t;
            if (Textes.TryGetValue(f, out t))
                return t;
            long avant, taille = new FileInfo(f).Length;
            bool stable = Tailles.TryGetValue(f, out avant) && avant == taille && taille > 0;
            Tailles[f] = taille;
            return stable ? Textes[f] = Pdftotext(f) : null;
        }

        public static string Pdftotext(string pdf)
        {
            var psi = new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var texte = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return texte;
            }
        }

        /// <summary>Attend (30 s au plus) l'e-mail reçu pour ce destinataire et rend le texte du PDF joint.</summary>
        public static string PdfRecu(string destinataire)
        {
            var dossier = Path.Combine(Environment.GetEnvironmentVariable("GESTION_TEST_MAILDIR"), "new");
            for (int i = 0; i < 60; i++)
            {
                foreach (var f in Directory.Exists(dossier) ? Directory.GetFiles(dossier) : new string[0])
                {
                    var mail = File.ReadAllText(f).Replace("\r\n", "\n");
                    if (!mail.Contains(destinataire))
                        continue;
                    int debut = mail.IndexOf("\n\n", mail.IndexOf("Content-Type: application/pdf", StringComparison.OrdinalIgnoreCase), StringComparison.Ordinal);
                    var base64 = mail.Substring(debut, mail.IndexOf("\n--", debut, StringComparison.Ordinal) - debut);
                    var pdf = Path.GetTempFileName();
                    File.WriteAllBytes(pdf, Convert.FromBase64String(base64.Replace("\n", "")));
                    return Pdftotext(pdf);
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("Aucun e-mail pour " + destinataire);
        }

        /// <summary>Le serveur SMTP des e-mails : celui de test.sh, ou un port donné.</summary>
        public static void Smtp(ContexteMetier ctx, string port = null)
        {
            ctx.UserParams.SetValue("SmtpServeur", "127.0.0.1");
            ctx.UserParams.SetValue("SmtpPort", port ?? Environment.GetEnvironmentVariable("GESTION_TEST_SMTP_PORT"));
            ctx.UserParams.SetValue("SmtpExpediteur", "caisse@magasin.test");
            ctx.UserParams.SetValue("NomMagasin", "Magasin de test");
        }

        public static long Inserer(ContexteMetier ctx, string sql, params object[] valeurs)
        {
            return Convert.ToInt64(ctx.SqlScalar(sql, valeurs));
        }

        /// <summary>Un magasin « Magasin &lt;marque&gt; » ; rend son code.</summary>
        public static int Magasin(ContexteMetier ctx, string marque, out long noMagasin)
        {
            int code;
            lock (Hasard)
                code = Hasard.Next(100000, 999999);
            noMagasin = Inserer(ctx, "INSERT INTO magasin (code_magasin, nom) VALUES (@p0, @p1) RETURNING no_magasin", code, "Magasin " + marque);
            return code;
        }

        /// <summary>
        /// Une vente du jour, caisse 3, du magasin de la marque : « Article &lt;marque&gt; » 2 x 12,50 et « Foulard » 7,25,
        /// réglée 12,25 en « Espèces » et 20,00 par « Chèque » différé à 30 jours.
        /// </summary>
        public static long Vente(ContexteMetier ctx, string marque, long? carte = null, bool postEmail = false)
        {
            long noMagasin;
            Magasin(ctx, marque, out noMagasin);
            var entvte = Inserer(ctx, "INSERT INTO entvte (no_magasin, code_caisse, date_vte) VALUES (@p0, 3, @p1) RETURNING no_entvte", noMagasin, DateTime.Today);
            var no = Inserer(ctx, "INSERT INTO ligvte (no_entvte, no_carteclient, postemail) VALUES (@p0, @p1, @p2) RETURNING no_ligvte", entvte, carte, postEmail);
            ctx.SqlExecute("INSERT INTO detvte (no_ligvte, code, libelle, qte, pvu, pvt) VALUES (@p0, 'A1', @p1, 2, 12.5, 25), (@p0, 'A2', 'Foulard', 1, 7.25, 7.25)",
                no, "Article " + marque);
            var especes = Inserer(ctx, "INSERT INTO reglement (libelle) VALUES ('Espèces') RETURNING no_reglement");
            var cheque = Inserer(ctx, "INSERT INTO reglement (libelle) VALUES ('Chèque') RETURNING no_reglement");
            ctx.SqlExecute("INSERT INTO modreg (no_ligvte, no_reglement, rg, date_dif) VALUES (@p0, @p1, 12.25, NULL), (@p0, @p2, 20, @p3)",
                no, especes, cheque, DateTime.Today.AddDays(30));
            return no;
        }

        /// <summary>Le code du magasin de la vente.</summary>
        public static string CodeMagasin(ContexteMetier ctx, long noLigVte)
        {
            return ctx.SqlScalar("SELECT m.code_magasin::text FROM ligvte l JOIN entvte e USING (no_entvte) JOIN magasin m USING (no_magasin) WHERE l.no_ligvte = @p0", noLigVte).ToString();
        }

        /// <summary>Une carte de membre (Jean Nom&lt;marque&gt;, client-&lt;marque&gt;@exemple.test, code CC&lt;marque&gt;, 42,7 points).</summary>
        public static long Carte(ContexteMetier ctx, string marque)
        {
            var type = Inserer(ctx, "INSERT INTO typecarte (libelle, texte_fidelite) VALUES ('Fidélité', @p0) RETURNING no_typecarte",
                "Vous avez {0} points\nMerci " + marque);
            var membre = Inserer(ctx, "INSERT INTO membre (ident, nom, prenom, mail) VALUES ('M.', @p0, 'Jean', @p1) RETURNING no_membre",
                "Nom" + marque, Destinataire(marque));
            var code = Inserer(ctx, "INSERT INTO code (code, type) VALUES (@p0, 2) RETURNING no_code", "CC" + marque);
            return Inserer(ctx, "INSERT INTO carteclient (no_membre, no_typecarte, no_code, points) VALUES (@p0, @p1, @p2, 42.7) RETURNING no_carteclient",
                membre, type, code);
        }

        /// <summary>
        /// Une saisie par codes-barres du magasin de la marque vers le magasin « D&lt;marque&gt; » : C1&lt;marque&gt; (modèle
        /// MOD&lt;marque&gt; « Pull &lt;marque&gt; », taille XL) x 2 à 9,90 et C2&lt;marque&gt; x 3.
        /// </summary>
        public static long Saisie(ContexteMetier ctx, string marque, TypeSaisie type)
        {
            long depart, arrivee;
            Magasin(ctx, marque, out depart);
            Magasin(ctx, "D" + marque, out arrivee);
            var no = Inserer(ctx, "INSERT INTO saisiebarre (type_saisie, no_magasin, no_magasin_dest, libelle) VALUES (@p0, @p1, @p2, @p3) RETURNING no_saisiebarre",
                (int)type, depart, arrivee, "Saisie " + marque);
            ctx.SqlExecute("INSERT INTO detsaisiebarre (no_saisiebarre, code, qte, prix) VALUES (@p0, @p1, 2, 9.9), (@p0, @p2, 3, NULL)", no, "C1" + marque, "C2" + marque);
            var modele = Inserer(ctx, "INSERT INTO modele (code_modele, libelle) VALUES (@p0, @p1) RETURNING no_modele", "MOD" + marque, "Pull " + marque);
            var taille = Inserer(ctx, "INSERT INTO libtaille (libelle) VALUES ('XL') RETURNING no_libtaille");
            var code = Inserer(ctx, "INSERT INTO code (code) VALUES (@p0) RETURNING no_code", "C1" + marque);
            ctx.SqlExecute("INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (@p0, @p1, @p2)",
                code, Inserer(ctx, "INSERT INTO critmod (no_modele) VALUES (@p0) RETURNING no_critmod", modele), taille);
            return no;
        }

        public static string Destinataire(string marque)
        {
            return "client-" + marque + "@exemple.test";
        }
    }
}
