/*
 * Checks the program three ways: by launching the built assembly under Mono as a child process and
 * reading what it prints, by parsing a small CSV written to a temporary file, and by turning a
 * time of day into a fraction. RunProgram is the shared helper for tests that run the whole
 * program.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using MS_AutomateTask;
using Xunit;

namespace MS_TonerTaskProcessor.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the built program under Mono as its users do, with standard input closed so the
        /// final Console.ReadLine returns at once; gives back what it printed.
        /// </summary>
        internal static string RunProgram(string sArgument)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Format("\"{0}\" \"{1}\"", typeof(Program).Assembly.Location, sArgument));
            info.UseShellExecute = false;
            // Input must be redirected so the test can close it.
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (Process process = Process.Start(info))
            {
                process.StandardInput.Close();
                // Output is read to the end before waiting, so a full output pipe cannot stall the
                // child while the test waits on it.
                string sOutput = process.StandardOutput.ReadToEnd();
                // Allows up to 120000 ms (two minutes) before the test fails.
                Assert.True(process.WaitForExit(120000));
                return sOutput;
            }
        }


        [Fact]
        public void RefusesToStartWithoutLogPath()
        {
            string sOutput = RunProgram("me||||||x.csv|||x");

            Assert.Contains("The logging path or data path is not specified.  Unable to continue.", sOutput);
        }


        [Fact]
        public void ParseTextFileCSVKeepsHeaderAndSplitsEveryField()
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllText(sFile, "Serial,Unit,Qty\nSN1,U1,2\n");

            DataTable dt = Program.ParseTextFileCSV(sFile);

            // The header line is kept as row 0, so one header plus one data line gives two rows.
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(3, dt.Columns.Count);
            Assert.Equal("Serial", dt.Rows[0][0]);
            Assert.Equal("2", dt.Rows[1][2]);
        }


        [Fact]
        public void TimeToDayFractionGivesTheFractionOfTheDay()
        {
            // 9:00 is 9 of 24 hours, so 9 / 24 = 0.375.
            Assert.Equal(0.375, TaskProcessor.TimeToDayFraction(new DateTime(2024, 3, 5, 9, 0, 0)));
        }
    }
}
