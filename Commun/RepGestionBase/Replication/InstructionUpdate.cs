namespace RepGestionBase.Replication
{
    /// <summary>Mise à jour de champs d'une ligne, repérée par la valeur de sa clé no_&lt;table&gt;.</summary>
    public class InstructionUpdate
    {
        public string Table { get; private set; }
        public Field[] Fields { get; private set; }
        public string Key { get; private set; }
        /// <summary>Ne pas renvoyer l'instruction vers la base d'origine.</summary>
        public bool DNRAM;

        public InstructionUpdate(string table, Field[] fields, string key)
        {
            Table = table;
            Fields = fields;
            Key = key;
        }
    }
}
