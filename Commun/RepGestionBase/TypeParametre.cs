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
            public TSupport Support;

            // Les textes sont lus sous leurs clés quand ils sont imprimés, pas quand le type est choisi : un bon cadeau
            // y trouve ceux que PrintBon met en place le temps de son impression.
            internal System.Func<string> LireTextDebut = () => "", LireTextFin = () => "";
            public string TextDebutTicket { get { return LireTextDebut(); } }
            public string TextFinTicket { get { return LireTextFin(); } }
        }
    }
}
