using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// The parameters of an ITDCommand; each Add wraps a new provider parameter.
    /// </summary>
    public interface ITDParameterCollection
    {
        IDataParameter this[string parameterName] { get; }

        void Clear();
        ITDDataParameter Add(string parameterName, DBType dbType);
        ITDDataParameter Add(string parameterName, object value);
        ITDDataParameter Add(string parameterName, DBType dbType, object value);
        ITDDataParameter Add(string parameterName, DBType dbType, int size);
        ITDDataParameter Add(string parameterName, DBType dbType, int size, string sourceColumn);
        ITDDataParameter Add(string parameterName, DBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value);
        void Add(ITDCommand cmd);
    }
}
