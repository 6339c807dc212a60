// Stand-in for the host program's start: the host is not available here. It opens the settings'
// database (or the file named on the command line) and shows the main window.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using EvreMex.Plugin;
using FirebirdSql.Data.FirebirdClient;

namespace Host
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(OpenTable(args.Length > 0 ? args[0] : null)));
        }

        /// <summary>
        /// The settings' table in the settings' database, or in the given file; a missing file is
        /// made from sample.sql.
        /// </summary>
        public static FirebirdTable OpenTable(string databaseFile)
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            FbConnectionStringBuilder cs = new FbConnectionStringBuilder(ConfigurationManager.AppSettings["ConnectionString"]);
            cs.Database = (databaseFile != null) ? Path.GetFullPath(databaseFile) : Path.Combine(folder, cs.Database);
            if (!File.Exists(cs.Database))
            {
                FbConnection.CreateDatabase(cs.ConnectionString, 4096, true, false);
                using (FbConnection connection = new FbConnection(cs.ConnectionString))
                {
                    connection.Open();
                    foreach (string sql in File.ReadAllText(Path.Combine(folder, "sample.sql")).Split(';'))
                    {
                        if (sql.Trim().Length > 0)
                            new FbCommand(sql, connection).ExecuteNonQuery();
                    }
                }
            }
            Dictionary<DBAttrType, string> columns = new Dictionary<DBAttrType, string>();
            foreach (DBAttrType type in new DBAttrType[] { DBAttrType.Title, DBAttrType.Date, DBAttrType.EndDate, DBAttrType.Category, DBAttrType.Body })
            {
                string column = ConfigurationManager.AppSettings[type.ToString()];
                if (!string.IsNullOrEmpty(column))
                    columns.Add(type, column);
            }
            return new FirebirdTable(cs.ConnectionString, ConfigurationManager.AppSettings["Table"], columns);
        }
    }
}
