/*
 * Loads the data source, the "database;table" pair and the ";"-separated column names from
 * settings when constructed. GetSchemaTables and GetTableFields fill the table and column maps by
 * calling the native ODBC catalog functions, each call opening and closing its own connection.
 * OpenConnection must run before WriteDbRecord, CountTestRecords or DeleteTestRecords, because
 * each query is built on the shared connection field. Each query quotes its identifiers and binds
 * its values to positional ? markers, so the order of the values must match the order of the
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Runtime.InteropServices;
using System.Text;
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
        /// <summary>
        /// Null until OpenConnection runs and again after CloseConnection; a command built while it
        /// is null fails when it is executed.
        /// </summary>
        private OdbcConnection connection;

        public DBConnection()
        {
            dsnName = Properties.Settings.Default.OdbcDsn;
            string[] names = Properties.Settings.Default.DbTableName.Split(';');
            // A value such as "Sales;Reads" gives dbName "Sales" and tableName "Reads". Any other
            // number of parts, including the empty default (which splits to one part), leaves both
            // empty.
            if (names.Length == 2)
            {
                dbName = names[0];
                tableName = names[1];
            }
            // The empty default splits to a single empty name, but the query builders index
            // fieldNames 0 to 3, so four names must be present, either from a saved four-part
            // value or from SetInsertFields.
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
            // A missing key gives an empty list instead of an exception; the value names are read
            // before the using block disposes the key.
            using (RegistryKey key = root.OpenSubKey(ODBC_DATA_SOURCES))
            {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }

        public void GetSchemaTables(string dsnName)
        {
            // Stored first because Catalog connects to this.dsnName. If two catalogs hold tables
            // of the same name, the last row fetched wins.
            this.dsnName = dsnName;
            dsnDbTableDictionary.Clear();
            foreach (string[] row in Catalog(null, 1, 3))     // TABLE_CAT, TABLE_NAME of each table
            {
                dsnDbTableDictionary[row[1]] = row[0];
            }
        }

        public void GetTableFields(string tableName)
        {
            this.tableName = tableName;
            // A table not found by the last GetSchemaTables call leaves dbName empty.
            dbName = dsnDbTableDictionary.ContainsKey(tableName) ? dsnDbTableDictionary[tableName] : "";
            fieldDictionary.Clear();
            foreach (string[] row in Catalog(tableName, 4, 6))    // COLUMN_NAME, TYPE_NAME of each column
            {
                fieldDictionary[row[0]] = row[1];
            }
        }

        // OdbcConnection.GetSchema fails on Mono (its metadata resource is missing), so the tables and
        // columns come from the ODBC catalog functions of the driver manager: SQLTables when table is
        // null, else SQLColumns of that table; each row holds the result columns asked for.
        private List<string[]> Catalog(string table, params ushort[] columns)
        {
            List<string[]> rows = new List<string[]>();
            IntPtr env, dbc, stmt;
            SQLAllocHandle(SQL_HANDLE_ENV, IntPtr.Zero, out env);
            // ODBC requires the version attribute to be set on the environment before a connection
            // handle is allocated from it, so this call must stay between the two allocations.
            SQLSetEnvAttr(env, SQL_ATTR_ODBC_VERSION, (IntPtr)3, 0);
            SQLAllocHandle(SQL_HANDLE_DBC, env, out dbc);
            try
            {
                // Negative returns are errors; SQL_SUCCESS_WITH_INFO (1) counts as connected.
                if (SQLConnect(dbc, dsnName, SQL_NTS, null, 0, null, 0) < 0)
                    throw new InvalidOperationException("Cannot connect to the ODBC data source " + dsnName + ".");
                SQLAllocHandle(SQL_HANDLE_STMT, dbc, out stmt);
                if (table == null)
                    SQLTables(stmt, null, 0, null, 0, null, 0, "TABLE", SQL_NTS);
                else
                    SQLColumns(stmt, null, 0, null, 0, table, SQL_NTS, null, 0);
                // Loops while the fetch returns 0 (success) or 1 (success with info); the no-data
                // code (100) or any error ends the loop.
                for (short rc = SQLFetch(stmt); rc == 0 || rc == 1; rc = SQLFetch(stmt))
                {
                    string[] row = new string[columns.Length];
                    for (int i = 0; i < columns.Length; i++)
                    {
                        // Every value is read as text into a buffer sized by Capacity, so a longer
                        // value comes back cut short.
                        StringBuilder value = new StringBuilder(256);
                        SQLGetData(stmt, columns[i], SQL_C_CHAR, value, (IntPtr)value.Capacity, out IntPtr length);
                        row[i] = value.ToString();
                    }
                    rows.Add(row);
                }
                SQLFreeHandle(SQL_HANDLE_STMT, stmt);
                SQLDisconnect(dbc);
            }
            finally
            {
                // When the connect fails, no statement handle exists yet, but this block still
                // frees the connection and environment handles.
                SQLFreeHandle(SQL_HANDLE_DBC, dbc);
                SQLFreeHandle(SQL_HANDLE_ENV, env);
            }
            return rows;
        }

        public void SetInsertFields(string fieldReaderNumber, string fieldAntennaNumber, string fieldEPC, string fieldTimestamp)
        {
            // The order is fixed: WriteDbRecord binds reader, antenna, EPC and timestamp in this
            // order, and TestRecordCondition uses the first three names.
            fieldNames = new string[] { fieldReaderNumber, fieldAntennaNumber, fieldEPC, fieldTimestamp };
        }

        public void OpenConnection()
        {
            // Closing first means a second call replaces the open connection instead of leaving it
            // open.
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
            // With table Reads and fields R, A, E, T this produces: INSERT INTO "Reads" ("R", "A",
            // "E", "T") VALUES (?, ?, ?, ?).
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
            // The timestamp column is left out, so the condition matches test rows of any time.
            return string.Format(" WHERE {0} = ? AND {1} = ? AND {2} = ?", Quote(fieldNames[0]), Quote(fieldNames[1]), Quote(fieldNames[2]));
        }

        private OdbcCommand Command(string sql, params object[] values)
        {
            OdbcCommand command = new OdbcCommand(sql, connection);
            foreach (object value in values)
            {
                // OdbcCommand binds parameters by position and ignores their names, so values must
                // be passed in the same order as the ? markers.
                command.Parameters.AddWithValue("?", value);
            }
            return command;
        }

        private static string Quote(string name)
        {
            // Doubles any embedded quote; a"b becomes "a""b". A null name throws here.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Values from the ODBC headers; SQL_NTS marks a string argument as null-terminated instead
        /// of giving its length.
        /// </summary>
        const short SQL_HANDLE_ENV = 1, SQL_HANDLE_DBC = 2, SQL_HANDLE_STMT = 3, SQL_NTS = -3, SQL_C_CHAR = 1;
        const int SQL_ATTR_ODBC_VERSION = 200;
        [DllImport("odbc32.dll")] static extern short SQLAllocHandle(short type, IntPtr input, out IntPtr output);
        [DllImport("odbc32.dll")] static extern short SQLSetEnvAttr(IntPtr env, int attribute, IntPtr value, int length);
        [DllImport("odbc32.dll")] static extern short SQLConnect(IntPtr dbc, string dsn, short dsnLength, string user, short userLength, string password, short passwordLength);
        [DllImport("odbc32.dll")] static extern short SQLTables(IntPtr stmt, string catalog, short catalogLength, string schema, short schemaLength, string table, short tableLength, string types, short typesLength);
        [DllImport("odbc32.dll")] static extern short SQLColumns(IntPtr stmt, string catalog, short catalogLength, string schema, short schemaLength, string table, short tableLength, string column, short columnLength);
        [DllImport("odbc32.dll")] static extern short SQLFetch(IntPtr stmt);
        [DllImport("odbc32.dll")] static extern short SQLGetData(IntPtr stmt, ushort column, short type, StringBuilder value, IntPtr size, out IntPtr length);
        [DllImport("odbc32.dll")] static extern short SQLDisconnect(IntPtr dbc);
        [DllImport("odbc32.dll")] static extern short SQLFreeHandle(short type, IntPtr handle);
    }
}
