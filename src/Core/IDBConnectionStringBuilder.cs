namespace RaldaNo.EvtaRia.Core
{
    /// <summary>
    /// The settings a provider's connection string is built from.
    /// </summary>
    public interface IDBConnectionStringBuilder
    {
        int DefaultPort { get; }
        DBServerType ServerType { get; set; }
        string DatabaseID { get; set; }
        string Database { get; set; }
        string DataSource { get; set; }
        int Port { get; set; }
        string Role { get; set; }
        string UserID { get; set; }
        string Password { get; set; }
        bool Pooling { get; set; }
        int MinPoolSize { get; set; }
        int MaxPoolSize { get; set; }
        int IncrPoolSize { get; set; }
        int DecrPoolSize { get; set; }
        int ConnectionLifetime { get; set; }
        int ConnectionTimeOut { get; set; }
        int Dialect { get; set; }
        string Charset { get; set; }

        string GetConnectionString();
    }
}
