/*
 * Builds the single header line of an export: sGetHeader writes a fixed sequence of
 * semicolon-separated columns that begins with the quoted marker EXTF. Numeric settings are stored
 * and written as plain integers. Every text setting is stored raw and escaped only when read:
 * semicolons become commas, quotes are doubled and the result is wrapped in quotes. CreatedOn is
 * not stored but read from the clock on each access, so the header carries the moment sGetHeader
 * runs.
 */
using System;
using System.Globalization;
using System.Text;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv {
	/// <summary>
	///  DATEV Vorlaufsatz für Buchungsstapel
	/// </summary>
	public class DatevHeader {
		// Format
		//----------------------------------------------------------------------------
		private wfDataCategory lDataCategory;
		private int lFormatVersion;
		private long lCreatedOn;
		private int lImported;
		private string sOrigin;
		private string sExportedBy;
		private string sImportedBy;
		private int lConsultant;
		private int lClient;
		private int lFYBegin;
		private int lLengthOfLedgerAccount;
		private int lDateFrom;
		private int lDateTo;
		private string sLabel;
		private string sInitials;
		private int lRecordType;
		private int lAccountingReason;
		private string sCurrencyCode;
		/// <summary>
		/// Written even when zero, so this column is never blank; it starts at 0.
		/// </summary>
		private int lLocking = 0;
		private string sApplicationInformation;
		//----------------------------------------------------------------------------
		public int Locking {
			get { return lLocking; }
			set { lLocking = value; }
		}

		/// <summary>
		/// Like the other text getters, this returns the escaped and quoted form, not the stored
		/// text, so assigning a read value back would quote it a second time; null or empty gives
		/// an empty quoted pair.
		/// </summary>
		public string ApplicationInformation {
			get {
				if (string.IsNullOrEmpty(sApplicationInformation))
					return "\"\"";

				// Example: a;b"c is returned as a,b""c wrapped in an outer pair of quotes.
				return "\"" + sApplicationInformation.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { this.sApplicationInformation = value; }
		}
		//----------------------------------------------------------------------------
		public wfDataCategory DataCategory {
			get { return this.lDataCategory; }
			set { this.lDataCategory = value; }
		}
		//----------------------------------------------------------------------------
		public string FormatName {
			get {
				if (string.IsNullOrEmpty(sFormatName))
					return "\"\"";

				return "\"" + sFormatName.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sFormatName = value; }
		}
		//----------------------------------------------------------------------------
		public string ImportedBy {
			get {
				if (string.IsNullOrEmpty(sImportedBy))
					return "\"\"";
				return "\"" + sImportedBy.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sImportedBy = value; }
		}
		//----------------------------------------------------------------------------
		public string CurrencyCode {
			get {
				if (string.IsNullOrEmpty(sCurrencyCode))
					return "\"\"";
				return "\"" + sCurrencyCode.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sCurrencyCode = value; }
		}

		public string Label {
			get {
				if (string.IsNullOrEmpty(sLabel))
					return "\"\"";
				return "\"" + sLabel.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sLabel = value; }
		}
		//----------------------------------------------------------------------------
		public string ExportedBy {
			get {
				if (string.IsNullOrEmpty(sExportedBy))
					return "\"\"";
				return "\"" + sExportedBy.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sExportedBy = value; }
		}

		//----------------------------------------------------------------------------
		public string Initials {
			get {
				if (string.IsNullOrEmpty(sInitials))
					return "\"\"";
				return "\"" + sInitials.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sInitials = value; }
		}
		//----------------------------------------------------------------------------
		public string Origin {
			get {
				if (string.IsNullOrEmpty(sOrigin))
					return "\"\"";
				return "\"" + sOrigin.Replace(";", ",").Replace("\"", "\"\"") + "\"";
			}
			set { sOrigin = value; }
		}
		//----------------------------------------------------------------------------
		public int AccountingReason {
			get { return this.lAccountingReason; }
			set { this.lAccountingReason = value; }
		}
		//----------------------------------------------------------------------------
		public int RecordType {
			get { return this.lRecordType; }
			set { this.lRecordType = value; }
		}
		//----------------------------------------------------------------------------
		public int FYBegin {
			get { return this.lFYBegin; }
			set { this.lFYBegin = value; }
		}
		//----------------------------------------------------------------------------
		public int LengthOfLedgerAccount {
			get { return this.lLengthOfLedgerAccount; }
			set { this.lLengthOfLedgerAccount = value; }
		}
		//----------------------------------------------------------------------------
		public int DateTo {
			get { return this.lDateTo; }
			set { this.lDateTo = value; }
		}
		//----------------------------------------------------------------------------
		public int DateFrom {
			get { return this.lDateFrom; }
			set { this.lDateFrom = value; }
		}
		//----------------------------------------------------------------------------
		public int Client {
			get { return this.lClient; }
			set { this.lClient = value; }
		}
		//----------------------------------------------------------------------------
		public int Imported {
			get { return this.lImported; }
			set { this.lImported = value; }
		}
		//----------------------------------------------------------------------------
		public long CreatedOn {
			// Recomputed on every read from the local clock: year through milliseconds form a
			// 17-digit number that fits in a long, and the invariant culture keeps the calendar
			// independent of the current culture, so two reads can differ.
			get {
				return long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff",
								  CultureInfo.InvariantCulture));
			}
		}
		//----------------------------------------------------------------------------
		public int Consultant {
			get { return this.lConsultant; }
			set { this.lConsultant = value; }
		}
		//----------------------------------------------------------------------------
		public int FormatVersion {
			get { return this.lFormatVersion; }
			set { this.lFormatVersion = value; }
		}
		//----------------------------------------------------------------------------
		public int VersionNumber { get; set; } = 700;

		//----------------------------------------------------------------
		string sFormatName = string.Empty;

		//----------------------------------------------------------------------------
		public DatevHeader() {
		}
		//----------------------------------------------------------------------------
		private void CheckHeader() {
		}
		//----------------------------------------------------------------------------
		public string sGetHeader() {
			// The marker column already ends with its separator, so each later value is followed
			// by its own semicolon except the last.
			StringBuilder sb = new StringBuilder("\"EXTF\";");
			sb.Append(VersionNumber);
			sb.Append(";");
			// The cast writes the enum's numeric value instead of its member name.
			sb.Append((int)DataCategory);
			sb.Append(";");
			sb.Append(FormatName);
			sb.Append(";");
			sb.Append(FormatVersion);
			sb.Append(";");
			sb.Append(CreatedOn);
			// The first semicolon closes the CreatedOn column and the second leaves one empty
			// column before Origin.
			sb.Append(";");//Leer
			sb.Append(";");//Leer
			sb.Append(Origin);
			sb.Append(";");
			sb.Append(ExportedBy);
			sb.Append(";");
			sb.Append(";");//Leer
			// Consultant, Client, FYBegin and LengthOfLedgerAccount are written even when zero,
			// giving a literal 0.
			sb.Append(Consultant);
			sb.Append(";");
			sb.Append(Client);
			sb.Append(";");
			sb.Append(FYBegin);
			sb.Append(";");
			sb.Append(LengthOfLedgerAccount);
			sb.Append(";");
			// DateFrom, DateTo, RecordType and AccountingReason are left blank when zero, but
			// their separators are always added, so the column count stays the same.
			if (DateFrom != 0)
				sb.Append(DateFrom);
			sb.Append(";");
			if (DateTo != 0)
				sb.Append(DateTo);
			sb.Append(";");
			sb.Append(Label);
			sb.Append(";");
			sb.Append(Initials);
			sb.Append(";");
			if (RecordType != 0)
				sb.Append(RecordType);
			sb.Append(";");
			if (AccountingReason != 0)
				sb.Append(AccountingReason);
			sb.Append(";");
			sb.Append(Locking);
			sb.Append(";");
			sb.Append(CurrencyCode);
			sb.Append(";");
			// After the CurrencyCode separator come four empty columns, an empty quoted column,
			// two empty columns and another empty quoted column; these fixed placeholders keep
			// ApplicationInformation at its position.
			sb.Append(";");
			sb.Append(";");
			sb.Append(";");
			sb.Append(";");
			sb.Append("\"\"");
			sb.Append(";");
			sb.Append(";");
			sb.Append(";");
			sb.Append("\"\"");
			sb.Append(";");
			// ApplicationInformation is the last column, with no trailing semicolon, and the
			// returned line has no line terminator.
			sb.Append(ApplicationInformation);
			return sb.ToString();
		}
	}
}
