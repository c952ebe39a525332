/*
 * Turns a semicolon-separated list of booking session IDs into export booking records and tracks
 * which positions belong to which transfer batch. gbTransferSessions finds the period range of the
 * sessions and starts a transfer through AccInterface. Inside one database transaction it then
 * inserts a batch header row and passes every session to mbTransferSession, which hands each
 * unassigned position to mbTransferSessionPos. mcolGetPositions converts one position into a
 * collection of BookingPos records, which are written through oTransfer.oWrite. The shared
 * clsTransfer object carries the format options, the batch ID and the running field error count,
 * and the transaction is committed only when nothing failed. gbResetSessions undoes the batch
 * assignment so that sessions can be transferred again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.File;
using dorrador.Sys.Main;
using dorrador.Sys.Business;
using dorrador.BusinessTasks.Accounting.Main;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{

    /// <summary>
    /// Holds only static members, so no instance state exists; everything a transfer needs travels
    /// in the ClientInfo and clsTransfer arguments.
    /// </summary>
    public class FMSTransfer
    {
        /// <summary>
        /// Compared with the position's OpenItemType when splitting records are built; due dates
        /// are copied onto those records only when the type equals this value.
        /// </summary>
        private const int mlOpenItemTypeInvoice = 1;

        /// <summary>
        /// Returns false when the list is empty, when the session query returns no row, when the
        /// transfer cannot be started, or when any session or the session cache error flag reports
        /// a problem. In those last two cases the database work is rolled back.
        /// </summary>
        public static bool gbTransferSessions(ClientInfo oClientInfo, string sItems )
        {
            String[] sItemArray = StringFunctions.Split( sItems, ";" );

            // Stops before any query runs when splitting sItems yields no elements.
            if( BasicFunctions.UBound(sItemArray) < 0 )
            {
                oClientInfo.oErrors.bAdd( Dictionary.gsTranslate(oClientInfo, "Keine Buchungssitzung angegeben") );

                return false;
            }

            // Builds an IN filter from the positive IDs only. The closing "0)" ends the list after
            // the last comma and keeps it valid when no ID is positive. For example, "3;-1;7"
            // gives "SessionID IN (3,7,0)".
            StringBuilder sbSQL = new StringBuilder("SessionID IN (");

            int lUB = BasicFunctions.UBound(sItemArray);

            for (int i = 0; i <= lUB; i++)
            {
                int lSessionID = DataTypeFunctions.glCInt(sItemArray[i]);

                // Entries that convert to zero or less are left out of the filter, but the
                // transfer loop further down still visits them.
                if (lSessionID > 0)
                {
                    sbSQL.Append(lSessionID.ToString());
                    sbSQL.Append(",");
                }
            }

            sbSQL.Append("0)");

            // A single aggregate row gives the earliest and latest booking period across all
            // selected sessions.
            FastRecordset oSessionRstWhole = DataMethods.gfrsGetFastRecordset(oClientInfo, "MIN(BookingPeriod), MAX(BookingPeriod)", "tdBookingSessions", sbSQL.ToString(), "", "");

            // If no row comes back, the same "no session" error is reported as for an empty list.
            if (oSessionRstWhole.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keine Buchungssitzung angegeben"));

                return false;
            }

            // These two periods become the DateFrom and DateTo parameters of the transfer, so one
            // transfer covers the full range of all sessions.
            int lPeriodMin = oSessionRstWhole[0].lValue;
            int lPeriodMax = oSessionRstWhole[1].lValue;

            //Datevdaten und Optionen

            // load datev options

            DynamicObject oParams = new DynamicObject();

            // BatchID is passed as 0 here. The real batch ID is created only after the transfer
            // has started, and it is then set on oTransfer.lDatevBatchID.
            oParams.set_Prop("TransferType", (int)wfTransferTypes.wfDatev);
            oParams.set_Prop("BatchID", 0);
            oParams.set_Prop("DateFrom", dorrador.Sys.Main.Period.gdtPeriod2Date(oClientInfo, lPeriodMin));
            oParams.set_Prop("DateTo", dorrador.Sys.Main.Period.gdtPeriod2Date(oClientInfo, lPeriodMax, false));

            //Transfer-Objekt anlegen
            AccInterface oAccTransfer = new AccInterface();

            // The transfer object is created for the client's current division. Its flags (bKNE,
            // lFormatType, lInvoiceLink and the booking options) control how every record below is
            // built.
            clsTransfer oTransfer = (clsTransfer)oAccTransfer.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);

            // The transfer is started before the transaction begins, so a failed start returns
            // with no transaction opened and no batch row written.
            if( !oAccTransfer.gbStartTransfer(oClientInfo, oTransfer, oParams, true) )
                return false;

            //Datev-FBOP-BUchungssätze anlegen
            oClientInfo.oDataConn. gbBeginTrans( oClientInfo );

            //Eintrag in Datevbuchungsstapelkopftabelle
            int lBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdDatevTransferBatches");
            // The batch header records the division, the current user and today's date. It is
            // written inside the transaction, so a rollback removes it together with the position
            // updates.
            String sSQL = "INSERT INTO tdDatevTransferBatches(BatchID,DivisionNr,UserName,CreationDate) VALUES (" + lBatchID.ToString() + ", " + oClientInfo.oClientProperties.lDivisionNr.ToString() +
                    ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) +
                    ", " + DataTools.gsDate2Sql(DateTime.Today) + ")";

            // The same lBatchID is also stored as the client value DatevTransferBatchID and on
            // oTransfer, so that later steps can see which batch is being filled.
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            // write new batch id into client - variable
            ClientValues.gbSetClientValue(oClientInfo, "DatevTransferBatchID", lBatchID);

            // The transfer object keeps the batch ID for as long as the export is open.
            oTransfer.lDatevBatchID = lBatchID;

            //Jeweils einzelnen Buchungsstapel ohne Abschluss der Transaktion erstellen

            bool bErr = false;

            // A failing session does not stop the loop; every entry is still attempted, and bErr
            // only decides between commit and rollback at the end.
            for (int i = 0; i <= lUB; i++)
            {
                // The raw entry is converted again here, so entries skipped in the filter above
                // are also passed on as session IDs.
                bool bSessionOk = mbTransferSession(oClientInfo, oTransfer, DataTypeFunctions.glCInt(sItemArray[i]), lBatchID);

                if (!bSessionOk)
                    bErr = true;
            }

            //DATEV-Datei beenden
            oAccTransfer.gCloseTransfer(oClientInfo, oTransfer);

            // The cache flag AccTrans/Datev/Err is read only after the transfer is closed, so any
            // non-zero value stored up to and including closing causes a rollback.
            if (!bErr)
            {
                if (oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) != 0)
                    bErr = true;
            }

            // The export is closed before this decision in both cases. Only the database changes
            // made inside the transaction are committed or undone.
            if (bErr)
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            else
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

            // True means every session and position was written and the transaction was committed.
            return !bErr;
        }

        /// <summary>
        /// Clears the batch assignment of each listed session so that its positions can be selected
        /// again by a later transfer. No transaction is opened here.
        /// </summary>
        public static bool gbResetSessions(ClientInfo oClientInfo, string sItems)
        {
            String[] sItemArray = StringFunctions.Split(sItems, ";");

            // An empty list is the only case that returns false; the result of each single reset
            // is ignored.
            if (BasicFunctions.UBound(sItemArray) < 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keine Buchungssitzung angegeben"));

                return false;
            }

            //Jeweils einzelnen Buchungsstapel ohne Abschluss der Transaktion zurücksetzen
            int lUB = BasicFunctions.UBound(sItemArray);

            // Every entry is converted and reset in turn. Entries that convert to zero or less
            // only run updates with that value in their filter.
            for (int i = 0; i <= lUB; i++)
                mbResetSession(oClientInfo, DataTypeFunctions.glCInt(sItemArray[i]));

            return true;
        }

        /// <summary>
        /// Sets DatevBatchID and DATEVInvoice to NULL on all positions of the session, so the
        /// "DatevBatchID=0 OR IS NULL" filter in mbTransferSession picks them up again. The
        /// session's DatevTransferFlag is set back to 0. This method always returns true.
        /// </summary>
        private static bool mbResetSession(ClientInfo oClientInfo, int lSessionID)
        {
            // Clearing DATEVInvoice means a later transfer creates a new invoice link GUID for any
            // linked position.
            DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessionPos", "DatevBatchID=NULL,DATEVInvoice=NULL", "SessionID=" + lSessionID.ToString());

            // Flag 0 marks the session as not transferred, unlike 1 (started) and 2 (completed)
            // set in mbTransferSession.
            DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessions", "DatevTransferFlag=0", "SessionID=" + lSessionID.ToString());
            return true;
        }

        /// <summary>
        /// Sets DatevTransferFlag to 1 before any position is handled and raises it to 2 only when
        /// every position succeeded, so a session with a failed position keeps flag 1 until the
        /// caller rolls back.
        /// </summary>
        private static bool mbTransferSession(ClientInfo oClientInfo, clsTransfer oTransfer, int lSessionID, int lBatchID)
        {
            bool bErr = false;

            // This flag is written through the caller's open transaction, so a rollback also
            // returns it to its previous value.
            DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessions", "DatevTransferFlag=1", "SessionID=" + lSessionID.ToString());

            //Kritierium im Stapel: noch keinem Transferstapel zugeordnet
            Recordset oPositions = DataMethods.grsGetDBRecordset(oClientInfo, "PosID", "tdBookingSessionPos", "SessionID=" + lSessionID.ToString() + " AND (DatevBatchID=0 OR DatevBatchID IS NULL)", "", "BookingDate, PosID");

            // Positions already assigned to a batch are excluded by the filter above, and the rest
            // arrive ordered by BookingDate and then PosID, so records are written in date order.
            while( !oPositions.EOF )
            {
                // A failed position sets bErr but does not stop the loop, so the remaining
                // positions are still written and assigned.
                bool bPosOk = mbTransferSessionPos( oClientInfo, oTransfer, oPositions["PosID"].lValue, lBatchID);

                // One failed position is enough to keep the session below flag 2.
                if (!bPosOk)
                    bErr = true;

                oPositions.MoveNext();
            }

            // Only a fully successful session is marked as completed.
            if( !bErr )
            {
                DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessions", "DatevTransferFlag=2", "SessionID=" + lSessionID.ToString());
            }

            // The caller combines this result with the results of the other sessions to decide on
            // rollback.
            return !bErr;
        }

        /// <summary>
        /// Opens a temporary record set from a print format chosen by bKNE, asks mcolGetPositions
        /// for this position's records, checks and fills the fields of each record, and writes it.
        /// Every failure path frees the temp set and returns false without assigning the batch.
        /// </summary>
        private static bool mbTransferSessionPos(ClientInfo oClientInfo, clsTransfer oTransfer, int lPosID, int lBatchID)
        {
            //Druckformat für ASCII-Ausgabe DATEV
            int lErr;

            // The KNE variant and the plain variant of the booking format are separate templates;
            // which one is used depends only on oTransfer.bKNE.
            if (oTransfer.bKNE)
                lErr = oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz-KNE");
            else
                lErr = oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz");

            // A non-zero result means the template could not be opened, so nothing for this
            // position is written.
            if (lErr != 0)
            {
                oTransfer.oWrite.FreeTempSet();
                return false;
            }

            //Quellwerte holen
            Collection oPosCol = mcolGetPositions(oClientInfo, oTransfer, lPosID);

            // A null collection means loading, recalculation or tax setup failed, or a clearing
            // account is missing; the reason is already in oErrors or comes from the called code.
            if (oPosCol == null)
            {
                oTransfer.oWrite.FreeTempSet();

                return false;
            }

            // An empty collection writes no records, but the position is still assigned to the
            // batch below.
            foreach(BookingPos oPos in oPosCol)
            {
                // abort transfer if account numbers are invalid
                if (!DataTypeFunctions.IsNumeric(oPos.sAccount) || !DataTypeFunctions.IsNumeric(oPos.sAccount2))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Buchungskonten:") + " " + oPos.sAccount + " " + oPos.sAccount2);
                    oTransfer.oWrite.FreeTempSet();
                    return false;
                }

                // An account that converts to 0 is rejected the same way as a non-numeric one,
                // with the same message.
                if (DataTypeFunctions.glCInt(oPos.sAccount) == 0 || DataTypeFunctions.glCInt(oPos.sAccount2) == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Buchungskonten:") + " " + oPos.sAccount + " " + oPos.sAccount2);
                    oTransfer.oWrite.FreeTempSet();
                    return false;
                }

                // Runs once per record, before any field is set for that record.
                oTransfer.oWrite.ResetTempSet();

                // lErrCount is passed by reference, so field errors add up on the shared transfer
                // object across all records and positions.
                oTransfer.oWrite.SetField("Konto", oPos.sAccount, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Gegenkonto", oPos.sAccount2, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("BU-Schluessel", oPos.sTaxKey, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Umsatz", oPos.sTurnover, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Belegfeld1", oPos.sOrderNumber, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Datum", oPos.sDate, ref oTransfer.lErrCount);

                // Format type 2 carries extra fields (booking date, tax key, due date, payment
                // flags, invoice link). Every other type instead cuts the text to its first 30
                // characters, and that shortened text is stored back on the BookingPos.
                if (oTransfer.lFormatType == 2)
                {
                    oTransfer.oWrite.SetField("BookingDate", oPos.dtBookingDate, ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("TaxKey", oPos.lTaxKey.ToString(), ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("DueDate", oPos.dtDueDate, ref oTransfer.lErrCount);
                    // The two payment flags are written as integers through glCInt.
                    oTransfer.oWrite.SetField("PrePayment", DataTypeFunctions.glCInt(oPos.bPrePayment), ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("Payment", DataTypeFunctions.glCInt(oPos.bPayment), ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("DATEVInvoiceLink", oPos.sDATEVInvoice, ref oTransfer.lErrCount);

                }
                else
                    oPos.sText = StringFunctions.Left(oPos.sText, 30);

                // The text, discount, currency, VAT ID and cost center fields are set for every
                // record, whatever the format type.
                oTransfer.oWrite.SetField("Text", oPos.sText, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Skonto", oPos.sCashDiscount, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Waehrungskennung", oPos.sCurrUnit, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("EG-ID", oPos.sEUID, ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Kost1", oPos.sCostCenter, ref oTransfer.lErrCount);

                // Kost2, Belegfeld2 and Kurs are set only when the value is not empty; otherwise
                // SetField is not called for them at all.
                if ( oPos.sCostObjective.bIsNotNullOrEmpty() )
                    oTransfer.oWrite.SetField("Kost2", oPos.sCostObjective, ref oTransfer.lErrCount);

                if ( oPos.sDueDate.bIsNotNullOrEmpty() )
                    oTransfer.oWrite.SetField("Belegfeld2", oPos.sDueDate, ref oTransfer.lErrCount);

                if ( oPos.sCurrRate.bIsNotNullOrEmpty() )
                    oTransfer.oWrite.SetField("Kurs", oPos.sCurrRate, ref oTransfer.lErrCount);

                // Event handlers receive the BookingPos, the transfer object and the PosID after
                // all fields are set and just before the record is written.
                DynamicObject oTAArgs = new DynamicObject();
                oTAArgs.set_Prop("Pos", oPos);
                oTAArgs.set_Prop("Transfer", oTransfer);
                oTAArgs.set_Prop("PosID", lPosID);
                // The event's return value is not checked, so it cannot cancel the write.
                dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingDatevFMS", "TransferSessionPos", "", oTAArgs);

                // A write error aborts the position. Records of this position written before it
                // have already been passed to the writer.
                lErr = oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);

                if (lErr != 0)
                {
                    // The temp set is freed before returning, as on every other failure path in
                    // this method.
                    oTransfer.oWrite.FreeTempSet();
                    return false;
                }
            }

            //Datevstapelzuordnung von Position aktualisieren
            DataMethods2.glDBUpdate(oClientInfo, "tdBookingSessionPos", "DatevBatchID=" + lBatchID.ToString(), "PosID=" + lPosID.ToString());

            // This is reached only when every record was written. The update just before it ties
            // the position to lBatchID, which excludes it from later transfers until it is reset.
            return true;
        }

        /// <summary>
        /// Loads and recalculates the session position, then builds its export records in a fixed
        /// order: the main records (from splits, grouped cost accounts, a single amount, or open
        /// items), then optional clearing-account splitting records, then currency difference,
        /// charge-off and down-payment detail records, each group gated by a transfer flag. Returns
        /// null on any load, recalculation, tax setup or clearing-account failure.
        /// </summary>
        private static Collection mcolGetPositions( ClientInfo oClientInfo, clsTransfer oTransfer, int lPosID )
        {
            SessionPos oPos = new SessionPos();

            // The third argument true is passed to bLoad; a failed load adds an error and aborts
            // the position.
            if (!oPos.bLoad( oClientInfo, lPosID, true ) )
            {
                oClientInfo.oErrors.bAdd( Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der Buchungsposition")  );
                return null;
            }

            // A failed recalculation returns null without adding an error here.
            if( !oPos.bRecalc(oClientInfo) )
                return null;

            Collection oRetVal = new Collection();

            // The document number is shortened or padded to lOrderNumberLen and stored back as
            // OrderNumber. The journal-based records use sOrderNumber2, while mbInitTax receives
            // the untransformed sOrderNumber.
            String sOrderNumber = oPos.oMember.get_sProp("DocumentNumber", "");
            String sOrderNumber2 = Tools.msTransformOrderNumber(oClientInfo, sOrderNumber, oTransfer.lOrderNumberLen);

            oPos.oMember.set_Prop("OrderNumber", sOrderNumber2);

            // The default DateTime(0) equals DateTime.MinValue, which the due date check further
            // down treats as "no date".
            DateTime dtBookingDate = oPos.oMember.get_dtProp("BookingDate", new DateTime(0));

            // lTaxKey may be overwritten by the split loop below, so the splitting records later
            // use the last split's key.
            int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
            int lTaxType = oPos.oMember.get_lProp("TaxType", 0);
            int lOpenItemType = oPos.oMember.get_lProp("OpenItemType", 0);

            // These account IDs and types feed mInitAccounts for the main records; the splitting
            // records use the creditor or debitor instead.
            int lCreditAccount = oPos.oMember.get_lProp("CreditAccount", 0);
            int lCreditAccountType = oPos.oMember.get_lProp("CreditAccountType", 0);
            int lDebitAccount = oPos.oMember.get_lProp("DebitAccount", 0);
            int lDebitAccountType = oPos.oMember.get_lProp("DebitAccountType", 0);

            String sVATNumber = oPos.oMember.get_sProp("VATNumber", "");
            String sTaxEUCountry = oPos.oMember.get_sProp("TaxEUCountry", "");

            // create DATEV invoice link if referenced entity exists

            String sDATEVInvoice = null;

            // lInvoiceLink 0 creates no link. Mode 2 checks only the module reference. Any other
            // non-zero mode checks that the referenced sales or purchase order exists, and mode 3
            // also falls back to the module check when that order is not found.
            if (oTransfer.lInvoiceLink != 0)
            {
                bool bLinked = false;
                bool bCheckModule = false;
                String sEntity = null;
                int lReference = oPos.oMember.get_lProp("ReferenceRecordID", 0);

                // In mode 2 the referenced order is not looked up at all.
                if (oTransfer.lInvoiceLink == 2)
                {
                    bCheckModule = true;
                }
                else
                {
                    // Only sales and purchase orders can be checked here; any other entity leaves
                    // sEntity null, so bLinked stays false.
                    switch( oPos.oMember.get_lProp("ReferenceEntityID", 0) )
                    {
                        case (int)wfEntities.wfOrderSale: sEntity = "tdSalesOrders"; break;
                        case (int)wfEntities.wfOrderPurchase: sEntity = "tdPurchaseOrders"; break;
                    }

                    if( !String.IsNullOrEmpty(sEntity) )
                    {
                        // The existence check is parameterised with the ReferenceRecordID read
                        // above as the OrderID.
                        bLinked = DataMethods.gbDBExistsPQ(oClientInfo, "1", sEntity, "OrderID=@Order", new QueryParams("Order", lReference));
                    }

                    // Example: mode 1 with a sales order reference whose row is missing leaves
                    // bLinked false and skips the module check, while mode 3 in the same case asks
                    // mbReferenceExists.
                    bCheckModule = !bLinked && oTransfer.lInvoiceLink == 3;
                }

                if (bCheckModule)
                {
                    // The module check looks up a BookingSessionPos reference for this position
                    // ID.
                    bLinked = Tools.mbReferenceExists(oClientInfo, "BookingSessionPos", lPosID);
                }

                // A linked position gets a new GUID, which is stored on the position row and
                // copied into every record built below.
                if (bLinked)
                {
                    QueryParams oFilterParams = new QueryParams();
                    // A fresh GUID is created on each transfer, and gbResetSessions clears the
                    // stored one.
                    sDATEVInvoice = Guid.NewGuid().ToString();
                    oFilterParams.AddParamString("DATEVGuid", sDATEVInvoice);
                    oFilterParams.AddParamInt("SessionPosID", lPosID);
                    DataMethods2.glDBUpdatePQ(oClientInfo, "tdBookingSessionPos", "DATEVInvoice=@DATEVGuid", "PosID=@SessionPosID", oFilterParams);
                }
            }

            // Split positions produce one record per split line, each with its own tax key,
            // account, amount, text and cost data.
            if ( oPos.bDebitSplit || oPos.bCreditSplit )
            {
                foreach (SessionPosSplit oPosSplit in oPos.oSplits)
                {
                    lTaxKey = oPosSplit.oMember.get_lProp("TaxKey", 0);
                    // The tax code is worked out from the position's tax type, the split's tax key
                    // and the booking date.
                    int lDatevTaxCode = mlGetTaxCode(oClientInfo, oTransfer.lAppType, lTaxType, lTaxKey, dtBookingDate);

                    int lAccount = oPosSplit.oMember.get_lProp("AccountID", 0);
                    BookingPos oTAPos = new BookingPos();
                    oTAPos.sDATEVInvoice = sDATEVInvoice;
                    // The split's AccountID is passed together with both base accounts and the two
                    // split flags.
                    oTAPos.mInitAccounts(oClientInfo, oTransfer, lAccount, lCreditAccount, lCreditAccountType, lDebitAccount, lDebitAccountType, oPos.bDebitSplit, oPos.bCreditSplit);

                    // Non-empty VAT number and EU country values of the position are copied onto
                    // each record.
                    if (!String.IsNullOrEmpty(sVATNumber))
                        oTAPos.sEUID = sVATNumber;

                    if (!String.IsNullOrEmpty(sTaxEUCountry))
                        oTAPos.sTaxEUCountry = sTaxEUCountry;

                    // A tax setup failure aborts the whole position, including any splits already
                    // built.
                    if (!oTAPos.mbInitTax(oClientInfo, oTransfer, lDatevTaxCode, lTaxKey, sOrderNumber))
                        return null;

                    oTAPos.lTaxKey = lTaxKey;

                    decimal            cAmount;

                    // This check may switch the record to internal currency; its result picks the
                    // amount columns used below.
                    bool bExternalCurr = mbCheckExternalCurr(oClientInfo, oTransfer, oTAPos, oPos, 
                                                              oPos.oMember.get_cProp("BookingAmount", 0.0m),
                                                              oPos.oMember.get_cProp("BookingAmountInternal", 0.0m) );

                    // With BookingSplitNet the split amount is net, so tax is added to make a
                    // gross turnover: 100 plus 19 gives 119. Otherwise the split amount is used as
                    // it is.
                    if( bExternalCurr )
                    {
                        if (oPos.oMember.get_bProp("BookingSplitNet", false))
                            cAmount = oPosSplit.oMember.get_cProp("BookingAmount", 0.0m) + oPosSplit.oMember.get_cProp("TaxAmount", 0.0m);
                        else
                            cAmount = oPosSplit.oMember.get_cProp("BookingAmount", 0.0m);
                    }
                    else
                    {
                        if (oPos.oMember.get_bProp("BookingSplitNet", false))
                            cAmount = oPosSplit.oMember.get_cProp("BookingAmountInternal", 0.0m) + oPosSplit.oMember.get_cProp("TaxAmountInternal", 0.0m);
                        else
                            cAmount = oPosSplit.oMember.get_cProp("BookingAmountInternal", 0.0m);
                    }
                    
                    // Splits with a zero amount produce no record.
                    if( cAmount == 0.0m )
                            continue;

                    // Booking data is set from the parent position before the split's turnover and
                    // text.
                    oTAPos.mSetBookingData(oClientInfo, oTransfer, oPos);

                    // The turnover comes from the split amount chosen above, not from the position
                    // total.
                    oTAPos.mSetTurnover(cAmount, oTransfer);

                    // A non-empty split text replaces the text set by mSetBookingData.
                    if (oPosSplit.oMember.get_sProp("SplitBookingText", "").bIsNotNullOrEmpty())
                        oTAPos.sText = oPosSplit.oMember.get_sProp("SplitBookingText", "");

                    // Cost data comes from each split, and only when the transfer carries cost
                    // data.
                    if (oTransfer.bTransferCostData)
                        oTAPos.mSetCostData(oClientInfo, oPosSplit.oMember.get_lProp("CostCenter", 0), oPosSplit.oMember.get_lProp("CostObjective", 0));

                    // Each accepted split record is added in the order of oPos.oSplits.
                    oRetVal.Add(oTAPos);
                }
            }
            else
            {
                // Unsplit positions start from one template record with the base accounts. The
                // template is cloned for output and is itself never added to the result.
                BookingPos oTAPos = new BookingPos();
                oTAPos.sDATEVInvoice = sDATEVInvoice;
                oTAPos.mInitAccounts(oClientInfo, oTransfer, 0, lCreditAccount, lCreditAccountType, lDebitAccount, lDebitAccountType, false, false);

                if (!String.IsNullOrEmpty(sVATNumber))
                    oTAPos.sEUID = sVATNumber;

                if (!String.IsNullOrEmpty(sTaxEUCountry))
                    oTAPos.sTaxEUCountry = sTaxEUCountry;

                // The tax code uses the position's own tax type and tax key.
                int lDatevTaxCode = mlGetTaxCode(oClientInfo, oTransfer.lAppType, lTaxType, lTaxKey, dtBookingDate);

                if (!oTAPos.mbInitTax(oClientInfo, oTransfer, lDatevTaxCode, lTaxKey, sOrderNumber))
                    return null;

                oTAPos.lTaxKey = lTaxKey;
                // Booking data is set once on the template, so every clone below inherits it.
                oTAPos.mSetBookingData(oClientInfo, oTransfer, oPos);

                // More than one cost account gives one record per CostCenter/CostObjective group,
                // using the summed journal amounts of that group.
                if (oTransfer.bTransferCostData && oPos.oCostAccs.lCount() > 1)
                {
                    // assign accounts + cost data to different booking records

                    decimal cValue;
                    decimal cTaxValue;
                    decimal cGrossValue;

                    bool bFirstPos = true;

                    // The external-currency decision is made once for the template and applies to
                    // all cost groups.
                    bool bExternalCurr = mbCheckExternalCurr(oClientInfo, oTransfer, oTAPos, oPos,
                                                    oPos.oMember.get_cProp("BookingAmount", 0.0m),
                                                    oPos.oMember.get_cProp("BookingAmountInternal", 0.0m));

                    // Rows are grouped by CostCenter and CostObjective, so each pair yields
                    // exactly one record.
                    Recordset oCostRst = DataMethods.grsGetDBRecordset(oClientInfo, "CostCenter, CostObjective, SUM(DebitAmount) AS DebitAmount, SUM(DebitAmountInternal) AS DebitAmountInternal, SUM(CreditAmount) AS CreditAmount, SUM(CreditAmountInternal) AS CreditAmountInternal", "tdBookingSessionPosCostAcc", "SessionPosID=" + lPosID.ToString(), "CostCenter, CostObjective");

                    // Each group of the grouped result becomes one output record.
                    while ( !oCostRst.EOF )
                    {
                        // Cloning keeps each group's turnover and cost data apart from the
                        // template and from the other records.
                        BookingPos oNewPos = (BookingPos)oTAPos.Clone();

                        if (bExternalCurr)
                        {
                            // The debit sum is used, and the credit sum only when the debit sum is
                            // zero.
                            cValue = oCostRst["DebitAmount"].cValue;

                            if (cValue == 0.0m)
                                cValue = oCostRst["CreditAmount"].cValue;
                        }
                        else
                        {
                            cValue = oCostRst["DebitAmountInternal"].cValue;

                            if (cValue == 0.0m)
                                cValue = oCostRst["CreditAmountInternal"].cValue;
                        }

                        // The group amount is net, so tax for lTaxKey is added; if the tax
                        // function returns 19 for 100, the turnover is 119.
                        cTaxValue = Tax.gcGetTaxValue2(oClientInfo, lTaxKey, cValue, true);
                        cGrossValue = cValue + cTaxValue;

                        // The gross value, not the net group sum, becomes the record turnover.
                        oNewPos.mSetTurnover(cGrossValue, oTransfer);

                        //Wenn der erste Datensatz verfügbar ist, den Skontoprozentsatz setzen
                        if (bFirstPos)
                        {
                            // The discount is set only on the first group's record, and only for
                            // credit and debit open-item types. It is the total discount of all
                            // open items times 100 with no decimals, so 2.50 gives "250".
                            if ((lOpenItemType == (int)wfLedgerPosTypes.wfCredit) | (lOpenItemType == (int)wfLedgerPosTypes.wfDebit))
                            {
                                decimal cDisc;
                                cDisc = 0.0m;

                                foreach (SessionPosOpenItem oSessionOpenItem in oPos.oOpenItems)
                                {
                                    // This uses the transfer's external-currency setting directly,
                                    // not the per-position bExternalCurr result.
                                    if (oTransfer.bTransferExternalCurr)
                                        cDisc += oSessionOpenItem.oMember.get_cProp("CashDiscount", 0.0m);
                                    else
                                        cDisc += oSessionOpenItem.oMember.get_cProp("CashDiscountInternal", 0.0m);
                                }

                                // Later groups keep the template's discount value.
                                oNewPos.sCashDiscount = StringFunctions.Format(cDisc * 100, "0");
                            }
                        }

                        // The group's cost center and cost objective are set on its own record.
                        oNewPos.mSetCostData( oClientInfo, oCostRst["CostCenter"].lValue, oCostRst["CostObjective"].lValue );
                        oRetVal.Add( oNewPos );

                        bFirstPos = false;
                        oCostRst.MoveNext();
                    }
                }
                else
                {
                    // Exactly one cost account applies its cost data to the template, so all
                    // clones below inherit it.
                    if( oTransfer.bTransferCostData && oPos.oCostAccs.lCount() == 1 )
                    {
                        SessionPosCostAcc oCostAcc = oPos.oCostAccs[0];
                        oTAPos.mSetCostData(oClientInfo, oCostAcc.oMember.get_lProp("CostCenter", 0), oCostAcc.oMember.get_lProp("CostObjective", 0));
                    }
                    // Positions that are neither credit nor debit type produce one record with the
                    // whole booking amount.
                    if( (lOpenItemType != (int)wfLedgerPosTypes.wfCredit) & (lOpenItemType != (int)wfLedgerPosTypes.wfDebit))
                    {
                        //Methode zum Erstellen der Buchungsstapel-Positionendatei
                        BookingPos oTAPosClone = (BookingPos)oTAPos.Clone();
                        decimal cValue;

                        bool bExternalCurr = mbCheckExternalCurr(oClientInfo, oTransfer, oTAPosClone, oPos,
                                                        oPos.oMember.get_cProp("BookingAmount", 0.0m),
                                                        oPos.oMember.get_cProp("BookingAmountInternal", 0.0m));

                        // The external or internal booking amount is chosen by the clone's
                        // currency check.
                        if( bExternalCurr )
                            cValue = oPos.oMember.get_cProp("BookingAmount", 0.0m);
                        else
                            cValue = oPos.oMember.get_cProp("BookingAmountInternal", 0.0m);

                        // The whole booking amount becomes the turnover of this single record.
                        oTAPosClone.mSetTurnover(cValue, oTransfer);

                        // This single clone is the only main record for positions of these types.
                        oRetVal.Add( oTAPosClone );
                    }
                    else
                    {
                        // only with open items, so booking amount will be ignored
                        foreach(SessionPosOpenItem oSessionPosOpenItem in oPos.oOpenItems)
                        {
                            // Credit and debit positions produce records from their open items
                            // only, so the booking amount is ignored.
                            decimal cCashDiscount;
                            decimal cPayedAmount;

                            // payments cannot be calculated from open items and will be ignored
                            if (oTransfer.bTransferExternalCurr)
                            {
                                // Amounts follow bTransferExternalCurr directly;
                                // mbCheckExternalCurr is not consulted here.
                                cCashDiscount = oSessionPosOpenItem.oMember.get_cProp("CashDiscount", 0.0m);
                                cPayedAmount = oSessionPosOpenItem.oMember.get_cProp("PayedAmount", 0.0m);
                            }
                            else
                            {
                                cCashDiscount = oSessionPosOpenItem.oMember.get_cProp("CashDiscountInternal", 0.0m);
                                cPayedAmount = oSessionPosOpenItem.oMember.get_cProp("PayedAmountInternal", 0.0m);
                            }

                            // Open items with no paid amount produce no record.
                            if( cPayedAmount == 0.0m )
                                continue;

                            Recordset oCostRst = null;

                            // Cash-discount journal rows are looked up only when the open item has
                            // a discount, and only those for this position and this open item.
                            if( cCashDiscount != 0.0m )
                                oCostRst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBookingJournalPos", "SessionPosID=" + lPosID.ToString() + " AND JournalPosType=" + ((int)wfLedgerPosTypes.wfCashDiscount).ToString() + 
                                    " AND OpenItemID=" + oSessionPosOpenItem.oMember.get_lProp("OpenItemPosID", 0).ToString() );

                            // Without such rows, one record carries the whole paid amount, the
                            // discount and the open item number as order number. For debit type
                            // both values are negated: paid 500 and discount 10 give turnover -500
                            // and discount "-1000".
                            if( (oCostRst == null) || (oCostRst.EOF) )
                            {
                                BookingPos oNewPos = (BookingPos)oTAPos.Clone();

                                if( lOpenItemType == (int)wfLedgerPosTypes.wfDebit )
                                {
                                    cCashDiscount = -cCashDiscount;
                                    cPayedAmount = -cPayedAmount;
                                }

                                oNewPos.sCashDiscount = StringFunctions.Format(cCashDiscount * 100, "0");
                                oNewPos.mSetTurnover(cPayedAmount, oTransfer);
                                // The order number here comes from the open item, shortened or
                                // padded to lOrderNumberLen.
                                oNewPos.sOrderNumber = Tools.msTransformOrderNumber(oClientInfo, oSessionPosOpenItem.oMember.get_sProp("OpenItemNumber", ""), oTransfer.lOrderNumberLen);

                                oRetVal.Add( oNewPos );
                            }
                            else
                            {
                                while (!oCostRst.EOF)
                                {
                                    // A journal row's own tax code replaces the template's tax
                                    // only when both its tax key and tax type are non-zero.
                                    int lTaxKeyJournal = oCostRst["TaxKey"].lValue;
                                    int lTaxTypeJournal = oCostRst["TaxType"].lValue;
                                    int lDatevTaxCodeJournal = 0;

                                    if (lTaxKeyJournal != 0 && lTaxTypeJournal != 0)
                                        lDatevTaxCodeJournal = mlGetTaxCode(oClientInfo, oTransfer.lAppType, lTaxTypeJournal, lTaxKeyJournal, dtBookingDate);

                                    BookingPos oNewPos = (BookingPos)oTAPos.Clone();

                                    // When the journal row has no tax code of its own, the clone
                                    // keeps the template's tax settings.
                                    if (lDatevTaxCodeJournal != 0)
                                    {
                                        // A tax setup failure on any journal row aborts the whole
                                        // position.
                                        if (!oNewPos.mbInitTax(oClientInfo, oTransfer, lDatevTaxCodeJournal, lTaxKeyJournal, sOrderNumber))
                                            return null;

                                        oNewPos.lTaxKey = lTaxKeyJournal;
                                    }

                                    decimal cValue;

                                    if (oTransfer.bTransferExternalCurr)
                                    {
                                        // The debit amount is used, and the credit amount only
                                        // when the debit amount is zero, in the currency chosen by
                                        // bTransferExternalCurr.
                                        cValue = oCostRst["DebitAmount"].cValue;

                                        if (cValue == 0.0m)
                                            cValue = oCostRst["CreditAmount"].cValue;
                                    }
                                    else
                                    {
                                        cValue = oCostRst["DebitAmountInternal"].cValue;

                                        if (cValue == 0.0m)
                                            cValue = oCostRst["CreditAmountInternal"].cValue;
                                        
                                    }

                                    // Splits one cash-discount journal row's share of the payment
                                    // in proportion to the open item's discount total: with
                                    // discount 20, this row 5 and payment 400, the record turnover
                                    // is 5 * 400 / 20 = 100. cCashDiscount is non-zero here, because
                                    // journal rows are only read when the discount is non-zero.
                                    decimal cPayAmount = (cValue * cPayedAmount) / cCashDiscount;

                                    // Rows whose share works out to zero are skipped. The discount
                                    // field holds the row's absolute amount in hundredths. Unlike
                                    // the fallback record, this path keeps the template's order
                                    // number and applies no debit sign flip.
                                    if( cPayAmount != 0.0m )
                                    {
                                        if (cValue < 0.0m)
                                            cValue = -cValue;

                                        // The absolute row amount times 100 becomes the discount
                                        // field, so 5 gives "500".
                                        oNewPos.sCashDiscount = StringFunctions.Format(cValue * 100, "0");

                                        // The proportional share computed above becomes the record
                                        // turnover.
                                        oNewPos.mSetTurnover(cPayAmount, oTransfer);

                                        oRetVal.Add( oNewPos );
                                    }

                                    oCostRst.MoveNext();
                                }
                            }
                        }
                    }
                }
            }

            // create splitting pos records, if open items are more than one

            if( oTransfer.bCreateSplittingBookings && (oPos.oOpenItems.lCount() > 1) )
            {
                // get credit or debitor for separate booking sets

                int lDebitor = oPos.lCreditor;
                // The creditor is preferred and booked as a supplier. Only when it is not positive
                // is the debitor used as a customer, with bAccountSwap set: lCreditor 0 and
                // lDebitor 10045 give customer 10045 with the clearing account on the debit side.
                int lDebitorAccountType;

                bool bAccountSwap;

                // A positive creditor decides the supplier case outright, even if a debitor is
                // also set.
                if (lDebitor > 0)
                {
                    lDebitorAccountType = (int)wfAccountTypes.wfSupplier;
                    bAccountSwap = false;
                }
                else
                {
                    // The debitor is only taken when the creditor is zero or negative.
                    lDebitor = oPos.lDebitor;
                    lDebitorAccountType = (int)wfAccountTypes.wfCustomer;
                    bAccountSwap = true;
                }

                // With neither a creditor nor a debitor, no splitting records are made.
                if(lDebitor > 0 )
                {
                    // begin positions for splitting not necessary, when

                    // no debit or credit splits exist,
                    // 	no cost central splits exist
                    // 	no payment must be split

                    if( ( (oPos.bDebitSplit || oPos.bCreditSplit) || (oTransfer.bTransferCostData && oPos.oCostAccs.lCount() > 1) ) || 
                          ((lOpenItemType != (int)wfLedgerPosTypes.wfCredit) && (lOpenItemType != (int)wfLedgerPosTypes.wfDebit)) )
                    {
                        // The check above builds splitting records for split positions, for
                        // several cost accounts, and for types other than credit and debit; plain
                        // credit and debit positions were already split per open item. A missing
                        // clearing account adds an error and aborts the position.
                        if( oTransfer.lSplitBookingsClearingAccount == 0 )
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Verrechnungskonto für Zahlungsaufteilung fehlt"));
                            return null;
                        }

                        // The summary record books the whole booking amount against the clearing
                        // account, with cost data and tax key cleared and a translated suffix
                        // added to its text.
                        BookingPos oTAPosTemp = new BookingPos();
                        oTAPosTemp.sDATEVInvoice = sDATEVInvoice;

                        if (bAccountSwap)
                        {
                            // The customer sits on the credit parameters and the clearing account
                            // is passed as the split account, with the debit split flag set.
                            oTAPosTemp.mInitAccounts(oClientInfo, oTransfer, oTransfer.lSplitBookingsClearingAccount, lDebitor, lDebitorAccountType, 0, 0, true, false);
                        }
                        else
                        {
                            // The supplier sits on the debit parameters, with the credit split
                            // flag set.
                            oTAPosTemp.mInitAccounts(oClientInfo, oTransfer, oTransfer.lSplitBookingsClearingAccount, 0, 0, lDebitor, lDebitorAccountType, false, true);
                        }

                        if (!String.IsNullOrEmpty(sVATNumber))
                            oTAPosTemp.sEUID = sVATNumber;

                        if (!String.IsNullOrEmpty(sTaxEUCountry))
                            oTAPosTemp.sTaxEUCountry = sTaxEUCountry;

                        // lTaxKey here is the position's key, or the last split's key when the
                        // position was split.
                        int lDatevTaxCode = mlGetTaxCode(oClientInfo, oTransfer.lAppType, lTaxType, lTaxKey, dtBookingDate);

                        if (!oTAPosTemp.mbInitTax(oClientInfo, oTransfer, lDatevTaxCode, lTaxKey, sOrderNumber))
                            return null;

                        oTAPosTemp.lTaxKey = lTaxKey;
                        oTAPosTemp.mSetBookingData(oClientInfo, oTransfer, oPos);

                        decimal cValue;

                        bool bExternalCurr = mbCheckExternalCurr(oClientInfo, oTransfer, oTAPosTemp, oPos,
                                                        oPos.oMember.get_cProp("BookingAmount", 0.0m),
                                                        oPos.oMember.get_cProp("BookingAmountInternal", 0.0m) );

                        if( bExternalCurr )
                            cValue = oPos.oMember.get_cProp("BookingAmount", 0.0m);
                        else
                            cValue = oPos.oMember.get_cProp("BookingAmountInternal", 0.0m);

                        // The summary turnover is the full booking amount in the currency chosen
                        // for this record.
                        oTAPosTemp.mSetTurnover(cValue, oTransfer);

                        oTAPosTemp.sCostObjective = String.Empty;
                        oTAPosTemp.sCostCenter = String.Empty;
                        oTAPosTemp.sTaxKey = String.Empty;
                        // The summary record is marked by the translated suffix appended to its
                        // text.
                        oTAPosTemp.sText += " (" + Dictionary.gsTranslate(oClientInfo, "OP-Aufteilung") + ")";

                        oRetVal.Add( oTAPosTemp );

                        // Each open-item record swaps the summary's accounts: its sAccount becomes
                        // the summary's sAccount2 and its sAccount2 becomes the summary's
                        // sAccount, so it books in the opposite direction.
                        String sSaveAccount = oTAPosTemp.sAccount;

                        // write account positions

                        foreach( SessionPosOpenItem oSessionOpenItem in oPos.oOpenItems )
                        {
                            decimal           cCashDiscount;

                            if (oTransfer.bTransferExternalCurr)
                            {
                                cCashDiscount = oSessionOpenItem.oMember.get_cProp("CashDiscount", 0.0m);
                                // The paid amount is used, and the invoiced amount when nothing is
                                // paid. An open item with both at zero is skipped.
                                cValue = oSessionOpenItem.oMember.get_cProp("PayedAmount", 0.0m);
                                if (cValue == 0.0m)
                                    cValue = oSessionOpenItem.oMember.get_cProp("InvoicedAmount", 0.0m);
                            }
                            else
                            {
                                cCashDiscount = oSessionOpenItem.oMember.get_cProp("CashDiscountInternal", 0.0m);
                                cValue = oSessionOpenItem.oMember.get_cProp("PayedAmountInternal", 0.0m);
                                if (cValue == 0.0m)
                                    cValue = oSessionOpenItem.oMember.get_cProp("InvoicedAmountInternal", 0.0m);
                            }

                            // Open items with no amount at all produce no splitting record.
                            if( cValue == 0.0m )
                                continue;

                            //Methode zum erstellen der Buchungsstapel-Positionendatei
                            BookingPos oTAPosClone = (BookingPos)oTAPosTemp.Clone();

                            oTAPosClone.sAccount = oTAPosClone.sAccount2;
                            oTAPosClone.sAccount2 = sSaveAccount;

                            // The open item number, shortened or padded to lOrderNumberLen,
                            // replaces the summary's order number.
                            oTAPosClone.sOrderNumber = Tools.msTransformOrderNumber(oClientInfo, oSessionOpenItem.oMember.get_sProp("OpenItemNumber", ""), oTransfer.lOrderNumberLen);

                            // set due date, if applicable
                            DateTime dtValutaDate = oSessionOpenItem.oMember.get_dtProp("ValutaDate", new DateTime(0));

                            // A missing ValutaDate (DateTime(0)) skips the due date. Otherwise the
                            // due date is ValutaDate plus PaymentTarget days, formatted ddMMyy,
                            // and it is set only for the invoice open-item type.
                            if (dtValutaDate > DateTime.MinValue)
                            {
                                // PaymentTarget is read as a number of days; a missing value adds
                                // 0.
                                dtValutaDate = dtValutaDate.AddDays(oSessionOpenItem.oMember.get_lProp("PaymentTarget", 0));

                                if (lOpenItemType == mlOpenItemTypeInvoice)
                                {
                                    oTAPosClone.sDueDate = dtValutaDate.ToString("ddMMyy");
                                    oTAPosClone.dtDueDate = dtValutaDate;
                                }
                            }

                            // The discount is written in hundredths without decimals, like
                            // everywhere else in this method.
                            oTAPosClone.sCashDiscount = StringFunctions.Format(cCashDiscount * 100, "0");
                            oTAPosClone.mSetTurnover(cValue, oTransfer);

                            oRetVal.Add( oTAPosClone );
                        }
                    }
                }
            }

            // handle other booking types

            if( oTransfer.bCurrWinLossBookings )
            {
                //Kursdifferenzen
                int lPeriod = oPos.oMember.get_lProp("BookingPeriod", 0);
                // Each journal row of type wfAppreciationDiscount becomes one record in the
                // internal currency unit of the booking period.
                String sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

                String sBookingText = oPos.oMember.get_sProp("BookingText", "" );
                DateTime dtDocumentDate = oPos.oMember.get_dtProp("DocumentDate", new DateTime(0));

                // Only journal rows of this position with the appreciation/discount type are read.
                Recordset oCurrWinLossRst = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBookingJournalPos", "SessionPosID=" + lPosID.ToString() + " AND JournalPosType=" + ((int)wfLedgerPosTypes.wfAppreciationDiscount).ToString());

                while(!oCurrWinLossRst.EOF)
                {
                    BookingPos oTAPos = new BookingPos();
                    oTAPos.sDATEVInvoice = sDATEVInvoice;

                    //Methode zum Erstellen der Buchungsstapel-Positionendatei

                    bool bAutomatic = false;
                    bool bContraAutomatic = false;

                    string sEUVATNumber = "";
                    string sContraEUVATNumber = "";

                    // msAccount's automatic flags and VAT numbers are not used here; only the
                    // position's VAT number and EU country are copied.
                    oTAPos.sAccount = msAccount(oClientInfo, oTransfer, oCurrWinLossRst["AccountID"].lValue, oCurrWinLossRst["AccountType"].lValue, ref bAutomatic, ref sEUVATNumber);
                    oTAPos.sAccount2 = msAccount(oClientInfo, oTransfer, oCurrWinLossRst["ContraAccountID"].lValue, oCurrWinLossRst["ContraAccountType"].lValue, ref bContraAutomatic, ref sContraEUVATNumber);

                    if (!String.IsNullOrEmpty(sVATNumber))
                        oTAPos.sEUID = sVATNumber;

                    if (!String.IsNullOrEmpty(sTaxEUCountry))
                        oTAPos.sTaxEUCountry = sTaxEUCountry;

                    String sSaveAccount;
                    decimal cDebitAmountInternal = oCurrWinLossRst["DebitAmountInternal"].cValue;
                    decimal cCreditAmountInternal = oCurrWinLossRst["CreditAmountInternal"].cValue;
                    decimal cTurnover;

                    cTurnover = 0.0m;

                    // A positive debit is used as it is. A negative debit and a positive credit
                    // both swap the accounts and give a positive turnover. A negative credit is
                    // negated without a swap. Debit -50 gives turnover 50 with swapped accounts.
                    // With both amounts zero the turnover stays 0 and the record is still added.
                    if (cDebitAmountInternal > 0.0m)
                    {
                        //'DBaben
                        cTurnover = cDebitAmountInternal;
                    }
                    else
                    {
                        if (cDebitAmountInternal < 0.0m)
                        {
                            //DBhaben
                            cTurnover = -cDebitAmountInternal;
                            sSaveAccount = oTAPos.sAccount;
                            oTAPos.sAccount = oTAPos.sAccount2;
                            oTAPos.sAccount2 = sSaveAccount;
                        }
                        else
                        {
                            if (cCreditAmountInternal > 0.0m)
                            {
                                //CRhaben
                                cTurnover = cCreditAmountInternal;
                                sSaveAccount = oTAPos.sAccount;
                                oTAPos.sAccount = oTAPos.sAccount2;
                                oTAPos.sAccount2 = sSaveAccount;
                            }
                            else
                            {
                                if (cCreditAmountInternal < 0.0m)
                                {
                                    //CR Soll
                                    cTurnover = -cCreditAmountInternal;
                                }
                            }
                        }
                    }

                    // KNE output sets tax key "0". Otherwise the contra account becomes "0" plus
                    // its last five characters padded to five digits: "1234567" becomes "034567".
                    if (oTransfer.bKNE)
                        oTAPos.sTaxKey = "0";
                    else
                        oTAPos.sAccount2 = "0" + StringFunctions.Format(Convert.ToDecimal( StringFunctions.Right(oTAPos.sAccount2, 5) ), "00000");

                    // The turnover is written in hundredths without decimals, so 12.34 gives
                    // "1234".
                    oTAPos.sTurnover = StringFunctions.Format(cTurnover * 100, "0");
                    oTAPos.sOrderNumber = sOrderNumber2;

                    // bUseOrderDate picks the document date instead of the booking date.
                    if (oTransfer.bUseOrderDate)
                        oTAPos.dtBookingDate = dtDocumentDate;
                    else
                        oTAPos.dtBookingDate = dtBookingDate;

                    // sDate is day then month, two digits each, so the 5th of March gives "0503".
                    oTAPos.sDate = StringFunctions.Format(DataTypeFunctions.Day(oTAPos.dtBookingDate), "00") +
                                   StringFunctions.Format(DataTypeFunctions.Month(oTAPos.dtBookingDate), "00");

                    // These records get the fixed prefix "KD " in front of the position's booking
                    // text.
                    oTAPos.sText = "KD " + sBookingText;
                    oTAPos.sCurrUnit = sCurrUnit;

                    // Outside KNE the currency is coded as "1" for EUR and "2" for any other unit.
                    if (!oTransfer.bKNE) 
                        oTAPos.sCurrUnit = BasicFunctions.IIf(oTAPos.sCurrUnit == "EUR", "1", "2");

                    oRetVal.Add( oTAPos );

                    oCurrWinLossRst.MoveNext();
                }
            }
            

            if( oTransfer.bChargeOffBookings )
            {
                //Methode zum Erstellen der Buchungsstapel-Positionendatei
                int lPeriod = oPos.oMember.get_lProp("BookingPeriod", 0);
                // Each wfChargeOff journal row becomes one record, using the row's own tax code
                // when its tax key and tax type are both non-zero.
                String sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

                String sBookingText = oPos.oMember.get_sProp("BookingText", "");
                DateTime dtDocumentDate = oPos.oMember.get_dtProp("DocumentDate", new DateTime(0));

                // Only journal rows of this position with the charge-off type are read.
                Recordset oChargeOff = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBookingJournalPos", "SessionPosID=" + lPosID.ToString() + " AND JournalPosType=" + ((int)wfLedgerPosTypes.wfChargeOff).ToString() );

                while( !oChargeOff.EOF )
                {
                    int lTaxKeyJournal = oChargeOff["TaxKey"].lValue;
                    int lTaxTypeJournal = oChargeOff["TaxType"].lValue;
                    int lDatevTaxCodeJournal = 0;

                    if (lTaxKeyJournal != 0 && lTaxTypeJournal != 0)
                        lDatevTaxCodeJournal = mlGetTaxCode(oClientInfo, oTransfer.lAppType, lTaxTypeJournal, lTaxKeyJournal, dtBookingDate);

                    BookingPos oTAPos = new BookingPos();
                    oTAPos.sDATEVInvoice = sDATEVInvoice;

                    bool bAutomatic = false;
                    bool bContraAutomatic = false;
                    string sEUVATNumber = String.Empty;

                    // msAccount resets sEUVATNumber on every call, so a non-empty VAT number from
                    // the contra account replaces the one from the account, and the position's own
                    // VAT number below replaces both.
                    oTAPos.sAccount = msAccount(oClientInfo, oTransfer, oChargeOff["AccountID"].lValue, oChargeOff["AccountType"].lValue, ref bAutomatic, ref sEUVATNumber);

                    if (sEUVATNumber != null && sEUVATNumber != "")
                    {
                        oTAPos.sEUID = sEUVATNumber;

                    }

                    oTAPos.sAccount2 = msAccount(oClientInfo, oTransfer, oChargeOff["ContraAccountID"].lValue, oChargeOff["ContraAccountType"].lValue, ref bContraAutomatic, ref sEUVATNumber);

                    if (sEUVATNumber != null && sEUVATNumber != "")
                    {
                        oTAPos.sEUID = sEUVATNumber;
                    }

                    if (!String.IsNullOrEmpty(sVATNumber))
                        oTAPos.sEUID = sVATNumber;

                    if (!String.IsNullOrEmpty(sTaxEUCountry))
                        oTAPos.sTaxEUCountry = sTaxEUCountry;

                    decimal cTurnover;

                    cTurnover = 0.0m;

                    decimal cDebitAmountInternal = oChargeOff["DebitAmountInternal"].cValue;
                    decimal cCreditAmountInternal = oChargeOff["CreditAmountInternal"].cValue;

                    // Same sign rules as the currency difference records: a negative debit or a
                    // positive credit swaps the accounts, and the turnover is always made
                    // non-negative.
                    if (cDebitAmountInternal > 0.0m)
                    {
                        //'DBaben
                        cTurnover = cDebitAmountInternal;
                    }
                    else
                    {
                        if (cDebitAmountInternal < 0.0m)
                        {
                            //DBhaben
                            cTurnover = -cDebitAmountInternal;
                            String sSaveAccount = oTAPos.sAccount;
                            oTAPos.sAccount = oTAPos.sAccount2;
                            oTAPos.sAccount2 = sSaveAccount;
                        }
                        else
                        {
                            if (cCreditAmountInternal > 0.0m)
                            {
                                //CRhaben
                                cTurnover = cCreditAmountInternal;
                                String sSaveAccount = oTAPos.sAccount;
                                oTAPos.sAccount = oTAPos.sAccount2;
                                oTAPos.sAccount2 = sSaveAccount;
                            }
                            else
                            {
                                if (cCreditAmountInternal < 0.0m)
                                {
                                    //CR Soll
                                    cTurnover = -cCreditAmountInternal;
                                }
                            }
                        }
                    }

                    // Tax is set up after any account swap; a failure aborts the whole position.
                    if (lDatevTaxCodeJournal != 0)
                    {
                        if (oTAPos.mbInitTax(oClientInfo, oTransfer, lDatevTaxCodeJournal, lTaxKeyJournal, sOrderNumber) == false)
                            return null;
                        oTAPos.lTaxKey = lTaxKeyJournal;
                    }

                    // Turnover in hundredths without decimals, formatted the same way as the other
                    // journal records.
                    oTAPos.sTurnover = StringFunctions.Format(cTurnover * 100, "0");
                    oTAPos.sOrderNumber = sOrderNumber2;

                    if (oTransfer.bUseOrderDate)
                        oTAPos.dtBookingDate = dtDocumentDate;
                    else
                        oTAPos.dtBookingDate = dtBookingDate;

                    oTAPos.sDate = StringFunctions.Format(DataTypeFunctions.Day(oTAPos.dtBookingDate), "00") +
                                    StringFunctions.Format(DataTypeFunctions.Month(oTAPos.dtBookingDate), "00");

                    // Unlike the currency difference records, the booking text is used here
                    // without a prefix.
                    oTAPos.sText = sBookingText;
                    oTAPos.sCurrUnit = sCurrUnit;

                    // The same EUR "1" / other "2" currency coding applies outside KNE.
                    if (!oTransfer.bKNE)
                        oTAPos.sCurrUnit = BasicFunctions.IIf(oTAPos.sCurrUnit == "EUR", "1", "2");

                    oRetVal.Add( oTAPos );

                    oChargeOff.MoveNext();
                }
            }

            if( oTransfer.bDownPaymentDetailBookings )
            {
                // Methode zum Erstellen der Buchungsstapel-Positionendatei
                int lPeriod = oPos.oMember.get_lProp("BookingPeriod", 0);
                // Reads journal rows with JournalPosType 9 or 26 whose account and contra account
                // are both not -1; each becomes one record in internal currency.
                String sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod);

                String sBookingText = oPos.oMember.get_sProp("BookingText", "");
                DateTime dtDocumentDate = oPos.oMember.get_dtProp("DocumentDate", new DateTime(0));

                // The -1 filters on both account columns keep rows without a usable account out of
                // the result.
                Recordset oDownPaymentDetailRst = DataMethods.grsGetDBRecordset(oClientInfo, "AccountID,AccountType,ContraAccountID,ContraAccountType,DebitAmountInternal,CreditAmountInternal", "tdBookingJournalPos", "SessionPosID=" + lPosID.ToString() + " AND JournalPosType IN (9,26) AND AccountID<>-1 AND ContraAccountID<>-1");

                while( !oDownPaymentDetailRst.EOF )
                {
                    BookingPos oTAPos = new BookingPos();
                    oTAPos.sDATEVInvoice = sDATEVInvoice;

                    //Methode zum Erstellen der Buchungsstapel-Positionendatei

                    bool bAutomatic = false;
                    bool bContraAutomatic = false;
                    String sEUVATNumber = null;
                    String sContraEUVATNumber = null;

                    oTAPos.sAccount = msAccount(oClientInfo, oTransfer, oDownPaymentDetailRst["AccountID"].lValue, oDownPaymentDetailRst["AccountType"].lValue, ref bAutomatic, ref sEUVATNumber);
                    oTAPos.sAccount2 = msAccount(oClientInfo, oTransfer, oDownPaymentDetailRst["ContraAccountID"].lValue, oDownPaymentDetailRst["ContraAccountType"].lValue, ref bContraAutomatic, ref sContraEUVATNumber);

                    if (!String.IsNullOrEmpty(sVATNumber))
                        oTAPos.sEUID = sVATNumber;

                    if (!String.IsNullOrEmpty(sTaxEUCountry))
                        oTAPos.sTaxEUCountry = sTaxEUCountry;

                    String sSaveAccount;
                    decimal cDebitAmountInternal = oDownPaymentDetailRst["DebitAmountInternal"].cValue;
                    decimal cCreditAmountInternal = oDownPaymentDetailRst["CreditAmountInternal"].cValue;
                    decimal cTurnover;

                    cTurnover = 0.0m;

                    // Same sign and swap rules as the two journal groups above.
                    if (cDebitAmountInternal > 0.0m)
                    {
                        //'DBaben
                        cTurnover = cDebitAmountInternal;
                    }
                    else
                    {
                        if (cDebitAmountInternal < 0.0m)
                        {
                            //DBhaben
                            cTurnover = -cDebitAmountInternal;
                            sSaveAccount = oTAPos.sAccount;
                            oTAPos.sAccount = oTAPos.sAccount2;
                            oTAPos.sAccount2 = sSaveAccount;
                        }
                        else
                        {
                            if (cCreditAmountInternal > 0.0m)
                            {
                                //CRhaben
                                cTurnover = cCreditAmountInternal;
                                sSaveAccount = oTAPos.sAccount;
                                oTAPos.sAccount = oTAPos.sAccount2;
                                oTAPos.sAccount2 = sSaveAccount;
                            }
                            else
                            {
                                if (cCreditAmountInternal < 0.0m)
                                {
                                    //CR Soll
                                    cTurnover = -cCreditAmountInternal;
                                }
                            }
                        }
                    }

                    // When neither account is marked automatic the tax key is "0". Otherwise KNE
                    // output sets tax key "40", and other output prefixes "40" to the last five
                    // characters of the contra account, padded to five digits.
                    if( !(bAutomatic || bContraAutomatic) )
                    {
                        oTAPos.sTaxKey = "0";
                    }
                    else
                    {
                        if( oTransfer.bKNE )
                            oTAPos.sTaxKey = "40";
                        else
                            oTAPos.sAccount2 = "40" + StringFunctions.Format(Convert.ToDecimal(StringFunctions.Right(oTAPos.sAccount2, 5)), "00000");
                    }

                    // Turnover in hundredths without decimals.
                    oTAPos.sTurnover = StringFunctions.Format(cTurnover * 100, "0");
                    oTAPos.sOrderNumber = sOrderNumber2;

                    if (oTransfer.bUseOrderDate)
                        oTAPos.dtBookingDate = dtDocumentDate;
                    else
                        oTAPos.dtBookingDate = dtBookingDate;

                    oTAPos.sDate = StringFunctions.Format(DataTypeFunctions.Day(oTAPos.dtBookingDate), "00") +
                                    StringFunctions.Format(DataTypeFunctions.Month(oTAPos.dtBookingDate), "00");

                    oTAPos.sText = sBookingText;
                    oTAPos.sCurrUnit = sCurrUnit;

                    if (!oTransfer.bKNE)
                        oTAPos.sCurrUnit = BasicFunctions.IIf(oTAPos.sCurrUnit == "EUR", "1", "2");

                    oRetVal.Add( oTAPos );

                    oDownPaymentDetailRst.MoveNext();
                }
            }

            // The collection may be empty when every amount was zero and no optional group
            // applied; the caller still assigns the position to the batch.
            return oRetVal;
        }

        /// <summary>
        /// Input tax keys are resolved through glGetTaxKeyTaxCode2, and every other tax type
        /// through glGetTaxKeyTaxCode, both with the application type and the booking date.
        /// </summary>
        private static int mlGetTaxCode(ClientInfo oClientInfo, int lAppType, int lTaxType, int lTaxKey, DateTime dtBookingDate )
        {
            if( lTaxType == (int)wfTaxTypes.wfInputTax )
                return Tax.glGetTaxKeyTaxCode2(oClientInfo, lAppType, lTaxKey, dtBookingDate );
            else
                return Tax.glGetTaxKeyTaxCode(oClientInfo, lAppType, lTaxKey, dtBookingDate );
        }

        /// <summary>
        /// Resolves an export account number by account type and reports through its ref parameters
        /// whether the account is automatic and which EU VAT value applies. Unknown types return ""
        /// with no error added.
        /// </summary>
        internal static string msAccount(ClientInfo oClientInfo, clsTransfer oTransfer, int lAccountID, int lAccountType, ref bool bAutomatic, ref string sEUVATNumber)
        {
            //Datev-Konto von Sachkonto oder Fibu-Konto von Kunden holen
            bAutomatic = false;
            // Both ref results are reset first, so the caller never sees values left over from an
            // earlier call.
            sEUVATNumber = "";

            Recordset oAccountRst;
            String sRetVal, sAccountNumber;

            switch( lAccountType )
            {
                // Impersonal

                case (int)wfAccountTypes.wfImpersonal:
                    // An impersonal account whose row is missing adds an error and returns "".
                    oAccountRst = DataMethods.grsGetDBRecordset(oClientInfo, "DatevAccount,AccountNumber,DatevAutomatic", "tdImpersonalAccounts", "AccountID=" + lAccountID.ToString());

                    if( oAccountRst.EOF )
                    {
                        oClientInfo.oErrors.bAdd( Dictionary.gsTranslate(oClientInfo, "Sollkonto konnte nicht ermittelt werden.") );
                        return "";
                    }

                    // DatevAccount is preferred, and AccountNumber is used when it is empty.
                    if( oAccountRst["DatevAccount"].sValue.bIsNullOrEmpty() )
                        sRetVal = oAccountRst.get_Fields("AccountNumber").sValue;
                    else
                        sRetVal = oAccountRst.get_Fields("DatevAccount").sValue;

                    // Only impersonal accounts can set bAutomatic; customers and suppliers leave
                    // it false.
                    if( oAccountRst["DatevAutomatic"].bValue )
                        bAutomatic = true;

                    // The number is padded with zeros and cut to lTransformLength - 1 characters:
                    // "4400" with length 8 gives "4400000".
                    sRetVal = StringFunctions.Left(sRetVal + "000000000", oTransfer.lTransformLength - 1);

                    return sRetVal;

                // Customer

                case (int)wfAccountTypes.wfCustomer:
                    sAccountNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lAccountID.ToString() );

                    // Customer numbers are transformed with the flag true; suppliers use false in
                    // the same call.
                    sRetVal = Tools.gsTransformAccountNumber(oClientInfo, sAccountNumber, oTransfer.lTransformLength, oTransfer.lTransformMethod, true, 0, lAccountID );

                    // An empty transformation result adds an error that names the source number,
                    // but the empty string is still returned.
                    if (sRetVal.bIsNullOrEmpty())
                        oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Kontentransformation von Konto '$1'"), "$1", sAccountNumber, true), "", PublicEnums.wfEnumErrorTypes.wfError, 0);

                    // EU input tax / EU VAT NUmber / invoice link

                    sEUVATNumber = DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdCustomers", "CustomerID=" + lAccountID.ToString());

                    // When EUVATNumber is empty, TAXEUCountry is used instead.
                    if (String.IsNullOrEmpty( sEUVATNumber ) )
                        sEUVATNumber = DataMethods.gsGetDBValue(oClientInfo, "TAXEUCountry", "tdCustomers", "CustomerID=" + lAccountID.ToString() );

                    // The values "DE" and "D" are cleared, so they never reach the record's VAT
                    // field.
                    if ( sEUVATNumber == "DE" || sEUVATNumber == "D" )
                        sEUVATNumber = "";

                    return sRetVal;

                // Supplier

                case (int)wfAccountTypes.wfSupplier:
                    sAccountNumber = DataMethods.gsGetDBValue(oClientInfo, "SupplierNumber", "tdSuppliers", "SupplierID=" + lAccountID.ToString() );

                    sRetVal = Tools.gsTransformAccountNumber(oClientInfo, sAccountNumber, oTransfer.lTransformLength, oTransfer.lTransformMethod, false, 0, lAccountID );

                    if (sRetVal.bIsNullOrEmpty() )
                        oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Kontentransformation von Konto '$1'"), "$1", sAccountNumber, true), "", PublicEnums.wfEnumErrorTypes.wfError, 0);

                    // EU input tax / EU VAT NUmber / invoice link

                    sEUVATNumber = DataMethods.gsGetDBValue( oClientInfo, "EUVATNumber", "tdSuppliers", "SupplierID=" + lAccountID.ToString() );

                    if( String.IsNullOrEmpty(sEUVATNumber) )
                        sEUVATNumber = DataMethods.gsGetDBValue(oClientInfo, "TAXEUCountry", "tdSuppliers", "SupplierID=" + lAccountID.ToString() );

                    // The same "DE"/"D" clearing applies to supplier VAT values.
                    if( sEUVATNumber == "DE" || sEUVATNumber == "D" )
                        sEUVATNumber = "";

                    return sRetVal;

                default:                
                    // Account types other than impersonal, customer and supplier resolve to an
                    // empty number.
                    return "";
            }
        }

        /// <summary>
        /// Returns false when the transfer does not use external currency. Returns true when the
        /// external value is non-zero or the internal value is zero. In the remaining case it
        /// switches the record to the internal currency: BookingAmount 0 with BookingAmountInternal
        /// 200 returns false and sets the internal unit on the record.
        /// </summary>
        private static bool mbCheckExternalCurr( ClientInfo oClientInfo, clsTransfer oTransfer, BookingPos oPos, SessionPos oSessionPos, decimal cValue, decimal cValueInternal )
        {
            // Without external currency the record is left unchanged.
            if( !oTransfer.bTransferExternalCurr )
                return false;

            // do not transfer booking in external currency, when we have at least one internal value and
            // no external values

            if( (cValue != 0.0m) || (cValueInternal == 0.0m) )
                return true;

            int lPeriod = oSessionPos.oMember.get_lProp("BookingPeriod", 0);
            String sCurrUnit = Currencies.gsCurrUnitInternal(oClientInfo, lPeriod );

            // The exchange rate is cleared because the record is now booked in the internal
            // currency.
            oPos.sCurrRate = "";
            oPos.sCurrUnit = sCurrUnit;

            // Outside KNE the internal unit is coded as "1" for EUR and "2" otherwise.
            if( !oTransfer.bKNE )
                oPos.sCurrUnit = dorrador.Sys.Tools.BasicFunctions.IIf( oPos.sCurrUnit == "EUR", "1", "2" );

            return false;
        }
    }
}
