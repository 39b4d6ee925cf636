using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using Microsoft.Win32;

namespace rfid_console
{
    /// <summary>
    /// Writes tag reads to a table through ODBC. The data source, the table and its four columns
    /// (reader number, antenna, EPC, timestamp) start from the settings the database page saves.
    /// </summary>
    public class DBConnection
    {
        const string ODBC_DATA_SOURCES = @"Software\ODBC\ODBC.INI\ODBC Data Sources";

        public bool dbWritesEnabled;
        public string dsnName;
        public string dbName = "";
        public string tableName = "";
        public string[] fieldNames;
        public Dictionary<string, string> dsnDbTableDictionary = new Dictionary<string, string>();     // table -> database
        public Dictionary<string, string> fieldDictionary = new Dictionary<string, string>();          // column -> type
        private OdbcConnection connection;

        public DBConnection()
        {
            dsnName = Properties.Settings.Default.OdbcDsn;
            string[] names = Properties.Settings.Default.DbTableName.Split(';');
            if (names.Length == 2)
            {
                dbName = names[0];
                tableName = names[1];
            }
            fieldNames = Properties.Settings.Default.DbFields.Split(';');
            dbWritesEnabled = Properties.Settings.Default.DbWritingEnabled;
        }

        public IEnumerable<string> EnumSystemDSNs(RegistryKey localMachine)
        {
            return EnumDSNs(localMachine);
        }

        public IEnumerable<string> EnumUserDSNs(RegistryKey currentUser)
        {
            return EnumDSNs(currentUser);
        }

        private static IEnumerable<string> EnumDSNs(RegistryKey root)
        {
            using (RegistryKey key = root.OpenSubKey(ODBC_DATA_SOURCES))
            {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }

        public void GetSchemaTables(string dsnName)
        {
            this.dsnName = dsnName;
            dsnDbTableDictionary.Clear();
            using (OdbcConnection schemaConnection = new OdbcConnection("DSN=" + dsnName))
            {
                schemaConnection.Open();
                foreach (DataRow row in schemaConnection.GetSchema("Tables").Rows)
                {
                    if (row["TABLE_TYPE"].ToString() == "TABLE")
                        dsnDbTableDictionary[row["TABLE_NAME"].ToString()] = row["TABLE_CAT"].ToString();
                }
            }
        }

        public void GetTableFields(string tableName)
        {
            this.tableName = tableName;
            dbName = dsnDbTableDictionary.ContainsKey(tableName) ? dsnDbTableDictionary[tableName] : "";
            fieldDictionary.Clear();
            using (OdbcConnection schemaConnection = new OdbcConnection("DSN=" + dsnName))
            {
                schemaConnection.Open();
                foreach (DataRow row in schemaConnection.GetSchema("Columns", new string[] { null, null, tableName }).Rows)
                {
                    fieldDictionary[row["COLUMN_NAME"].ToString()] = row["TYPE_NAME"].ToString();
                }
            }
        }

        public void SetInsertFields(string fieldReaderNumber, string fieldAntennaNumber, string fieldEPC, string fieldTimestamp)
        {
            fieldNames = new string[] { fieldReaderNumber, fieldAntennaNumber, fieldEPC, fieldTimestamp };
        }

        public void OpenConnection()
        {
            CloseConnection();
            connection = new OdbcConnection("DSN=" + dsnName);
            connection.Open();
        }

        public void CloseConnection()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        public void WriteDbRecord(int readerNumber, int antennaNumber, string epc, string timestamp)
        {
            Command(string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}) VALUES (?, ?, ?, ?)", Quote(tableName),
                    Quote(fieldNames[0]), Quote(fieldNames[1]), Quote(fieldNames[2]), Quote(fieldNames[3])),
                    readerNumber, antennaNumber, epc, timestamp).ExecuteNonQuery();
        }

        public int CountTestRecords(int testReaderNum, int testAntennaNum, string testEpc)
        {
            return System.Convert.ToInt32(Command("SELECT COUNT(*) FROM " + Quote(tableName) + TestRecordCondition(),
                    testReaderNum, testAntennaNum, testEpc).ExecuteScalar());
        }

        public void DeleteTestRecords(int testReaderNum, int testAntennaNum, string testEpc)
        {
            Command("DELETE FROM " + Quote(tableName) + TestRecordCondition(), testReaderNum, testAntennaNum, testEpc).ExecuteNonQuery();
        }

        private string TestRecordCondition()
        {
            return string.Format(" WHERE {0} = ? AND {1} = ? AND {2} = ?", Quote(fieldNames[0]), Quote(fieldNames[1]), Quote(fieldNames[2]));
        }

        private OdbcCommand Command(string sql, params object[] values)
        {
            OdbcCommand command = new OdbcCommand(sql, connection);
            foreach (object value in values)
            {
                command.Parameters.AddWithValue("?", value);
            }
            return command;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
