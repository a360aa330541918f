using RaldaNo.EvtaRia.Core;
using System.Data.SqlClient;

namespace RaldaNo.EvtaRia.MSSQL
{
  /// <summary>
  /// Every setting not listed below as a field is kept in the SqlConnectionStringBuilder, so only
  /// those settings and Port reach the connection string.
  /// </summary>
  public class MSConnectionStringBuilder : IDBConnectionStringBuilder
  {
    private readonly SqlConnectionStringBuilder m_MsSb;

    public int DefaultPort
    {
      // SQL Server's port; a Port left 0 connects here.
      get { return 1433; }
    }

    public DBServerType ServerType { get; set;}
    public string DatabaseID { get; set; }
    public string Database
    {
      get { return m_MsSb.InitialCatalog; }
      set { m_MsSb.InitialCatalog = value; }
    }

    public string DataSource
    {
      get { return m_MsSb.DataSource; }
      set { m_MsSb.DataSource = value; }
    }

    /// <summary>
    /// Role, pool increments, lifetime, dialect and charset are stored only here and never reach
    /// GetConnectionString; a Port that is set goes into the data source as "host,port".
    /// </summary>
    public int Port { get; set; }

    public string Role { get; set; }

    public string UserID
    {
      get { return m_MsSb.UserID; }
      set { m_MsSb.UserID = value; }
    }

    public string Password
    {
      get { return m_MsSb.Password; }
      set { m_MsSb.Password = value; }
    }

    public bool Pooling
    {
      get { return m_MsSb.Pooling; }
      set { m_MsSb.Pooling = value; }
    }

    public int MinPoolSize
    {
      get { return m_MsSb.MinPoolSize; }
      set { m_MsSb.MinPoolSize = value; }
    }

    public int MaxPoolSize
    {
      get { return m_MsSb.MaxPoolSize; }
      set { m_MsSb.MaxPoolSize = value; }
    }

    public int IncrPoolSize { get; set; }
    public int DecrPoolSize { get; set; }

    public int ConnectionLifetime { get; set; }

    public int ConnectionTimeOut
    {
      get { return m_MsSb.ConnectTimeout; }
      set { m_MsSb.ConnectTimeout = value; }
    }

    public int Dialect { get; set; }
    public string Charset { get; set; }

    public MSConnectionStringBuilder()
    {
      // Pool capped at 20 connections; MARS lets one connection keep several open readers.
      m_MsSb = new SqlConnectionStringBuilder { MaxPoolSize = 20, MultipleActiveResultSets = true };
    }

    public string GetConnectionString()
    {
      return Port == 0 ? m_MsSb.ConnectionString
        : new SqlConnectionStringBuilder(m_MsSb.ConnectionString) { DataSource = DataSource + "," + Port }.ConnectionString;
    }

    public override string ToString()
    {
      return GetConnectionString();
    }
  }
}
