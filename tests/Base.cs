using System;
using RepGestionBase;

namespace Tests
{
    /// <summary>Le contexte ouvert sur la base de test que prépare test.sh (GESTION_TEST_DB).</summary>
    public static class Base
    {
        public static ContexteMetier Contexte()
        {
            var cs = Environment.GetEnvironmentVariable("GESTION_TEST_DB");
            if (string.IsNullOrEmpty(cs))
                throw new InvalidOperationException("GESTION_TEST_DB n'est pas défini : lancer ./test.sh");
            return new ContexteMetier(cs);
        }
    }
}
