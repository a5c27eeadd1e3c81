using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManagedReports.Elements;
using PdfSharp.Drawing;
using RepGestionBase;

namespace CustomReports
{
    /// <summary>
    /// Un état tiré d'un modèle, fichier texte UTF-8 Rapports/&lt;NOM&gt;.rpt livré avec le programme :
    /// - « # … » : commentaire ;
    /// - « == SQL » (sur une ou plusieurs lignes qui se suivent) ouvre une partie et donne sa requête ; « == » seul
    ///   ouvre une partie sans requête ;
    /// - toute autre ligne est une ligne de texte de la partie courante.
    /// Chaque partie imprime ses lignes une fois par ligne de résultat de sa requête, une fois sans requête
    /// (en-tête, détail, pied…). Dans la requête, @cle est la clé et @option la valeur d'une option, passées en
    /// paramètres (option absente : NULL ; texte au format de date courte : une date). Dans le texte, {nom} ou
    /// {nom:format} donne la colonne de la ligne courante (celles des parties déjà imprimées restent connues) ou
    /// l'option ; une option string[] imprime la ligne une fois par élément ; une ligne dont tous les champs sont
    /// vides n'est pas imprimée ; « § » coupe la ligne. Chaque clé rend le modèle une fois ; une clé « SELECT … » est
    /// d'abord exécutée et sa valeur devient la clé (NULL quand elle ne rend rien).
    /// </summary>
    public class CustomReport
    {
        private static readonly Regex Champ = new Regex(@"\{(\w+)(:[^}]*)?\}");
        private static readonly Regex Parametre = new Regex(@"@(\w+)");

        private readonly string _Nom;
        private readonly List<Partie> _Parties = new List<Partie>();

        /// <summary>Une partie du modèle : sa requête ("" : aucune) et ses lignes de texte.</summary>
        private class Partie
        {
            public string Sql = "";
            public readonly List<string> Lignes = new List<string>();
        }

        public CustomReport(ContexteMetier ctx, string templateName)
        {
            _Nom = templateName;
            // Le dossier d'origine de l'assemblage (CodeBase), pas celui d'une copie fantôme (Location).
            var dossier = Path.GetDirectoryName(new Uri(typeof(CustomReport).Assembly.CodeBase).LocalPath);
            var fichier = Path.Combine(dossier, "Rapports", templateName + ".rpt");
            Partie courante = null;
            bool suiteSql = false;
            foreach (var ligne in File.ReadAllLines(fichier, Encoding.UTF8))
            {
                if (ligne.StartsWith("#"))
                    continue;
                if (ligne.StartsWith("=="))
                {
                    if (!suiteSql)
                        _Parties.Add(courante = new Partie());
                    courante.Sql = (courante.Sql + " " + ligne.Substring(2).Trim()).Trim();
                    suiteSql = true;
                    continue;
                }
                suiteSql = false;
                if (courante == null)
                    _Parties.Add(courante = new Partie());
                courante.Lignes.Add(ligne);
            }
        }

        /// <summary>Les lignes de l'état pour chaque clé.</summary>
        public RapportRendu BuildAndRender(ContexteMetier ctx, object source, CustomReportOptions opts, object parent, params string[] keys)
        {
            var options = opts == null ? new Dictionary<string, object>() : opts.Valeurs;
            var lignes = new List<string>();
            foreach (var k in keys ?? new string[] { null })
            {
                var cle = k != null && k.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
                    ? (ctx.SqlScalar(k) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : null) : k;
                var valeurs = new Dictionary<string, object>(options);
                foreach (var partie in _Parties)
                {
                    if (partie.Sql == "")
                    {
                        Ecrire(partie.Lignes, valeurs, lignes);
                        continue;
                    }
                    var parametres = new List<object>();
                    var noms = new List<string>();
                    var sql = Parametre.Replace(partie.Sql, m =>
                    {
                        if (!noms.Contains(m.Groups[1].Value))
                        {
                            noms.Add(m.Groups[1].Value);
                            parametres.Add(m.Groups[1].Value == "cle" ? cle : ValeurSQL(options, m.Groups[1].Value));
                        }
                        return "@p" + noms.IndexOf(m.Groups[1].Value);
                    });
                    ctx.SQLReader(sql, r =>
                    {
                        for (int i = 0; i < r.DataReader.FieldCount; i++)
                            valeurs[r.DataReader.GetName(i)] = r.DataReader.IsDBNull(i) ? null : r.DataReader.GetValue(i);
                        Ecrire(partie.Lignes, valeurs, lignes);
                    }, parametres.ToArray());
                }
            }
            return new RapportRendu(_Nom, lignes);
        }

        /// <summary>L'état de la clé dans un PDF temporaire aux pages de la taille donnée (millimètres) ; rend son chemin.</summary>
        public string BuildAndRenderToPDF(ContexteMetier ctx, object source, CustomReportOptions opts, XRect size, bool ouvrir, string key)
        {
            var temporaire = ctx.GetTempFilename();
            File.Delete(temporaire);
            var chemin = Path.ChangeExtension(temporaire, ".pdf");
            BuildAndRender(ctx, source, opts, null, key).SavePDF(size, chemin);
            return chemin;
        }

        private static object ValeurSQL(Dictionary<string, object> options, string nom)
        {
            object v;
            if (!options.TryGetValue(nom, out v))
                return null;
            DateTime date;
            var texte = v as string;
            if (texte != null && DateTime.TryParseExact(texte, "d", CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return date;
            return v;
        }

        private static void Ecrire(List<string> modele, Dictionary<string, object> valeurs, List<string> lignes)
        {
            foreach (var ligne in modele)
            {
                var champs = Champ.Matches(ligne).Cast<Match>().ToList();
                string[] liste = null;
                foreach (var c in champs)
                {
                    object v;
                    if (valeurs.TryGetValue(c.Groups[1].Value, out v) && v is string[])
                        liste = (string[])v;
                }
                foreach (var element in liste ?? new string[] { null })
                {
                    bool rempli = champs.Count == 0;
                    var texte = Champ.Replace(ligne, m =>
                    {
                        object v;
                        valeurs.TryGetValue(m.Groups[1].Value, out v);
                        var t = v is string[] ? element : Texte(v, m.Groups[2].Value);
                        rempli |= t != "";
                        return t;
                    });
                    if (rempli)
                        lignes.AddRange(texte.Split('§'));
                }
            }
        }

        private static string Texte(object v, string format)
        {
            if (v == null)
                return "";
            if (format == "" && v is DateTime)
                format = ":d";
            if (format == "" && v is decimal)
                format = ":0.00";
            return string.Format(LoadResources.LoadPack.CurrentCulture, "{0" + format + "}", v);
        }
    }
}
