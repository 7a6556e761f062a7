/*
 * Wraps one SqlConnection and one reusable SqlCommand to run stored procedures against the
 * database named by the "Connection" app setting. Callers open the connection, add parameters, run
 * a procedure through one of the execute or fill methods, clear parameters before the next call,
 * then close and dispose. Command text and parameters live on the shared command, so they carry
 * over between calls until cleared. Every execute or fill method first checks that the connection
 * is open and, if it is not, returns null or 0 without running anything.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace DBTransact
{
    public class clsDatabase
    {
        /// <summary>
        /// Created once in the constructor and used by every call; Dispose releases both this and
        /// the command.
        /// </summary>
        private SqlConnection sqlConn = null;
        private SqlCommand sqlCmd = null;

        public clsDatabase()
        {
            sqlConn = new SqlConnection(ConfigurationManager.AppSettings["Connection"]);
            sqlCmd = new SqlCommand();
            // CommandTimeout is in seconds, so 6000 lets a single call run for 100 minutes before
            // ADO.NET aborts it.
            sqlCmd.CommandTimeout = 6000;
            sqlCmd.Connection = sqlConn;
        }

        public void Open()
        {
            try
            {
                // Only a Closed connection is opened, so a second Open call does nothing; a
                // connection in another state such as Broken is left as it is.
                if (sqlConn.State == ConnectionState.Closed)
                {
                    sqlConn.Open();
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public void Close()
        {
            try
            {
                // Closing an already closed SqlConnection raises no error, so Close may follow a
                // failed Open.
                sqlConn.Close();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public void AddStoreProcedureParam(string sSPParam, SqlDbType sqlType, object objValue)
        {
            try
            {
                // The new parameter is fetched again by name to set its value; parameters pile up
                // on the shared command until DeleteStoreProcedureParams clears them.
                sqlCmd.Parameters.Add(sSPParam, sqlType);
                sqlCmd.Parameters[sSPParam].Value = objValue;
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public void DeleteStoreProcedureParams()
        {
            try
            {
                // Call between procedures so one procedure's parameters are not sent along with
                // the next one.
                sqlCmd.Parameters.Clear();
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public Object ExecuteStoreProcedureScalar(string sStoreProcedure)
        {
            try
            {
                // When the connection is not open nothing runs and null comes back, which looks
                // the same as a procedure whose result set has no rows.
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlCmd.CommandText = sStoreProcedure;
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    return sqlCmd.ExecuteScalar();
                }
                else
                {
                    return null;
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public int ExecuteStoreProcedureNonQuery(string sStoreProcedure)
        {
            try
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlCmd.CommandText = sStoreProcedure;
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    sqlCmd.CommandTimeout = 6000;
                    // Returns the affected row count, which is -1 when the procedure sets NOCOUNT
                    // ON; the 0 from the closed branch looks like a procedure that changed
                    // nothing.
                    return sqlCmd.ExecuteNonQuery();
                }
                else
                {
                    return 0;
                }
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public DataSet GetDataSet(string sStoreProcedure, string sSetName)
        {
            try
            {
                DataSet dataSet = null;

                if (sqlConn.State == ConnectionState.Open && sqlCmd != null)
                {
                    sqlCmd.CommandText = sStoreProcedure;
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    dataSet = new DataSet();
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter();
                    sqlDataAdapter.SelectCommand = sqlCmd;
                    // Fill leaves an already open connection open. The first result table is named
                    // sSetName, and any further result sets become sSetName1, sSetName2 and so on.
                    sqlDataAdapter.Fill(dataSet, sSetName);
                }

                return dataSet;
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public DataTable GetDataTable(string sStoreProcedure, string sTableName)
        {
            try
            {
                DataTable dataTable = null;

                if (sqlConn.State == ConnectionState.Open && sqlCmd != null)
                {
                    sqlCmd.CommandText = sStoreProcedure;
                    sqlCmd.CommandType = System.Data.CommandType.StoredProcedure;
                    dataTable = new DataTable(sTableName);
                    SqlDataAdapter sqlDataAdapter = new SqlDataAdapter();
                    sqlDataAdapter.SelectCommand = sqlCmd;
                    // Only the first result set is loaded, into a table named sTableName.
                    sqlDataAdapter.Fill(dataTable);
                }

                return dataTable;
            }
            catch (SqlException ex)
            {
                throw ex;
            }
        }

        public void Dispose()
        {
            // Disposing the connection also closes it, so Close need not be called first.
            Dispose(true);
        }
        private void Dispose(bool bIsDisposing)
        {
            if (bIsDisposing)
            {
                if (sqlCmd != null)
                    sqlCmd.Dispose();

                if (sqlConn != null)
                    sqlConn.Dispose();
            }
        }
    }
}
