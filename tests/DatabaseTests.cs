using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace MS_TonerTaskProcessor.Tests
{
    /// <summary>
    /// Runs the program once, as its users do, against the SQL Server stand-in on a fresh database,
    /// with a CSV holding three good rows (one of an item without cost or price, one of equipment
    /// without a labour flag), one of unknown equipment, one short of stock and one with a bad date.
    /// </summary>
    public class ProgramRun : IDisposable
    {
        /// <summary>
        /// Stock is 10 for BK and 5 each for WB and CY, in both tblInventory.dblQIS and the MAIN
        /// row of tblInventoryStockProf. SN1 has labour flag 1 and travel flag 0, and SN2 has a
        /// NULL labour flag. CY has neither cost nor retail. The expected stock and flags in the
        /// tests follow from these numbers.
        /// </summary>
        const string TestRows = @"
            INSERT INTO tblPreferences (intServiceBillingTaxGroup) VALUES (3);
            INSERT INTO tblPreferencesService (lDefaultRequestTypeID, lDefaultPriorityID) VALUES (7, 8);
            INSERT INTO tblServiceTaskType (lngServiceTaskTypeID, strServiceCode) VALUES (20, 'CD2'), (40, 'CD4');
            INSERT INTO tblServiceRequestNextNumber (NextServiceNumber) VALUES ('0000999');
            INSERT INTO tblBillTo (BillToID, CustomerID) VALUES ('B1', 'C1');
            INSERT INTO tblServiceEquipment (strCustomerID, strSerialNumber, strUnitID, strLabourRateID, strTravelRateID, intLabourIncludedFlag, intTravelIncludedFlag)
                VALUES ('C1', 'SN1', 'U1', 'L1', 'T1', 1, 0), ('C1', 'SN2', 'U2', 'L2', 'T2', NULL, 1);
            INSERT INTO tblInventory (ItemNumber, Description, Cost, Retail, dblQIS) VALUES ('BK', 'Black', 40, 65, 10), ('WB', 'Waste box', 8, 15, 5), ('CY', 'Cyan', NULL, NULL, 5);
            INSERT INTO tblInventoryStockProf (KeyID, ItemNumber, WarehouseID, QuantityInStock) VALUES (1, 'BK', 'MAIN', 10), (2, 'WB', 'MAIN', 5), (3, 'CY', 'MAIN', 5);";

        /// <summary>
        /// Rows in order: good BK for SN1, unknown SN9, good CY, good WB for SN2, a bulk BK of 20,
        /// and a last row whose date is written in a different layout from the others and is
        /// expected to be logged with a FormatException.
        /// </summary>
        const string Csv = "Serial,Unit,Customer,Address,Description,Item,Date,Model,Contact,Ordered,Shipped\n" +
            "SN1,U1,,,black toner,BK,05/03/2026 9:30,,,2,2\n" +
            "SN9,U9,,,black toner lost,BK,05/03/2026 9:30,,,1,1\n" +
            "SN1,U1,,,cyan toner,CY,05/03/2026 9:30,,,1,1\n" +
            "SN2,U2,,,waste toner box,WB,06/03/2026 14:00,,,1,1\n" +
            "SN1,U1,,,black toner bulk,BK,07/03/2026 9:30,,,20,20\n" +
            "SN1,U1,,,black toner late,BK,2026-03-07 09:30,,,1,1\n";

        /// <summary>
        /// A new folder per fixture keeps the database file and logs of one run apart from any
        /// other.
        /// </summary>
        readonly string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly TdsServer server;
        public readonly string sConnectionString;
        public readonly string sLogPath;
        public readonly string sOutput;


        public ProgramRun()
        {
            sLogPath = Path.Combine(sFolder, "logs");
            Directory.CreateDirectory(sFolder);
            server = new TdsServer(Path.Combine(sFolder, "toner.db"));
            // schema.sql must sit next to the test assembly; RunScript sends it through
            // SqlTranslator, so it is written in T-SQL.
            server.RunScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            server.RunScript(TestRows);
            // Start(0) takes a free port, and that port goes into the connection string; the
            // server does not check the user and password.
            sConnectionString = String.Format("Data Source=localhost,{0};Initial Catalog=Toner;User ID=tester;Password=any", server.Start(0));

            string sCsvPath = Path.Combine(sFolder, "toner.csv");
            File.WriteAllText(sCsvPath, Csv);
            // The four settings are joined with ||| into the one argument passed to
            // ProgramTests.RunProgram, and its return is kept as sOutput for the assertions on
            // console text.
            sOutput = ProgramTests.RunProgram(String.Join("|||", "jsmith", sLogPath, sCsvPath, sConnectionString));
        }


        public List<object[]> Query(string sSql)
        {
            List<object[]> rows = new List<object[]>();
            using (SqlConnection conn = new SqlConnection(sConnectionString))
            {
                conn.Open();
                SqlDataReader reader = new SqlCommand(sSql, conn).ExecuteReader();
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
            }
            return rows;
        }


        public string Log(string sPrefix)
        {
            // Single throws unless exactly one file in the log folder starts with the prefix, so a
            // run that wrote none or two fails here.
            return File.ReadAllText(Directory.GetFiles(sLogPath, sPrefix + "*").Single());
        }


        public void Dispose()
        {
            server.Dispose();
        }
    }


    public class DatabaseTests : IClassFixture<ProgramRun>
    {
        readonly ProgramRun run;


        public DatabaseTests(ProgramRun run)
        {
            this.run = run;
        }


        [Fact]
        public void CreatesRequestTaskAndPartsForEachRowInStock()
        {
            // Joining request, task, parts used and detail rows yields one row per part line;
            // ordering by request id puts the tasks in the order they were created.
            List<object[]> tasks = run.Query("SELECT r.strServiceRequestID, t.strServiceTaskNumber, t.lngServiceTaskTypeID, t.sCreatedUser, p.strItemNumber, p.dblQuantity, d.strWarehouseID, " +
                "t.strLabourRateID, t.intLabourIncludedFlag, t.intTravelIncludedFlag, p.dblAvgCost, p.dblAvgRetail " +
                "FROM tblServiceRequest r JOIN tblServiceTask t ON t.lngServiceRequestID = r.lngServiceRequestID " +
                "JOIN tblServiceTaskPartsUsed p ON p.lngTaskID = t.lngServiceTaskID JOIN tblServiceTaskPartsUsedDetail d ON d.lngLineNumber = p.lngServiceTaskPartsUsedID ORDER BY r.lngServiceRequestID");

            // Only three rows create tasks. SN9 has no equipment, the bulk BK row wants 20 while 8
            // remain after the first row took 2, and the last row has a bad date.
            Assert.Equal(3, tasks.Count);
            // Numbers come from the server's type choice: whole-number columns arrive as long
            // (20L, 1L) and others as double (2.0, 40.0). The request number 0000999 is the seed
            // from tblServiceRequestNextNumber, and the task number appends -1.
            Assert.Equal(new object[] { "0000999", "0000999-1", 20L, "jsmith", "BK", 2.0, "MAIN", "L1", 1L, 0L, 40.0, 65.0 }, tasks[0]);
            // An empty cost or price counts as 0, and an empty included flag as 0, not the
            // previous task's flag.
            Assert.Equal(new object[] { "0001000", "0001000-1", 20L, "jsmith", "CY", 1.0, "MAIN", "L1", 1L, 0L, 0.0, 0.0 }, tasks[1]);
            Assert.Equal(new object[] { "0001001", "0001001-1", 40L, "jsmith", "WB", 1.0, "MAIN", "L2", 0L, 1L, 8.0, 15.0 }, tasks[2]);
            // Three requests consume 0000999, 0001000 and 0001001, leaving 0001002 as the next
            // number, still seven digits wide.
            Assert.Equal("0001002", run.Query("SELECT NextServiceNumber FROM tblServiceRequestNextNumber")[0][0]);
            // BK 10 - 2 = 8, WB 5 - 1 = 4 and CY 5 - 1 = 4. Ordering by KeyID (BK, WB, CY) in this
            // query and by ItemNumber (BK, CY, WB) in the next one both give 8, 4, 4.
            Assert.Equal(new object[] { 8.0, 4.0, 4.0 }, run.Query("SELECT QuantityInStock FROM tblInventoryStockProf ORDER BY KeyID").Select(row => row[0]));
            Assert.Equal(new object[] { 8.0, 4.0, 4.0 }, run.Query("SELECT dblQIS FROM tblInventory ORDER BY ItemNumber").Select(row => row[0]));
        }


        [Fact]
        public void ReportsRowShortOfStockAndCreatesNothingForIt()
        {
            Assert.Contains("Insufficient quantity in MAIN warehouse for item: BK.", run.sOutput);
            // The InsufficientStock_ log holds the serial, description and item of the refused
            // row, and nothing else once trimmed.
            Assert.Equal("SN1,black toner bulk,BK", run.Log("InsufficientStock_").Trim());
            // The pattern matches any description that starts with the refused row's description.
            Assert.Empty(run.Query("SELECT * FROM tblServiceRequest WHERE memDescription LIKE 'black toner bulk%'"));
        }


        [Fact]
        public void ClosesEveryTaskItCreatedAndRefusesToCloseOneTwice()
        {
            // The closing message must be the last output, so closing follows creation in the same
            // run.
            Assert.EndsWith("All selected tasks have been successfully closed.", run.sOutput.Trim());
            // All three created tasks are closed by the user that ran the program.
            Assert.Equal(new object[] { "jsmith", "jsmith", "jsmith" }, run.Query("SELECT sClosedUser FROM tblServiceTask WHERE dtmServiceTaskClosedDate IS NOT NULL").Select(row => row[0]));

            string sLogFile = Path.Combine(run.sLogPath, "close.txt");
            // Task id 1 is expected to be one the run already closed, so closeTask's IS NULL
            // condition matches no row and it returns false and appends the "already closed" line
            // to its log.
            Assert.False(ServiceTaskClose.CloseTask.closeTask(sLogFile, run.sConnectionString, 1, "jsmith"));
            Assert.Contains("Task 1 does not exist or is already closed.", File.ReadAllText(sLogFile));
        }


        [Fact]
        public void LogsAndSkipsRowsOfUnknownEquipmentOrBadDate()
        {
            string sLog = run.Log("MS_TonerTaskProcessor_");

            Assert.Contains("Cannot find Service Equipment for Serial Number = SN9 and Unit ID = U9.", sLog);
            // Only the exception's type name is checked, not the message.
            Assert.Contains("System.FormatException", sLog);
            // Neither the unknown-equipment row nor the bad-date row may leave a service request
            // behind.
            Assert.Empty(run.Query("SELECT * FROM tblServiceRequest WHERE memDescription LIKE 'black toner lost%' OR memDescription LIKE 'black toner late%'"));
        }
    }
}
