/*
 * Stores user accounts in a Registered table of a SQL Server Compact file, "Users.sdf" by default.
 * Each public call opens its own connection through handleConnection and closes it before
 * returning. Request fields arrive as a NameValueCollection whose keys are column names. Those
 * keys are checked by isColumn and formatted into the SQL text, while their values are bound as
 * parameters. Results come back as status strings such as "OK" or "ErrorFail", and successful
 * writes record their kind in the static szState.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;
using System.Collections.Specialized;

namespace FC_MOD_Manager_Server
{
    class DB
    {
        private string szPath, szConnection;

        /// <summary>
        /// Static, so every DB instance shares it: "LOAD" at start, then "UPDATE" or "INSERT" after
        /// a successful write.
        /// </summary>
        public static String szState = "LOAD";

        public DB() : this("Users.sdf") { }

        public DB(string szPath)
        {
            this.szPath = szPath;
            this.szConnection = string.Format("Data Source = {0}; Persist Security Info=False", szPath);
        }
        
        private void addParameter(SqlCeCommand command, NameValueCollection collection, String szKey)
        {
            // The parameter is named "@" plus the key, matching the placeholders built by
            // updateUser, register and findUser.
            command.Parameters.AddWithValue("@" + szKey, collection.Get(szKey));
        }

        /// <summary>
        /// Column names cannot be parameters, so keys put into SQL text must be non-empty and
        /// contain only letters, digits or '_'. For example "first_name" passes and "email;x"
        /// fails.
        /// </summary>
        private static bool isColumn(String szName)
        {
            if (String.IsNullOrEmpty(szName))
            {
                return false;
            }

            foreach (char c in szName)
            {
                if (!Char.IsLetterOrDigit(c) && c != '_')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Opens and closes a connection to test that the file can be reached; returns "OK" or the
        /// exception text.
        /// </summary>
        public String connect()
        {
            String msg = "OK";
            SqlCeConnection connection = null;
            try
                {
                    connection = new SqlCeConnection(szConnection);
                    connection.Open();
                }
                catch (SystemException ex)
                {
                    msg = ex.ToString();
                }
                finally
                {
                    connection.Close();
                }
            return msg;
        }

        public String updateUser(NameValueCollection collection)
        {
            String msg = "OK";
            SqlCeConnection connection = null;
            try
            {
                foreach (string szKey in collection.AllKeys)
                {
                    if (!isColumn(szKey))
                    {
                        return "ErrorFail";
                    }
                }

                String[] tags = { "", "", "" };
                int j = 0, count = collection.Count;

                for (; j < count; j++)
                {
                    // Every key except email becomes "col=@col,". Keys email, first_name, phone
                    // give "first_name=@first_name,phone=@phone," and the Trim below removes the
                    // trailing comma.
                    if ((tags[0] = collection.GetKey(j)) != "email")
                    {
                        tags[1] += string.Format("{0}=@{0},", tags[0]);
                    }
                }

                tags[1] = tags[1].Trim(new Char[] { ',' });

                connection = handleConnection();
                SqlCeCommand command = new SqlCeCommand(
                        string.Format("UPDATE Registered SET {0} WHERE email=@email", tags[1]), connection);

                // Parameters are added for all keys, including email, which fills the WHERE
                // clause. If email is the only key, the SET list is empty and the failed statement
                // comes back as "Error:" plus its message.
                foreach (string szKey in collection.AllKeys)
                {
                    addParameter(command, collection, szKey);
                }

                // No affected row means no account has this email.
                if (command.ExecuteNonQuery() < 1)
                {
                    msg = "ErrorFail";
                }
                    else
                {
                    szState = "UPDATE";
                }

                releaseCommand(command);
            }
            catch (Exception ex)
            {
                msg = "Error:" + ex.Message;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return msg;
        }

        /// <summary>
        /// Reads column szTag from the row where column szBy equals the collection's value for
        /// szBy. Invalid names, a failed query, a non-string value or no row all give "".
        /// </summary>
        public String findUser(NameValueCollection collection, SqlCeConnection connection, String szTag, String szBy)
        {
            String szValue;

            if (!isColumn(szTag) || !isColumn(szBy))
            {
                return "";
            }

            SqlCeCommand command = new SqlCeCommand(
                string.Format("SELECT {0} FROM Registered WHERE {1} = @{1}", szTag, szBy), connection);

            addParameter(command, collection, szBy);

            try
            {
                szValue = (String)command.ExecuteScalar();
            } catch
            {
                szValue = "";
            }

            releaseCommand(command);

            if (szValue == null)
            {
                szValue = "";
            }

            return szValue;
        }

        public String login(NameValueCollection collection)
        {
            String response = "ErrorEmailDoesntExists";
            String passwordFound = "";
            try
            {
                passwordFound = findUser(collection, "password", "email");
                // An unknown email gives passwordFound "" and no match, so the reply stays
                // "ErrorEmailDoesntExists". A known email with a different password gives
                // "ErrorWrongEmailOrPassword". Each findUser call opens its own connection.
                if (passwordFound == collection.Get("password") && findUser(collection, "email", "email") != "")
                {
                    response = "OK:";

                    String[] names = {
                        findUser(collection, "first_name", "email"),
                        findUser(collection, "last_name", "email")
                    };

                    // A match replies "OK:First Last"; if either name is empty, "OK:" plus the
                    // email.
                    if (names[0] != null && names[0] != "" &&
                        names[1] != null && names[1] != "")
                    {
                        response += names[0] + " " + names[1];
                    } else
                    {
                        response += collection["email"];
                    }
                } else if(passwordFound != "")
                {
                    response = "ErrorWrongEmailOrPassword";
                }
            } catch (SystemException ex)
            {
                response = "Error: " + ex.Message;
            }

            return response;
        }

        public String register(NameValueCollection collection)
        {
            // Runs before the try on its own connection, so its exceptions reach the caller
            // instead of becoming the returned message.
            if (findUser(collection, "email", "email") != "")
            {
                return "ErrorEmailExists";
            }

            String msg = "OK";
            SqlCeConnection connection = null;
            try
            {
                foreach (string szKey in collection.AllKeys)
                {
                    if (!isColumn(szKey))
                    {
                        return "ErrorFail";
                    }
                }

                String[] tags = { "", "", "" };
                int j = 0, count = collection.Count;

                for (; j < count; j++)
                {
                    // The separator is added before "@" is prefixed. Keys email and password give
                    // "email, password" and "@email, @password".
                    tags[0] = collection.GetKey(j) + (j < count-1 ? ", " : "");
                    tags[1] += tags[0];
                    tags[2] += "@" + tags[0];
                }

                connection = handleConnection();
                SqlCeCommand command = new SqlCeCommand(
                        string.Format("INSERT INTO Registered ({0}) VALUES({1})", tags[1], tags[2]), connection);

                foreach(string szKey in collection.AllKeys)
                {
                    addParameter(command, collection, szKey);
                }

                if (command.ExecuteNonQuery() < 1)
                {
                    msg = "ErrorFail";
                } else
                {
                    szState = "INSERT";
                }

                releaseCommand(command);
            }
            catch (SystemException ex)
            {
                // Unlike updateUser, the full exception text, including its stack trace, is
                // returned.
                msg = ex.ToString();
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return msg;
        }

        /// <summary>
        /// Wraps the four-argument overload with a connection it opens and closes itself.
        /// </summary>
        public String findUser(NameValueCollection collection, String szTag, String szBy)
        {
            SqlCeConnection connection = handleConnection();
            String szValue = findUser(collection, connection, szTag, szBy);
            connection.Close();
            return szValue;
        }

        /// <summary>
        /// Returns an open connection that the caller owns and must close.
        /// </summary>
        private SqlCeConnection handleConnection()
        {
            SqlCeConnection connection = new SqlCeConnection(szConnection);
            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
            connection.Open();
            return connection;
        }

        private void releaseCommand(SqlCeCommand command)
        {
            command.Parameters.Clear();
            command.Dispose();
        }

        /// <summary>
        /// szName only names the DataTable inside the set. Every Registered row is loaded, with a
        /// connection string that leaves out the Persist Security Info setting.
        /// </summary>
        public DataSet getDataSet(String szName)
        {
            SqlCeConnection connection = new SqlCeConnection("Data Source=" + szPath);
            SqlCeCommand command = new SqlCeCommand("SELECT * FROM Registered", connection);
            SqlCeDataAdapter adapter = new SqlCeDataAdapter(command);
            DataSet set = new DataSet();
            connection.Open();
            adapter.Fill(set, szName);
            connection.Close();
            return set;
        }

    }
}
