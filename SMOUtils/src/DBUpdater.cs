/*
 * Reads a SQL script from a file and a list of target databases from a pipe-delimited file, then
 * runs the script on each database through SQL Server Management Objects with SQL Server
 * authentication. GetConectionsInfo builds the targets, GetScriptFileContent supplies the script
 * text, and RunScriptOnBases hands both to RunScriptOnBase one target at a time. Success and error
 * messages go out as text through the UpdateInterface callback instead of being thrown, so one
 * failing database does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.SqlServer.Management.Common;                            // Управление SQLServer
using Microsoft.SqlServer.Management.Smo;                               // Управление SQLServer

namespace SMOUtils
{
    /// <summary>
    /// One target database, filled by position from a single line of the connections file.
    /// </summary>
    public class objectDBConnectionInfo
    {
        public string Server;
        public string Base;
        public string Login;
        public string Password;
    }



    public class DataBaseUpdater
    {
        public delegate void UpdateInterface(string aString);

        public static string GetScriptFileContent(string aScriptFile)
        {
            string result = "";
            // Encoding.Default is UTF-8 on .NET, so the script file must be saved in UTF-8.
            using (System.IO.StreamReader file = new System.IO.StreamReader(aScriptFile, System.Text.Encoding.Default))
            {
                try
                {
                    result = file.ReadToEnd();
                }
                finally
                {
                    file.Close();
                }
            }
            return result;
        }
        public static List<objectDBConnectionInfo> GetConectionsInfo(string aConnectionStringsFile)
        {
            List<objectDBConnectionInfo> result = new List<objectDBConnectionInfo>();

            System.IO.StreamReader file = new System.IO.StreamReader(aConnectionStringsFile);
            try
            {
                string fileContent = file.ReadToEnd();
                // Only CRLF is treated as a line break, so a file with bare LF endings is read as
                // one line, and empty lines are dropped.
                String[] lines = fileContent.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    // A line needs at least four '|'-separated fields, such as "srv|db|user|pwd".
                    // Fewer fields throw IndexOutOfRangeException, and any fields after the fourth
                    // are ignored.
                    String[] connectionStrings = line.Split('|');
                    result.Add(new objectDBConnectionInfo { Server = connectionStrings[0], Base = connectionStrings[1], Login = connectionStrings[2], Password = connectionStrings[3] });
                }
            }
            finally
            {
                if (file != null)
                    file.Dispose();
            }
            return result;
        }
        public static void RunScriptOnBases(string aScript, List<objectDBConnectionInfo> aBasesInfo, UpdateInterface aUpdateCallback)
        {
            // RunScriptOnBase catches its own exceptions, so the loop always moves on to the next
            // target.
            foreach (objectDBConnectionInfo item in aBasesInfo)
            {
                RunScriptOnBase(aScript, item, aUpdateCallback);
            }
        }
        public static void RunScriptOnBase(string aScript, objectDBConnectionInfo aBaseInfo, UpdateInterface aUpdateCallback)
        {
            try
            {
                Server sr = new Server(aBaseInfo.Server);
                // Turning off LoginSecure selects SQL Server authentication with the given Login
                // and Password.
                sr.ConnectionContext.LoginSecure = false;
                sr.ConnectionContext.Login = aBaseInfo.Login;
                sr.ConnectionContext.Password = aBaseInfo.Password;
                // The script runs inside this transaction, so a failure rolls back its changes on
                // this database.
                sr.ConnectionContext.BeginTransaction();
                try
                {
                    sr.Databases[aBaseInfo.Base].ExecuteNonQuery(aScript);
                    sr.ConnectionContext.CommitTransaction();
                }
                catch (Exception)
                {
                    sr.ConnectionContext.RollBackTransaction();
                    // Rethrowing after the rollback lets the outer catch report the error.
                    throw;
                }
                

                
                // This success message is sent only after the commit.
                aUpdateCallback.Invoke(string.Format("Скрипт выполнен на базе: {0}", aBaseInfo.Base));
            }
            catch (Exception exc)
            {
                string errorMsg = "";
                // Walks the inner-exception chain and joins each message with a trailing ';',
                // giving for example "outer;inner;".
                while(exc != null)
                {
                    errorMsg = string.Format("{0}{1};", errorMsg, exc.Message);
                    exc = exc.InnerException;
                }
                aUpdateCallback.Invoke(errorMsg);
            }
        }
    }
}
