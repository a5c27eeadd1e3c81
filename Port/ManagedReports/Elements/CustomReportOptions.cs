using System.Collections.Generic;

namespace ManagedReports.Elements
{
    /// <summary>Les options d'un état : valeurs nommées (int, long, decimal, bool, string, string[]) pour ses requêtes et ses lignes.</summary>
    public class CustomReportOptions
    {
        internal readonly Dictionary<string, object> Valeurs = new Dictionary<string, object>();

        public void Set(string key, object value)
        {
            Valeurs[key] = value;
        }
    }
}
