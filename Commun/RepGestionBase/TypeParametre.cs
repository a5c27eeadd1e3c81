namespace RepGestionBase
{
    public class TypeParametre
    {
        /// <summary>Comment imprimer un type de bon.</summary>
        public class OptionsBon
        {
            /// <summary>Ticket : une seule impression ; EditionMultiple : chaque impression est comptée.</summary>
            public enum TSupport
            {
                Ticket,
                EditionMultiple
            }

            public string Titre = "";
            public string TextDebutTicket = "";
            public string TextFinTicket = "";
            public TSupport Support;
        }
    }
}
