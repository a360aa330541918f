using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    public interface ITDDataAdapter : IDbDataAdapter
    {
        DataTable FillDataTable(DataTable table);
    }
}
