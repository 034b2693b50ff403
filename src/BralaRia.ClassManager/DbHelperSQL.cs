/*
 * Runs the BLL statements on MariaDB through MySqlConnector while callers keep building
 * System.Data.SqlClient parameters. Command copies each parameter's name and value onto a
 * MySqlCommand. ExecuteScalar gives the first column of the first row, and GetModel maps the first
 * row onto a new entity by column name. Each call owns one connection, which is disposed when it
 * returns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using MySqlConnector;

namespace BralaRia.ClassManager.ExUtility
{
    //SQL Server 换成 sql-mode=MSSQL 的 MariaDB：语句照原样，参数按名和值转交
    public static class DbHelperSQL
    {
        private static MySqlCommand Command(MySqlConnection conn, CommandType cmdType, string sql, SqlParameter[] parameters)
        {
            // The connection is opened here, before the command exists, so callers must dispose
            // conn; both callers wrap it in using.
            conn.Open();
            MySqlCommand cmd = new MySqlCommand(sql, conn);
            cmd.CommandType = cmdType;
            foreach (SqlParameter parameter in parameters)
                cmd.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
            return cmd;
        }

        //第一行第一列，没有时为 null
        public static object ExecuteScalar(string connectionString, CommandType cmdType, string sql, params SqlParameter[] parameters)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                object obj = Command(conn, cmdType, sql, parameters).ExecuteScalar();
                return obj == DBNull.Value ? null : obj;
            }
        }

        //第一行按列名填入实体，没有时为 null
        public static T GetModel<T>(string connectionString, string sql, params SqlParameter[] parameters) where T : class, new()
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            using (MySqlDataReader reader = Command(conn, CommandType.Text, sql, parameters).ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                T model = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Column names match properties case-insensitively, so a column lockuser fills
                    // LockUser; a column with no property, or a NULL value, is skipped and the
                    // property keeps its default. ChangeType turns an int column into a long
                    // property, and a value that cannot convert throws.
                    PropertyInfo property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (property != null && !reader.IsDBNull(i))
                        property.SetValue(model, Convert.ChangeType(reader.GetValue(i), property.PropertyType));
                }
                return model;
            }
        }
    }
}
