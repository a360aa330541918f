using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// Base of the provider parameter collections, over the command's own parameter collection.
    /// </summary>
    public abstract class TDParameterCollectionA : ITDParameterCollection
    {
        public IDataParameterCollection ParameterCollection { get; private set; }

        protected TDParameterCollectionA(IDataParameterCollection dataParameterCollection)
        {
            ParameterCollection = dataParameterCollection;
        }

        public IDataParameter this[string parameterName]
        {
            get { return (IDataParameter)ParameterCollection[parameterName]; }
        }

        public void Clear()
        {
            ParameterCollection.Clear();
        }

        public abstract ITDDataParameter Add(string parameterName, DBType dbType);
        public abstract ITDDataParameter Add(string parameterName, object value);
        public abstract ITDDataParameter Add(string parameterName, DBType dbType, object value);
        public abstract ITDDataParameter Add(string parameterName, DBType dbType, int size);
        public abstract ITDDataParameter Add(string parameterName, DBType dbType, int size, string sourceColumn);
        public abstract ITDDataParameter Add(string parameterName, DBType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value);
        public abstract void Add(ITDCommand cmd);

        /// <summary>
        /// Puts the wrapped provider parameter into the collection and returns the wrapper.
        /// </summary>
        protected virtual ITDDataParameter Add(ITDDataParameter evtaRiaParameter)
        {
            ParameterCollection.Add(evtaRiaParameter.DataParameter);
            return evtaRiaParameter;
        }
    }
}
