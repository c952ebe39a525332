// Stand-in of the host ERP (not part of the plug-in): the data layer on a SQLite database, with
// ClientInfo, its errors, session cache and client properties. Only the members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data
{
    public static class PublicEnums
    {
        public enum wfEnumDataSources { wfDBDataSource, eSearchDB, DataBaseConnection }

        public enum wfEnumErrorTypes { Error, wfError, wfAppErrors, wfAppWarnings }

        public enum wfEnumTransferTypes { wfTrfTypeSales = 1, wfTrfTypePurchase = 2, wfTrfTypeOpenItemReceived = 5, wfTrfTypeOpenItemPayment = 6 }

        public enum wfEnumBusinessFunctions { wfBFOpenItems = 5 }

        public enum wfEnumOpenItemJournalTransferTypes { ACC_LEDGER_LABELS = 12 }
    }

    public class ErrorItem
    {
        public string sText;
        public wfEnumErrorTypes lType;
    }

    public class ErrorCollection : IEnumerable
    {
        private List<ErrorItem> mcolItems = new List<ErrorItem>();

        public bool bAdd(string sText)
        {
            return bAdd(0, sText, "", wfEnumErrorTypes.Error);
        }

        public bool bAdd(int lNumber, string sText, string sSource, wfEnumErrorTypes lType, int lExtra = 0)
        {
            mcolItems.Add(new ErrorItem { sText = sText, lType = lType });
            return true;
        }

        public IEnumerator GetEnumerator() { return mcolItems.GetEnumerator(); }
    }

    public class SessionCache
    {
        private Dictionary<string, object> mdicValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public bool gbSetValue(string sArea, string sGroup, string sKey, object vntValue)
        {
            mdicValues[sArea + "/" + sGroup + "/" + sKey] = vntValue;
            return true;
        }

        public int glGetValue(string sArea, string sGroup, string sKey, int lDefault)
        {
            object vntValue;
            return mdicValues.TryGetValue(sArea + "/" + sGroup + "/" + sKey, out vntValue) ? DataTypeFunctions.glCInt(vntValue) : lDefault;
        }
    }

    public class ClientProperties
    {
        public int lDivisionNr;
        public DateTime dtBookingDate;
        public string sCurrentUser = "";
        public string sCurrentLanguage = "D";
        internal string msDatabaseFile = "";

        /// <summary>
        /// The name of the open database, the file name without folder and extension.
        /// </summary>
        public string get_sCurrentDatabase(bool bShort)
        {
            return System.IO.Path.GetFileNameWithoutExtension(msDatabaseFile);
        }
    }

    /// <summary>
    /// One SQLite connection; commands join its open transaction.
    /// </summary>
    public class DataConnection
    {
        internal SqliteConnection moConnection;
        internal SqliteTransaction moTransaction;

        internal DataConnection(string sDatabaseFile)
        {
            moConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sDatabaseFile, Mode = SqliteOpenMode.ReadWrite }.ToString());
            moConnection.Open();
        }

        public bool gbBeginTrans(ClientInfo oClientInfo)
        {
            if (moTransaction != null)
                return false;
            moTransaction = moConnection.BeginTransaction();
            return true;
        }

        public bool gbCommitTrans(ClientInfo oClientInfo)
        {
            if (moTransaction == null)
                return false;
            moTransaction.Commit();
            moTransaction = null;
            return true;
        }

        public bool gbRollbackTrans(ClientInfo oClientInfo)
        {
            if (moTransaction == null)
                return false;
            moTransaction.Rollback();
            moTransaction = null;
            return true;
        }

        internal SqliteCommand moCommand(string sSQL, QueryParams oParams)
        {
            SqliteCommand oCommand = moConnection.CreateCommand();
            // The host's SQL is T-SQL; ISNULL is the one function SQLite names otherwise.
            oCommand.CommandText = Regex.Replace(sSQL, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
            oCommand.Transaction = moTransaction;
            if (oParams != null)
                foreach (KeyValuePair<string, object> oParam in oParams.mcolParams)
                    oCommand.Parameters.AddWithValue("@" + oParam.Key, oParam.Value ?? DBNull.Value);
            return oCommand;
        }
    }

    public class ClientInfo
    {
        public ErrorCollection oErrors = new ErrorCollection();
        public SessionCache oSessionCache = new SessionCache();
        public ClientProperties oClientProperties = new ClientProperties();
        public DataConnection oDataConn;
        public string sClientID = "";
        public string sDocPath = "";
        internal Dictionary<string, object> mdicClientValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, string> mdicValueCache = new Dictionary<string, string>();

        public ClientInfo(string sDatabaseFile)
        {
            oDataConn = new DataConnection(sDatabaseFile);
            oClientProperties.msDatabaseFile = sDatabaseFile;
        }

        public void LogSysEvent(string sText)
        {
            System.Diagnostics.Trace.WriteLine(sText);
        }
    }

    public class QueryParams
    {
        internal Dictionary<string, object> mcolParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public QueryParams() { }

        public QueryParams(string sName, int lValue) { AddParamInt(sName, lValue); }

        public void AddParamString(string sName, string sValue) { mcolParams[sName] = sValue; }

        public void AddParamInt(string sName, int lValue) { mcolParams[sName] = lValue; }
    }

    /// <summary>
    /// One column of the current row. Conversions use the invariant culture.
    /// </summary>
    public class Field
    {
        private object mvntValue;

        internal Field(object vntValue) { mvntValue = vntValue; }

        public object Value { get { return mvntValue ?? DBNull.Value; } }
        public string sValue { get { return DataTypeFunctions.gsCStr(mvntValue); } }
        public int lValue { get { return DataTypeFunctions.glCInt(mvntValue); } }
        public decimal cValue { get { return DataTypeFunctions.gcCCur(mvntValue); } }
        public bool bValue { get { return DataTypeFunctions.gbCBool(mvntValue); } }
        public DateTime dtValue { get { return DataTypeFunctions.gdtCDate(mvntValue); } }
    }

    /// <summary>
    /// All rows of a query, loaded at once; columns are found case-insensitively.
    /// </summary>
    public class Recordset
    {
        private List<string> mcolNames = new List<string>();
        private List<object[]> mcolRows = new List<object[]>();
        private int mlPosition;

        internal Recordset(SqliteCommand oCommand)
        {
            using (SqliteDataReader oReader = oCommand.ExecuteReader())
            {
                for (int i = 0; i < oReader.FieldCount; i++)
                    mcolNames.Add(oReader.GetName(i));
                while (oReader.Read())
                {
                    object[] vntRow = new object[oReader.FieldCount];
                    oReader.GetValues(vntRow);
                    // Memos are stored as UTF-8 blobs (see gbUpdateMemo).
                    for (int i = 0; i < vntRow.Length; i++)
                        if (vntRow[i] is byte[])
                            vntRow[i] = System.Text.Encoding.UTF8.GetString((byte[])vntRow[i]);
                    mcolRows.Add(vntRow);
                }
            }
        }

        public bool EOF { get { return mlPosition >= mcolRows.Count; } }

        public void MoveNext() { mlPosition++; }

        public void Close() { }

        public Field get_Fields(int lIndex)
        {
            if (EOF)
                throw new InvalidOperationException("Recordset: kein aktueller Datensatz");
            return new Field(mcolRows[mlPosition][lIndex]);
        }

        public Field get_Fields(string sName)
        {
            int lIndex = mcolNames.FindIndex(s => string.Equals(s, sName, StringComparison.OrdinalIgnoreCase));
            if (lIndex < 0)
                throw new ArgumentException("Recordset: unbekanntes Feld " + sName);
            return get_Fields(lIndex);
        }

        public Field get_Item(string sName) { return get_Fields(sName); }

        [System.Runtime.CompilerServices.IndexerName("FieldValue")]
        public Field this[string sName] { get { return get_Fields(sName); } }

        [System.Runtime.CompilerServices.IndexerName("FieldValue")]
        public Field this[int lIndex] { get { return get_Fields(lIndex); } }
    }

    public class FastRecordset : Recordset
    {
        internal FastRecordset(SqliteCommand oCommand) : base(oCommand) { }
    }

    public static class DataMethods
    {
        internal static string msSelect(string sFields, string sTable, string sWhere, string sGroup, string sOrder)
        {
            string sSQL = "SELECT " + sFields + " FROM " + sTable;
            if (!string.IsNullOrEmpty(sWhere)) sSQL += " WHERE " + sWhere;
            if (!string.IsNullOrEmpty(sGroup)) sSQL += " GROUP BY " + sGroup;
            if (!string.IsNullOrEmpty(sOrder)) sSQL += " ORDER BY " + sOrder;
            return sSQL;
        }

        /// <summary>
        /// The first column of the first row, null when there is no row.
        /// </summary>
        internal static object mvntGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, QueryParams oParams = null, string sOrder = "")
        {
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(msSelect(sField, sTable, sWhere, "", sOrder) + " LIMIT 1", oParams))
            {
                object vntValue = oCommand.ExecuteScalar();
                return vntValue is DBNull ? null : vntValue;
            }
        }

        public static string gsGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, string sDefault = "", wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            object vntValue = mvntGetDBValue(oClientInfo, sField, sTable, sWhere);
            return vntValue == null ? sDefault : DataTypeFunctions.gsCStr(vntValue);
        }

        public static string gsGetDBValueCache(ClientInfo oClientInfo, string sField, string sTable, string sWhere, string sDefault = "", wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            string sKey = msSelect(sField, sTable, sWhere, "", "");
            string sValue;
            if (!oClientInfo.mdicValueCache.TryGetValue(sKey, out sValue))
            {
                sValue = gsGetDBValue(oClientInfo, sField, sTable, sWhere, sDefault, lSource);
                oClientInfo.mdicValueCache[sKey] = sValue;
            }
            return sValue;
        }

        public static int glGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, int lDefault = 0, wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            object vntValue = mvntGetDBValue(oClientInfo, sField, sTable, sWhere);
            return vntValue == null ? lDefault : DataTypeFunctions.glCInt(vntValue);
        }

        public static bool gbGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, bool bDefault = false, wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            object vntValue = mvntGetDBValue(oClientInfo, sField, sTable, sWhere);
            return vntValue == null ? bDefault : DataTypeFunctions.gbCBool(vntValue);
        }

        public static DateTime gdtGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sWhere, DateTime dtDefault, wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            object vntValue = mvntGetDBValue(oClientInfo, sField, sTable, sWhere);
            return vntValue == null ? dtDefault : DataTypeFunctions.gdtCDate(vntValue);
        }

        public static bool gbDBExists(ClientInfo oClientInfo, string sFields, string sTable, string sWhere, wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            return gbDBExistsPQ(oClientInfo, sFields, sTable, sWhere, null);
        }

        public static bool gbDBExistsPQ(ClientInfo oClientInfo, string sFields, string sTable, string sWhere, QueryParams oParams)
        {
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(msSelect(sFields, sTable, sWhere, "", "") + " LIMIT 1", oParams))
            using (SqliteDataReader oReader = oCommand.ExecuteReader())
                return oReader.Read();
        }

        /// <summary>
        /// Every row as a DynamicObject of its columns; the business objects load through this.
        /// </summary>
        internal static List<DynamicObject> mcolGetMembers(ClientInfo oClientInfo, string sTable, string sWhere, QueryParams oParams, string sOrder)
        {
            List<DynamicObject> colMembers = new List<DynamicObject>();
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(msSelect("*", sTable, sWhere, "", sOrder), oParams))
            using (SqliteDataReader oReader = oCommand.ExecuteReader())
                while (oReader.Read())
                {
                    DynamicObject oMember = new DynamicObject();
                    for (int i = 0; i < oReader.FieldCount; i++)
                        oMember.set_Prop(oReader.GetName(i), oReader.IsDBNull(i) ? null : oReader.GetValue(i));
                    colMembers.Add(oMember);
                }
            return colMembers;
        }

        public static Recordset grsGetDBRecordset(ClientInfo oClientInfo, string sFields, string sTable, string sWhere, string sGroup = "", string sOrder = "", wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(msSelect(sFields, sTable, sWhere, sGroup, sOrder), null))
                return new Recordset(oCommand);
        }

        public static FastRecordset gfrsGetFastRecordset(ClientInfo oClientInfo, string sFields, string sTable, string sWhere, string sGroup = "", string sOrder = "", wfEnumDataSources lSource = wfEnumDataSources.wfDBDataSource)
        {
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(msSelect(sFields, sTable, sWhere, sGroup, sOrder), null))
                return new FastRecordset(oCommand);
        }
    }

    public static class DataMethods2
    {
        public static int glDBExecute(ClientInfo oClientInfo, string sSQL)
        {
            return glDBExecutePQ(oClientInfo, sSQL, null);
        }

        public static int glDBExecutePQ(ClientInfo oClientInfo, string sSQL, QueryParams oParams)
        {
            using (SqliteCommand oCommand = oClientInfo.oDataConn.moCommand(sSQL, oParams))
                return oCommand.ExecuteNonQuery();
        }

        public static int glDBUpdate(ClientInfo oClientInfo, string sTable, string sSet, string sWhere)
        {
            return glDBUpdatePQ(oClientInfo, sTable, sSet, sWhere, null);
        }

        public static int glDBUpdatePQ(ClientInfo oClientInfo, string sTable, string sSet, string sWhere, QueryParams oParams)
        {
            return glDBExecutePQ(oClientInfo, "UPDATE " + sTable + " SET " + sSet + " WHERE " + sWhere, oParams);
        }

        /// <summary>
        /// The memo is bound as UTF-8 bytes: SQLite cuts a text parameter at its first NUL char.
        /// </summary>
        public static bool gbUpdateMemo(ClientInfo oClientInfo, string sTable, string sField, string sValue, string sWhere)
        {
            QueryParams oParams = new QueryParams();
            oParams.mcolParams["Memo"] = System.Text.Encoding.UTF8.GetBytes(sValue);
            return glDBUpdatePQ(oClientInfo, sTable, sField + "=@Memo", sWhere, oParams) > 0;
        }
    }

    public static class DataTools
    {
        public static string gsStr2Sql(string sValue)
        {
            return "'" + (sValue ?? "").Replace("'", "''") + "'";
        }

        public static string gsDate2Sql(DateTime dtValue) { return Extensions.gs2Sql(dtValue, false); }
    }

    public static class Extensions
    {
        public static bool bIsNullOrEmpty(this string sValue) { return string.IsNullOrEmpty(sValue); }

        public static bool bIsNotNullOrEmpty(this string sValue) { return !string.IsNullOrEmpty(sValue); }

        public static int Len(this string sValue) { return StringFunctions.Len(sValue); }

        public static string Left(this string sValue, int lLength) { return StringFunctions.Left(sValue, lLength); }

        public static string Right(this string sValue, int lLength) { return StringFunctions.Right(sValue, lLength); }

        public static string Mid(this string sValue, int lStart) { return StringFunctions.Mid(sValue, lStart); }

        public static bool IsNumeric(this string sValue) { return DataTypeFunctions.IsNumeric(sValue); }

        public static int glCInt(this string sValue) { return DataTypeFunctions.glCInt(sValue); }

        public static string Replace(this string sValue, string sFind, object vntReplace, bool bIgnoreCase)
        {
            return StringFunctions.Replace(sValue, sFind, vntReplace, bIgnoreCase);
        }

        public static string Format(this decimal cValue, string sFormat) { return StringFunctions.Format(cValue, sFormat); }

        public static decimal gcRound(this decimal cValue, int lDecimals, ParserEquations.wfEnumParserResultType lType)
        {
            return DataTypeFunctions.gcRound(cValue, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundEvenUp);
        }

        public static string gs2Sql(this string sValue) { return DataTools.gsStr2Sql(sValue); }

        public static string gs2Sql(DateTime dtValue, bool bWithTime)
        {
            return "'" + dtValue.ToString(bWithTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Joins the clause with AND when bAdd is true.
        /// </summary>
        public static string gsClauseAnd(this string sWhere, string sClause, bool bAdd)
        {
            if (!bAdd) return sWhere;
            return string.IsNullOrEmpty(sWhere) ? sClause : sWhere + " AND " + sClause;
        }
    }
}
