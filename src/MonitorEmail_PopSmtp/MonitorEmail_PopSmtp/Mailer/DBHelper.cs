/*
 * Static helpers that run SQL against one connection string, resolved once from the
 * connectionStrings section of the XML file named by the helpdesk_webconfig app setting. Each call
 * builds a fresh connection and command. Each result shape (DataSet, open reader, scalar, no
 * result) comes in three overloads: plain SQL, SQL with parameters, and parameters plus a command
 * type. Readers are returned with their connection still open, and closing the reader closes it.
 */
using System.Data;
using System.Data.SqlClient;

namespace DBHelper
{
    //数据库访问类
    public class Instance
    {
        /// <summary>
        /// Set by the type initializer. Helper.GetConn returns the first matching connection
        /// string, or "" when none matches. If loading the file throws, every later use of this
        /// class fails with a TypeInitializationException.
        /// </summary>
        public static string _con = Helper.GetConn(Helper.GetWebconfig("helpdesk_webconfig"));

        public Instance()
        { }

        /// <summary>
        /// SqlDataAdapter.Fill opens the closed connection itself and closes it afterwards. Each
        /// result set of a multi-statement batch becomes its own table, in order.
        /// </summary>
        public static DataSet ExeDataSet(string strSql)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(strSql);
            cmd.Connection = conn;
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
        }

        public static DataSet ExeDataSet(string sql, SqlParameter[] prams)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(sql);
            // AddRange rejects a null array, so callers with no parameters must use the plain-SQL
            // overload or pass an empty array.
            cmd.Parameters.AddRange(prams);
            cmd.Connection = conn;
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                // Clearing detaches the SqlParameter objects, because a parameter already held by
                // one command's collection cannot be added to another; the caller can then reuse
                // the array.
                cmd.Parameters.Clear();
                return ds;
            }
        }

        public static DataSet ExeDataSet(string sql, SqlParameter[] prams, CommandType ct)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(sql);
            // With CommandType.StoredProcedure, sql is a procedure name instead of statement text.
            cmd.CommandType = ct;
            cmd.Parameters.AddRange(prams);
            cmd.Connection = conn;
            using (SqlDataAdapter da = new SqlDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                da.Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
        }

        /// <summary>
        /// CommandBehavior.CloseConnection hands the open connection's lifetime to the reader, so
        /// the caller must close or dispose the reader to release the connection.
        /// </summary>
        public static SqlDataReader ExeDataReader(string strSql)
        {
            SqlCommand cmd = new SqlCommand(strSql);
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            cmd.Parameters.Clear();
            return dr;
        }

        public static SqlDataReader ExeDataReader(string sql, SqlParameter[] prams)
        {
            SqlCommand cmd = new SqlCommand(sql);
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            cmd.Parameters.AddRange(prams);
            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            cmd.Parameters.Clear();
            return dr;
        }

        public static SqlDataReader ExeDataReader(string sql, SqlParameter[] prams, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandType = ct;
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            cmd.Parameters.AddRange(prams);
            conn.Open();
            SqlDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            cmd.Parameters.Clear();
            return dr;
        }

        /// <summary>
        /// Yields the first column of the first row: null when there are no rows, and DBNull.Value
        /// when that cell is SQL NULL.
        /// </summary>
        public static object ExeScalar(string strSql)
        {
            SqlCommand cmd = new SqlCommand(strSql);
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            conn.Open();
            object obj = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            conn.Close();
            return obj;
        }

        public static object ExeScalar(string sql, SqlParameter[] prams)
        {
            SqlCommand cmd = new SqlCommand(sql);
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            cmd.Parameters.AddRange(prams);
            conn.Open();
            object obj = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            conn.Close();
            return obj;
        }

        public static object ExeScalar(string sql, SqlParameter[] prams, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand(sql);
            SqlConnection conn = new SqlConnection(_con);
            cmd.Connection = conn;
            cmd.Parameters.AddRange(prams);
            cmd.CommandType = ct;
            conn.Open();
            object obj = cmd.ExecuteScalar();
            cmd.Parameters.Clear();
            conn.Close();
            return obj;
        }

        /// <summary>
        /// The affected-row count returned by ExecuteNonQuery is discarded.
        /// </summary>
        public static void ExeNonquery(string strSql)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(strSql);
            cmd.Connection = conn;
            conn.Open();
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            conn.Close();
        }

        public static void ExeNonquery(string sql, SqlParameter[] prams)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(sql);
            cmd.Parameters.AddRange(prams);
            cmd.Connection = conn;
            conn.Open();
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            conn.Close();
        }

        public static void ExeNonquery(string sql, SqlParameter[] prams, CommandType ct)
        {
            SqlConnection conn = new SqlConnection(_con);
            SqlCommand cmd = new SqlCommand(sql);
            cmd.CommandType = ct;
            cmd.Parameters.AddRange(prams);
            cmd.Connection = conn;
            conn.Open();
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            conn.Close();
        }
    }
}
