/*
 * Describes one DATEV entry batch record and fills it with data. InitFormatDescription names the
 * format, InitHeader builds the header from the transfer settings and management data, InitFields
 * lays out the ordered column list, and SetValues copies one booking's properties into those
 * columns by position. The header's version number (700 or any other) changes column widths, adds
 * four trailing columns and picks the header format version, so InitHeader must run before
 * InitFields and SetValues. The tax columns depend on database lookups of EU thresholds and tax
 * codes. Both InitFields and SetValues end by raising an event that passes this format object to
 * outside handlers.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.PublicEnums;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
  public class DatevEntryBatchFormat : DatevAsciiFormat
  {
    public DatevEntryBatchFormat(clsTransfer oTransfer, DynamicObject oDynManagData) : base(oTransfer, oDynManagData)
    {
    }

    public override void InitFormatDescription()
    {
      this.Name = "Buchungsstapel";
      this.FormatId = (int)wfDataCategory.EntryBatch;
    }

    /// <summary>
    /// Builds a new column list on each call. An entry's position in the list is its column index,
    /// and SetValues writes by fixed indices, so inserting, removing or reordering an entry shifts
    /// every later index. With version 700 the list has 120 entries (indices 0 to 119); with any
    /// other version it has 116 (0 to 115).
    /// </summary>
    public override void InitFields()
    {
      this.oFields = new List<DatevField>();
      this.oFields.Add(new DatevField("Umsatz (ohne Soll/Haben-Kz)", wfFormatType.Number, 10, 2, "", true));
      this.oFields.Add(new DatevField("Soll/Haben-Kennzeichen", wfFormatType.Text, 1, 0, "", true));
      this.oFields.Add(new DatevField("WKZ Umsatz", wfFormatType.Text, 3, 0));
      this.oFields.Add(new DatevField("Kurs", wfFormatType.Number, 4, 6));
      this.oFields.Add(new DatevField("Basis-Umsatz", wfFormatType.Number, 10, 2));
      this.oFields.Add(new DatevField("WKZ Basis-Umsatz", wfFormatType.Text, 3, 0));
      this.oFields.Add(new DatevField("Konto", wfFormatType.Account, 9, 0));
      this.oFields.Add(new DatevField("Gegenkonto (ohne BU-Schlüssel)", wfFormatType.Account, 9, 0));
      // Both branches add the same three columns, so the indices after them are the same for every
      // version. Version 700 only widens BU-Schlüssel from 2 to 4 and Belegfeld 1 from 12 to 36.
      if (this.oHeader.VersionNumber == 700)
      {
        this.oFields.Add(new DatevField("BU-Schlüssel", wfFormatType.Text, 4, 0));
        this.oFields.Add(new DatevField("Belegdatum", wfFormatType.Date, 4, 0, "ddMM"));
        this.oFields.Add(new DatevField("Belegfeld 1", wfFormatType.Text, 36, 0));
      }
      else
      {
        this.oFields.Add(new DatevField("BU-Schlüssel", wfFormatType.Text, 2, 0));
        this.oFields.Add(new DatevField("Belegdatum", wfFormatType.Date, 4, 0, "ddMM"));
        this.oFields.Add(new DatevField("Belegfeld 1", wfFormatType.Text, 12, 0));
      }
      this.oFields.Add(new DatevField("Belegfeld 2", wfFormatType.Text, 12, 0));
      this.oFields.Add(new DatevField("Skonto", wfFormatType.Number, 8, 2));
      this.oFields.Add(new DatevField("Buchungstext", wfFormatType.Text, 60, 0));
      this.oFields.Add(new DatevField("Postensperre", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("Diverse Adressnummer", wfFormatType.Text, 9, 0));
      this.oFields.Add(new DatevField("Geschäftspartnerbank", wfFormatType.Number, 3, 0));
      this.oFields.Add(new DatevField("Sachverhalt", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("Zinssperre", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("Beleglink", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 1", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 1", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 2", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 2", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 3", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 3", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 4", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 4", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 5", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 5", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 6", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 6", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 7", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 7", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Beleginfo - Art 8", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Beleginfo - Inhalt 8", wfFormatType.Text, 210, 0));

      // The entry count is again the same in both branches, so indices 36 to 38 stay fixed.
      // Version 700 gives the two cost centre columns 36 instead of 8, and Kost-Menge 12,4 instead
      // of 9,2.
      if (this.oHeader.VersionNumber == 700)
      {
        this.oFields.Add(new DatevField("KOST1 - Kostenstelle", wfFormatType.Text, 36, 0));
        this.oFields.Add(new DatevField("KOST2 - Kostenstelle", wfFormatType.Text, 36, 0));
        this.oFields.Add(new DatevField("Kost-Menge", wfFormatType.Number, 12, 4));
      }
      else
      {
        this.oFields.Add(new DatevField("KOST1 - Kostenstelle", wfFormatType.Text, 8, 0));
        this.oFields.Add(new DatevField("KOST2 - Kostenstelle", wfFormatType.Text, 8, 0));
        this.oFields.Add(new DatevField("Kost-Menge", wfFormatType.Number, 9, 2));
      }

      this.oFields.Add(new DatevField("EU-Land u. UStID", wfFormatType.Text, 15, 0));
      this.oFields.Add(new DatevField("EU-Steuersatz", wfFormatType.Number, 2, 2));
      this.oFields.Add(new DatevField("Abw. Versteuerungsart", wfFormatType.Text, 1, 0));
      this.oFields.Add(new DatevField("Sachverhalt L+L", wfFormatType.Number, 3, 0));
      this.oFields.Add(new DatevField("Funktionsergänzung L+L", wfFormatType.Number, 3, 0));
      this.oFields.Add(new DatevField("BU 49 Hauptfunktionstyp", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("BU 49 Hauptfunktionsnummer", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("BU 49 Funktionsergänzung", wfFormatType.Number, 3, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 1", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 1", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 2", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 2", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 3", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 3", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 4", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 4", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 5", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 5", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 6", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 6", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 7", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 7", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 8", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 8", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 9", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 9", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 10", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 10", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 11", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 11", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 12", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 12", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 13", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 13", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 14", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 14", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 15", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 15", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 16", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 16", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 17", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 17", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 18", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 18", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 19", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 19", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Zusatzinformation - Art 20", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Zusatzinformation- Inhalt 20", wfFormatType.Text, 210, 0));
      this.oFields.Add(new DatevField("Stück", wfFormatType.Number, 8, 0));
      this.oFields.Add(new DatevField("Gewicht", wfFormatType.Number, 8, 2));
      this.oFields.Add(new DatevField("Zahlweise", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("Forderungsart", wfFormatType.Text, 10, 0));
      this.oFields.Add(new DatevField("Veranlagungsjahr", wfFormatType.Date, 4, 0, "yyyy"));
      this.oFields.Add(new DatevField("Zugeordnete Fälligkeit", wfFormatType.Date, 8, 0, "ddMMyyyy"));
      this.oFields.Add(new DatevField("Skontotyp", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("Auftragsnummer", wfFormatType.Text, 30, 0));
      this.oFields.Add(new DatevField("Buchungstyp", wfFormatType.Text, 2, 0));
      this.oFields.Add(new DatevField("USt-Schlüssel (Anzahlungen)", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("EU-Land (Anzahlungen)", wfFormatType.Text, 2, 0));
      this.oFields.Add(new DatevField("Sachverhalt L+L (Anzahlungen)", wfFormatType.Number, 3, 0));
      this.oFields.Add(new DatevField("EU-Steuersatz (Anzahlungen)", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("Erlöskonto (Anzahlungen)", wfFormatType.Account, 9, 0));
      this.oFields.Add(new DatevField("Herkunft-Kz", wfFormatType.Text, 2, 0));
      this.oFields.Add(new DatevField("Buchungs GUID", wfFormatType.Text, 1, 0));
      this.oFields.Add(new DatevField("KOST-Datum", wfFormatType.Date, 8, 0, "ddMMyyyy"));
      this.oFields.Add(new DatevField("SEPA-Mandatsreferenz", wfFormatType.Text, 35, 0));
      this.oFields.Add(new DatevField("Skontosperre", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("Gesellschaftername", wfFormatType.Text, 76, 0));
      this.oFields.Add(new DatevField("Beteiligtennummer", wfFormatType.Number, 4, 0));
      this.oFields.Add(new DatevField("Identifikationsnummer", wfFormatType.Text, 11, 0));
      this.oFields.Add(new DatevField("Zeichnernummer", wfFormatType.Text, 20, 0));
      this.oFields.Add(new DatevField("Postensperre bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
      this.oFields.Add(new DatevField("Bezeichnung SoBil-Sachverhalt", wfFormatType.Text, 30, 0));
      this.oFields.Add(new DatevField("Kennzeichen SoBil-Buchung", wfFormatType.Number, 2, 0));
      this.oFields.Add(new DatevField("Festschreibung", wfFormatType.Number, 1, 0));
      this.oFields.Add(new DatevField("Leistungsdatum", wfFormatType.Date, 8, 0, "ddMMyyyy"));
      this.oFields.Add(new DatevField("Datum Zuord. Steuerperiode", wfFormatType.Date, 8, 0, "ddMMyyyy"));

      // Only version 700 gets indices 116 to 119. SetValues writes those indices only under the
      // same version check, because on other versions the list ends at 115.
      if (this.oHeader.VersionNumber == 700)
      {
        this.oFields.Add(new DatevField("Fälligkeit", wfFormatType.Date, 8, 0, "ddMMyyyy"));
        this.oFields.Add(new DatevField("Generalumkehr", wfFormatType.Text, 1, 0));
        this.oFields.Add(new DatevField("Steuersatz", wfFormatType.Number, 2, 2));
        this.oFields.Add(new DatevField("Land", wfFormatType.Text, 2, 0));
      }

      // Handlers get this format object under the key BatchFormat after the column list is
      // complete and before any values are set.
      DynamicObject oCallers = new DynamicObject();
      oCallers.set_Prop("BatchFormat", this);
      SysEvents.gbRaiseBeforeEventObject(this.oClientInfo, "DatevEntryBatchFormat", "InitFields", "", oCallers);
    }

    public override void SetValues(Recordset rs)
    {
    }

    /// <summary>
    /// Fills the columns for one booking from oSet. The same column list is reused on every call,
    /// so each column this method handles is written on every path, with null where there is
    /// nothing to export. That way no value from an earlier booking stays behind.
    /// </summary>
    public override void SetValues(DynamicObject oSet)
    {
      // lMaxTaxRate is the upper bound for a tax rate in percent. A rate above 100 is not written
      // to the rate field.
      int lMaxTaxRate = 100;
      int lFaktorUST2 = 10;   // In Datev wird der USt-Satz ohne Tausendertrennzeichen angegeben. Deswegen muss der Satz mit 10 multipliziert werden.
      decimal cAmount = oSet.get_cProp("Umsatz", 0);
      // Umsatz arrives in hundredths: 12345 becomes 123.45.
      cAmount /= 100;
      string sCreditDebitSign = oSet.get_sProp("CreditDebitSign", "");

      // An empty sign defaults to S (Soll).
      if (string.IsNullOrEmpty(sCreditDebitSign))
        sCreditDebitSign = "S";

      // This is decided on the signed amount, before the amount is made positive below, so it must
      // stay ahead of that step. With the transfer's bNegativeReverseTag set, booking type P marks
      // a positive amount with G, and any other type marks a negative amount with G. A zero amount
      // never gets G.
      if (this.oHeader.VersionNumber == 700)
      {
        bool bNegativeReverseTag = false;

        if (this.oTransfer.bNegativeReverseTag)
        {
          if (oSet.get_sProp("internalBookingType", "") == "P" && cAmount > 0)
            bNegativeReverseTag = true;
          else if (oSet.get_sProp("internalBookingType", "") != "P" && cAmount < 0)
            bNegativeReverseTag = true;
        }

        if (bNegativeReverseTag)
          this.oFields[117].Value = "G";
        else
          this.oFields[117].Value = string.Empty;
      }

      // A negative amount is exported as its absolute value with the sign flipped. For example,
      // -50.00 with S becomes 50.00 with H, and -50.00 with any other sign becomes 50.00 with S.
      if (cAmount < 0)
      {
        cAmount *= -1;

        if (sCreditDebitSign == "S")
          sCreditDebitSign = "H";
        else
          sCreditDebitSign = "S";
      }

      this.oFields[0].Value = cAmount;
      this.oFields[1].Value = sCreditDebitSign;

      decimal cExchangeRate = oSet.get_cProp("Kurs", 0);

      // Kurs is stored multiplied by one million: 1085000 gives 1.085. A positive rate fills the
      // amount currency, the rate and EUR as the base currency; zero or a negative rate clears all
      // three.
      if (cExchangeRate > 0)
      {
        cExchangeRate /= 1000000;
        this.oFields[2].Value = oSet.get_sProp("Waehrungskennung", "");
        this.oFields[3].Value = cExchangeRate;
        this.oFields[5].Value = "EUR";
      }
      else
      {
        this.oFields[2].Value = null;
        this.oFields[3].Value = null;
        this.oFields[5].Value = null;
      }

      this.oFields[6].Value = oSet.get_sProp("Konto", "");
      this.oFields[7].Value = oSet.get_sProp("Gegenkonto", "");

      string sTaxKey = oSet.get_sProp("BU-Schluessel", "");

      // A tax key of "0" leaves column 8 empty. Any other value is written exactly as read.
      if (sTaxKey == "0")
        this.oFields[8].Value = null;
      else
        this.oFields[8].Value = sTaxKey;

      // A missing BookingDate yields DateTime's default value. The same date also fills column 115
      // and gives the year used in the threshold queries.
      DateTime dtBookingDate = oSet.get_dtProp("BookingDate", new DateTime());
      this.oFields[9].Value = dtBookingDate;

      this.oFields[10].Value = oSet.get_sProp("Belegfeld1", "");
      this.oFields[11].Value = oSet.get_sProp("Belegfeld2", "");

      decimal cSkonto = oSet.get_cProp("Skonto", 0);

      // Skonto is exported without its sign and in hundredths: both -250 and 250 give 2.50. Zero
      // clears the column.
      if (cSkonto != 0)
      {
        if (cSkonto < 0)
          cSkonto *= -1;

        this.oFields[12].Value = cSkonto / 100;
      }
      else
        this.oFields[12].Value = null;

      // Only leading commas and semicolons are removed; any later in the text remain.
      this.oFields[13].Value = oSet.get_sProp("Text", "").TrimStart(',', ';');

      string sInvoiceLink = oSet.get_sProp("DATEVInvoiceLink", "");

      // A link is written as BEDI followed by the link in double quotes. No link clears column 19.
      if (string.IsNullOrEmpty(sInvoiceLink))
        this.oFields[19].Value = null;
      else
        this.oFields[19].Value = "BEDI \"" + sInvoiceLink + "\"";

      this.oFields[36].Value = oSet.get_sProp("Kost1", "");
      this.oFields[37].Value = oSet.get_sProp("Kost2", "");

      // This checks whether the property exists rather than its value. An explicit 0 is exported
      // as 0, while a missing property leaves the column empty.
      if (oSet.bPropExists("Kost-Menge"))
        this.oFields[38].Value = oSet.get_cProp("Kost-Menge", 0);
      else
        this.oFields[38].Value = null;

      // sEUID is the EU country plus VAT id. Its first two characters serve below as the country
      // when none is given.
      string sEUID = oSet.get_sProp("EG-ID", "");
      this.oFields[39].Value = sEUID;
      // Columns 40, 42 and 43 are cleared first because the tax block below sets them only when
      // its lookups succeed.
      this.oFields[40].Value = null;
      this.oFields[42].Value = null;
      this.oFields[43].Value = null;

      int lTaxKey = oSet.get_lProp("TaxKey", 0);
      string sTaxEUCountry = oSet.get_sProp("TaxEUCountry", "");

      // The tax columns are filled only for a positive TaxKey; zero or a negative key leaves them
      // cleared.
      if (lTaxKey > 0)
      {
        decimal? cRate = null;

        // If TaxEUCountry is empty, the country is taken from the first two characters of the EU
        // ID, provided it has at least two. For example, EG-ID ATU12345678 gives AT.
        if (string.IsNullOrEmpty(sTaxEUCountry) && sEUID.Length > 1)
          sTaxEUCountry = sEUID.Substring(0, 2);

        if (!string.IsNullOrEmpty(sTaxEUCountry))
        {
          // The rate goes into column 40 only if a threshold row for the booking year has
          // ThresholdExeeded=-1, either for EUCountry '99' or for this country joined through
          // tdTaxEUCountries. The rate fetched here is kept in cRate so the step below can reuse
          // it.
          if (DataMethods.gbDBExists(this.oClientInfo, "1", "tdTaxEUThresholds", "ThresholdExeeded=-1 AND EUCountry='99' AND TaxYear=" + dtBookingDate.Year, wfEnumDataSources.DataBaseConnection) ||
            DataMethods.gbDBExists(this.oClientInfo, "1", "tdTaxEUCountries INNER JOIN tdTaxEUThresholds ON CountryID=EUCountry", "ThresholdExeeded=-1 and EUCountry=" + Extensions.gs2Sql(sTaxEUCountry) + " and TaxYear=" + dtBookingDate.Year, wfEnumDataSources.DataBaseConnection))
          {
            cRate = Tax.gcGetTaxRate2(this.oClientInfo, lTaxKey);
            this.oFields[40].Value = DataTypeFunctions.gcCCur(cRate);
          }
        }

        // A positive tax code goes into column 42. The rate, fetched here if the threshold step
        // did not fetch it, goes into column 43 multiplied by lFaktorUST2, but only when it is
        // above 0 and at most lMaxTaxRate. For example, 19 gives 190, while 0 or 120 leaves the
        // column empty, and a null rate fails both comparisons and also leaves it empty.
        decimal cTaxCode = Tax.glGetTaxKeyTaxCode3(this.oClientInfo, this.oTransfer.lAppType, lTaxKey, dtBookingDate);

        if (cTaxCode > 0)
        {
          this.oFields[42].Value = cTaxCode;

          if (cRate == null)
            cRate = Tax.gcGetTaxRate2(this.oClientInfo, lTaxKey);

          if (cRate > 0 && cRate <= lMaxTaxRate)
            this.oFields[43].Value = DataTypeFunctions.gcCCur(cRate * lFaktorUST2);
        }
      }

      // For a prepayment or a payment, columns 94 to 96 get Belegfeld1, the booking type, and the
      // tax key converted with gcCCur (left empty for "0"). PrePayment wins when both flags are
      // set and gives AA; Payment alone gives AG.
      if (oSet.get_bProp("PrePayment", false) || oSet.get_bProp("Payment", false))
      {
        this.oFields[94].Value = oSet.get_sProp("Belegfeld1", "");

        if (oSet.get_bProp("PrePayment", false))
          this.oFields[95].Value = "AA";
        else
          this.oFields[95].Value = "AG";

        if (sTaxKey == "0")
          this.oFields[96].Value = null;
        else
          this.oFields[96].Value = DataTypeFunctions.gcCCur(sTaxKey);
      }
      else
      {
        this.oFields[94].Value = null;
        this.oFields[95].Value = null;
        this.oFields[96].Value = null;
      }

      // Column 113 is 0 without lock and 1 otherwise, which matches the header's Locking value set
      // in InitHeader.
      if (this.oTransfer.bWithoutLock)
        this.oFields[113].Value = 0m;
      else
        this.oFields[113].Value = 1m;

      // With bWithoutPerformanceDate the delivery date column stays empty. Otherwise a missing
      // DeliveryDate is written as DateTime's default value.
      if (this.oTransfer.bWithoutPerformanceDate)
        this.oFields[114].Value = null;
      else
        this.oFields[114].Value = oSet.get_dtProp("DeliveryDate", new DateTime());

      this.oFields[115].Value = dtBookingDate;

      if (this.oHeader.VersionNumber == 700)
      {
        // This branch writes a country only when no EU ID was given. Because of that, the value is
        // always TaxEUCountry as read, never the EU ID prefix from the tax block. Column 119 is
        // also left empty when the transfer sets bNoEUCountry.
        this.oFields[116].Value = oSet.get_dtProp("DueDate", new DateTime());

        if (string.IsNullOrEmpty(sEUID) && !this.oTransfer.bNoEUCountry)
          this.oFields[119].Value = sTaxEUCountry;
        else
          this.oFields[119].Value = null;
      }

      // Handlers get this format as Batch and the source object as Set after all columns are
      // filled, so they see the final values.
      DynamicObject oCallers = new DynamicObject();
      oCallers.set_Prop("Batch", this);
      oCallers.set_Prop("Set", oSet);
      SysEvents.gbRaiseAfterEventObject(this.oClientInfo, "TransferAccountingDatev", "SetBatchValues", "", oCallers);
    }

    public override void InitHeader(clsTransfer oTransfer, DynamicObject oDynManagData)
    {
      this.oHeader = new DatevHeader();
      this.oHeader.DataCategory = wfDataCategory.EntryBatch;
      this.oHeader.VersionNumber = oTransfer.lVersionNumber;
      // Name comes from InitFormatDescription, so that method must have run before this one.
      this.oHeader.FormatName = this.Name;

      // Version 700 uses header format version 9; any other version uses 7.
      if (this.oHeader.VersionNumber == 700)
        this.oHeader.FormatVersion = 9;
      else
        this.oHeader.FormatVersion = 7;

      this.oHeader.Consultant = oDynManagData.get_lProp("Berater", 0);
      this.oHeader.Client = oDynManagData.get_lProp("Mandant", 0);
      // Each date becomes an eight-digit integer in year-month-day order. The invariant culture
      // keeps the digits independent of the user's locale.
      this.oHeader.DateFrom = int.Parse(oTransfer.dtDateFrom.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
      this.oHeader.DateTo = int.Parse(oTransfer.dtDateTo.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
      this.oHeader.FYBegin = int.Parse(oTransfer.dtFYBegin.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
      this.oHeader.Origin = oDynManagData.get_sProp("DFV-Kennzeichen", "");
      // The header value is one less than lTransformLength, so 5 gives 4.
      this.oHeader.LengthOfLedgerAccount = oTransfer.lTransformLength - 1;
      this.oHeader.ExportedBy = oTransfer.sCurrentUser;
      this.oHeader.RecordType = 1;

      // Locking follows the same bWithoutLock flag as column 113, so the header and the records
      // agree.
      if (this.oTransfer.bWithoutLock)
        this.oHeader.Locking = 0;
      else
        this.oHeader.Locking = 1;
    }
  }
}
