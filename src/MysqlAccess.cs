/*
 * Reads and updates the monitor_loginfo table on MySQL through Dapper, using the MonitorDB
 * connection string. Each method opens its own connection. The SQL gets a filter or SET item only
 * for the fields of the passed object that hold a value, and all values are bound as parameters
 * from that object.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Dapper;
using MySql.Data.MySqlClient;
using SVNLib.Model;

namespace SVNLib
{
    public class MysqlAccess
    {
        private static string connString = ConfigurationManager.ConnectionStrings["MonitorDB"].ConnectionString;

        public List<monitor_loginfo> GetMonitorLogList(monitor_loginfo loginfo, int orderby = 0)
        {
            using (MySqlConnection conn = new MySqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT  * FROM monitor_loginfo WHERE 1=1";
                if (loginfo.logid > 0)
                {
                    sql += " AND logid=@logid";
                }
                if (loginfo.logtypearr != null && loginfo.logtypearr.Length > 0)
                {
                    // Dapper expands an array bound after IN into one parameter per element, so
                    // logtypearr {1, 2} becomes a two-item list; statusarr is expanded the same
                    // way below.
                    sql += " AND logtype in @logtypearr";
                }
                if (!string.IsNullOrEmpty(loginfo.developer))
                {
                    sql += " AND developer=@developer";
                }
                if (loginfo.statusarr != null && loginfo.statusarr.Length > 0)
                {
                    sql += " AND status in @statusarr";
                }
                if (orderby == 0)
                {
                    sql += " ORDER BY logid ASC";
                }
                else
                {
                    sql += " ORDER BY logid DESC";
                }
                // LIMIT applies after ORDER BY, so orderby 0 gives the 50 lowest logids that match
                // and any other value gives the 50 highest.
                sql += " LIMIT 50";                                
                var result = conn.Query<monitor_loginfo>(sql, loginfo).ToList();
                conn.Close();
                return result;
            }
        }

        public int GetLogCount(monitor_loginfo loginfo)
        {
            using (MySqlConnection conn = new MySqlConnection(connString))
            {
                conn.Open();
                string sql = "SELECT  COUNT(0) FROM monitor_loginfo WHERE 1=1";
                if (!string.IsNullOrEmpty(loginfo.developer))
                {
                    sql += " AND developer=@developer";
                }
                if (loginfo.status > 0)
                {
                    // This is "less than", not equality: status 3 counts the rows whose status is
                    // below 3.
                    sql += " AND status<@status";
                }                
                var result = conn.QuerySingleOrDefault<int>(sql, loginfo);
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// updatetime is always set, so the statement stays valid when no optional field is given,
        /// and every call updates updatetime. The other properties of loginfo become parameters
        /// through DynamicParameters, and the current time is added as updatetime.
        /// </summary>
        public int EditLoginfo(monitor_loginfo loginfo)
        {
            using (MySqlConnection conn = new MySqlConnection(connString))
            {
                conn.Open();
                string sql = "UPDATE monitor_loginfo SET";
                if (!string.IsNullOrEmpty(loginfo.developer))
                {
                    sql += " developer=@developer,";
                }
                if (loginfo.status > 0)
                {
                    sql += " status=@status,";
                }
                if (!string.IsNullOrEmpty(loginfo.solutionremark))
                {
                    sql += " solutionremark=@solutionremark,";
                }                
                sql += " updatetime=@updatetime";
                sql += " WHERE logid=@logid";
                var param = new DynamicParameters(loginfo);
                param.Add("updatetime", DateTime.Now);
                int count = conn.Execute(sql, param);
                conn.Close();
                return count;
            }
        }
    }
}
