// A short host program: it creates its demo objects, then MSProvider, and runs a procedure by name, a
// select from a P_ procedure and two transactions through it.
using System.Data;
using System.Data.SqlClient;
using RaldaNo.EvtaRia.Core;
using RaldaNo.EvtaRia.MSSQL;

string connectionString = args.Length > 0 ? args[0]
    : Environment.GetEnvironmentVariable("BACKEND_CONNECTION") ?? "Server=127.0.0.1,14330;Database=demo;User ID=sa;Password=demo";

using (var connection = new SqlConnection(connectionString))
{
    connection.Open();
    foreach (string sql in new[]
    {
        "CREATE TABLE PRODUCTS (ID INT PRIMARY KEY, NAME NVARCHAR(50), PRICE DECIMAL(10,2))",
        "INSERT INTO PRODUCTS VALUES (1, 'tea', 2.50)",
        "INSERT INTO PRODUCTS VALUES (2, 'coffee', 3.20)",
        "INSERT INTO PRODUCTS VALUES (3, 'cocoa', 2.90)",
        "CREATE PROCEDURE P_PRICED @MAXPRICE DECIMAL(10,2), @FOUND INT OUTPUT, @RESULTCURSOR CURSOR VARYING OUTPUT AS BEGIN " +
        "SELECT @FOUND = COUNT(*) FROM PRODUCTS WHERE PRICE <= @MAXPRICE; SELECT ID, NAME, PRICE FROM PRODUCTS WHERE PRICE <= @MAXPRICE ORDER BY ID; END",
        "CREATE FUNCTION P_CHEAP (@MAXPRICE DECIMAL(10,2)) RETURNS TABLE AS RETURN (SELECT ID, NAME FROM PRODUCTS WHERE PRICE <= @MAXPRICE)"
    })
        new SqlCommand(sql, connection).ExecuteNonQuery();
}

var provider = new MSProvider("demo") { ConnectionString = connectionString };
Console.WriteLine("Objects loaded: " + string.Join(", ", CommonObjects.ServerObjects.Values.Select(o => $"{o.Name} ({o.Type})")));

using (IDbConnection connection = provider.CreateConnection(connectionString))
{
    connection.Open();
    var procedure = provider.CreateCommand("P_PRICED", "", connection);
    provider.FillParameters(procedure, "@MAXPRICE", 3m);
    procedure.Parameters.Add("@FOUND", DBType.integer).Direction = ParameterDirection.Output;
    procedure.ExecuteNonQuery();
    Console.WriteLine($"P_PRICED with @MAXPRICE 3: @FOUND = {provider.GetParameter(procedure, "FOUND").Value}");

    Console.WriteLine("SELECT NAME AS PRODUCT, PRICE FROM P_PRICED(3):");
    using (var reader = provider.CreateCommand("SELECT NAME AS PRODUCT, PRICE FROM P_PRICED(3)", connection).ExecuteReader())
        while (reader.Read())
            Console.WriteLine($"  {reader.GetName(1)} = {reader["PRODUCT"]}, PRICE = {reader["PRICE"]}");

    foreach (var (id, name, commit) in new[] { (4, "juice", true), (5, "water", false) })
    {
        using (var transaction = provider.BeginTransaction())
        {
            var insert = provider.CreateCommand("INSERT INTO PRODUCTS (ID, NAME, PRICE) VALUES (@ID, @NAME, @PRICE)", transaction);
            provider.FillParameters(insert, "@ID", id, "@NAME", name, "@PRICE", 1.5m);
            insert.ExecuteNonQuery();
            if (commit) transaction.Commit(); else transaction.Rollback();
        }
        Console.WriteLine($"{name} inserted, then {(commit ? "committed" : "rolled back")}: " +
                          $"{provider.CreateCommand("SELECT COUNT(*) FROM PRODUCTS", connection).ExecuteScalar()} products");
    }
}
