/*
 * Exercises clsDatabase's stored-procedure calls against the seeded rows of client 100 (dbuser1,
 * dbuser2) and keyword 10001, with and without Open, and checks the error table from
 * clsUtility.GetError.
 */
using System;
using System.Data;
using System.Linq;
using DBTransact;
using Xunit;

namespace AutoTwitter.Tests
{
    [Collection("stand-ins")]
    public class DBTransactTests
    {
        [Fact]
        public void StoredProcedureWithParametersGivesDataSetTableScalarAndRowsAffected()
        {
            clsDatabase db = new clsDatabase();
            db.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, 100L);
            db.Open();

            DataSet accounts = db.GetDataSet("autofollow_twitteracc", "accounts");
            Assert.Equal(new[] { "dbuser1", "dbuser2" }, new[] { accounts.Tables["accounts"].Rows[0]["tuser"], accounts.Tables["accounts"].Rows[1]["tuser"] });
            DataTable table = db.GetDataTable("autofollow_twitteracc", "table");
            Assert.Equal("table", table.TableName);
            Assert.Equal(4L, table.Rows[1]["daycount"]);
            // 1001 is the accid seeded for dbuser1, the first row's first value.
            Assert.Equal(1001L, db.ExecuteStoreProcedureScalar("autofollow_twitteracc"));

            // Clears @clientid before keyword_update's own parameters are added.
            db.DeleteStoreProcedureParams();
            db.AddStoreProcedureParam("@kid", SqlDbType.BigInt, 10001);
            db.AddStoreProcedureParam("@daycount", SqlDbType.BigInt, 9);
            Assert.Equal(1, db.ExecuteStoreProcedureNonQuery("keyword_update"));
            db.Close();
            // A separate connection confirms that the update changed keydaycount to 9.
            Assert.Equal(new[] { "9" }, StandIns.Query("SELECT keydaycount FROM tweet_keyword WHERE kid = @p0", 10001));
        }

        [Fact]
        public void ClosedConnectionGivesNullAndZero()
        {
            clsDatabase db = new clsDatabase();
            db.AddStoreProcedureParam("@clientid", SqlDbType.BigInt, 100L);

            // Open is never called, so each reader gives null and the non-query gives 0.
            Assert.Null(db.GetDataSet("autofollow_twitteracc", "accounts"));
            Assert.Null(db.GetDataTable("autofollow_twitteracc", "accounts"));
            Assert.Null(db.ExecuteStoreProcedureScalar("autofollow_twitteracc"));
            Assert.Equal(0, db.ExecuteStoreProcedureNonQuery("keyword_update"));
        }

        [Fact]
        public void GetErrorGivesOneRowWithTheMessage()
        {
            DataSet error = new clsUtility().GetError(new InvalidOperationException("no connection"));

            // The message comes back prefixed with "Error: " in the single row's Error column.
            Assert.Equal("Error: no connection", Assert.Single(error.Tables[0].Rows.Cast<DataRow>())["Error"]);
        }
    }
}
