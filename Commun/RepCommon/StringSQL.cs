using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using TemplateObjet.API;

namespace RepCommon
{
    /// <summary>Morceaux de SQL : listes IN et dates.</summary>
    public static class StringSQL
    {
        /// <summary>
        /// La liste des valeurs pour « IN (…) » : nombres tels quels, textes entre quotes ; les valeurs
        /// nulles ou vides sont omises et une liste vide donne NULL, qui ne correspond à rien.
        /// </summary>
        public static string GenerationIN<T>(IEnumerable<T> values)
        {
            var items = new List<string>();
            if (values != null)
                foreach (var v in values)
                {
                    if (v == null)
                        continue;
                    if (v is string s)
                    {
                        if (s.Trim() != "")
                            items.Add("'" + FormatString.SqlEscape(s.Trim()) + "'");
                    }
                    else
                        items.Add(Convert.ToString(v, CultureInfo.InvariantCulture));
                }
            return items.Count > 0 ? string.Join(", ", items) : "NULL";
        }

        /// <summary>Lit une date « yyyy-MM-dd HH:mm:ss » donnée en UTC.</summary>
        public static DateTime FromSQLDateTime(string s)
        {
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public static string FormatSQLDate(this DateTime d)
        {
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDateTime(this DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
