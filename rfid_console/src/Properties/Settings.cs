/*
 * Holds the application's user-scoped settings through ApplicationSettingsBase. Each property
 * reads and writes the base indexer under its own name and casts the stored object to the property
 * type. Each DefaultSettingValue string is converted to that type the first time no stored value
 * exists, so "False" becomes false and "1000" becomes the int 1000. Changes stay in memory until
 * Save is called on the instance.
 */
using System.Configuration;

namespace rfid_console.Properties
{
    /// <summary>
    /// The user-scoped settings, kept in user.config; the password settings start empty (not set).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance for the process; Synchronized wraps it so that its property access
        /// is locked when settings are used from several threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The indexer key must equal the property name, since the base class registers each
        /// setting under its property name; a mismatched string throws when it is looked up.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoClearTagList { get { return (bool)this["AutoClearTagList"]; } set { this["AutoClearTagList"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ClearNonCommReaders { get { return (bool)this["ClearNonCommReaders"]; } set { this["ClearNonCommReaders"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string CompanyOfRelease { get { return (string)this["CompanyOfRelease"]; } set { this["CompanyOfRelease"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string CustomerKey { get { return (string)this["CustomerKey"]; } set { this["CustomerKey"] = value; } }
        /// <summary>
        /// Column names separated by ";" in the order reader, antenna, EPC, timestamp; DBConnection
        /// splits this value when it is constructed.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DbFields { get { return (string)this["DbFields"]; } set { this["DbFields"] = value; } }
        /// <summary>
        /// Expected as "database;table"; DBConnection keeps the pair only when the value splits
        /// into exactly two parts.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DbTableName { get { return (string)this["DbTableName"]; } set { this["DbTableName"] = value; } }
        /// <summary>
        /// Copied into DBConnection.dbWritesEnabled only when a DBConnection is constructed, so a
        /// later change here does not reach an existing instance.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DbWritingEnabled { get { return (bool)this["DbWritingEnabled"]; } set { this["DbWritingEnabled"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DecodeOnConsole { get { return (bool)this["DecodeOnConsole"]; } set { this["DecodeOnConsole"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DetailedViewActive { get { return (bool)this["DetailedViewActive"]; } set { this["DetailedViewActive"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisplayPcWord { get { return (bool)this["DisplayPcWord"]; } set { this["DisplayPcWord"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DisplayXPC { get { return (bool)this["DisplayXPC"]; } set { this["DisplayXPC"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public int EPICFormat { get { return (int)this["EPICFormat"]; } set { this["EPICFormat"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string EPICPassword { get { return (string)this["EPICPassword"]; } set { this["EPICPassword"] = value; } }
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool EPICPowered { get { return (bool)this["EPICPowered"]; } set { this["EPICPowered"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string EngPassword { get { return (string)this["EngPassword"]; } set { this["EngPassword"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool InventoryAppActive { get { return (bool)this["InventoryAppActive"]; } set { this["InventoryAppActive"] = value; } }
        [UserScopedSetting, DefaultSettingValue("1000")]
        public int InventoryKeepaliveInterval { get { return (int)this["InventoryKeepaliveInterval"]; } set { this["InventoryKeepaliveInterval"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool KeepIPv4Setup { get { return (bool)this["KeepIPv4Setup"]; } set { this["KeepIPv4Setup"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string MfgPassword { get { return (string)this["MfgPassword"]; } set { this["MfgPassword"] = value; } }
        /// <summary>
        /// The data source name DBConnection connects to, both for catalog queries and for
        /// OpenConnection.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string OdbcDsn { get { return (string)this["OdbcDsn"]; } set { this["OdbcDsn"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string ReaderCustomerKey { get { return (string)this["ReaderCustomerKey"]; } set { this["ReaderCustomerKey"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string SavedReaders { get { return (string)this["SavedReaders"]; } set { this["SavedReaders"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowAllReaders { get { return (bool)this["ShowAllReaders"]; } set { this["ShowAllReaders"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SuppressAdvancedFeaturesWarning { get { return (bool)this["SuppressAdvancedFeaturesWarning"]; } set { this["SuppressAdvancedFeaturesWarning"] = value; } }
        [UserScopedSetting, DefaultSettingValue("0")]
        public int TagRecordSetting { get { return (int)this["TagRecordSetting"]; } set { this["TagRecordSetting"] = value; } }
        /// <summary>
        /// The only string setting with a non-empty default; the other string defaults start empty.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("TagData")]
        public string TagRecordingBaseFilename { get { return (string)this["TagRecordingBaseFilename"]; } set { this["TagRecordingBaseFilename"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string TagRecordingFolder { get { return (string)this["TagRecordingFolder"]; } set { this["TagRecordingFolder"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string UpdateConfigFilename { get { return (string)this["UpdateConfigFilename"]; } set { this["UpdateConfigFilename"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string UpdaterAppFwFilename { get { return (string)this["UpdaterAppFwFilename"]; } set { this["UpdaterAppFwFilename"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string UpdaterBLFwFilename { get { return (string)this["UpdaterBLFwFilename"]; } set { this["UpdaterBLFwFilename"] = value; } }
        [UserScopedSetting, DefaultSettingValue("")]
        public string UpdaterModFwFilename { get { return (string)this["UpdaterModFwFilename"]; } set { this["UpdaterModFwFilename"] = value; } }
    }
}
