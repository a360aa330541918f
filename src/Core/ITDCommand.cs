using System.Data;
using Dapper;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A command over the provider's own command, with the provider's parameter collection.
    /// </summary>
    public interface ITDCommand : IDbCommand
    {
        new ITDParameterCollection Parameters { get; }
        IDbCommand DbCommand { get; }

        SqlMapper.IDynamicParameters GetDynamicParameters();
    }
}
