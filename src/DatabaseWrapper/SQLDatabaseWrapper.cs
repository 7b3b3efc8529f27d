/*
 * Runs SQL Server stored procedures, table-valued functions and raw query text, returning each
 * result as a DataSet. Every public method opens its own connection from the shared connection
 * string, builds one SqlCommand, lets a SqlDataAdapter fill a new DataSet, and disposes the
 * connection before returning. ExecuteFunction first calls ResolveFunctionName on the same open
 * connection to turn the caller's name into a bracketed multi-part name. Any exception is caught
 * and thrown again to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace DatabaseWrapper
{
    public class SQLDatabaseWrapper
    {

        /// <summary>
        /// Set once by the constructor and reused for a fresh connection on every call, so
        /// instances hold no open connection between calls.
        /// </summary>
        private string _connectionString;


        // Constructor
        public SQLDatabaseWrapper(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Returns one DataTable per result set the procedure produces; a null arguments dictionary
        /// makes the foreach throw, and that exception reaches the caller.
        /// </summary>
        public DataSet ExecuteStoredProcedure(string spName,  Dictionary<string, object> arguments)
        {
            DataSet set = new DataSet();

            try
            {

                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = new SqlCommand(spName, sqlConnection))
                    {
                        sqlCommand.CommandType = CommandType.StoredProcedure;

                        // Dictionary keys become the procedure's parameter names, so they must
                        // match the names the procedure declares.
                        foreach (KeyValuePair<string, object> item in arguments)
                        {
                            sqlCommand.Parameters.AddWithValue(item.Key, item.Value);
                        }

                        using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        {
                            sqlDataAdapter.Fill(set);
                        }
                    }
                }

            }
            catch (Exception ex)
            {

                throw ex;
            }

            return set;
        }

        /// <summary>
        /// Builds a SELECT over a table-valued function, binding argument values by position rather
        /// than by name.
        /// </summary>
        public DataSet ExecuteFunction(string fcName, Dictionary<string, object> arguments)
        {
            DataSet set = new DataSet();

            try
            {

                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandType = CommandType.Text;

                        // The function name goes into the SQL text only after ResolveFunctionName
                        // has looked it up and bracketed it; argument values are bound as
                        // parameters instead.
                        sqlCommand.CommandText = "SELECT * FROM " + ResolveFunctionName(sqlConnection, fcName) + "(";

                        int parameterIndex = 0;
                        // Keys are ignored and values are numbered in enumeration order; two
                        // arguments give "SELECT * FROM [dbo].[f](@p0, @p1)" for a name resolving
                        // to [dbo].[f].
                        foreach (KeyValuePair<string, object> item in arguments)
                        {
                            string parameterName = "@p" + parameterIndex++;
                            sqlCommand.CommandText += parameterName + ", ";
                            sqlCommand.Parameters.AddWithValue(parameterName, item.Value ?? DBNull.Value);
                        }

                        // Trims the separator left after the last parameter; with no arguments
                        // nothing matches and the text ends in "(".
                        if (sqlCommand.CommandText.EndsWith(", ")) {
                            sqlCommand.CommandText = sqlCommand.CommandText.Substring(0, sqlCommand.CommandText.Length - 2);
                        }

                        // With zero arguments the text becomes "...(" + ")", an empty argument
                        // list.
                        sqlCommand.CommandText += ")";

                        using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        {
                            sqlDataAdapter.Fill(set);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return set;
        }

        /// <summary>
        /// PARSENAME picks out any database part of the name, DB_ID falls back to the current
        /// database, and OBJECT_ID resolves the object, so the query returns [db].[schema].[name],
        /// or [schema].[name] when no database was given.
        /// </summary>
        private static string ResolveFunctionName(SqlConnection sqlConnection, string fcName)
        {
            using (SqlCommand lookup = sqlConnection.CreateCommand())
            {
                lookup.CommandType = CommandType.Text;
                lookup.CommandText =
                    "DECLARE @db int = ISNULL(DB_ID(PARSENAME(@name, 3)), DB_ID()); " +
                    "DECLARE @id int = OBJECT_ID(@name); " +
                    "SELECT ISNULL(QUOTENAME(PARSENAME(@name, 3)) + '.', '') + QUOTENAME(OBJECT_SCHEMA_NAME(@id, @db)) + '.' + QUOTENAME(OBJECT_NAME(@id, @db))";
                lookup.Parameters.AddWithValue("@name", fcName);

                object result = lookup.ExecuteScalar();
                // An unknown name gives a NULL OBJECT_ID, the concatenation then yields NULL, and
                // the lookup surfaces that as an ArgumentException.
                if (result == null || result == DBNull.Value)
                {
                    throw new ArgumentException("Unknown function: " + fcName, "fcName");
                }
                return (string)result;
            }
        }

        /// <summary>
        /// Runs the text as given with the default command timeout; each result set becomes its own
        /// DataTable.
        /// </summary>
        public DataSet ExecuteQuery(string queryText)
        {
            DataSet set = new DataSet();

            try
            {

                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandType = CommandType.Text;

                        sqlCommand.CommandText = queryText;

                        using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        {
                            sqlDataAdapter.Fill(set);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return set;
        }

        public DataSet ExecuteQueryImport(string queryText)
        {
            DataSet set = new DataSet();

            try
            {

                using (SqlConnection sqlConnection = new SqlConnection(_connectionString))
                {
                    sqlConnection.Open();

                    using (SqlCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        // A timeout of zero removes the time limit, so long-running statements are
                        // not cut off; this is the only difference from ExecuteQuery.
                        sqlCommand.CommandTimeout = 0;

                        sqlCommand.CommandType = CommandType.Text;

                        sqlCommand.CommandText = queryText;

                        using (SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand))
                        {
                            sqlDataAdapter.Fill(set);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return set;
        }

    }
}
