using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dorrador.Sys.Data;
using DtvExample;
using Microsoft.Data.Sqlite;
using Xunit;

namespace TransferAccountingDtv.Tests
{
    /// <summary>
    /// A database made from db/schema.sql and the given scripts of tests/data, opened as the
    /// example program opens it.
    /// </summary>
    internal sealed class TestDb : IDisposable
    {
        private readonly string msFolder = Path.Combine(Path.GetTempPath(), "dtv-" + Guid.NewGuid().ToString("N"));
        public readonly ClientInfo oClientInfo;

        public TestDb(params string[] sScripts)
        {
            Directory.CreateDirectory(msFolder);
            string sDatabase = Path.Combine(msFolder, "test.db");
            using (SqliteConnection oConnection = new SqliteConnection("Data Source=" + sDatabase))
            {
                oConnection.Open();
                foreach (string sScript in new[] { "schema" }.Concat(sScripts))
                    using (SqliteCommand oCommand = oConnection.CreateCommand())
                    {
                        oCommand.CommandText = System.IO.File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", sScript + ".sql"));
                        oCommand.ExecuteNonQuery();
                    }
            }
            oClientInfo = HostRun.goCreateClientInfo(sDatabase);
        }

        public void Exec(string sSQL, QueryParams oParams = null) { DataMethods2.glDBExecutePQ(oClientInfo, sSQL, oParams); }

        /// <summary>
        /// The division's FormatType setting: 1 KNE files, 2 EXTF files.
        /// </summary>
        public void SetFormatType(int lFormatType)
        {
            Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'FormatType',@FormatType)", new QueryParams("FormatType", lFormatType));
        }

        public string Value(string sField, string sTable, string sWhere = "") { return DataMethods.gsGetDBValue(oClientInfo, sField, sTable, sWhere); }

        /// <summary>
        /// Runs one command of the example program.
        /// </summary>
        public bool Run(params string[] sArgs) { return HostRun.gbRun(oClientInfo, sArgs, TextWriter.Null); }

        public List<string> Errors { get { return oClientInfo.oErrors.Cast<ErrorItem>().Select(o => o.sText).ToList(); } }

        /// <summary>
        /// The content of the newest stored file of that name, one char per byte.
        /// </summary>
        public string File(string sName)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "FileName,FileContent", "tdTransferAccountingFiles", "", "", "FileID DESC");
            while (!rs.EOF && rs["FileName"].sValue != sName)
                rs.MoveNext();
            Assert.False(rs.EOF, "keine Datei " + sName + ": " + string.Join(" | ", Errors));
            return rs["FileContent"].sValue;
        }

        /// <summary>
        /// The data rows of a stored EXTF file, split into fields.
        /// </summary>
        public List<string[]> Rows(string sName)
        {
            return File(sName).Split("\r\n").Skip(2).Where(s => s.Length > 0).Select(s => s.Split(';')).ToList();
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(msFolder, true);
        }
    }
}
