using RaldaNo.EvtaRia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaNo.EvtaRia.MSSQL.Tests
{
    public class RulesTests
    {
        [Fact]
        public void AliasesSplitFieldsFromTheirNames()
        {
            var aliases = TDAlias.GetAliasesList("ID AS X, NAME N, PRICE");

            Assert.Equal(new[] { "ID/X", "NAME/N", "PRICE/PRICE" }, aliases.ConvertAll(a => a.Field + "/" + a.Alias));
        }
    }
}
