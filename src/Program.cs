/*
 * Runs a SQL script against SQL Server and writes the first result set as CSV, either to a file or
 * to standard output. Main parses the arguments into Options and hands them to MyMain. MyMain
 * opens the connection and gets the script text from GetSqlScripts. It then writes a header record
 * of column names, followed by one record per row.
 */
using CommandLine;
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;

namespace SqlQuery
{
    class Program
    {
        static void Main(string[] args)
        {
            Parser.Default.ParseArguments<Options>(args)
                .WithNotParsed(errors =>
                {
                    foreach (var error in errors)
                    {
                        Console.Error.WriteLine(error);
                    }
                    // Any parse error, including a missing required -c, prints the errors and ends
                    // the process with exit code 1.
                    Environment.Exit(1);
                })
                .WithParsed(option =>
                    MyMain(option));
        }

        private static void MyMain(Options option)
        {
            using (var conn = new SqlConnection(option.ConnectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = GetSqlScripts(option);
                    cmd.CommandTimeout = option.CommandTimeout;
                    // Only the first result set is written, because NextResult is never called.
                    var reader = cmd.ExecuteReader();
                    // If the query returns no rows, nothing is written: no header is output and no
                    // output file is created.
                    if (reader.HasRows)
                    {
                        // Column names are collected before the writer opens so that they can be
                        // emitted as the first CSV record.
                        var heads = new List<string>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            heads.Add(reader.GetName(i));
                        }
                        // Without -o, the CSV goes to standard output.
                        using (var writer = option.OutputFilename == null ? Console.Out : new StreamWriter(option.OutputFilename))
                        using (var csv = new CsvWriter(writer))
                        {
                            if (!option.NoHeader)
                            {
                                foreach (var f in heads)
                                {
                                    csv.WriteField(f);
                                }
                                csv.NextRecord();
                            }
                            while (reader.Read())
                            {
                                for (var i = 0; i < reader.FieldCount; i++)
                                {
                                    // A database NULL is written as NullText, which is "NULL"
                                    // unless -n is given. This keeps it distinct from an empty
                                    // string value, which is written as an empty field.
                                    if (reader.IsDBNull(i))
                                    {
                                        csv.WriteField(option.NullText);
                                    }
                                    else
                                    {
                                        csv.WriteField(reader.GetValue(i));
                                    }                                  
                                }
                                csv.NextRecord();
                            }
                        }
                    }
                }
            }
        }

        private static string GetSqlScripts(Options option)
        {
            // The input file takes precedence, so when both -i and positional SQL are given, the
            // positional text is ignored.
            if (!string.IsNullOrEmpty(option.InputFilename))
            {
                return File.ReadAllText(option.InputFilename);
            }
            else if (!string.IsNullOrEmpty(option.SqlSource))
            {
                return option.SqlSource;
            }

            // Reached when neither -i nor positional SQL text was supplied.
            throw new ApplicationException("Cannot get sql script to execute");
        }

        internal class Options
        {
            [Option('c', "conn", Required = true, HelpText = "connection string")]
            public string ConnectionString { get; set; }

            [Option('o', "output")]
            public string OutputFilename { get; set; }

            [Option('i', "input")]
            public string InputFilename { get; set; }

            [Option('n', "nulltext", Default = "NULL")]
            public string NullText { get; set; }

            /// <summary>
            /// Passed to SqlCommand.CommandTimeout, so the value is in seconds.
            /// </summary>
            [Option('t', "timeout", Default = 120, HelpText = "command timeout")]
            public int CommandTimeout { get; set; }

            [Option('x', "noheader", Default = false)]
            public bool NoHeader { get; set; }

            [Value(10)]
            public string SqlSource { get; set; }
        }
    }
}
