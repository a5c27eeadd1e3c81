using System.Linq;
using Xunit;

namespace Tests
{
    public class HarnessTest
    {
        [Fact]
        public void LaBaseDeTestALeSchema()
        {
            var ctx = Base.Contexte();
            Assert.Equal("0", ctx.SqlQueryListString("SELECT COUNT(*) FROM si_site").Single());
        }
    }
}
