using System;
using System.Data;
using System.Globalization;

namespace RepGestionSQL
{
    /// <summary>
    /// Lecture d'une colonne par son nom. Une valeur NULL donne null (textes, GetValue, GetOptDateTime),
    /// 0, false ou DateTime.MinValue ; les valeurs sont converties au type demandé.
    /// </summary>
    public static class SQLReader
    {
        private static object Valeur(IDataReader r, string column)
        {
            var v = r.GetValue(r.GetOrdinal(column));
            return v is DBNull ? null : v;
        }

        /// <summary>Le texte de la valeur ; celui d'un nombre est dans la culture courante, où ses appelants le relisent (Convert.ToDecimal).</summary>
        public static string GetString(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? null : Convert.ToString(v, v is DateTime ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture);
        }

        public static bool GetBoolean(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static DateTime GetDateTime(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? DateTime.MinValue : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        public static DateTime? GetOptDateTime(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? (DateTime?)null : Convert.ToDateTime(v, CultureInfo.InvariantCulture);
        }

        public static decimal GetDecimal(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? 0 : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        public static int GetInt32(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static long GetInt64(this IDataReader r, string column)
        {
            var v = Valeur(r, column);
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static object GetValue(this IDataReader r, string column)
        {
            return Valeur(r, column);
        }

        /// <summary>La première des colonnes dont la valeur n'est ni NULL ni vide, sinon null.</summary>
        public static string GetFirstNonEmpty(this IDataReader r, params string[] columns)
        {
            foreach (var c in columns)
            {
                var v = r.GetString(c);
                if (v != null && v != "")
                    return v;
            }
            return null;
        }
    }
}
