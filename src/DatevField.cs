/*
 * Describes one column of an exported record and turns its current value into text for a
 * semicolon-separated line. The constructors chain from the shortest form, so each longer one
 * first applies label, length, Text type and fixed length, then sets the format type, decimals,
 * format expression and required flag. Most members only store settings. ToString is where Value,
 * the format type, Length, DecimalPlaces, FormatExpression and oCultureInfo come together, and it
 * casts Value directly to the type its branch expects.
 */
using dorrador.Sys.Data;
using System;
using System.Globalization;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv {
	/// <summary>
	/// Felder eines DATEV-Datensatzes
	/// </summary>
	public class DatevField {
		//----------------------------------------------------------------------------
		private string sId;
		/// <summary>
		/// ToString casts this to string for Text and Account, to decimal for Number and to
		/// DateTime for Date, so any other runtime type throws InvalidCastException there.
		/// </summary>
		private object oValue;
		private string sDisplayGroupId;
		private int lOrdinalNumber;
		private string sLabel;
		private string sLabelAlias;
		private bool bImportable;
		private bool bExportable;
		/// <summary>
		/// Maximum character count for Text output, counted after quote escaping; ToString
		/// truncates by this value, not by lFixedLength.
		/// </summary>
		private int lLength;
		private int lDecimalPlaces;
		private string sFormatType;
		private wfFormatType lFormatType;
		private string sFormatExpression;
		private string sCalculationRule;
		private bool bNecessary;
		private bool bIsFormatable;
		private bool bDecimalsEditable;
		private string sGroupingSymbol;
		private wfCreditDebitSign lCreditDebitSign;
		private string sBaseId;
		private int lFixedLength;
		private bool bAddCreditDebitSign;
		private int lMaxCount;
		private string sDisplayOptions;
		//----------------------------------------------------------------------------
		public System.IFormatProvider oCultureInfo = CultureInfo.CreateSpecificCulture("de-DE"); // Sonst wird bei Export in US-Setting das Komma als Punkt ausgegeben
		//----------------------------------------------------------------------------
		public DatevField() {
		}
		//----------------------------------------------------------------------------
		public DatevField(string sLabel) {
			this.sLabel = sLabel;
		}
		//----------------------------------------------------------------------------
		private DatevField(string sLabel, int lLength)
			: this(sLabel) {
			// Text is the default so that a field built from label and length alone comes out as a
			// quoted string; FixedLength starts equal to the length.
			this.lLength = lLength;
			this.lFormatType = wfFormatType.Text;
			this.FixedLength = lLength;
		}
		//----------------------------------------------------------------------------
		public DatevField(string sLabel, wfFormatType lFormatType, int lLength)
			: this(sLabel, lLength) {
			this.lFormatType = lFormatType;
		}
		//----------------------------------------------------------------------------
		public DatevField(string sLabel, wfFormatType lFormatType, int lLength, int lDecimalPlaces)
			: this(sLabel, lFormatType, lLength) {
			this.lDecimalPlaces = lDecimalPlaces;
			// The extra one reserves a place for the decimal separator: length 10 with 2 decimals
			// gives FixedLength 10 + 2 + 1 = 13, while zero or negative decimals leave it at the
			// length.
			if (lDecimalPlaces > 0)
				FixedLength += lDecimalPlaces + 1;
		}
		//----------------------------------------------------------------------------
		public DatevField(string sLabel, wfFormatType lFormatType, int lLength, int lDecimalPlaces, string sFormatExpression)
			: this(sLabel, lFormatType, lLength, lDecimalPlaces) {
			this.sFormatExpression = sFormatExpression;
		}
		//----------------------------------------------------------------------------
		public DatevField(string sLabel, wfFormatType lFormatType, int lLength, int lDecimalPlaces, string sFormatExpression, bool bNecessary)
			: this(sLabel, lFormatType, lLength, lDecimalPlaces, sFormatExpression) {
			this.bNecessary = bNecessary;
		}
		//----------------------------------------------------------------------------
		public string Id {
			get { return this.sId; }
			set { this.sId = value; }
		}
		//----------------------------------------------------------------------------
		public object Value {
			get { return this.oValue; }
			set { this.oValue = value; }
		}
		//----------------------------------------------------------------------------
		public string DisplayGroupId {
			get { return this.sDisplayGroupId; }
			set { this.sDisplayGroupId = value; }
		}
		//----------------------------------------------------------------------------
		public int OrdinalNumber {
			get { return this.lOrdinalNumber; }
			set { this.lOrdinalNumber = value; }
		}
		//----------------------------------------------------------------------------
		public string Label {
			get { return this.sLabel; }
			set { this.sLabel = value; }
		}
		//----------------------------------------------------------------------------
		public string LabelAlias {
			get { return this.sLabelAlias; }
			set { this.sLabelAlias = value; }
		}
		//----------------------------------------------------------------------------
		public bool Importable {
			get { return this.bImportable; }
			set { this.bImportable = value; }
		}
		//----------------------------------------------------------------------------
		public bool Exportable {
			get { return this.bExportable; }
			set { this.bExportable = value; }
		}
		//----------------------------------------------------------------------------
		public int Length {
			get { return this.lLength; }
			set { this.lLength = value; }
		}
		//----------------------------------------------------------------------------
		public int DecimalPlaces {
			get { return this.lDecimalPlaces; }
			set { this.lDecimalPlaces = value; }
		}
		//----------------------------------------------------------------------------
		public string FormatType {
			get { return this.sFormatType; }
			set { this.sFormatType = value; }
		}
		//----------------------------------------------------------------------------
		public string FormatExpression {
			get { return this.sFormatExpression; }
			set { this.sFormatExpression = value; }
		}
		//----------------------------------------------------------------------------
		public string CalculationRule {
			get { return this.sCalculationRule; }
			set { this.sCalculationRule = value; }
		}
		//----------------------------------------------------------------------------
		public bool Necessary {
			get { return this.bNecessary; }
			set { this.bNecessary = value; }
		}
		//----------------------------------------------------------------------------
		public bool IsFormatable {
			get { return this.bIsFormatable; }
			set { this.bIsFormatable = value; }
		}
		//----------------------------------------------------------------------------
		public bool DecimalsEditable {
			get { return this.bDecimalsEditable; }
			set { this.bDecimalsEditable = value; }
		}
		//----------------------------------------------------------------------------
		public string GroupingSymbol {
			get { return this.sGroupingSymbol; }
			set { this.sGroupingSymbol = value; }
		}
		//----------------------------------------------------------------------------
		public string CreditDebitSign {

			get {
				// Returns the enum member name, so after a set it reads back as "S" or "H" in
				// upper case.
				return lCreditDebitSign.ToString();
			}
			set {
				// Only "s" in either case selects S; every other string, including "h" and the
				// empty string, selects H, and a null value throws NullReferenceException from
				// ToLower.
				switch (value.ToLower()) {
					case "s":
						lCreditDebitSign = wfCreditDebitSign.S;
						break;
					default:
						lCreditDebitSign = wfCreditDebitSign.H;
						break;
				}
			}
		}
		//----------------------------------------------------------------------------
		public string BaseId {
			get { return this.sBaseId; }
			set { this.sBaseId = value; }
		}
		//----------------------------------------------------------------------------
		public int FixedLength {
			get { return this.lFixedLength; }
			set { this.lFixedLength = value; }
		}
		//----------------------------------------------------------------------------
		public bool AddCreditDebitSign {
			get { return this.bAddCreditDebitSign; }
			set { this.bAddCreditDebitSign = value; }
		}
		//----------------------------------------------------------------------------
		public int MaxCount {
			get { return this.lMaxCount; }
			set { this.lMaxCount = value; }
		}
		//----------------------------------------------------------------------------
		public string DisplayOptions {
			get { return this.sDisplayOptions; }
			set { this.sDisplayOptions = value; }
		}
		//----------------------------------------------------------------------------
		public override string ToString() {
			// Empty handling comes first so the casts below never see null: a Text field still
			// writes an empty quoted pair, while Date and every other type write nothing between
			// the separators.
			if (oValue == null || Extensions.bIsNullOrEmpty(oValue.ToString())) {
				switch (this.lFormatType) {
					case wfFormatType.Date:
						return string.Empty;
					case wfFormatType.Text:
						return "\"\"";
				}
				return string.Empty;
			}
			switch (this.lFormatType) {
				case wfFormatType.Text:
					var temp = (string)oValue;
					// Semicolons become commas because the semicolon separates columns, and each
					// quote is doubled so the value can sit inside quotes.
					temp = temp.Replace(";", ",");
					temp = temp.Replace("\"", "\"\"");
					// The check uses the escaped text, so every doubled quote counts twice toward
					// Length.
					if (temp.Length > Length) {
						temp = temp.Substring(0, Length);
						// Cutting can split a doubled quote and leave a lone one before the
						// closing quote, so all trailing quotes are removed: with Length 5, abcd"x
						// escapes to abcd""x, is cut to abcd" and trimmed to abcd, and the result
						// may end up shorter than Length.
						temp = temp.TrimEnd('"');
					}
					return "\"" + temp + "\"";
				case wfFormatType.Number:
					var number = (decimal)oValue;
					// Math.Round on decimal rounds midpoints to even, so 12.345 with 2 places
					// gives 12.34; the German culture writes a comma separator (12,34) with no
					// grouping, and no zeros are padded on, so 12.5 stays 12,5.
					number = System.Math.Round(number, DecimalPlaces);
					return number.ToString(oCultureInfo);
				case wfFormatType.Account:

					// Account values are written verbatim, with no quotes, escaping or truncation.
					return (string)oValue;
				case wfFormatType.Date:
					var date = (DateTime)oValue;
					// DateTime.MinValue counts as no date and gives an empty column, just as a
					// null value does.
					if (date == DateTime.MinValue)
						return string.Empty;
					// When FormatExpression is null, the current culture's default date pattern
					// applies.
					return date.ToString(this.FormatExpression);
				default:
					// Any other format type writes nothing, even when a value is present.
					return string.Empty;
			}
		}
		//----------------------------------------------------------------------------
	}
}
