/*
 * Thin wrapper around SQL Server access through System.Data.SqlClient. Initialize stores server,
 * login and database in _builder and test-opens one connection. Every other method builds a fresh
 * SqlConnection from _builder, opens it, runs one command and disposes it, so Initialize must be
 * called first. Query methods fill the caller's DataTable, non-query methods report success as a
 * bool, scalar methods return the value, and the key method returns a new id. SqlExceptions are
 * expanded error by error into Logwrite.Error entries and become false or null. Failures outside
 * the try blocks, such as Open, reach the caller.
 */
using GarbeNia.Services.ProfileService;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace GarbeNia.Services.SQLConnection
{
    public class SQLClient
    {        
        private static bool BIsOpen { get; set; }

        /// <summary>
        /// Static, so it is shared by all instances; only the wrong-credentials case in Initialize
        /// sets it.
        /// </summary>
        private static string StrLastError { get; set; }
        
        /// <summary>
        /// Connection settings used by every method. It stays null until Initialize runs; calling
        /// any other method earlier throws a NullReferenceException when it reads ConnectionString.
        /// </summary>
        public SqlConnectionStringBuilder _builder;

        private static readonly object lockObject = new object();

        public SQLClient()
        {
            _builder = null;
        }

        public bool Initialize(Profile profile)
        {
            // Copies the four connection fields out of the profile; a null profile throws here.
            return this.Initialize(profile.Server, profile.User, profile.Password, profile.Database);
        }

        public bool Initialize(String strServer, String strUserName, String strUserPass, String strDatabase)
        {
            bool bIsOpenSqlConn = false;

            StringBuilder strError = new StringBuilder();

            // _builder is replaced before the test below, so the new settings stay in place even
            // when the connection cannot be opened, and later calls will use them again.
            _builder = new SqlConnectionStringBuilder();
            _builder.DataSource = strServer;
            _builder.UserID = strUserName;
            _builder.Password = strUserPass;
            _builder.InitialCatalog = strDatabase;
            // A 2-second login timeout keeps the connection test short. The same builder feeds
            // every later connection, so the timeout applies to all of them; command execution has
            // its own 180-second limit.
            _builder["Connect Timeout"] = 2;

            BIsOpen = false;            

            // The connection is opened only to prove that the settings work and is released again
            // at once; no connection is kept open between calls.
            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                // Only SqlException is caught, so any other exception from Open leaves the method
                // instead of returning false.
                try
                {
                    connection.Open();
                    bIsOpenSqlConn = true;
                }
                catch (SqlException ex)
                {
                    // SQL Server error 18456 is recorded as wrong credentials in StrLastError
                    // without any log entry; every other SQL error is logged with all its details
                    // instead.
                    if (ex.Number == 18456)
                    {
                        StrLastError = "Falsche Zugangsdaten!";
                    }
                    else
                    {
                        // One exception can carry several server messages, so each SqlError is
                        // listed with its message, position, number, state, class, server and
                        // procedure.
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");
                        }
                        Logwrite.Error("Initialize SQL Connection failed.");
                        Logwrite.Error(strError.ToString());
                    }
                    connection.Close();
                    bIsOpenSqlConn = false;
                }
                finally
                {
                    connection.Dispose();
                }
            }
            // True only when Open succeeded.
            return bIsOpenSqlConn;
        }

        /// <summary>
        /// Runs a raw SQL text and loads the returned rows into the caller's table. When the result
        /// has rows, dt is not cleared first, so rows it already held remain alongside the new
        /// ones.
        /// </summary>
        public bool FillDataTable(ref DataTable dt, String strCommand)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                // Open sits outside the try, so a failure to connect throws to the caller rather
                // than returning false; the same holds for every method below.
                connection.Open();
                using (SqlCommand command = new SqlCommand(strCommand, connection))
                {
                    try
                    {
                        command.CommandTimeout = 180;
                        SqlDataReader rdr = command.ExecuteReader();
                        if (rdr.HasRows)
                        {
                            dt.Load(rdr);
                        }
                        else
                        {
                            // With no rows, the reader is closed and the table cleared, and the
                            // command is then run a second time through an adapter. dt thus ends
                            // up without the old rows.
                            Logwrite.Debug("Keine Zeilen in der Ergebnismenge");
                            rdr.Close();
                            dt.Clear();
                            using (SqlDataAdapter da = new SqlDataAdapter(command))
                            {
                                da.Fill(dt);
                            }
                        }

                        connection.Close();
                        bIsSuccess = true;
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        // Only a prefix of at most 15 characters of the statement is logged next
                        // to the error details.
                        var intEnde = 15;
                        if (strCommand.Length < intEnde)
                        {
                            intEnde = strCommand.Length - 1;
                        }
                        Logwrite.Error(strCommand.Substring(0, intEnde));
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        bIsSuccess = false;
                    }
                }
            }

            return bIsSuccess;
        }

        public bool ExecuteSQLToFillDataTable(ref DataTable dt, String strCommand, String procedureName)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                connection.Open();

                using (SqlCommand command = new SqlCommand("EXEC sp_executesql @statement", connection))
                {
                    // The statement travels as a parameter value, so its text is not concatenated
                    // into the outer EXEC.
                    command.Parameters.Add(new SqlParameter("@statement", strCommand));

                    command.CommandTimeout = 180;
                    try
                    {
                        SqlDataAdapter sda = new SqlDataAdapter(command);
                        // Unlike FillDataTable, the table is always cleared before filling, so dt
                        // holds only this result afterwards.
                        dt.Clear();
                        sda.Fill(dt);                        
                        bIsSuccess = true;
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        var intEnde = 15;
                        if (procedureName.Length < intEnde)
                        {
                            intEnde = procedureName.Length - 1;
                        }
                        // The label is cut to at most 15 characters, like the statement prefix in
                        // FillDataTable.
                        Logwrite.Error(procedureName.Substring(0, intEnde));
                        Logwrite.Error(strError.ToString());

                        bIsSuccess = false;
                    }
                    finally
                    {
                        // Closing in finally covers both success and failure; the using block
                        // disposes the connection afterwards as well.
                        connection.Close();
                    }
                }
            }

            return bIsSuccess;
        }

        /// <summary>
        /// Runs a caller-built command on a fresh connection and loads its rows into dt. The
        /// command itself is not disposed here and stays owned by the caller.
        /// </summary>
        public bool FillDataTableSecure(ref DataTable dt, SqlCommand command)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                connection.Open();

                // A null command is not treated as an error: nothing is logged and the method
                // returns false.
                if (command != null)
                {
                    try
                    {
                        command.Connection = connection;
                        command.CommandTimeout = 180;

                        // dt.Load adds to whatever rows dt already holds; the table is not cleared
                        // here.
                        dt.Load(command.ExecuteReader());
                        connection.Close();
                        bIsSuccess = true;
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        // The full CommandText is logged here, while parameter values are not
                        // included.
                        Logwrite.Error(command.CommandText);
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        bIsSuccess = false;
                    }
                }

                return bIsSuccess;
            }
        }

        /// <summary>
        /// Executes a raw SQL text that returns no rows. The affected-row count is discarded, so
        /// true means only that no SqlException occurred.
        /// </summary>
        public bool SQLQuery(String strCommand)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(strCommand, connection))
                {
                    try
                    {
                        command.CommandTimeout = 180;
                        command.ExecuteNonQuery();
                        connection.Close();
                        bIsSuccess = true;
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        var intEnde = 15;
                        if (strCommand.Length < intEnde)
                        {
                            intEnde = strCommand.Length - 1;
                        }
                        // Logs at most the first 15 characters of the statement, as in
                        // FillDataTable.
                        Logwrite.Error(strCommand.Substring(0, intEnde));
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        bIsSuccess = false;
                    }
                }
                return bIsSuccess;
            }

        }

        /// <summary>
        /// Non-query counterpart of FillDataTableSecure: the caller's command is bound to a fresh
        /// connection and executed, and a null command returns false without logging.
        /// </summary>
        public bool SQLQuerySecure(SqlCommand command)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                connection.Open();

                if (command != null)
                {
                    try
                    {
                        command.Connection = connection;
                        command.CommandTimeout = 180;

                        command.ExecuteNonQuery();
                        connection.Close();
                        bIsSuccess = true;
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        Logwrite.Error(command.CommandText);
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        bIsSuccess = false;
                    }
                }

                return bIsSuccess;
            }
        }

        /// <summary>
        /// Treats the first column of the first row as a flag that is true only when it converts to
        /// 1. A result of 1 gives true; 0, 2, NULL or an empty result, for which ExecuteScalar
        /// returns null, all give false.
        /// </summary>
        public bool SQLScalarSecure(SqlCommand command)
        {
            StringBuilder strError = new StringBuilder();
            bool bIsSuccess = false;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                connection.Open();

                if (command != null)
                {
                    try
                    {
                        lock (connection)
                        {
                            command.Connection = connection;
                            command.CommandTimeout = 180;

                            object result = command.ExecuteScalar();
                            // DBNull is tested before the conversion because Convert.ToInt32
                            // cannot convert it.
                            if (result != null && result != DBNull.Value && Convert.ToInt32(result) == 1)
                            {
                                bIsSuccess = true;
                            }
                            else
                            {
                                bIsSuccess = false;
                            }
                        }
                        connection.Close();
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        Logwrite.Error(command.CommandText);
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        bIsSuccess = false;
                    }
                }
            }
            return bIsSuccess;
        }

        /// <summary>
        /// Returns the first column of the first row of the caller's command, or null when the
        /// command is null, the result is empty or a SqlException occurred; the return value alone
        /// does not tell these cases apart. A database NULL comes back as DBNull.Value.
        /// </summary>
        public object ScalarSecure(SqlCommand command)
        {
            Logwrite.Trace("Begin ScalarSecure.");
            Logwrite.Trace("Object locked ScalarSecure.");

            StringBuilder strError = new StringBuilder();
            object result = null;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                Logwrite.Trace("Using SqlConnection ScalarSecure.");
                connection.Open();

                if (command != null)
                {
                    try
                    {
                        command.Connection = connection;
                        command.CommandTimeout = 180;
                        result = command.ExecuteScalar();
                        connection.Close();
                    }
                    catch (SqlException ex)
                    {
                        for (int i = 0; i < ex.Errors.Count; i++)
                        {
                            strError.Append("Index #" + i + "\n" +
                                    "Message: " + ex.Errors[i].Message + "\n" +
                                    "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                    "Source: " + ex.Errors[i].Source + "\n" +
                                    "Number: " + ex.Errors[i].Number + "\n" +
                                    "State: " + ex.Errors[i].State + "\n" +
                                    "Class: " + ex.Errors[i].Class + "\n" +
                                    "Server: " + ex.Errors[i].Server + "\n" +
                                    "Procedure: " + ex.Errors[i].Procedure + "\n");

                        }
                        Logwrite.Error(command.CommandText);
                        Logwrite.Error(strError.ToString());

                        connection.Close();
                        // Resets the result so that a failed call returns null.
                        result = null;
                    }
                }
                else
                {
                    Logwrite.Trace("command ScalarSecure is null.");
                }                
                return result;
            }
        }

        /// <summary>
        /// Raw-text variant of ScalarSecure. A null or empty string is traced and returns null
        /// without running any command, although the connection has already been opened by then.
        /// </summary>
        public object Scalar(string commandString)
        {
            Logwrite.Trace("Begin Scalar.");
            Logwrite.Trace("Object locked Scalar.");

            StringBuilder strError = new StringBuilder();
            object result = null;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                Logwrite.Trace("Using SqlConnection Scalar.");
                connection.Open();

                if (!String.IsNullOrEmpty(commandString))
                {                   
                    // The command is disposed by its using block; the connection is closed
                    // explicitly on both paths and disposed by its own using block.
                    using (SqlCommand command = new SqlCommand(commandString, connection))
                    {
                        try
                        {
                            command.CommandTimeout = 180;
                            result = command.ExecuteScalar();
                            connection.Close();
                        }
                        catch (SqlException ex)
                        {
                            for (int i = 0; i < ex.Errors.Count; i++)
                            {
                                strError.Append("Index #" + i + "\n" +
                                        "Message: " + ex.Errors[i].Message + "\n" +
                                        "LineNumber: " + ex.Errors[i].LineNumber + "\n" +
                                        "Source: " + ex.Errors[i].Source + "\n" +
                                        "Number: " + ex.Errors[i].Number + "\n" +
                                        "State: " + ex.Errors[i].State + "\n" +
                                        "Class: " + ex.Errors[i].Class + "\n" +
                                        "Server: " + ex.Errors[i].Server + "\n" +
                                        "Procedure: " + ex.Errors[i].Procedure + "\n");

                            }
                            Logwrite.Error(command.CommandText);
                            Logwrite.Error(strError.ToString());

                            connection.Close();
                            result = null;
                        }
                    }
                }
                else
                {
                    Logwrite.Trace("commandString Scalar is null or empty.");
                }
                return result;
            }
        }

        public int ExecuteSpGetAndUpdatePKSecure(string cName)
        {
            int kId;

            using (SqlConnection connection = new SqlConnection(_builder.ConnectionString))
            {
                using (SqlCommand command = new SqlCommand("[dbo].[spGetAndUpdatePK]", connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@cName", cName ?? (object)DBNull.Value);
                    var pOut = new SqlParameter("@kId", SqlDbType.Int);
                    pOut.Direction = ParameterDirection.InputOutput;
                    pOut.Value = DBNull.Value;
                    command.Parameters.Add(pOut);
                    // The connection is opened only after all parameters are set, right before
                    // execution.
                    connection.Open();
                    command.ExecuteNonQuery();
                    // Nothing in this method catches exceptions, so connection and procedure
                    // errors reach the caller. The int cast throws if the procedure leaves @kId
                    // NULL.
                    kId = (int)pOut.Value;
                }
            }

            return kId;
        }

    }
}
