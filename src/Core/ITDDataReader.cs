using System.Collections.Generic;
using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    public interface ITDDataReader : IDataReader
    {
    }

    /// <summary>
    /// A reader that knows the aliases of the select list it reads.
    /// </summary>
    public interface ITDAliasReader
    {
        List<TDAlias> Aliases { get; }

        void SetSelectString(string value);
    }
}
