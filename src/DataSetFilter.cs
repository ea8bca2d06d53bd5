/*
 * Builds by hand a DataSet of two tables: PreferencesService, with two int columns, and Tasks,
 * with an int id and a string number. Each table has a matching DataRow subclass. The constructor
 * adds both tables to Tables, so the public fields and Tables hold the same objects. The overrides
 * of GetRowType and NewRowFromBuilder make DataTable create the derived row type, which the casts
 * in the indexer and in the New...Row methods rely on.
 */
using System;
using System.Data;

namespace MS_AutomateTask
{
    /// <summary>
    /// Typed DataSet holding the service preferences read at start-up and the tasks created in
    /// this run.
    /// </summary>
    class DataSetFilter : DataSet
    {
        /// <summary>
        /// Created with the DataSet and registered by the constructor; replacing the field later
        /// would not change what Tables holds.
        /// </summary>
        public PreferencesServiceDataTable PreferencesService = new PreferencesServiceDataTable();
        public TasksDataTable Tasks = new TasksDataTable();


        public DataSetFilter()
        {
            Tables.Add(PreferencesService);
            Tables.Add(Tasks);
        }


        public class PreferencesServiceDataTable : DataTable
        {
            public PreferencesServiceDataTable() : base("PreferencesService")
            {
                Columns.Add("lDefaultRequestTypeID", typeof(int));
                Columns.Add("lDefaultPriorityID", typeof(int));
            }

            public PreferencesServiceRow this[int index]
            {
                // The cast holds because NewRowFromBuilder makes every row of this table a
                // PreferencesServiceRow; an index outside Rows throws as Rows[index] does.
                get { return (PreferencesServiceRow)Rows[index]; }
            }

            public PreferencesServiceRow NewPreferencesServiceRow()
            {
                // The new row is detached until AddPreferencesServiceRow puts it into Rows; values
                // set before then are not yet part of the table.
                return (PreferencesServiceRow)NewRow();
            }

            public void AddPreferencesServiceRow(PreferencesServiceRow row)
            {
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(PreferencesServiceRow);
            }

            /// <summary>
            /// DataTable builds its rows through this method, which is what lets the casts to
            /// PreferencesServiceRow above succeed.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new PreferencesServiceRow(builder);
            }
        }


        public class PreferencesServiceRow : DataRow
        {
            internal PreferencesServiceRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int lDefaultRequestTypeID
            {
                // A cell holding DBNull makes this int cast throw, so the column must be set
                // before it is read.
                get { return (int)this["lDefaultRequestTypeID"]; }
            }

            public int lDefaultPriorityID
            {
                get { return (int)this["lDefaultPriorityID"]; }
            }
        }


        public class TasksDataTable : DataTable
        {
            public TasksDataTable() : base("Tasks")
            {
                Columns.Add("TaskID", typeof(int));
                Columns.Add("TaskNumber", typeof(string));
            }

            /// <summary>
            /// Counts rows in Rows, including any added but not yet accepted.
            /// </summary>
            public int Count
            {
                get { return Rows.Count; }
            }

            public TasksRow NewTasksRow()
            {
                return (TasksRow)NewRow();
            }

            public void AddTasksRow(TasksRow row)
            {
                Rows.Add(row);
            }

            protected override Type GetRowType()
            {
                return typeof(TasksRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new TasksRow(builder);
            }
        }


        public class TasksRow : DataRow
        {
            /// <summary>
            /// TasksRow has no typed accessors, so its two columns are read by name, as
            /// this["TaskID"].
            /// </summary>
            internal TasksRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }
}
