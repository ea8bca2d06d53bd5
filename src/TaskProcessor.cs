/*
 * For each data row of the parsed CSV, creates a service request, a service task and a parts-used
 * entry in SQL Server and deducts the part from MAIN warehouse stock, then closes each task it
 * created. processTasks opens one connection and reuses one SqlCommand for every helper, so each
 * helper overwrites its CommandText, Parameters and Transaction, and only one reader may be open
 * at a time. setPreferencesService must run first; setSEDefaults fills static fields that
 * createTask reads next, and createTask records successes in ds.Tasks for closeTasks. Most helpers
 * log exceptions and return false, null or empty values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Data.SqlClient;
using System.Data;
using MS_AutomateTask;
using System.Globalization;

namespace MS_AutomateTask
{
    class TaskProcessor
    {
        /// <summary>
        /// Holds the single preferences row read by createTask and the ID and number of each task
        /// createTask completed, which closeTasks walks at the end.
        /// </summary>
        static DataSetFilter ds = new DataSetFilter();
        /// <summary>
        /// These five fields are written by setSEDefaults for the current service equipment and
        /// read by createTask's task insert right after; if the lookup returns no row they keep the
        /// previous row's values.
        /// </summary>
        static int intTaxGroupTypeID = 0;
        static string strLabourRateID = "";
        static string strTravelRateID = "";
        static int intLabourIncludedFlag = 0;
        static int intTravelIncludedFlag = 0;

        /// <summary>
        /// Task type IDs for service codes CD2 and CD4, loaded once by setPreferencesService; they
        /// stay 0 if that lookup fails.
        /// </summary>
        static int iTaskType_CD2 = 0;
        static int iTaskType_CD4 = 0;

        /// <summary>
        /// Runs each row in order on one connection: stock check, then a transaction around
        /// createTask that is committed or rolled back, then closeTasks on a fresh connection after
        /// all rows.
        /// </summary>
        public static void processTasks(string ConnectionString, string sUser, DataTable dt)
        {
            // Zero-based CSV column positions; a row with fewer than 11 fields throws when reading
            // QTY2_COL and is logged and skipped.
            const int SN_COL = 0, UNITID_COL = 1, DESC_COL = 4, ITEM_COL = 5, SERVDT_COL = 6, QTY2_COL = 10;
            int iRow = 0;

            SqlConnection conn = new SqlConnection(ConnectionString);
            conn.Open();
            SqlCommand command = new SqlCommand("", conn);
            setPreferencesService(command); //grab and store the prefences in a dataset for future reference

            Program.WriteToFile(Console.Title);
            // Minus one excludes the header row.
            Program.WriteToFile(String.Format("Total tasks to create: {0}", dt.Rows.Count-1));

            foreach (DataRow dr in dt.Rows)
            {
                // The try is per row, so a bad quantity, date or missing column is logged and the
                // loop moves to the next row.
                try
                {
                    //skip header
                    if (iRow == 0) { iRow++; continue; }    

                    Program.WriteToFile(String.Format("Task: {0}", iRow));
                    Console.WriteLine("Creating task {0} of {1}", iRow, dt.Rows.Count - 1);
                    // Incremented after logging, so the first data row is logged and shown as task
                    // 1.
                    iRow++;

                    string sSN = dr.ItemArray.GetValue(SN_COL).ToString();
                    string sUnitID = dr.ItemArray.GetValue(UNITID_COL).ToString();                     
                    string sDesc = dr.ItemArray.GetValue(DESC_COL).ToString();
                    string sItemNumber = dr.ItemArray.GetValue(ITEM_COL).ToString();
                    double dQty = Convert.ToDouble(dr.ItemArray.GetValue(QTY2_COL));
                    string sDate = dr.ItemArray.GetValue(SERVDT_COL).ToString();
                    // Must match exactly: two-digit day and month, four-digit year, an hour of one
                    // or two digits and two-digit minutes; seconds or an AM/PM marker make
                    // ParseExact throw and the row is skipped.
                    DateTime dtmScheduledDate = DateTime.ParseExact(sDate, "dd/MM/yyyy H:mm", CultureInfo.InvariantCulture);


                    Program.WriteToFile(String.Format("Serial Number: {0}, Unit ID: {1}, Item Number: {2}", sSN, sUnitID, sItemNumber));


                    // ================ START ============ CHECK QTY ==========================================

                    if (hasEnoughStock(command,  sItemNumber, dQty))
                    {
                        SqlTransaction sqlTrans;
                        // The stock check runs before the transaction; the transaction then covers
                        // every insert and update for this row, so a false from createTask undoes
                        // the request, task, parts used and stock changes together.
                        sqlTrans = conn.BeginTransaction();


                        // The task description is the CSV description followed by the item number,
                        // e.g. "Black toner TN-1" for description "Black toner" and item "TN-1".
                        if (createTask(command, sqlTrans, sSN, sUnitID, String.Format("{0} {1}", sDesc, sItemNumber), dtmScheduledDate, sUser, sItemNumber, dQty))
                        {
                            sqlTrans.Commit();
                            Console.WriteLine("Ok");
                            Console.WriteLine("");
                        }
                        else
                        {
                            // ds.Tasks only gains a row when createTask returns true, so
                            // rolled-back rows never reach closeTasks.
                            sqlTrans.Rollback();
                            Console.WriteLine("Error");
                            Console.WriteLine("");
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("Insufficient quantity in MAIN warehouse for item: {0}.", sItemNumber));
                        Console.WriteLine("");
                        // No transaction is started here; the row is written to both the main log
                        // and the insufficient-stock file.
                        Program.WriteToFile(String.Format("db.processTasks \r\n There is not enough quantity in MAIN warehouse for item: {0}.", sItemNumber));
                        Program.LogInsufficientStock(String.Format("{0},{1},{2}", sSN, sDesc, sItemNumber));
                    }
                }
                catch (Exception ex)
                {
                    Program.WriteToFile(String.Format("db.processTasks \r\n Error = {0}", ex.ToString()));
                }

                // ============== END ========================== CHECK QTY =======================================



            }

            // closeTasks receives only the connection string and uses its own connections, so this
            // connection is closed first.
            conn.Close();
            Console.WriteLine("");
            closeTasks(ConnectionString, sUser);
        }


        /// <summary>
        /// Finds the service equipment, loads its defaults, takes the next request number, inserts
        /// a tblServiceRequest row and then a tblServiceTask row, and adds the part through
        /// addPartsUsed. All statements run in the caller's transaction; any failure is logged and
        /// returns false so processTasks rolls back.
        /// </summary>
        public static Boolean createTask(SqlCommand command, SqlTransaction sqlTrans, string sSN, string sUnitID, string sDesc, DateTime dtmScheduledDate, string sUser, string sItemNumber, double dQty)
        {
            try
            {
                int lSEID = 0;
                string sCustomerID = "";
                string sBillToID = "";

                //=========== SERVICE EQUIPMENT ==========
                string strWHERE1 = !String.IsNullOrEmpty(sSN) ? " strSerialNumber = @SerialNumber" : "";
                // Serial and unit ID both given gives "serial AND unit"; only one gives that
                // condition alone; neither leaves the WHERE clause empty, the query fails to
                // execute and the catch returns false.
                if (!String.IsNullOrEmpty(strWHERE1))
                {
                    strWHERE1 += !String.IsNullOrEmpty(sUnitID) ? " AND strUnitID = @UnitID" : "";
                }
                else
                {
                    strWHERE1 = !String.IsNullOrEmpty(sUnitID) ? " strUnitID = @UnitID" : "";
                }




                string strSQL = String.Format("SELECT tblServiceEquipment.lngSEID, tblServiceEquipment.strCustomerID, tblBillTo.BillToID " +
                    " FROM tblBillTo INNER JOIN tblServiceEquipment ON tblBillTo.CustomerID = tblServiceEquipment.strCustomerID " +
                    " WHERE {0}", strWHERE1);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.Parameters.Clear();
                // Both parameters are always added; SQL Server ignores a declared parameter the
                // text does not use.
                command.Parameters.AddWithValue("@SerialNumber", sSN ?? "");
                command.Parameters.AddWithValue("@UnitID", sUnitID ?? "");

                SqlDataReader reader1 = command.ExecuteReader(); //execute command
                // If several equipment rows match, only the first is used.
                reader1.Read();
                
                //get service equipment info
                if (reader1.HasRows)
                {
                    lSEID = Convert.ToInt32(reader1["lngSEID"]);
                    sCustomerID = reader1["strCustomerID"].ToString();
                    sBillToID = reader1["BillToID"].ToString(); // used for service request
                }
                else
                {
                    Program.WriteToFile(String.Format("Cannot find Service Equipment for Serial Number = {0} and Unit ID = {1}.", sSN, sUnitID));
                    reader1.Close();
                    // The reader is closed before returning because the connection cannot run
                    // another command while it is open.
                    return false;
                }


                reader1.Close();


                // setSEDefaults logs its own errors and returns nothing, so creation continues
                // with whatever the static fields hold.
                setSEDefaults(command, sqlTrans, lSEID); //set the labour/travel rates based on SE defaults
                

                //=========== NEW SERVICE REQUEST ==========
                string sServiceRequestNumber = getNextServiceRequestNumber(command, sqlTrans);        

                // Request type and start time are formatted into the SQL text; TimeToDayFraction
                // turns the current time into a day fraction.
                strSQL = String.Format(CultureInfo.InvariantCulture, "INSERT INTO tblServiceRequest ([strShipTo],[strBillTo],[lngServiceRequestTypeID],[dtmServiceRequestStartDate],[dblServiceRequestStartTime],[memDescription], [strServiceRequestID]) " +
                " VALUES (@ShipTo,@BillTo,{0},CAST(GETDATE() as date),{1},@Description,@ServiceRequestID)", 
                ds.PreferencesService[0].lDefaultRequestTypeID, TimeToDayFraction(DateTime.Now));

                // The request type and start time are formatted into the text; the ship-to,
                // bill-to, description and request number are parameters.
                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@ShipTo", sCustomerID);
                command.Parameters.AddWithValue("@BillTo", sBillToID);
                command.Parameters.AddWithValue("@Description", sDesc ?? "");
                command.Parameters.AddWithValue("@ServiceRequestID", sServiceRequestNumber ?? "");
                command.ExecuteNonQuery();


                //now retrieve the ID of the new service request
                command.CommandText = "SELECT @@IDENTITY";
                // SELECT @@IDENTITY runs right after the insert on the same connection and
                // transaction, returning the identity value that insert generated.
                int lServiceRequestID = Convert.ToInt32(command.ExecuteScalar());



                //=========== SERVICE TASK ========== 
                strSQL = "INSERT INTO tblServiceTask (strServiceTaskNumber, lngServiceRequestID, lngSEID, lngServiceTaskTypeID, lngPriorityID, dtmServiceTaskCreatedDate, dblServiceTaskCreatedTime," +
                " dtmServiceTaskScheduledDate, dblServiceTaskScheduledTime, memDescription, intTaxGroupTypeID, strLabourRateID, strTravelRateID, intLabourIncludedFlag, intTravelIncludedFlag, lngCurrencyID, sCreatedUser) " +
                " Values(";

                strSQL = strSQL + "@TaskNumber, ";
                strSQL = strSQL + lServiceRequestID.ToString() + ", ";
                strSQL = strSQL + lSEID.ToString() + ", ";
                // Contains is case-sensitive, so "Waste toner" picks CD4 but "WASTE toner" picks
                // CD2.
                strSQL += sDesc.Contains("waste")? String.Format("{0},", iTaskType_CD4) : String.Format("{0},", iTaskType_CD2); //based on solved spreadsheet path for toner tasks
                strSQL = strSQL + ds.PreferencesService[0].lDefaultPriorityID.ToString() + ", ";
                // Formatted with the invariant culture so the fraction is written with a decimal
                // point whatever the machine's culture.
                strSQL = strSQL + "CAST(GETDATE() as date), " + TimeToDayFraction(DateTime.Now).ToString(CultureInfo.InvariantCulture) + ", ";
                // Only the date part of the CSV value is kept; the time is fixed at 0.375 of a
                // day, which is 9:00 (0.375 × 24 = 9).
                strSQL = strSQL + "'" + dtmScheduledDate.ToString("yyyy-MM-dd") + "', 0.375, ";
                strSQL += "@Description,";
                strSQL = strSQL + intTaxGroupTypeID.ToString() + ", ";
                strSQL = strSQL + "@LabourRateID, ";
                strSQL = strSQL + "@TravelRateID, ";
                strSQL = strSQL + intLabourIncludedFlag.ToString() + ", ";
                // The value 1 after the travel flag fills lngCurrencyID.
                strSQL = strSQL + intTravelIncludedFlag.ToString() + ", 1,";
                strSQL = strSQL + "@User)";
                
                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.Parameters.Clear();
                // The task number is the request number plus "-1", e.g. "0000042-1"; if the
                // request number came back null, the task number is just "-1".
                command.Parameters.AddWithValue("@TaskNumber", sServiceRequestNumber + "-1");
                command.Parameters.AddWithValue("@Description", sDesc ?? "");
                command.Parameters.AddWithValue("@LabourRateID", strLabourRateID ?? "");
                command.Parameters.AddWithValue("@TravelRateID", strTravelRateID ?? "");
                command.Parameters.AddWithValue("@User", sUser ?? "");
                command.ExecuteNonQuery();


                //now retrieve the ID of the new service task
                command.CommandText = "SELECT @@IDENTITY";
                int iTaskID = Convert.ToInt32(command.ExecuteScalar());


                // The Tasks row is added before processTasks commits, and closeTasks later reads
                // TaskID and TaskNumber from it.
                if (addPartsUsed(command, sqlTrans, sItemNumber, dQty, iTaskID))
                {
                    DataSetFilter.TasksRow newRow = ds.Tasks.NewTasksRow();
                    newRow["TaskID"] = iTaskID;
                    newRow["TaskNumber"] = sServiceRequestNumber + "-1";
                    ds.Tasks.AddTasksRow(newRow);
                    return true;
                }
                else
                {
                    return false;
                }
                
                
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("MS_AutomateTask.createTask \r\n Error = {0}", ex.ToString()));
                return false;
            }
        }


        /// <summary>
        /// The batch selects the current value and then stores it plus one as a seven-digit
        /// zero-padded string: a stored "0000041" is returned and becomes "0000042". It runs in the
        /// caller's transaction, so a rollback also undoes the increment. With no row it returns an
        /// empty string; on error, null.
        /// </summary>
        public static string getNextServiceRequestNumber(SqlCommand command, SqlTransaction sqlTrans)
        {
            try
            {
                string sNextNumber = "";
                string strSQL = "SELECT NextServiceNumber FROM tblServiceRequestNextNumber" +
                " UPDATE tblServiceRequestNextNumber set NextServiceNumber = RIGHT('0000000' + CAST(NextServiceNumber + 1 AS VARCHAR(7)), 7) from tblServiceRequestNextNumber"; //selects the current number, then increments it by one

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;

                SqlDataReader reader1 = command.ExecuteReader(); //execute command

                if (reader1.Read())
                {
                    sNextNumber = reader1["NextServiceNumber"].ToString();
                }

                // Closing the reader consumes the remaining results, so the UPDATE has run by the
                // time Close returns.
                reader1.Close();

                return sNextNumber;
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("MS_AutomateTask.getNextServiceRequestNumber \r\n Error = {0}", ex.ToString()));
                return null;
            }
        }



        // ================================= CLOSE TASKS ====================================

        public static void closeTasks(string ConnectionString, string sUser)
        {
            try
            {
                // Same path WriteToFile uses, handed to closeTask and shown to the user when
                // errors occur.
                string logFile = String.Format("{0}\\{1}", Program.sLogPath, Program.sFileName);
                int errors = 0;


                Program.WriteToFile(String.Format("Total tasks to process: {0}", ds.Tasks.Count));


                // Select() with no filter returns every row, in the order createTask added them.
                DataRow[] tasks = ds.Tasks.Select();

                if (tasks.Length > 0)
                {
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        string taskNumber = tasks[i].Field<string>("TaskNumber");
                        int taskId = tasks[i].Field<int>("TaskID");

                        Program.WriteToFile(String.Format("Task Number: {0} ({1})", taskNumber, taskId));
                        Console.WriteLine("Processing Task {0} of {1} ({2})", i+1, ds.Tasks.Count, taskNumber);


                        // Each task is closed independently; a failure is counted and the loop
                        // continues with the next task.
                        if(ServiceTaskClose.CloseTask.closeTask(logFile, ConnectionString, taskId, sUser))
                        {
                            Console.WriteLine("Closed successfully.");
                        }
                        else
                        {
                            Console.WriteLine("There were problems closing this task.");
                            errors++;
                        }
                        
                        Console.WriteLine("");
                    }
                }

                // With no tasks at all this branch also runs, printing the success message.
                if (errors == 0)
                {
                    Console.WriteLine("All selected tasks have been successfully closed.");
                }
                else
                {
                    Console.WriteLine(String.Format("There were problems with {0} task(s).  Check the log file for more details. \n{1}", errors, logFile));
                }

            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("db.closeTasks \r\n Error = {0}", ex.ToString()));
            }
        }



        /// <summary>
        /// Runs on the command before any transaction exists. Reader field i is copied into
        /// PreferencesService column i, so the SELECT column order must match that table's first
        /// columns. Only the first row is read; if tblPreferencesService is empty no row is added
        /// and createTask's PreferencesService[0] throws, making every row fail.
        /// </summary>
        public static void setPreferencesService(SqlCommand command)
        {
            try
            {
                string strSQL = "SELECT lDefaultRequestTypeID, lDefaultPriorityID FROM tblPreferencesService";
                
                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;


                SqlDataReader reader1 = command.ExecuteReader(); //execute command


                //grab the information from the SQL DB and put it into a dataset
                if (reader1.Read())
                {
                    //create a new datarow
                    DataSetFilter.PreferencesServiceRow newRow = ds.PreferencesService.NewPreferencesServiceRow();

                    //fill in the fields of the datarow with the data from SQL
                    for (int i = 0; i < reader1.FieldCount; i++)
                    {
                        newRow[i] = reader1.GetValue(i);
                    }

                    //add the row to the datatable
                    ds.PreferencesService.AddPreferencesServiceRow(newRow);
                }

                reader1.Close();


                //grab the service task code table values
                iTaskType_CD2 = Convert.ToInt32(getDataField(command, "SELECT lngServiceTaskTypeID FROM tblServiceTaskType WHERE strServiceCode = 'CD2'"));
                iTaskType_CD4 = Convert.ToInt32(getDataField(command, "SELECT lngServiceTaskTypeID FROM tblServiceTaskType WHERE strServiceCode = 'CD4'"));
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("MS_AutomateTask.setPreferencesService \r\n Error = {0}", ex.ToString()));
            }
        }


        /// <summary>
        /// Uses hours and minutes only, dropping seconds: 14:30 gives (14 + 30/60) / 24 = 14.5 / 24
        /// ≈ 0.6042.
        /// </summary>
        public static double TimeToDayFraction(DateTime datetime)
        {
            double fHour = datetime.Hour;
            double fMins = datetime.Minute;
            double fHourFraction = fMins / 60;
            fHour = fHour + fHourFraction;

            return fHour / 24;
        }



        /// <summary>
        /// Pairs every tblPreferences row with the one equipment row and reads only the first
        /// result, so the tax group comes from the first preferences row. NULL tax group and flags
        /// become 0 and NULL rate IDs become empty strings; if no row is returned the static fields
        /// keep their previous values.
        /// </summary>
        private static void setSEDefaults(SqlCommand command, SqlTransaction sqlTrans, int lSEID)
        {
            try
            {
                string strSQL = String.Format("SELECT tblPreferences.intServiceBillingTaxGroup, tblServiceEquipment.strLabourRateID, tblServiceEquipment.strTravelRateID, " +
                " tblServiceEquipment.intLabourIncludedFlag, tblServiceEquipment.intTravelIncludedFlag FROM tblPreferences, tblServiceEquipment WHERE (((tblServiceEquipment.lngSEID)={0}))", lSEID);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;


                SqlDataReader reader1 = command.ExecuteReader(); //execute command


                //grab the information from the SQL DB
                if (reader1.Read())
                {
                    intTaxGroupTypeID = reader1.IsDBNull(0) ? 0 : Convert.ToInt32(reader1.GetValue(0).ToString());
                    strLabourRateID = reader1.GetValue(1).ToString();
                    strTravelRateID = reader1.GetValue(2).ToString();
                    intLabourIncludedFlag = reader1.IsDBNull(3) ? 0 : Convert.ToInt32(reader1.GetValue(3).ToString());
                    intTravelIncludedFlag = reader1.IsDBNull(4) ? 0 : Convert.ToInt32(reader1.GetValue(4).ToString());
                }

                reader1.Close();
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("db.setSEDefaults \r\n Error = {0}", ex.ToString()));
            }
        }


        private static Boolean hasEnoughStock(SqlCommand command, string sItemNumber, double dQty)
        {
            try
            {
                Boolean result = false;
                // dQty is formatted into the SQL with the invariant culture.
                string strSQL = String.Format(CultureInfo.InvariantCulture, "SELECT tblInventoryStockProf.KeyID FROM tblInventoryStockProf WHERE(((tblInventoryStockProf.ItemNumber) = @ItemNumber) AND((tblInventoryStockProf.WarehouseID) = 'MAIN') AND((tblInventoryStockProf.QuantityInStock) >= {0}))", dQty);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@ItemNumber", sItemNumber ?? "");

                SqlDataReader reader1 = command.ExecuteReader(); //execute command
                reader1.Read();

                //if there even is an entry with that item number
                if (reader1.HasRows)
                {
                    result = true;
                }

                reader1.Close();

                return result;
            }
            catch (Exception ex)
            {
                // An error counts as insufficient stock, so processTasks skips the row without
                // starting a transaction.
                Program.WriteToFile(String.Format("db.hasEnoughStock \r\n Error = {0}", ex.ToString()));
                return false;
            }
        }


        /// <summary>
        /// Copies the item's cost and retail price into a parts-used row and a MAIN detail row,
        /// then subtracts dQty from the MAIN stock row and from tblInventory. An unknown item still
        /// inserts, with zero cost and price and an empty description.
        /// </summary>
        private static Boolean addPartsUsed(SqlCommand command, SqlTransaction sqlTrans, string sItemNumber, double dQty, int lTaskID)
        {
            try
            {
                double fCost = 0;
                double fPrice = 0;

                //get cost
                string strSQL = "SELECT ItemNumber, Retail, Cost, Description FROM tblInventory WHERE (ItemNumber = @ItemNumber)";

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@ItemNumber", sItemNumber ?? "");
                SqlDataReader reader1 = command.ExecuteReader(); //execute command
                reader1.Read();


                string sDescription = "";
                if (reader1.HasRows)
                {
                    fCost = reader1["Cost"] is DBNull ? 0 : Convert.ToDouble(reader1["Cost"]);
                    fPrice = reader1["Retail"] is DBNull ? 0 : Convert.ToDouble(reader1["Retail"]);
                    sDescription = reader1["Description"].ToString();
                }

                reader1.Close();

                //now add the part to tblServiceTaskPartsUsed
                strSQL = String.Format(CultureInfo.InvariantCulture, "INSERT INTO tblServiceTaskPartsUsed ([lngTaskID],[strItemNumber],[dblQuantity],[dblAvgCost],[dblAvgRetail],[dblPriceConverted], [strDescription]) " +
                    "VALUES ({0},@ItemNumber,{1},{2},{3},{3},@Description)", lTaskID, dQty, fCost, fPrice);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                // Parameters are not cleared after the first query, so @ItemNumber stays on the
                // command and is reused by this insert and both later updates.
                command.Parameters.AddWithValue("@Description", sDescription);
                command.ExecuteNonQuery();
                

                //now retrieve the recently added parts used ID value
                command.CommandText = "SELECT @@IDENTITY";
                int lServiceTaskPartsUsedID = Convert.ToInt32(command.ExecuteScalar());

                //==========================  INSERT INTO PARTS USED DETAIL ================
                //now add the part to tblServiceTaskPartsUsedDetail
                strSQL = String.Format(CultureInfo.InvariantCulture, "INSERT INTO tblServiceTaskPartsUsedDetail (lngLineNumber, strWarehouseID, dblQuantity, dblCost, dblPrice, dblPriceConverted) " +
                "VALUES({0}, 'MAIN', {1}, {2},{3},{3})", lServiceTaskPartsUsedID, dQty, fCost, fPrice);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.ExecuteNonQuery();
                


                //now subtract the amount used from tblInventoryStockProf
                strSQL = String.Format(CultureInfo.InvariantCulture, "UPDATE tblInventoryStockProf SET QuantityInStock = ([QuantityInStock] - {0}) WHERE ItemNumber=@ItemNumber AND WarehouseID='MAIN'", dQty);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.ExecuteNonQuery();



                //now subtract the amount used from tblInventory
                strSQL = String.Format(CultureInfo.InvariantCulture, "UPDATE tblInventory SET dblQIS = ([dblQIS] - {0}) WHERE ItemNumber=@ItemNumber", dQty);

                if(Program.bDEBUG) { Program.WriteToFile(strSQL); }
                command.CommandText = strSQL;
                command.Transaction = sqlTrans;
                command.ExecuteNonQuery();

                return true;
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("db.addPartsUsed \r\n Error = {0}", ex.ToString()));
                return false;
            }
        }



        //PUBLIC FUNCTIONS

        public static string getDataField(SqlCommand command, string sSQL)
        {
            // Returns the first column of the first row as a string; no rows, a DBNull value or an
            // error all give "", so callers cannot tell these cases apart. It leaves the command's
            // Parameters and Transaction as they were.
            string sResult = "";

            try
            {
                command.CommandText = sSQL;
                SqlDataReader reader1 = command.ExecuteReader();
                reader1.Read();

                if (reader1.HasRows)
                {

                    sResult = reader1.GetValue(0).ToString();

                }

                reader1.Close();

                return sResult;
            }
            catch (Exception ex)
            {
                Program.WriteToFile(String.Format("db.getDataField \r\n Error = {0}", ex.ToString()));
                return "";
            }
        }

    }
}
