using System;
using System.Text;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{

    /// <summary>
    /// Dieser Klass dient als Grundgerüst für ein ganzen Format.
    /// </summary>
    public abstract class DatevAsciiFormat
    {

        /// <summary>
        /// Default format version until a subclass or caller sets Version. File names use
        /// oHeader.FormatVersion, not this value.
        /// </summary>
        private int lVersion = 300;

        /// <summary>
        /// Es finden sich hier die Felder für ein Format.
        /// </summary>
        public List<DatevField> oFields;


        /// <summary>
        /// Format-Id des Ascii-Formats in der BS-Datenbank.
        /// </summary>
        private int lFormatId;

        /// <summary>
        /// Beschreibung des Ascii-Formats
        /// </summary>
        private string sDescription;
        /// <summary>
        /// Name des Ascii-Formats. Wird verwendet, um das Template anzusprechen
        /// </summary>
        private string sName;
        /// <summary>
        /// Standard-Typ des Ascii-Formats (FIBU, BASISDATEN, ....)
        /// </summary>
        private string sStandardType;
        /// <summary>
        /// Das Format kann importiert werden
        /// </summary>
        private bool bImportable;
        /// <summary>
        /// Das Format kann exportiert werden.
        /// </summary>
        private bool bExportable;
        /// <summary>
        /// Datenart-Klasse des Formats (Bewegungsdaten, Stammdaten, ....)
        /// </summary>
        private string sDataCategory;
        /// <summary>
        /// Gruppentrenner bei numerischen Feldern
        /// </summary>
        private string sGroupSeperator;
        /// <summary>
        /// Dezimaltrennzeichen bei numerischen Feldern
        /// </summary>
        private string sDecimalSeperator;
        /// <summary>
        /// Datumsformat, in der Schreibweise des Excel-Datumsformats
        /// </summary>
        private string sDateFormatExpression;
        /// <summary>
        /// Zeichenobjekt in der Schreibweise des Excel-Textformats, das innerhalb 
        /// des Datumsausdrucks an der Stelle des Datumstrennzeichens erscheint
        /// </summary>
        private string sDateFormatSeperator;
        /// <summary>
        /// Währung in der Schreibweise des Excel-Währungsformats
        /// </summary>
        private string sCurrencySignExpression;
        /// <summary>
        /// Verzeichnis der Exportdatei (reserviert)
        /// </summary>
        private string sDirectoryName;
        /// <summary>
        /// Standardname der Exportdatei (reserviert)
        /// </summary>
        private string sFileName;
        /// <summary>
        /// Standardformat ist ein Pflichtformat
        /// </summary>
        private bool bIsDefaultFormat;
        /// <summary>
        /// Wertezone in Style-Syntax
        /// </summary>
        private string sDataExtendedZone;
        /// <summary>
        /// Id des eingestellten CsvFormatProperties-Sets, um es schnell zu finden und zu setzen
        /// </summary>
        private string scsvFormatPropertiesId;
        /// <summary>
        /// Textbegrenzer auf dem Inhalt von Textfeldern
        /// </summary>
        private string sDoubleTextSeperator;


        /// <summary>
        /// LayoutStyle des Ascii-Formats ("Tabellenblatt" oder "Format")
        /// </summary>
        private string sLayoutStyle;
        /// <summary>
        /// Textausrichtung des formatierten Ascii-Formats
        /// </summary>
        private string sAlignment;
        /// <summary>
        /// Default-Textcodierung des formatierten Ascii-Formats
        /// </summary>
        private string sCoding;
        /// <summary>
        /// Anfangszeile des formatierten Ascii-Formats
        /// </summary>
        private int lRowFrom;
        /// <summary>
        /// Endzeile des formatierten Ascii-Formats
        /// </summary>
        private int lRowTo;
        /// <summary>
        /// Der Header des Ascii-Formats enthält als Text die Kopfzeile. Darin sind zum Beispiel das Satzzeichen 
        /// formatiert. Häfig werden hier die Versionsnummer des Formats und die Anzahl der Datenfelder genutzt.
        /// </summary>
        private string sHeader;
        /// <summary>
        /// Dieser Text enthält als Kurztext die Inhalte der Überschriften.
        /// </summary>
        private string sHeadline;
        /// <summary>
        /// Das ist ein Text, wenn ein einzelnes File (zum Beispiel die BuchungsStapel generiert wird), dass 
        /// hier ein Text in die letzte Zeile geschrieben wird. Dieser Text kann sich aber auch über mehrere 
        /// Zeilen erstrecken.
        /// </summary>
        private string sEndLineWithSeperatorText;

        /// <summary>
        /// Der Header des Ascii-Formats enthält als Text die Kopfzeile. Darin sind zum Beispiel das Satzzeichen 
        /// formatiert. Häfig werden hier die Versionsnummer des Formats und die Anzahl der Datenfelder genutzt.
        /// </summary>
        public DatevHeader oHeader;
        public clsTransfer oTransfer;
        public ClientInfo oClientInfo;

        /// <summary>
        /// The order is required. Subclasses fill the description first, then the header, which may
        /// depend on it, and build the field list last. Because these are virtual calls made from
        /// the base constructor, subclass field initializers have run but subclass constructor
        /// bodies have not.
        /// </summary>
        public DatevAsciiFormat(clsTransfer oTransfer, DynamicObject oDynManagData)
        {
            this.oTransfer = oTransfer;
            this.oClientInfo = oTransfer.oClientInfo;
            this.InitFormatDescription();
            this.InitHeader(oTransfer, oDynManagData);
            this.InitFields();
        }

        /// <summary>
        /// Mit dieser Mehode wird die Feld-Inhalte des Arrays gesetzt. Der Inhalt kommt aus den Datenbank-Feldern.
        /// </summary>
        public abstract void SetValues(Recordset rs);

        /// <summary>
        /// Mit dieser Mehode wird die Feld-Inhalte des Arrays gesetzt. Der Inhalt kommt aus dem übergebenen Datensatz.
        /// </summary>
        public abstract void SetValues(DynamicObject oSet);

        /// <summary>
        /// Wird vom Header einer jeden EXTF-Datei verwendet.
        /// </summary>
        public abstract void InitHeader(clsTransfer oTransfer, DynamicObject oDynManagData);

        public abstract void InitFields();

        /// <summary>
        /// Mit dieser Methode wird für jede einzelnes Format benötigte Informationen geschrieben.
        /// </summary>
        public abstract void InitFormatDescription();

        /// <summary>
        /// >Feldtrennzeichen eine einzelnes Zeichen: ";", "\t", " ", ....
        /// </summary>
        private string sSeperatorField = ";";

        /// <summary>
        /// Trennzeichen beim Text
        /// </summary>
        private string sSeperatorText = "\"";



        #region "Properties"

        /// <summary>
        /// Beschreibung des Ascii-Formats
        /// </summary>
        public string Description
        {
            get { return this.sDescription; }
            set { this.sDescription = value; }
        }

        /// <summary>
        /// Name des Ascii-Formats. Wird verwendet, um das Template anzusprechen
        /// </summary>
        public string Name
        {
            get { return this.sName; }
            set { this.sName = value; }
        }

        /// <summary>
        /// Standard-Typ des Ascii-Formats (FIBU, BASISDATEN, ....)
        /// </summary>
        public string StandardType
        {
            get { return this.sStandardType; }
            set { this.sStandardType = value; }
        }

        /// <summary>
        /// Das Format kann importiert werden
        /// </summary>
        public bool Importable
        {
            get { return this.bImportable; }
            set { this.bImportable = value; }
        }

        /// <summary>
        /// Das Format kann exportiert werden.
        /// </summary>
        public bool Exportable
        {
            get { return this.bExportable; }
            set { this.bExportable = value; }
        }

        /// <summary>
        /// Datenart-Klasse des Formats (Bewegungsdaten, Stammdaten, ....)
        /// </summary>
        public string DataCategory
        {
            get { return this.sDataCategory; }
            set { this.sDataCategory = value; }
        }

        /// <summary>
        /// Gruppentrenner bei numerischen Feldern
        /// </summary>
        public string GroupSeperator
        {
            get { return this.sGroupSeperator; }
            set { this.sGroupSeperator = value; }
        }

        /// <summary>
        /// Dezimaltrennzeichen bei numerischen Feldern
        /// </summary>
        public string DecimalSeperator
        {
            get { return this.sDecimalSeperator; }
            set { this.sDecimalSeperator = value; }
        }

        /// <summary>
        /// Datumsformat, in der Schreibweise des Excel-Datumsformats
        /// </summary>
        public string DateFormatExpression
        {
            get { return this.sDateFormatExpression; }
            set { this.sDateFormatExpression = value; }
        }

        /// <summary>
        /// Zeichenobjekt in der Schreibweise des Excel-Textformats, das innerhalb 
        /// des Datumsausdrucks an der Stelle des Datumstrennzeichens erscheint
        /// </summary>
        public string DateFormatSeperator
        {
            get { return this.sDateFormatSeperator; }
            set { this.sDateFormatSeperator = value; }
        }

        /// <summary>
        /// Währung in der Schreibweise des Excel-Währungsformats
        /// </summary>
        public string CurrencySignExpression
        {
            get { return this.sCurrencySignExpression; }
            set { this.sCurrencySignExpression = value; }
        }

        /// <summary>
        /// Verzeichnis der Exportdatei (reserviert)
        /// </summary>
        public string DirectoryName
        {
            get { return this.sDirectoryName; }
            set { this.sDirectoryName = value; }
        }

        /// <summary>
        /// Standardname der Exportdatei (reserviert)
        /// </summary>
        public string FileName
        {
            // Falls back to a name built from the format name and header version when no name was
            // set: Name "X" with version 700 gives "EXTF_X_V700.csv". This reads oHeader, so it
            // must not be used before InitHeader has run.
            get
            {
                if (String.IsNullOrEmpty(this.sFileName))
                    return "EXTF_" + Name + "_V" + oHeader.FormatVersion.ToString() + ".csv";
                else
                    return this.sFileName;
            }
            set { this.sFileName = value; }
        }

        /// <summary>
        /// When the general property "DatevFileNameTemplate" is set, its placeholders are replaced
        /// case-insensitively. Otherwise the FileName property is used.
        /// </summary>
        public string GetFileName(ClientInfo oClientInfo)
        {
            string sFileName = GeneralProperties.gsGetGeneralProperty(oClientInfo, "DatevFileNameTemplate");
            if (sFileName.bIsNotNullOrEmpty())
            {
                System.DateTime dtToday = System.DateTime.Now;
                // Hour, minute, day and month are padded to two digits: 7 becomes "07". The year
                // is not padded.
                sFileName = sFileName.Replace("$DateHour$", StringFunctions.Right("00" + dtToday.Hour.ToString(), 2), true);
                sFileName = sFileName.Replace("$DateMin$", StringFunctions.Right("00" + dtToday.Minute.ToString(), 2), true);
                sFileName = sFileName.Replace("$DateDay$", StringFunctions.Right("00" + dtToday.Day.ToString(), 2), true);
                sFileName = sFileName.Replace("$DateMonth$", StringFunctions.Right("00" + dtToday.Month.ToString(), 2), true);
                sFileName = sFileName.Replace("$DateYear$", dtToday.Year, true);
                // $Date$ uses the short date pattern of the current culture, which may contain
                // separators such as "." or "/" that then end up in the file name.
                sFileName = sFileName.Replace("$Date$", System.DateTime.Today.ToShortDateString(), true);
                sFileName = sFileName.Replace("$DivisionNr$", oClientInfo.oClientProperties.lDivisionNr, true);
                sFileName = sFileName.Replace("$Name$", this.Name, true);
                sFileName = sFileName.Replace("$TransferDateFrom$", oHeader.DateFrom, true);
                sFileName = sFileName.Replace("$TransferDateTo$", oHeader.DateTo, true);
                return sFileName;
            }
            else
                return this.FileName;
        }

        public int Version
        {
            get { return this.lVersion; }
            set { this.lVersion = value; }
        }

        /// <summary>
        /// Standardformat ist ein Pflichtformat
        /// </summary>
        public bool IsDefaultFormat
        {
            get { return this.bIsDefaultFormat; }
            set { this.bIsDefaultFormat = value; }
        }

        /// <summary>
        /// Wertezone in Style-Syntax
        /// </summary>
        public string DataExtendedZone
        {
            get { return this.sDataExtendedZone; }
            set { this.sDataExtendedZone = value; }
        }

        /// <summary>
        /// Id des eingestellten CsvFormatProperties-Sets, um es schnell zu finden und zu setzen
        /// </summary>
        public string CsvFormatPropertiesId
        {
            get { return this.scsvFormatPropertiesId; }
            set { this.scsvFormatPropertiesId = value; }
        }

        /// <summary>
        /// Format-Id des Ascii-Formats in der BS-Datenbank.
        /// <summary>
        public int FormatId
        {
            get { return this.lFormatId; }
            set { this.lFormatId = value; }
        }

        /// <summary>
        /// Feldtrennzeichen. In der Regel ist es ";" 
        /// <summary>
        public string SeperatorField
        {
            get { return this.sSeperatorField; }
            set { this.sSeperatorField = value; }
        }

        /// <summary>
        /// Text-begrenzer in der Regeln Gänsefüßchen
        /// <summary>
        public string SeperatorText
        {
            get { return this.sSeperatorText; }
            set { this.sSeperatorText = value; }
        }

        /// <summary>
        /// Textbegrenzer auf dem Inhalt von Textfeldern
        /// <summary>
        public string DoubleTextSeperator
        {
            get { return this.sDoubleTextSeperator; }
            set { this.sDoubleTextSeperator = value; }
        }

        /// <summary>
        /// LayoutStyle des Ascii-Formats ("Tabellenblatt" oder "Format")
        /// <summary>
        public string LayoutStyle
        {
            get { return this.sLayoutStyle; }
            set { this.sLayoutStyle = value; }
        }

        /// <summary>
        /// Textausrichtung des formatierten Ascii-Formats
        /// <summary>
        public string Alignment
        {
            get { return this.sAlignment; }
            set { this.sAlignment = value; }
        }

        /// <summary>
        /// Default-Textcodierung des formatierten Ascii-Formats
        /// <summary>
        public string Coding
        {
            get { return this.sCoding; }
            set { this.sCoding = value; }
        }

        /// <summary>
        /// Anfangszeile des formatierten Ascii-Formats
        /// <summary>
        public int RowFrom
        {
            get { return this.lRowFrom; }
            set { this.lRowFrom = value; }
        }

        /// <summary>
        /// Endzeile des formatierten Ascii-Formats
        /// <summary>
        public int RowTo
        {
            get { return this.lRowTo; }
            set { this.lRowTo = value; }
        }


        /// <summary>
        /// Built once from oHeader and cached. Header changes made after the first read are not
        /// reflected in the result.
        /// </summary>
        public string Header
        {
            get
            {
                if (this.sHeader == null)
                    this.sHeader = this.oHeader.sGetHeader();
                return this.sHeader;
            }
        }

        /// <summary>
        /// Dieser Text enthält als Kurztext die Inhalte der Überschriften.
        /// <summary>
        public string Headline
        {
            // Cached after the first read. It is empty when oFields is null; otherwise it holds
            // the labels joined by the field separator, with the trailing separator removed, so
            // changes to fields or the separator after that read are ignored.
            get
            {
                if (this.sHeadline == null)
                {
                    this.sHeadline = String.Empty;
                    if (oFields != null)
                    {
                        StringBuilder sHeadLine = new StringBuilder();
                        foreach (DatevField oField in oFields)
                        {
                            sHeadLine.Append(oField.Label);
                            sHeadLine.Append(this.SeperatorField);
                        }
                        this.sHeadline = sHeadLine.Remove(sHeadLine.Length - 1, 1).ToString();
                    }
                }
                return sHeadline;
            }
        }

        /// <summary>
        /// Mit dieser Methode kann man die Datenzeile als einen Textinhalt anfordern. Sie wird mit dem Inhalt als 
        /// Rekordset verwendet, also als SQL SELECT.
        /// </summary>
        public string sRowline(Recordset rs)
        {
            this.SetValues(rs);
            return this.msRowline();
        }

        /// <summary>
        /// Joins the field values with the field separator and drops the trailing one. With no
        /// fields it returns an empty string.
        /// </summary>
        private string msRowline()
        {
            StringBuilder sRowLine = new StringBuilder();
            if (oFields != null)
            {
                foreach (DatevField oField in oFields)
                {
                    sRowLine.Append(oField.ToString());
                    sRowLine.Append(this.SeperatorField);
                }
            }
            if (sRowLine.Length > 0)
                sRowLine.Remove(sRowLine.Length - 1, 1);
            return sRowLine.ToString();
        }

        /// <summary>
        /// Mit dieser Methode kann man die Datenzeile als einen Textinhalt anfordern. Sie wird mit dem Inhalt als 
        /// Array verwendet, als Daten sind das Addressen, Offene Posten, ....
        /// </summary>
        public string sRowline(DynamicObject oSet)
        {
            this.SetValues(oSet);
            return this.msRowline();
        }

        /// <summary>
        /// Das ist ein Text, wenn ein einzelnes File (zum Beispiel die BuchungsStapel generiert wird), dass 
        /// hier ein Text in die letzte Zeile geschrieben wird. Dieser Text kann sich aber auch über mehrere 
        /// Zeilen erstrecken.
        /// <summary>
        public string EndLineWithSeperatorText
        {
            get { return this.sEndLineWithSeperatorText; }
            set { this.sEndLineWithSeperatorText = value; }
        }

        #endregion
    }
}
