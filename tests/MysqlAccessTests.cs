/*
 * Tests MysqlAccess monitor log queries against a MySQL database. Rows are inserted directly
 * through Dapper under a random developer name, so each test sees only its own rows. The tests
 * check filtering by developer, log type array, status array and id, as well as ordering and the
 * cap of fifty rows. They also check counting, and that EditLoginfo changes only the fields it is
 * given.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using Dapper;
using MySql.Data.MySqlClient;
using SVNLib.Model;
using Xunit;

namespace SVNLib.Tests
{
    public class MysqlAccessTests
    {
        private readonly MysqlAccess db = new MysqlAccess();
        private readonly string developer = "d" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Inserts one row per (logtype, status) pair and returns the ids in order. LAST_INSERT_ID
        /// runs in the same command, so each id belongs to its own insert on this connection.
        /// </summary>
        private long[] Seed(params (short logtype, short status)[] rows)
        {
            using (var conn = new MySqlConnection(ConfigurationManager.ConnectionStrings["MonitorDB"].ConnectionString))
            {
                return rows.Select(r => conn.ExecuteScalar<long>("INSERT INTO monitor_loginfo(logtype,status,developer,message) VALUES (@logtype,@status,@developer,'m'); SELECT LAST_INSERT_ID();",
                    new { r.logtype, r.status, developer })).ToArray();
            }
        }

        [Fact]
        public void LogListFiltersAndOrders()
        {
            long[] ids = Seed((1, 1), (2, 2), (3, 1), (1, 3));

            // With no order argument the rows come back ascending by id.
            Assert.Equal(ids, db.GetMonitorLogList(new monitor_loginfo { developer = developer }).Select(a => a.logid));
            // Log type 1 matches the first and fourth rows, and the argument 1 returns them newest
            // first.
            Assert.Equal(new[] { ids[3], ids[0] }, db.GetMonitorLogList(new monitor_loginfo { developer = developer, logtypearr = new short[] { 1 } }, 1).Select(a => a.logid));
            // Status 1 or 2 leaves out the fourth row, which has status 3.
            Assert.Equal(new[] { ids[0], ids[1], ids[2] }, db.GetMonitorLogList(new monitor_loginfo { developer = developer, statusarr = new short[] { 1, 2 } }).Select(a => a.logid));
            Assert.Equal(new[] { ids[2] }, db.GetMonitorLogList(new monitor_loginfo { logid = ids[2] }).Select(a => a.logid));
            Assert.Equal(2, db.GetLogCount(new monitor_loginfo { developer = developer, status = 2 }));
            // With only the developer filter, all four seeded rows are counted.
            Assert.Equal(4, db.GetLogCount(new monitor_loginfo { developer = developer }));
        }

        [Fact]
        public void LogListStopsAtFifty()
        {
            // 51 rows are seeded, so the list has to stop at 50.
            Seed(Enumerable.Repeat(((short)9, (short)1), 51).ToArray());

            Assert.Equal(50, db.GetMonitorLogList(new monitor_loginfo { developer = developer }).Count);
        }

        [Fact]
        public void EditChangesOnlyTheGivenFields()
        {
            long id = Seed((1, 1))[0];
            var culture = Thread.CurrentThread.CurrentCulture;
            // The edit runs under en-GB, whose date format puts the day first, and must still
            // succeed and store today's date. The finally block restores the culture for other
            // tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");

            try
            {
                Assert.Equal(1, db.EditLoginfo(new monitor_loginfo { logid = id, status = 3, solutionremark = "已处理" }));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var row = db.GetMonitorLogList(new monitor_loginfo { logid = id }).Single();
            Assert.Equal(3, row.status);
            Assert.Equal("已处理", row.solutionremark);
            Assert.Equal(developer, row.developer);
            // The edit is expected to set updatetime to today.
            Assert.Equal(DateTime.Today, row.updatetime.Date);
            // An id with no matching row updates nothing and returns 0.
            Assert.Equal(0, db.EditLoginfo(new monitor_loginfo { logid = long.MaxValue, status = 3 }));
        }
    }
}
