/*
 * Holds the settings and running state of one accounting transfer and wraps the export writer that
 * produces the file. clsTransfer is a plain field bag that booking and format code read, for
 * example bKNE, bUseOrderDate and lVersionNumber in BookingPos. DatevTransferInterface forwards
 * each call to a DatevInterface that it creates itself. Its constructor sets mbNewDatevExport to
 * true, so the guarded typed SetField overloads and FreeTempSet reach that interface too. Close
 * chooses how the file is finished from the format and transfer type.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    public class clsTransfer
    {
        /// <summary>
        /// Writer used for the export, passed around with the settings.
        /// </summary>
        public DatevTransferInterface oWrite;
        public int lErrCount;
        public int lFormatType;
        /// <summary>
        /// Read by BookingPos to put the tax code and reverse tag into the tax key field rather
        /// than into the second account, and to keep the currency unit as text instead of the
        /// "1"/"2" code.
        /// </summary>
        public bool bKNE;
        public int lAppType;
        public int lTransformLength;
        public int lTransformMethod;
        public int lDivisionNr;
        public string sFilePath;
        public int lTransferType;

        public int lBatchID;
        public int lDatevBatchID; // BatchID der von Datev erzeugten Datei (wird im Header gesetzt)

        public int lDiskNumber;     // Disk-Nr. für Buchhaltung
        public bool bCostObjectives;
        public bool bUseOrderDate;
        public bool bNoClearing;
        /// <summary>
        /// Together with lVersionNumber below 700 and a negative amount, this triggers the reverse
        /// tag in BookingPos.
        /// </summary>
        public bool bNegativeReverseTag;
        public bool bPurchaseFixOrderNumber;
        public bool bPurchaseNoDueDate;
        public string sBookingTextSales;
        public string sBookingTextPurchase;
        public bool bUseOrderDueDate;
        public bool bNoEUCountry;
        public bool bPOBoxPreferentially;
        public bool bTransferCostData;
        public bool bTransferExternalCurr;
        public bool bUseDefaultAccountOnEmptyRevenueCodes;
        public bool bCurrWinLossBookings;
        public bool bChargeOffBookings;
        public bool bDownPaymentDetailBookings;
        public DateTime dtDateFrom;
        public DateTime dtDateTo;
        public DateTime dtFYBegin;
        public string sCurrentUser;
        public bool bWithoutLock;
        public bool bSplitByDelivery;
        public bool bWithoutPerformanceDate;
        public bool bMatchcodeToName;
        public bool bCreateSplittingBookings;
        public int lSplitBookingsClearingAccount;
        public int lOrderNumberLen;
        /// <summary>
        /// Compared against 700 in BookingPos to decide whether the negative reverse tag applies.
        /// </summary>
        public int lVersionNumber;
        public int lInvoiceLink;
        /// <summary>
        /// Client context used for translations, error collection and database lookups.
        /// </summary>
        public ClientInfo oClientInfo;
    }

    public class DatevTransferInterface
    {
        private DatevInterface moDatevInterface;
        /// <summary>
        /// Decides whether the typed SetField overloads and FreeTempSet delegate or just return 0
        /// or true.
        /// </summary>
        private bool mbNewDatevExport = false;

        public DatevTransferInterface(ClientInfo oClientInfo)
        {
            this.mbNewDatevExport = true;
            this.moDatevInterface = new DatevInterface(oClientInfo);
        }

        //Erstellt einen temporären Datensatz im Spreadsheet.
        public int CreateTempSet(string sSetKind)
        {
            return moDatevInterface.CreateTempSet(sSetKind);
        }

        //Schreibt einen temporären Datensatz im Spreadsheet in die Datei.
        public int WriteTempSet(ref int lError)
        {
            return moDatevInterface.WriteTempSet(ref lError);
        }

        //Entfernt die letzte Zeile der Datei (= temporärer Datensatz).
        public bool FreeTempSet()
        {
            // Returns true without delegating only when mbNewDatevExport is false.
            if (mbNewDatevExport)
                return moDatevInterface.FreeTempSet();
            else
                return true;
        }

        public int Close(clsTransfer oTransfer)
        {
            // Only format type 2 builds an ASCII file, choosing booking or base data by transfer
            // type. Any other format or transfer type simply closes the interface.
            if (oTransfer.lFormatType == 2)
            {
                switch (oTransfer.lTransferType)
                {
                    // Transfer types 1, 2 and 13 produce the booking ASCII file.
                    case 1:
                    case 2:
                    case 13:
                        return moDatevInterface.glCreateBookingAsciiFile(oTransfer);
                    // Types 3, 4 and the ledger labels type produce the base data ASCII file.
                    case 3:
                    case 4:
                    case (int)PublicEnums.wfEnumOpenItemJournalTransferTypes.ACC_LEDGER_LABELS:
                        return moDatevInterface.mlCreateBaseDataAsciiFile(oTransfer);
                    default:
                        return moDatevInterface.Close();
                }
            }
            else
            {
                return moDatevInterface.Close();
            }
        }

        //Speichert die Datei im angegebenen Format. Dabei wird im angegebenen Pfad das Template 
        //gesucht und eine Datei mit gleichem Dateinamen gleichen Formats (wenn vorhanden) 
        //überschrieben.
        public int Open(string sFormatname, string sFileName, string sDestFileName, int lMode, int lIDNumber)
        {
            return moDatevInterface.Open(sFormatname, sFileName, sDestFileName, lMode, lIDNumber);
        }

        //Setzt ein Feld in einer Excel-Datei oder in der Globalen Variable.	
        public int SetField(string sFieldName, string sValue, ref int lError)
        {
            return moDatevInterface.SetField(sFieldName, sValue, ref lError);
        }

        /// <summary>
        /// The typed overloads return 0 without writing when mbNewDatevExport is false, unlike the
        /// string overload, which always delegates.
        /// </summary>
        public int SetField(string sFieldName, DateTime dtValue, ref int lError)
        {
            if (mbNewDatevExport)
                return moDatevInterface.SetField(sFieldName, dtValue, ref lError);
            else
                return 0;
        }

        public int SetField(string sFieldName, decimal cValue, ref int lError)
        {
            if (mbNewDatevExport)
                return moDatevInterface.SetField(sFieldName, cValue, ref lError);
            else
                return 0;
        }

        public int SetField(string sFieldName, int lValue, ref int lError)
        {
            if (mbNewDatevExport)
                return moDatevInterface.SetField(sFieldName, lValue, ref lError);
            else
                return 0;
        }

        public int SetField(string sFieldName, DynamicObject o, ref int lError)
        {
            if (mbNewDatevExport)
                return moDatevInterface.SetField(sFieldName, o, ref lError);
            else
                return 0;
        }

        //Setzt alle Felder der aktuellen Datätze auf leer bzw. "".	
        public int ResetTempSet()
        {
            return moDatevInterface.ResetTempSet();
        }
    }
}
