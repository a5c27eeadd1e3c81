using RepGestionBase;

namespace logger
{
    /// <summary>
    /// Journal d'audit fiscal : chaque événement devient une ligne de la table journal_audit.
    /// </summary>
    public class NF525
    {
        private readonly ContexteMetier _Ctx;

        public NF525(ContexteMetier ctx)
        {
            _Ctx = ctx;
        }

        /// <summary>Événement 140 : importation de données (commande reçue d'un site web...).</summary>
        public void Audit140_ImportationDonnees(string tag, string detail)
        {
            _Ctx.SqlExecute("INSERT INTO journal_audit (code, tag, detail) VALUES (140, @p0, @p1)", tag, detail);
        }
    }
}
