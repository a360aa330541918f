/*
 * Caches one procedure, function or view with its parameters in declaration order, and rewrites
 * caller SQL against it. For a procedure, GetSqlCommand turns NAME(args) into an EXEC that passes
 * arguments by position and declares each output. For a table-valued function with no inputs, it
 * adds missing parentheses. Both paths record the SELECT list in SelectFields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaNo.EvtaRia.MSSQL
{
  public class MSServerObject
  {
    #region Attributes & Properties

    public int ObjectId { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string SelectFields { get; set; }

    private List<ServerObjectParameter> m_Parameters = new List<ServerObjectParameter>();
    public List<ServerObjectParameter> Parameters
    {
      get => m_Parameters;
      // A null assignment becomes an empty list, so Parameters is never null.
      set => m_Parameters = value ?? new List<ServerObjectParameter>();
    }

    #endregion

    public MSServerObject()
    {
      SelectFields = Type = Name = string.Empty;
    }

    /// <summary>
    /// Returns the text between SELECT and the last " FROM", since the group is greedy, or "" when
    /// the input does not start with SELECT; "SELECT a, b FROM t" gives "a, b".
    /// </summary>
    public static string GetSelectString(string inputSql)
    {
      return !inputSql.ToUpper().StartsWith("SELECT")
        ? ""
        : Utils.GetRegexResult(inputSql, @"(?i)SELECT (.+) FROM", 1);
    }

    public string GetSqlCommand(string inputSql)
    {
      switch (Type)
      {
        case "P":
        {
          var sql = new StringBuilder();
          sql.Append("EXEC ");
          sql.Append(Name);
          // Input that already contains "EXEC NAME", in any case, is returned unchanged.
          if (inputSql.ToUpper().Contains(sql.ToString()))
            return inputSql;

          // Captures the argument text after the name's parenthesis, so "MYPROC(5, 'a')" gives "5,
          // 'a'". A list that trims to empty counts as zero arguments, and any other count
          // mismatch with the inputs throws.
          var inputParams = Utils.GetRegexResult(inputSql, $@"(?i){Name}(.?){{1,}}\(([^\)]+)", 2);
          var inputParamsSplit = inputParams.Split(',');

          int iCount = 0;
          foreach (var row in Parameters)
            if (!row.IsOutput)
              iCount++;

          // An empty argument list gives no inputs.
          if (iCount != (inputParamsSplit[0].Trim() == string.Empty ? 0 : inputParamsSplit.Length))
            throw new Exception($"Parameters count for {Name} is wrong.");

          // Arguments are matched to the input parameters in their cached order.
          int input = 0;
          // With input @A and output @B of type INT, "MYPROC(5)" becomes "DECLARE @B INT;", then a
          // newline, then "EXEC MYPROC 5, @B OUTPUT"; each DECLARE is inserted at the front.
          for (int i = 0; i < Parameters.Count; i++)
          {
            sql.Append(" ");
            var param = Parameters[i];
            if (param.IsOutput)
            {
              sql.Append(param.Name);
              sql.Append(" OUTPUT");

              // Every output is declared, so the EXEC batch runs on its own.
              sql.Insert(0, $"DECLARE {param.Name} {(param.IsCursor ? "CURSOR" : param.Type)};\n");
            }
            else sql.Append(inputParamsSplit[input++]);

            if (i < Parameters.Count - 1)
              sql.Append(",");
          }

          if (inputSql.ToUpper().StartsWith("SELECT"))
            SelectFields = Utils.GetRegexResult(inputSql, @"(?i)SELECT (.+) FROM", 1);

          return sql.ToString();
        }
        case "IF":
        case "TF":
          {
            if (inputSql.ToUpper().StartsWith("SELECT"))
              SelectFields = Utils.GetRegexResult(inputSql, @"(?i)SELECT (.+) FROM", 1);

            int iCount = 0;
            foreach (var row in Parameters)
              if (!row.IsOutput)
                iCount++;

            // A function with no inputs that is named without "()" gets them added at every
            // case-insensitive occurrence, so "SELECT * FROM MYFN" becomes "SELECT * FROM MYFN()".
            // Other types pass through unchanged.
            if (iCount == 0 && !inputSql.ToUpper().Contains($"{Name}()"))
              return Regex.Replace(inputSql, $@"(?i){Name}", $"{Name}()");

            return inputSql;
          }
      }

      return inputSql;
    }

    public int InputParametersCount
    {
      get
      {
        int iCount = 0;
        foreach (var row in Parameters)
          if (!row.IsOutput)
            iCount++;
        return iCount;
      }
    }
    public IEnumerable<ServerObjectParameter> InputParameters
    {
      get
      {
        for (int i = 0; i < Parameters.Count; i++)
        {
          var row = Parameters[i];
          if (row.IsOutput)
            continue;
          yield return row;
        }
      }
    }
  }
}
