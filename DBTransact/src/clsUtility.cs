/*
 * Builds a DataSet named dsError whose one table, dtError, has a single string column Error.
 */
using System;
using System.Data;

namespace DBTransact
{
    public class clsUtility
    {
        public clsUtility()
        {
        }

        public DataSet GetError(Exception ex)
        {
            DataSet dsError = new DataSet("dsError");
            DataTable dtError = new DataTable("dtError");

            dtError.Columns.Add(new DataColumn("Error", typeof(String)));

            DataRow drNew = dtError.NewRow();
            // Only the message is kept, prefixed with "Error: "; the stack trace and inner
            // exceptions are dropped.
            drNew["Error"] = "Error: " + ex.Message;

            dtError.Rows.Add(drNew);

            dsError.Tables.Add(dtError);

            return dsError;
        }
    }

}
