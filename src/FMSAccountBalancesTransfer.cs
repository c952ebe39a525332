/*
 * Exports the balances of selected impersonal accounts over a period range as booking records of a
 * Datev transfer, each booked against one contra account. The method first checks its inputs and
 * writes TransferType, DateFrom and DateTo into the same property object it later passes to
 * gbStartTransfer. It then sums journal positions per account and writes one record for each
 * non-zero balance. The calls run in a fixed order: init transfer, start, create the temp set,
 * then reset, set fields and write for each row, then close. It returns -1 on success and 0 on any
 * failure, and several failures also add a translated message to the client errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    /// <summary>
    /// Holds only the static transfer method and keeps no instance state.
    /// </summary>
    public class FMSAccountBalancesTransfer
    {
        /// <summary>
        /// Übergabe der Finanz-Salden an Datev FiBu
        /// </summary>
        /// <param name="oClientInfo">Aktuelle Danteninformationen</param>
        /// <param name="oProperties">Properties</param>
        public static int glTransferBalances(ClientInfo oClientInfo, dorrador.Sys.Tools.DynamicObject oProperties)
        {
            // Items holds account IDs separated by semicolons or commas, and an empty value stops
            // the method before any database query.
            string sBalanceItems = oProperties.get_sProp("Items");
            if (string.IsNullOrEmpty(sBalanceItems))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Kein Konto angegeben"));
                return 0;
            }
            int lContraAccountNr = oProperties.get_lProp("ContraAccount");
            // The contra account ID is turned into its DatevAccount, or into AccountNumber when
            // DatevAccount is NULL.
            string sContraAccount = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(DatevAccount,AccountNumber)", "tdImpersonalAccounts", "AccountID=" + lContraAccountNr.ToString());
            if (string.IsNullOrEmpty(sContraAccount))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Gegenkonto konnte nicht ermittelt werden."));
                return 0;
            }
            bool bAllDivisions = oProperties.get_bProp("AllDivisions", false);
            bool bTotalBalance = oProperties.get_bProp("TransferTotalBalance");
            int lFromPeriod,
            lToPeriod = oProperties.get_lProp("PeriodTo");
            // With TransferTotalBalance set, PeriodFrom is ignored and the start becomes the
            // smallest period that shares the first four digits of PeriodTo and has exactly three
            // more characters.
            if (bTotalBalance) lFromPeriod = DataMethods.glGetDBValue(oClientInfo, "MIN(Period)", "tdPeriods", "Period LIKE '" + StringFunctions.Left(lToPeriod.ToString(), 4) + "___'");
            else lFromPeriod = oProperties.get_lProp("PeriodFrom");
            // Both ends of the range must share their first four digits, because the message says
            // transfers must not span years.
            if (StringFunctions.Left(lFromPeriod.ToString(), 4) != StringFunctions.Left(lToPeriod.ToString(), 4))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Datev-Übergaben können nicht jahresübergreifend vorgenommen werden."), "", PublicEnums.wfEnumErrorTypes.Error);
                return 0;
            }
            // The end date of the last period is used as the date of every record written below.
            DateTime dtBalanceDate = Period.gdtPeriod2Date(oClientInfo, lToPeriod, false);
            // These values go into oProperties before gbStartTransfer receives that object.
            oProperties.set_Prop("TransferType", 13);
            oProperties.set_Prop("DateFrom", Period.gdtPeriod2Date(oClientInfo, lFromPeriod, true));
            oProperties.set_Prop("DateTo", dtBalanceDate);

            AccInterface oInterface = new AccInterface();
            clsTransfer oTransfer = (clsTransfer)oInterface.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
            // #0002988: Dynamische Länge der Gegenkonto
            sContraAccount = StringFunctions.Left(sContraAccount + @"000000000", oTransfer.lTransformLength - 1);
            // A result that is not numeric or that converts to 0 is rejected.
            if (!DataTypeFunctions.IsNumeric(sContraAccount) || DataTypeFunctions.glCInt(sContraAccount) == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Gegenkonto:") + " " + sContraAccount);
                return 0;
            }
            bool bStart = oInterface.gbStartTransfer(oClientInfo, oTransfer, oProperties, true);
            if (!bStart) return 0;
            // #1072190: Vortragswerte auch summieren

            string sClause = "j.AccountType=1 AND j.AccountID IN (";
            // Each entry is trimmed and parsed, and entries that fail to parse become 0 because
            // TryParse sets its out value to 0, so "5; x,7" gives "5,0,7".
            sClause += string.Join(",", sBalanceItems.Split(';', ',').Select(s => { int lID; int.TryParse(s.Trim(), out lID); return lID.ToString(); }));
            sClause += ")";
            sClause = sClause.gsClauseAnd("j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), !bAllDivisions);
            // Both period bounds are inclusive.
            sClause += " AND j.BookingPeriod>=" + lFromPeriod.ToString();
            sClause += " AND j.BookingPeriod<=" + lToPeriod.ToString();
            // Grouping by these columns yields one summed row per account.
            string sGroup = "DatevAccount,AccountNumber,DatevAutomatic,j.AccountID";
            Recordset rsBalances = DataMethods.grsGetDBRecordset(oClientInfo,
                "DatevAccount,AccountNumber,DatevAutomatic,j.AccountID,SUM(DebitAmountInternal) AS DebitAmount,SUM(CreditAmountInternal) AS CreditAmount,SUM(BalanceCarryInternal) AS BalanceCarry",
                "tdBookingJournalPos j INNER JOIN tdImpersonalAccounts a on j.AccountType=1 AND j.AccountID=a.AccountID",
                sClause,
                sGroup
                );
            // The method returns here before the temp set is created, so there is nothing to free
            // yet.
            if (rsBalances.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keine Datensätze gefunden"));
                return 0;
            }
            else
            {
                int lErrorNumber = 0;
                // The bKNE flag selects which record layout the temp set uses, and a non-zero
                // result means the set was not created.
                if (oTransfer.bKNE) lErrorNumber = oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz-KNE");
                else lErrorNumber = oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz");
                if (lErrorNumber != 0)
                {
                    oTransfer.oWrite.FreeTempSet();
                    return 0;
                }
                string sCurrency = Currencies.gsCurrUnitInternal(oClientInfo);
                string sText = Dictionary.gsTranslate(oClientInfo, "Saldo");
                // The $1 placeholder is replaced for each row with that row's AccountNumber.
                sText += " $1 " + Period.gsGetPeriodsCaption(oClientInfo, lFromPeriod, lToPeriod);
                string sAccountNo;
                while (!rsBalances.EOF)
                {
                    sAccountNo = rsBalances.get_Fields("AccountNumber").sValue;
                    /////// #0002988: Dynamische Länge der Kontonummer;
                    string sAccount = rsBalances["DatevAccount"].sValue;
                    if (sAccount.bIsNullOrEmpty())
                    {
                        sAccount = sAccountNo;
                    }
                    // The account number gets the same padding and length rule as the contra
                    // account, so both fields have the same width.
                    sAccount = StringFunctions.Left(sAccount + @"000000000", oTransfer.lTransformLength - 1);
                    if (!DataTypeFunctions.IsNumeric(sAccount) || DataTypeFunctions.glCInt(sAccount) == 0)
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültige Konto:") + " " + sAccount);
                        oTransfer.oWrite.FreeTempSet();
                        return 0;
                    }
                    // A debit of 150.00 and a credit of 200.00 give -50.00, and with a total
                    // balance the carried balance is added on top.
                    decimal cBalance = rsBalances["DebitAmount"].cValue - rsBalances["CreditAmount"].cValue;
                    if (bTotalBalance)
                    {
                        cBalance = cBalance + rsBalances["BalanceCarry"].cValue;
                    }
                    // Zero balances write no record.
                    if (cBalance != 0.0m)
                    {
                        BookingPos oBookedPos = new BookingPos();
                        if (cBalance < 0.0m)
                        {
                            // The amount is written in hundredths with no decimals or sign, so
                            // -50.00 becomes "5000", and the sign decides the side instead: a
                            // negative balance puts the contra account in Konto.
                            oBookedPos.sTurnover = StringFunctions.Format(-cBalance * 100.0m, "0");
                            //#0001916: Auf FiBu umgestellt
                            oBookedPos.sAccount = sContraAccount;
                            oBookedPos.sAccount2 = sAccount;
                        }
                        else
                        {
                            oBookedPos.sTurnover = StringFunctions.Format(cBalance * 100.0m, "0");
                            //#0001916: Auf FiBu umgestellt
                            oBookedPos.sAccount = sAccount;
                            oBookedPos.sAccount2 = sContraAccount;
                        }
                        // Each record goes through reset, field setting and write, and field
                        // errors are counted in oTransfer.lErrCount by reference.
                        oTransfer.oWrite.ResetTempSet();
                        oTransfer.oWrite.SetField("Konto", oBookedPos.sAccount, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("Gegenkonto", oBookedPos.sAccount2, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("Umsatz", oBookedPos.sTurnover, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("Datum", dtBalanceDate, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("BookingDate", dtBalanceDate, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("Waehrungskennung", sCurrency, ref oTransfer.lErrCount);
                        oTransfer.oWrite.SetField("Text", sText.Replace("$1", sAccountNo), ref oTransfer.lErrCount);
                        // A non-zero write result frees the temp set and returns, so
                        // gCloseTransfer is not reached.
                        lErrorNumber = oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);
                        if (lErrorNumber != 0)
                        {
                            oTransfer.oWrite.FreeTempSet();
                            return 0;
                        }
                    }
                    rsBalances.MoveNext();
                }
                // The transfer is closed only after all rows are written.
                oInterface.gCloseTransfer(oClientInfo, oTransfer);
                // A non-zero value under AccTrans/Datev/Err in the session cache makes the result
                // 0 even after records were written.
                if (oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) != 0)
                {
                    return 0;
                }
            }
            // -1 is the success value of this method.
            return -1;
        }
    }
}
