/*
 * Describes DATEV ledger account label records and fills them with data: one account, its
 * description and a language tag per record. The header's version number sets the account column
 * width, so InitHeader must run before InitFields. SetValues then writes the three columns by
 * index.
 */
using static dorrador.Sys.Data.PublicEnums;
using System.Globalization;
using dorrador.Sys.Tools;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
  public class DatevLedgerAccountLabelsFormat : DatevAsciiFormat
  {
    public DatevLedgerAccountLabelsFormat(clsTransfer oTransfer, DynamicObject oDynManagData) : base(oTransfer, oDynManagData)
    {
    }

    public override void InitFormatDescription()
    {
      this.Name = "Sachkontenbeschriftungen";
      this.FormatId = (int)wfDataCategory.LedgerAccountLabels;
    }

    public override void InitFields()
    {
      this.oFields = new System.Collections.Generic.List<DatevField>();
      // Version 700 allows 9-digit accounts; any other version allows 8.
      int lLength = 8;
      if (this.oHeader.VersionNumber == 700)
        lLength = 9;

      this.oFields.Add(new DatevField("Konto", wfFormatType.Account, lLength, 0, "", true));
      this.oFields.Add(new DatevField("Kontenbeschriftung", wfFormatType.Text, 40, 0));
      this.oFields.Add(new DatevField("Sprach-ID", wfFormatType.Text, 5, 0));
    }

    public override void SetValues(dorrador.Sys.Data.Recordset rs)
    {
    }

    public override void SetValues(DynamicObject oSet)
    {
      this.oFields[0].Value = oSet.get_sProp("Account", "");
      this.oFields[1].Value = oSet.get_sProp("AccountDesc", "");

      switch (this.oClientInfo.oClientProperties.sCurrentLanguage)
      {
        case "D":
          this.oFields[2].Value = "de-DE";
          break;

        case "E":
          this.oFields[2].Value = "en-GB";
          break;

        case "I":
          this.oFields[2].Value = "it-IT";
          break;

        case "IT":
          this.oFields[2].Value = "it-IT";
          break;

        case "S":
          this.oFields[2].Value = "es-ES";
          break;

        case "RU":
          this.oFields[2].Value = "ru-RU";
          break;

        case "PL":
          this.oFields[2].Value = "pl-PL";
          break;

        case "F":
          this.oFields[2].Value = "fr-FR";
          break;

        case "CH":
          this.oFields[2].Value = "de-CH";
          break;

        case "NL":
          this.oFields[2].Value = "nl-NL";
          break;

        default:
          this.oFields[2].Value = "de-DE";
          break;
      }
    }

    public override void InitHeader(clsTransfer oTransfer, DynamicObject oDynManagData)
    {
      this.oHeader = new DatevHeader();
      this.oHeader.VersionNumber = oTransfer.lVersionNumber;
      this.oHeader.DataCategory = wfDataCategory.LedgerAccountLabels;
      // The header format name is set literally here and not taken from Name, so changing one does
      // not change the other.
      this.oHeader.FormatName = "Kontenbeschriftungen";
      // Format version 2 is used for every version number. Only the fiscal year begin is set, with
      // no date range or locking.
      this.oHeader.FormatVersion = 2;
      this.oHeader.Consultant = oDynManagData.get_lProp("Berater", 0);
      this.oHeader.Client = oDynManagData.get_lProp("Mandant", 0);
      this.oHeader.FYBegin = int.Parse(oTransfer.dtFYBegin.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
      this.oHeader.Origin = oDynManagData.get_sProp("DFV-Kennzeichen", "");
      // The value is one less than lTransformLength, the same as in the entry batch header.
      this.oHeader.LengthOfLedgerAccount = oTransfer.lTransformLength - 1;
      this.oHeader.ExportedBy = oTransfer.sCurrentUser;
    }
  }
}
