/*
 * Starts a StandInServer and creates the tables, view, procedures and functions from Setup on it.
 * Only after that does it build an MSProvider, whose ConnectionString setter loads those objects.
 * Tests reach the server through Open or Execute, and Dispose stops the server when xUnit releases
 * the fixture.
 */
using System;
using System.Data.SqlClient;
using SqlServerStandIn;

namespace RaldaNo.EvtaRia.MSSQL.Tests
{
    /// <summary>
    /// A fresh SQL Server stand-in for one test class, holding the objects a host's database would
    /// have, and a provider whose ConnectionString (set directly) loaded them.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Statements run in order, so tables come before the view and routines that read them. Row
        /// 3 leaves DATETIME, RANK and CODE NULL for the conversion tests. P_RANGE puts its output
        /// first so that argument placement can be checked.
        /// </summary>
        private static readonly string[] Setup =
        {
            "CREATE TABLE ITEMS (ID INT PRIMARY KEY, NAME NVARCHAR(50), PRICE DECIMAL(10,2), [DATETIME] DATETIME, ACTIVE BIT, RANK INT, CODE NVARCHAR(5))",
            "INSERT INTO ITEMS VALUES (1, 'apple', 1.50, '2024-01-02 03:04:05', 1, 1, 'A')",
            "INSERT INTO ITEMS VALUES (2, 'pear', 2.25, '2024-02-03 04:05:06', 0, 2, 'B')",
            "INSERT INTO ITEMS VALUES (3, 'plum', 3.00, NULL, 1, NULL, NULL)",
            "CREATE TABLE NOTES (ID INT, NOTE VARCHAR(50), WRITTEN DATETIME, AMOUNT MONEY)",
            "CREATE VIEW V_ITEMS AS SELECT ID, NAME FROM ITEMS",
            "CREATE PROCEDURE P_ITEMS @MINID INT, @TOTAL INT OUTPUT, @RESULTCURSOR CURSOR VARYING OUTPUT AS BEGIN " +
            "SELECT @TOTAL = COUNT(*) FROM ITEMS WHERE ID >= @MINID; SELECT ID, NAME, PRICE FROM ITEMS WHERE ID >= @MINID ORDER BY ID; END",
            "CREATE PROCEDURE P_RANGE @FOUND INT OUTPUT, @MINID INT, @MAXID INT AS BEGIN " +
            "SELECT @FOUND = COUNT(*) FROM ITEMS WHERE ID BETWEEN @MINID AND @MAXID; SELECT ID, NAME FROM ITEMS WHERE ID BETWEEN @MINID AND @MAXID ORDER BY ID; END",
            "CREATE FUNCTION P_TF (@MINID INT) RETURNS TABLE AS RETURN (SELECT ID, NAME FROM ITEMS WHERE ID >= @MINID)",
            "CREATE FUNCTION P_ALL () RETURNS TABLE AS RETURN (SELECT ID, NAME FROM ITEMS)",
            "CREATE FUNCTION P_DOUBLE (@A INT) RETURNS INT AS BEGIN RETURN @A * 2; END"
        };

        public StandInServer Server { get; } = StandInServer.Start(0);
        public MSProvider Provider { get; }

        public string ConnectionString
        {
            // Host and port are joined with a comma, as SqlClient expects, and the port is read
            // from Server each time.
            get { return $"Data Source=127.0.0.1,{Server.Port};Initial Catalog=tests;User ID=sa;Password=sa"; }
        }

        public StandInFixture()
        {
            foreach (string sql in Setup)
                Execute(sql);
            // This must follow Setup, since setting ConnectionString is when the provider loads
            // the server's objects.
            Provider = new MSProvider("tests") { ConnectionString = ConnectionString };
        }

        /// <summary>
        /// Runs one statement on its own connection and returns the first column of the first row,
        /// or null when there is none.
        /// </summary>
        public object Execute(string sql)
        {
            using (var connection = Open())
                return new SqlCommand(sql, connection).ExecuteScalar();
        }

        /// <summary>
        /// Returns an opened connection that the caller must dispose.
        /// </summary>
        public SqlConnection Open()
        {
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
