using System;
using System.Globalization;
using System.Reflection;
using RepGestionBase;
using Xunit.Sdk;

[assembly: Tests.CultureDuProgramme]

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

    /// <summary>Chaque test tourne dans la culture que se donne le programme (LoadPack.CurrentCulture), comme l'exemple à son départ.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class CultureDuProgrammeAttribute : BeforeAfterTestAttribute
    {
        public override void Before(MethodInfo methodUnderTest)
        {
            CultureInfo.DefaultThreadCurrentCulture = LoadResources.LoadPack.CurrentCulture;
        }
    }
}
