using Newtonsoft.Json;

namespace TemplateObjet
{
    /// <summary>
    /// Lecture et écriture JSON d'un objet ; les clés sont les noms des champs publics.
    /// Un texte vide donne default(T), un JSON invalide lève une exception.
    /// </summary>
    public static class SerializableJSON<T>
    {
        private static readonly JsonSerializerSettings _Reglages = new JsonSerializerSettings() { DateParseHandling = DateParseHandling.None };

        public static T LoadFromJSON(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            return JsonConvert.DeserializeObject<T>(json, _Reglages);
        }

        public static string ToJSON(T value)
        {
            return JsonConvert.SerializeObject(value, _Reglages);
        }
    }
}
