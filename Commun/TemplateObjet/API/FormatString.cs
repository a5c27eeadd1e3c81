using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    /// <summary>Mise en forme des chaînes : SQL, téléphones, prénoms, codes-barres.</summary>
    public static class FormatString
    {
        public static bool IsPhone(string number, string regex)
        {
            return Regex.IsMatch(number.Replace(" ", "").Replace(".", ""), regex);
        }

        /// <summary>Double les apostrophes pour placer le texte entre quotes dans une requête.</summary>
        public static string SqlEscape(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        public static string PremiereChaineNonVide(params string[] values)
        {
            foreach (var v in values)
                if (v != null && v.Trim() != "")
                    return v;
            return "";
        }

        /// <summary>Le code tel qu'il est imprimé sous un code-barres : sans espaces autour.</summary>
        public static string FormatageCodeBarre(string code)
        {
            return code == null ? "" : code.Trim();
        }

        public static string Trunc(this string s, int maxLength, char ellipsis)
        {
            if (s == null || s.Length <= maxLength)
                return s;
            return s.Substring(0, maxLength - 1) + ellipsis;
        }

        /// <summary>Majuscule en tête de chaque partie du prénom (« jean-paul » donne « Jean-Paul »).</summary>
        public static string StylePrenom(this string s)
        {
            if (s == null)
                return null;
            var sb = new StringBuilder(s.Length);
            bool debut = true;
            foreach (var c in s.Trim())
            {
                sb.Append(debut ? char.ToUpper(c, CultureInfo.InvariantCulture) : char.ToLower(c, CultureInfo.InvariantCulture));
                debut = c == ' ' || c == '-' || c == '\'';
            }
            return sb.ToString();
        }

        public static string UcFirst(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpper(s[0], CultureInfo.InvariantCulture) + s.Substring(1);
        }
    }
}
