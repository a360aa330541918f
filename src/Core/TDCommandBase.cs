using System.Data;
using Dapper;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// Base of the provider commands: holds the provider's own command and passes the plain
    /// IDbCommand members to it; the text goes through SetCommandText, so it is rewritten on the way.
    /// </summary>
    public abstract class TDCommandBase : ITDCommand
    {
        protected bool m_IsPrepared;

        public IDbCommand DbCommand { get; protected set; }

        /// <summary>
        /// Name of the server object the command is built for; null on a plain SQL command.
        /// </summary>
        public string DBObjectName { get; protected set; }

        public string DBObjectOutputFields { get; set; }

        public string CommandText
        {
            get { return DbCommand.CommandText; }
            set { SetCommandText(value); }
        }

        public int CommandTimeout
        {
            get { return DbCommand.CommandTimeout; }
            set { DbCommand.CommandTimeout = value; }
        }

        public CommandType CommandType
        {
            get { return DbCommand.CommandType; }
            set { DbCommand.CommandType = value; }
        }

        public IDbConnection Connection
        {
            get { return DbCommand.Connection; }
            set { DbCommand.Connection = value; }
        }

        public IDbTransaction Transaction
        {
            get { return DbCommand.Transaction; }
            set { DbCommand.Transaction = value; }
        }

        public UpdateRowSource UpdatedRowSource
        {
            get { return DbCommand.UpdatedRowSource; }
            set { DbCommand.UpdatedRowSource = value; }
        }

        public ITDParameterCollection Parameters
        {
            get { return GetTDParameters(); }
        }

        IDataParameterCollection IDbCommand.Parameters
        {
            get { return GetDataParameters(); }
        }

        public void Cancel()
        {
            DbCommand.Cancel();
        }

        public abstract void Dispose();
        public abstract void Prepare();
        public abstract void PrepareQuery(TDCommandType commandType);
        public abstract void SetCommandText(string sql);
        public abstract IDbDataParameter CreateParameter();
        public abstract SqlMapper.IDynamicParameters GetDynamicParameters();
        public abstract int ExecuteNonQuery();
        public abstract IDataReader ExecuteReader();
        public abstract IDataReader ExecuteReader(CommandBehavior behavior);
        public abstract object ExecuteScalar();

        protected abstract ITDParameterCollection GetTDParameters();
        protected abstract IDataParameterCollection GetDataParameters();
    }
}
