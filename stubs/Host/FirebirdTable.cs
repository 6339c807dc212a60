// Stand-in for the host program's database table: the host is not available here. It runs the
// plug-in's SQL on a real Firebird database and maps attributes to the columns of the settings.
using System;
using System.Collections;
using System.Collections.Generic;
using EvreMex.Plugin;
using FirebirdSql.Data.FirebirdClient;

namespace Host
{
    public class FirebirdTable : IFirebirdTable, IFirebird
    {
        private string connectionString;
        private string tableName;
        private Dictionary<DBAttrType, string> columns;

        public FirebirdTable(string connectionString, string tableName, Dictionary<DBAttrType, string> columns)
        {
            this.connectionString = connectionString;
            this.tableName = tableName;
            this.columns = columns;
        }

        public string TableName
        {
            get { return tableName; }
        }

        public IFirebird IFirebird
        {
            get { return this; }
        }

        public IFbResult ExecCommand(string sql)
        {
            FbConnection connection = new FbConnection(connectionString);
            connection.Open();
            return new FbResult(new FbCommand(sql, connection));
        }

        public Dictionary<DBAttrType, string> GetAttributedParts(DBAttrType flags)
        {
            Dictionary<DBAttrType, string> parts = new Dictionary<DBAttrType, string>();
            foreach (KeyValuePair<DBAttrType, string> kp in columns)
            {
                if ((flags & kp.Key) != 0)
                    parts.Add(kp.Key, kp.Value);
            }
            return parts;
        }

        public DBAttributedData GetAttributedValue(DBAttrType flags, int id)
        {
            DBAttributedData data = new DBAttributedData();
            Dictionary<DBAttrType, string> parts = GetAttributedParts(flags);
            if (parts.Count == 0)
                return data;
            FbConnection connection = new FbConnection(connectionString);
            connection.Open();
            FbCommand command = new FbCommand("SELECT " + string.Join(",", new List<string>(parts.Values).ToArray()) +
                " FROM " + tableName + " WHERE ID = @id", connection);
            command.Parameters.AddWithValue("@id", id);
            FbResult result = new FbResult(command);
            foreach (Hashtable h in result)
            {
                foreach (KeyValuePair<DBAttrType, string> kp in parts)
                {
                    object value = h[kp.Value.ToUpper()];
                    if (kp.Key == DBAttrType.Date && value != null)
                        data.date1 = (DateTime)value;
                    else if (kp.Key == DBAttrType.EndDate && value != null)
                        data.date2 = (DateTime)value;
                    else if (kp.Key == DBAttrType.Body)
                        data.main = value as string;
                }
            }
            result.Close();
            return data;
        }
    }

    /// <summary>
    /// The rows of a command, one Hashtable each, read while they are enumerated.
    /// </summary>
    class FbResult : IFbResult
    {
        private FbCommand command;
        private FbDataReader reader;

        public FbResult(FbCommand command)
        {
            this.command = command;
            reader = command.ExecuteReader();
        }

        public IEnumerator GetEnumerator()
        {
            while (reader.Read())
            {
                Hashtable h = new Hashtable();
                for (int i = 0; i < reader.FieldCount; i++)
                    h[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                yield return h;
            }
        }

        public void Close()
        {
            reader.Close();
            command.Connection.Close();
        }
    }
}
