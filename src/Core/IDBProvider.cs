using System.Data;

namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// A database provider: connections, transactions, commands, adapters and parameters of one
    /// kind of server.
    /// </summary>
    public interface IDBProvider
    {
        string Name { get; }
        string SchemaTableNameField { get; }
        string SchemaColumnNameField { get; }
        string SchemaColumnDataTypeField { get; }
        string SchemaColumnSizeField { get; }
        string SchemaIsNullableField { get; }
        string SchemaNumericPrecisionField { get; }
        string SchemaNumericScaleField { get; }
        string HandledExceptions { get; set; }
        int CommandTimeout { get; set; }
        string ConnectionString { get; set; }
        IDBConnectionStringBuilder ConnectionStringBuilder { get; }
        bool UseServerObjects { get; set; }

        IDbConnection CreateConnection();
        IDbConnection CreateConnection(string connectionString);

        ITDTransaction BeginTransaction();
        ITDTransaction BeginTransaction(int connectionTimeout);
        ITDTransaction BeginTransaction(TransactionType transactionType);
        ITDTransaction BeginTransaction(TransactionType transactionType, int connectionTimeout);
        ITDTransaction BeginTransaction(TransactionType transactionType, string userName, string password, string role = null, bool pooling = false);

        ITDCommand CreateCommand(string cmdText);
        ITDCommand CreateCommand(string cmdText, IDbConnection connection);
        ITDCommand CreateCommand(string cmdText, IDbConnection connection, IDbTransaction transaction);
        ITDCommand CreateCommand(string cmdText, ITDTransaction transaction);
        ITDCommand CreateCommand(string dbObjectName, string dbOutputFields);
        ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection);
        ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection, IDbTransaction transaction);
        ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, ITDTransaction transaction);
        void FillParameters(ITDCommand command, params object[] parameters);

        ITDDataAdapter CreateDataAdapter();
        ITDDataAdapter CreateDataAdapter(ITDCommand command);
        ITDDataAdapter CreateDataAdapter(string cmdText, IDbConnection connection);
        ITDDataAdapter CreateDataAdapter(string cmdText, string connectionString);
        DataTable FillDataTable(string tableName, ITDCommand command);
        void FillDataTable(DataTable table, ITDCommand cmd);

        DataTable GetSchema(string collectionName);
        DataTable GetSchema(string collectionName, string[] restrictions);

        ITDDataParameter CreateParameter(string name, DBType type);
        ITDDataParameter CreateParameter(string name, DBType type, int size);
        ITDDataParameter CreateParameterWithValue(string name, object value);
        ITDDataParameter CreateParameterWithValue(string name, DBType type, object value);
        ITDDataParameter CreateParameterWithValue(string name, DBType type, int size, object value);
        object PrepareParameterValue(object value);
        IDataParameter GetParameter(ITDCommand command, string name);

        void ChangeUserPassword(string userId, string password);
    }
}
