/*
 * Closes one service task with an UPDATE that sets the closed date, time and user only while the
 * task's closed date is still null. It returns true when exactly one row changed, and otherwise
 * logs why and returns false.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using MS_AutomateTask;

namespace ServiceTaskClose
{
    /// <summary>
    /// Closes one open service task on its own connection, stamped with today's date, the time
    /// as a day fraction and the closing user.
    /// </summary>
    class CloseTask
    {
        public static bool closeTask(string logFile, string connectionString, int taskId, string user)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();

                    // The IS NULL condition makes a second close of the same task match no row, so
                    // the first closing user and time are kept and the call returns false.
                    string strSQL = "UPDATE tblServiceTask SET dtmServiceTaskClosedDate = CAST(GETDATE() as date), dblServiceTaskClosedTime = @ClosedTime, sClosedUser = @User " +
                        " WHERE lngServiceTaskID = @TaskID AND dtmServiceTaskClosedDate IS NULL";

                    SqlCommand command = new SqlCommand(strSQL, conn);
                    command.Parameters.AddWithValue("@ClosedTime", TaskProcessor.TimeToDayFraction(DateTime.Now));
                    command.Parameters.AddWithValue("@User", user ?? "");
                    command.Parameters.AddWithValue("@TaskID", taskId);

                    // Zero rows changed, for an unknown id or an already closed task, falls
                    // through to the log line below.
                    if (command.ExecuteNonQuery() == 1)
                    {
                        return true;
                    }
                }

                File.AppendAllText(logFile, String.Format("ServiceTaskClose.closeTask \r\n Task {0} does not exist or is already closed.\r\n", taskId));
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, from opening the connection onwards, is logged with its message
                // only and turned into false.
                File.AppendAllText(logFile, String.Format("ServiceTaskClose.closeTask \r\n Task {0} Error = {1}\r\n", taskId, ex.Message));
                return false;
            }
        }
    }
}
