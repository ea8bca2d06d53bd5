/*
 * Reads one command-line argument holding four values separated by "|||" (login, log folder, CSV
 * path, connection string), loads the CSV into a DataTable of string columns and passes it, with
 * the login and connection string, to TaskProcessor.processTasks. The static log folder and
 * timestamped file name are shared by WriteToFile and LogInsufficientStock, which the processing
 * code calls for all its logging, so sLogPath must be set before the first log call.
 * Console.ReadLine keeps the console open after processing or after an error message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;

namespace MS_AutomateTask
{
    class Program
    {
        /// <summary>
        /// When true, the TaskProcessor methods write each SQL statement to the log before running
        /// it.
        /// </summary>
        public static bool bDEBUG = false;
        /// <summary>
        /// Empty until Main assigns it from the second argument value; both log methods build their
        /// paths from it.
        /// </summary>
        public static string sLogPath = "";
        /// <summary>
        /// Computed once when the class is first used, so every log line in a run goes to the same
        /// file; the time part uses underscores because Windows file names cannot hold colons.
        /// </summary>
        public static string sFileName = String.Format("MS_TonerTaskProcessor_{0}.txt", DateTime.Now.ToString("yyyy-MM-dd_HH_mm_ss"));       


        public Program()
        {

        }


        /// <summary>
        /// With no arguments nothing happens and the program ends at once.
        /// </summary>
        static void Main(string[] args)
        {
            Console.BackgroundColor = ConsoleColor.White;
            Console.ForegroundColor = ConsoleColor.DarkBlue;
            Console.Clear();

            //check for parameters being passed in via the command line
            if (args.Length != 0) // yes, so proceed to create Tasks
            {
                string[] seperator = { "|||" };
                // StringSplitOptions.None keeps empty pieces, so positions stay fixed:
                // "user|||C:\logs|||data.csv|||conn" gives param[0]="user", param[1]="C:\logs",
                // param[2]="data.csv", param[3]="conn"; fewer than four pieces throws
                // IndexOutOfRangeException before any logging.
                string[] param = args[0].Split(seperator, StringSplitOptions.None);
                string sLogin = param[0];
                sLogPath = param[1];
                string sFilePath = param[2];
                string conn = param[3];

                Assembly asm = Assembly.GetExecutingAssembly();
                AssemblyName asmName = asm.GetName();
                // processTasks writes this title, with the assembly version, as the first log
                // line.
                Console.Title = String.Format("Miracle Service Toner Task Processor {0}", asmName.Version.ToString());


                DataTable dt = new DataTable();


                // Only the log folder and data path are checked; an empty login or connection
                // string is passed on as is.
                if (!string.IsNullOrEmpty(sLogPath) && !string.IsNullOrEmpty(sFilePath)) // do we have all the require parameters?
                {
                    dt = ParseTextFileCSV(sFilePath);
                    TaskProcessor.processTasks(conn, sLogin, dt);
                    
                    Console.ReadLine();
                }
                else //inform the user and exit
                {
                    Console.WriteLine("The logging path or data path is not specified.  Unable to continue.");
                    Console.ReadLine();                    
                }

            }

        }



        /// <summary>
        /// Appends one line to sLogPath\sFileName, creating the folder when needed; the writer is
        /// opened and closed on each call, so every line is on disk when the call returns. Any
        /// failure is rethrown as a plain Exception carrying only the method name and the original
        /// message.
        /// </summary>
        public static void WriteToFile(String lineText)
        {
            try
            {                
                String sFilePath = "";
                
                try
                {
                    if (!Directory.Exists(sLogPath))
                    {
                        Directory.CreateDirectory(sLogPath);
                    }

                    sFilePath = String.Format("{0}\\{1}", sLogPath, sFileName);
                }
                catch
                {
                    // If the folder check or creation fails, the same path is still built and the
                    // StreamWriter open reports the real error.
                    sFilePath = String.Format("{0}\\{1}", sLogPath, sFileName);
                }
                
                TextWriter tw = new StreamWriter(sFilePath, true);
                tw.WriteLine(lineText);
                tw.Close();
            }
            catch (Exception ex)
            {
                throw new Exception
                  (
                  "MS_AutomateTask.WriteToFile(): " + ex.Message
                  );
            }
        }


        /// <summary>
        /// Works like WriteToFile but writes to a separate file whose name starts with
        /// "InsufficientStock_"; processTasks adds one "serial,description,item" line for each row
        /// skipped for lack of stock.
        /// </summary>
        public static void LogInsufficientStock(String lineText)
        {
            try
            {                
                String sFilePath = "";
                
                try
                {
                    if (!Directory.Exists(sLogPath))
                    {
                        Directory.CreateDirectory(sLogPath);
                    }

                    sFilePath = String.Format("{0}\\InsufficientStock_{1}", sLogPath, sFileName);
                }
                catch
                {
                    sFilePath = String.Format("{0}\\InsufficientStock_{1}", sLogPath, sFileName);
                }
                
                TextWriter tw = new StreamWriter(sFilePath, true);
                tw.WriteLine(lineText);
                tw.Close();
            }
            catch (Exception ex)
            {
                throw new Exception
                  (
                  "MS_AutomateTask.LogInsufficientStock(): " + ex.Message
                  );
            }
        }


        /// <summary>
        /// Splits each line on every comma, with no special handling of quotes. The first line
        /// fixes the columns as Column0, Column1 and so on, and is also added as a row, so row 0 is
        /// the header that processTasks skips. A later line with more fields than the first makes
        /// Rows.Add throw; one with fewer leaves the remaining columns DBNull. An empty file gives
        /// a table with no columns and no rows.
        /// </summary>
        public static DataTable ParseTextFileCSV(string filePath) //Takes file location as argument
        {
            try
            {
                DataTable table = new DataTable();
                using (TextReader tr = System.IO.File.OpenText(filePath))
                {
                    string currentLine = "";
                    while ((currentLine = tr.ReadLine()) != null) // Read line per line
                    {
                        string[] parsedLine = currentLine.Split(new char[] { ',' }); // Split the line into a string array
                        if (table.Columns.Count == 0) // First line, generate columns
                        {
                            for (int i = 0; i < parsedLine.Length; i++)
                            {
                                table.Columns.Add(new DataColumn("Column" + i, typeof(string)));
                            }
                        }
                        table.Rows.Add(parsedLine); // Add string array to datatable
                    }
                }
                return table;
            }
            catch
            {
                // throw; keeps the original stack trace; Main does not catch it, so a missing or
                // unreadable file ends the program.
                throw;
            }
        }
    }


    
}
