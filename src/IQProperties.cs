/*
 * Exposes a LINQPad connection's settings as typed properties and builds its connection string for
 * three database kinds: Oracle, MySQL and SQLite. Reads and writes go straight to the wrapped
 * IConnectionInfo: either its DatabaseInfo fields or child elements of its DriverData XML, so the
 * class holds no state of its own. The Provider text decides which kind applies. Update clears
 * fields the chosen kind does not use, drops empty DriverData elements, sets the encryption flag
 * and then stores GetCxString's result. IsEquivalentTo compares only the settings that matter for
 * the current provider.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Xml.Linq;
using LINQPad.Extensibility.DataContext;
using System.Reflection;

namespace IQDriver
{
   public class IQProperties
   {
      /// <summary>
      /// Every property reads and writes this object, so changes persist with the connection
      /// itself.
      /// </summary>
      readonly IConnectionInfo _cxInfo;

      public IQProperties(IConnectionInfo cxInfo)
      {
         _cxInfo = cxInfo;
      }

      // IConnectionInfo.Persist...
      public bool Persist { get { return _cxInfo.Persist; } set { _cxInfo.Persist = value; } }

      // DbProviderFactory-derived members...
      public bool IsOracle { get { return Provider.ToLowerInvariant().Contains("oracle"); } set { if (value) Provider = "Devart.Data.Oracle"; } }
      /// <summary>
      /// The Is* checks are case-insensitive substring tests on Provider, e.g. "Devart.Data.MySql"
      /// contains "mysql". Setting one of them to false leaves Provider unchanged.
      /// </summary>
      public bool IsMySQL { get { return Provider.ToLowerInvariant().Contains("mysql"); } set { if (value) Provider = "Devart.Data.MySql"; } }
      public bool IsSQLite { get { return Provider.ToLowerInvariant().Contains("sqlite"); } set { if (value) Provider = "System.Data.SQLite"; } }
      public string Provider { get { return _cxInfo.DatabaseInfo.Provider; } set { _cxInfo.DatabaseInfo.Provider = value; } }

      // DbConnectionStringBuilder-derived members...
      public string Server { get { return _cxInfo.DatabaseInfo.Server; } set { _cxInfo.DatabaseInfo.Server = value; } }
      public string Database { get { return _cxInfo.DatabaseInfo.Database; } set { _cxInfo.DatabaseInfo.Database = value; } }
      public string Filename { get { return _cxInfo.DatabaseInfo.AttachFileName; } set { _cxInfo.DatabaseInfo.AttachFileName = value; } }
      public string Username { get { return _cxInfo.DatabaseInfo.UserName; } set { _cxInfo.DatabaseInfo.UserName = value; } }
      public string Password { get { return _cxInfo.DatabaseInfo.Password; } set { _cxInfo.DatabaseInfo.Password = value; } }

      // User-added Oracle-specific members...
      public string Home { get { return GetString("Home"); } set { SetValue("Home", value); } }
      public string SchemaName { get { return GetString("SchemaName"); } set { SetValue("SchemaName", value); } }
      /// <summary>
      /// Falls back to Username when SchemaName is blank; GetString already trims and never returns
      /// null. E.g. SchemaName "" and Username "app" gives "APP".
      /// </summary>
      public string ActualSchemaName { get { return (SchemaName.Trim().Length == 0 ? Username : SchemaName).ToUpperInvariant(); } }
      public string ConnectAs { get { return GetString("ConnectAs"); } set { SetValue("ConnectAs", value); } }
      /// <summary>
      /// Direct and OCI mode share the one stored UseOciMode element, so a missing element means
      /// direct mode.
      /// </summary>
      public bool UseDirectMode { get { return !UseOciMode; } set { UseOciMode = !value; } }
      /// <summary>
      /// A missing element reads as false; setting false stores an element with value "false"
      /// rather than removing it.
      /// </summary>
      public bool UseOciMode { get { return (bool?)_cxInfo.DriverData.Element("UseOciMode") ?? false; } set { _cxInfo.DriverData.SetElementValue("UseOciMode", value); } }
      public string SID { get { return GetString("SID"); } set { SetValue("SID", value); } }

      // User-added MySQL-specific members...
      public string PortString { get { return Port.ToString(); } set { ushort port; if (ushort.TryParse((value ?? "").Trim(), out port)) Port = port; else Port = null; } }
      /// <summary>
      /// The value is read as uint and narrowed to ushort. Setting null makes SetElementValue
      /// remove the element.
      /// </summary>
      public ushort? Port { get { var port = (uint?)_cxInfo.DriverData.Element("Port"); return port == null ? (ushort?)null : (ushort)port.Value; } set { _cxInfo.DriverData.SetElementValue("Port", value); } }

      // User-added Sqlite-specific members...
      public bool CreateDbIfMissing { get { return (bool?)_cxInfo.DriverData.Element("CreateDbIfMissing") ?? false; } set { _cxInfo.DriverData.SetElementValue("CreateDbIfMissing", value); } }

      // User-added ...
      public string ExtraCxOptions { get { return GetString("ExtraCxOptions"); } set { SetValue("ExtraCxOptions", value); } }

      // Useful LINQPad properties...
      public bool Capitalize { get { return !_cxInfo.DynamicSchemaOptions.NoCapitalization; } set { var p = _cxInfo.GetType().GetProperty("NoCapitalization", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (p != null) p.SetValue(_cxInfo, !value, null); } }
      /// <summary>
      /// Same reflection pattern as Capitalize, inverted through NoPluralization.
      /// </summary>
      public bool Pluralize { get { return !_cxInfo.DynamicSchemaOptions.NoPluralization; } set { var p = _cxInfo.GetType().GetProperty("NoPluralization", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); if (p != null) p.SetValue(_cxInfo, !value, null); } }

      // User-added settings...
      public bool MapIntToLong { get { return (bool?)_cxInfo.DriverData.Element("MapIntToLong") ?? false; } set { _cxInfo.DriverData.SetElementValue("MapIntToLong", value); } }
      public bool QuietenAllCaps { get { return (bool?)_cxInfo.DriverData.Element("QuietenAllCaps") ?? false; } set { _cxInfo.DriverData.SetElementValue("QuietenAllCaps", value); } }
      public bool StripUnderscores { get { return (bool?)_cxInfo.DriverData.Element("StripUnderscores") ?? false; } set { _cxInfo.DriverData.SetElementValue("StripUnderscores", value); } }
      public bool IncludeRecycledTables { get { return (bool?)_cxInfo.DriverData.Element("IncludeRecycledTables") ?? false; } set { _cxInfo.DriverData.SetElementValue("IncludeRecycledTables", value); } }
      public string DisplayName { get { return _cxInfo.DisplayName; } set { _cxInfo.DisplayName = value; } }
      /// <summary>
      /// Fields are cleared first, so the connection string rebuilt at the end reflects only what
      /// the chosen provider uses.
      /// </summary>
      public void Update()
      {
         if (IsSQLite)
         {
            // For SQLite only Filename, Password, CreateDbIfMissing and the extra options still
            // matter.
            Server = Database = SchemaName = Username = SID = Home = ConnectAs = "";
            Port = null;
         }
         else if (IsMySQL)
         {
            Filename = SID = Home = ConnectAs = "";
         }
         else if (IsOracle)
         {
            Database = Filename = "";
         }

         // Removes any DriverData element whose value is empty, so blank settings are not
         // persisted.
         _cxInfo.DriverData.Elements().Where(e => String.IsNullOrEmpty(e.Value)).Remove();
            
         // Only a non-empty password marks the custom connection string for encryption.
         _cxInfo.DatabaseInfo.EncryptCustomCxString = Password.Length > 0;
         UpdateCxString();
      }
      public void UpdateCxString()
      {
         // Stores the string with the real password; GetCxString(true) is the masked form for
         // display.
         _cxInfo.DatabaseInfo.CustomCxString = GetCxString(false);
      }
      public string GetCxString(bool hidePassword)
      {
         string cx;
         string pwd = Password ?? "";
         
         // Masks with the same number of asterisks, so "abc" becomes "***".
         if (hidePassword)
            pwd = "".PadRight(pwd.Length, '*');

         // SQLite is checked first, then MySQL, and anything else is built as Oracle. E.g. SQLite
         // with Filename "a.db", CreateDbIfMissing false and no password gives "Data
         // Source=a.db;FailIfMissing=True". For Oracle, direct mode adds Direct=True, SID and Port
         // and omits Home; OCI mode adds Home and omits SID and Port. ConnectAs "default", in any
         // case, is left out.
         if (IsSQLite)
            cx =
                "Data Source=" + Filename +
               (CreateDbIfMissing        ? "" : ";FailIfMissing=True") +
               (String.IsNullOrEmpty(pwd)? "" : ";Password=" + pwd);
         else if (IsMySQL)
            cx =
                "Server=" + Server +
               (Port == null             ? "" : ";Port=" + Port) +
                ";Database=" + Database +
               (String.IsNullOrEmpty(Username) ? "" : ";Uid=" + Username) +
               (String.IsNullOrEmpty(pwd)? "" : ";Pwd=" + pwd);
         else // Oracle
            cx =
                "Server=" + Server +
               (UseDirectMode            ? ";Direct=True" : "") +
               (String.IsNullOrEmpty(Home) || UseDirectMode        ? "" : ";Home=" + Home) +
               (String.IsNullOrEmpty(SID) || UseOciMode            ? "" : ";SID=" + SID) +
               (Port == null   || UseOciMode          ? "" : ";Port=" + Port) +
               (String.IsNullOrEmpty(ConnectAs) || ConnectAs.ToLowerInvariant() == "default" ? "" : ";Connect Mode=" + ConnectAs) +
               (String.IsNullOrEmpty(Username) ? "" : ";User ID=" + Username) +
               (String.IsNullOrEmpty(pwd)? "" : ";Password=" + pwd);

         // The extras are appended untrimmed, with a separating semicolon only when their trimmed
         // text lacks a leading one. E.g. "Pooling=false" yields "...;Pooling=false".
         if (ExtraCxOptions.Trim().Length > 0)
         {
            if (!ExtraCxOptions.Trim().StartsWith(";")) cx += ";";
            cx += ExtraCxOptions;
         }

         return cx;
      }
      /// <summary>
      /// Uses the same order as the Is* checks, so any provider that is neither Oracle nor MySQL
      /// maps to the Sqlite name.
      /// </summary>
      public string GetProviderName()
      {
         return IsOracle ? "IQToolkit.Data.OracleClient" :
                IsMySQL ? "IQToolkit.Data.MySqlClient" :
                "IQToolkit.Data.Sqlite";
      }

      /// <summary>
      /// Null gives false. Provider is compared ignoring case, the extras exactly, and the naming
      /// flags directly. After that only provider-specific fields count: for Oracle, SID and Port
      /// are compared only in direct mode and Home only in OCI mode. SQLite compares just Filename.
      /// Otherwise Database and Username are compared case-sensitively.
      /// </summary>
      public bool IsEquivalentTo(IQProperties other)
      {
         if (other == null)
            return false;
         if (!string.Equals(Provider, other.Provider, StringComparison.OrdinalIgnoreCase))
            return false;
         if (!string.Equals(ExtraCxOptions, other.ExtraCxOptions))
            return false;
         if (Capitalize != other.Capitalize || Pluralize != other.Pluralize)
            return false;

         if (IsOracle)
         {
            return string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(Username, other.Username, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(SchemaName, other.SchemaName, StringComparison.OrdinalIgnoreCase) &&
                   UseDirectMode == other.UseDirectMode && (!UseDirectMode || string.Equals(SID, other.SID, StringComparison.OrdinalIgnoreCase)) &&
                   (!UseDirectMode || Port == other.Port) && (!UseOciMode || string.Equals(Home, other.Home, StringComparison.OrdinalIgnoreCase)) &&
                   string.Equals(ConnectAs, other.ConnectAs, StringComparison.OrdinalIgnoreCase);
         }
         else if (IsSQLite)
         {
            return string.Equals(Filename, other.Filename, StringComparison.OrdinalIgnoreCase);
         }
         else
         {
            return string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase) &&
                   Port == other.Port &&
                   Database == other.Database &&
                   Username == other.Username;
         }
      }

      /// <summary>
      /// A missing element yields "", and the result is always trimmed and never null.
      /// </summary>
      string GetString(string key) { return ((string)_cxInfo.DriverData.Element(key) ?? "").Trim(); }
      /// <summary>
      /// Null or blank removes the element entirely; any other value is stored untrimmed.
      /// </summary>
      void SetValue(string key, string value)
      {
         if (value == null || value.Trim().Length == 0)
            _cxInfo.DriverData.Elements(key).Remove();
         else
            _cxInfo.DriverData.SetElementValue(key, value);
      }
   }
}
