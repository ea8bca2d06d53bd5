// Part of the SQL Server stand-in: turns the T-SQL that the toner task processor, its schema and
// its example data use into SQLite's dialect, by general rules on the tokens of each statement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    static class SqlTranslator
    {
        static readonly Regex Token = new Regex(@"'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|[A-Za-z_@#][\w@#$]*|\d+(?:\.\d+)?(?:[eE][-+]?\d+)?|[<>!]=|<>|\S");
        static readonly string[] StatementStarts = { "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE" };


        /// <summary>
        /// Splits a batch into statements, at semicolons and where a statement keyword starts
        /// outside brackets, and rewrites each one.
        /// </summary>
        public static List<string> Translate(string sBatch)
        {
            List<string> statements = new List<string>();
            List<string> tokens = new List<string>();
            int iDepth = 0;
            foreach (Match match in Token.Matches(sBatch))
            {
                string sToken = match.Value;
                iDepth += sToken == "(" ? 1 : sToken == ")" ? -1 : 0;
                if (sToken.StartsWith("--"))
                {
                    continue;
                }
                if (sToken == ";" || (iDepth == 0 && tokens.Count > 0 && StatementStarts.Contains(sToken.ToUpperInvariant())))
                {
                    if (tokens.Count > 0)
                    {
                        statements.Add(Rewrite(tokens));
                    }
                    tokens = new List<string>();
                }
                if (sToken != ";")
                {
                    tokens.Add(sToken);
                }
            }
            if (tokens.Count > 0)
            {
                statements.Add(Rewrite(tokens));
            }
            return statements;
        }


        static string Rewrite(List<string> t)
        {
            // UPDATE t SET ... FROM t: the FROM names the updated table again, so it goes.
            int iFrom = IndexAtDepthZero(t, "FROM");
            if (t[0].ToUpperInvariant() == "UPDATE" && iFrom > 0 && iFrom + 1 < t.Count && SameName(t[iFrom + 1], t[1]))
            {
                t.RemoveRange(iFrom, 2);
            }

            for (int i = 0; i < t.Count; i++)
            {
                string sWord = t[i].ToUpperInvariant();
                bool bCall = i + 1 < t.Count && t[i + 1] == "(";
                if (sWord == "@@IDENTITY")
                {
                    t[i] = "last_insert_rowid()";
                }
                else if (sWord == "GETDATE" && bCall)
                {
                    // The result is SQLite text in local time, so it reaches the client as a
                    // string and not as a datetime value, as SQL Server would send it.
                    t[i] = "datetime('now','localtime')";
                    t.RemoveRange(i + 1, 2);
                }
                else if (sWord == "CAST" && bCall)
                {
                    // CAST(x AS date) keeps the date part.
                    int iClose = Closing(t, i + 1);
                    if (t[iClose - 1].ToUpperInvariant() == "DATE" && t[iClose - 2].ToUpperInvariant() == "AS")
                    {
                        t[i] = "date";
                        t.RemoveRange(iClose - 2, 2);
                    }
                }
                else if (sWord == "RIGHT" && bCall)
                {
                    // RIGHT(s, n) is substr(s, -(n)).
                    int iClose = Closing(t, i + 1);
                    int iComma = iClose;
                    for (int iDepth = 0, j = i + 1; j < iClose; j++)
                    {
                        iDepth += t[j] == "(" ? 1 : t[j] == ")" ? -1 : 0;
                        iComma = iDepth == 1 && t[j] == "," ? j : iComma;
                    }
                    t[i] = "substr";
                    t.Insert(iClose, ")");
                    t.Insert(iComma + 1, "-(");
                }
                else if (sWord == "+" && (t[i - 1].StartsWith("'") || t[i + 1].StartsWith("'")))
                {
                    // Only a + next to a quoted literal becomes ||. SQL Server also concatenates
                    // two string columns with +, but here that + stays and SQLite adds them as
                    // numbers.
                    t[i] = "||";
                }
                else if (sWord == "IDENTITY" && bCall)
                {
                    // int IDENTITY(1,1) PRIMARY KEY: an INTEGER PRIMARY KEY numbers itself.
                    t[i - 1] = "INTEGER";
                    // The seed and step inside IDENTITY(...) are dropped, so values other than 1
                    // are not kept; SQLite gives a new row one more than the largest key.
                    t.RemoveRange(i, Closing(t, i + 1) - i + 1);
                }
            }
            return String.Join(" ", t);
        }


        static int Closing(List<string> t, int iOpen)
        {
            for (int iDepth = 0, i = iOpen; i < t.Count; i++)
            {
                iDepth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (iDepth == 0)
                {
                    return i;
                }
            }
            throw new InvalidOperationException("Unbalanced brackets.");
        }


        static int IndexAtDepthZero(List<string> t, string sWord)
        {
            for (int iDepth = 0, i = 0; i < t.Count; i++)
            {
                iDepth += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (iDepth == 0 && t[i].ToUpperInvariant() == sWord)
                {
                    return i;
                }
            }
            return -1;
        }


        static bool SameName(string sA, string sB)
        {
            return String.Equals(sA.Trim('[', ']'), sB.Trim('[', ']'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
