/*
 * Builds one booking line for an accounting export, keeping every output value as a formatted
 * string or date in public fields. Callers resolve the two accounts with mInitAccounts first,
 * because mbInitTax reads the Automatic flag and sAccount2 that it sets. mSetBookingData fills
 * dates, texts, currency, due date, cost data and payment flags from a session position.
 * mSetTurnover runs last, since its negative-amount rule rewrites sTaxKey or sAccount2 as they
 * stand after the tax step. The clsTransfer options bKNE, bUseOrderDate, bTransferExternalCurr,
 * bTransferCostData and bNegativeReverseTag choose between the alternative encodings.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    public class BookingPos : System.ICloneable
    {
        public wfCreditDebitSign lCreditDebitSign;
        public bool bPrePayment;
        public bool bPayment;
        public int lTaxKey;
        public string sAccount;
        public string sAccount2;
        public string sTaxKey;
        public string sTurnover;
        public string sOrderNumber;
        public string sDate;
        public DateTime dtBookingDate;
        public DateTime dtDeliveryDate;
        public DateTime dtDocumentDate;
        public DateTime dtDueDate;
        public string sText;
        public string sCurrUnit;
        public string sEUID;
        public string sTaxEUCountry;
        public string sCostCenter;
        public string sCostObjective;
        public string sCashDiscount;
        public string sDueDate;
        public string sCurrRate;
        /// <summary>
        /// True when either account lookup in mInitAccounts reported an automatic account, and in
        /// that case mbInitTax leaves the tax data alone.
        /// </summary>
        public bool Automatic { get; private set; }
        /// <summary>
        /// Clone gives the copy a new DynamicObject rather than sharing this one.
        /// </summary>
        public DynamicObject oDynMember;
        public string sDATEVInvoice;

        public BookingPos()
        {

        }

        /// <summary>
        /// In a debit split the debit side is lAccountID with type 1, and in a credit split the
        /// credit side is. Otherwise both given accounts are used. Only the EUID from the non-split
        /// side is kept.
        /// </summary>
        internal void mInitAccounts(ClientInfo oClientInfo, clsTransfer oTransfer, int lAccountID, int lCreditAccount, int lCreditAccountType, int lDebitAccount, int lDebitAccountType, bool bDebitSplit, bool bCreditSplit)
        {
            bool bAutomaticDebit = false;
            bool bAutomaticCredit = false;
            string sEUID = string.Empty;

            if (bDebitSplit)
            {
                string sUnusedEUID = "";

                sAccount = FMSTransfer.msAccount(oClientInfo, oTransfer, lAccountID, 1, ref bAutomaticDebit, ref sUnusedEUID);
                sAccount2 = FMSTransfer.msAccount(oClientInfo, oTransfer, lCreditAccount, lCreditAccountType, ref bAutomaticCredit, ref sEUID);
                
                if (sEUID.bIsNotNullOrEmpty()) this.sEUID = sEUID;
            }
            else if (bCreditSplit)
            {
                string sUnusedEUID = "";

                sAccount = FMSTransfer.msAccount(oClientInfo, oTransfer, lDebitAccount, lDebitAccountType, ref bAutomaticDebit, ref sEUID);
                if (sEUID.bIsNotNullOrEmpty()) this.sEUID = sEUID;
                sAccount2 = FMSTransfer.msAccount(oClientInfo, oTransfer, lAccountID, 1, ref bAutomaticCredit, ref sUnusedEUID);
            }
            else
            {
                sAccount = FMSTransfer.msAccount(oClientInfo, oTransfer, lDebitAccount, lDebitAccountType, ref bAutomaticDebit, ref sEUID);
                if (sEUID.bIsNotNullOrEmpty()) this.sEUID = sEUID;

                // sEUID is passed again, so when both sides yield one, the credit side's EUID is
                // the one stored.
                sAccount2 = FMSTransfer.msAccount(oClientInfo, oTransfer, lCreditAccount, lCreditAccountType, ref bAutomaticCredit, ref sEUID);
                if (sEUID.bIsNotNullOrEmpty()) this.sEUID = sEUID;
            }

            this.Automatic = bAutomaticDebit || bAutomaticCredit;
        }

        /// <summary>
        /// Returns false only when a tax key is set, the accounts are not automatic and no tax code
        /// transformation exists (lTaxCode -1). It then records a translated error with the key and
        /// document number.
        /// </summary>
        internal bool mbInitTax(ClientInfo oClientInfo, clsTransfer oTransfer, int lTaxCode, int lTaxKey, string sDocumentNumber)
        {
            if (lTaxKey != 0 && !this.Automatic)
            {
                if (lTaxCode == -1)
                {
                    string sErrText = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt. Belegnummer $2");
                    sErrText = sErrText.Replace("$1", lTaxKey, true);
                    sErrText = sErrText.Replace("$2", sDocumentNumber, true);
                    oClientInfo.oErrors.bAdd(0, sErrText, "", wfEnumErrorTypes.Error);
                    return false;
                }
                else
                {
                    // With bKNE the code goes into its own field. Otherwise it is prefixed to the
                    // last five digits of sAccount2, so code 3 and an account ending 08400 give
                    // 308400.
                    if (oTransfer.bKNE)
                    {
                        this.sTaxKey = lTaxCode.ToString();
                    }
                    else
                    {
                        // Steuercode
                        sAccount2 = lTaxCode.ToString() + System.Convert.ToDecimal(sAccount2.Right(5)).Format("00000");
                    }
                }
            }
            return true;
        }

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy.
            BookingPos oClone = (BookingPos)this.MemberwiseClone();
            if(this.oDynMember != null) oClone.oDynMember = new DynamicObject();
            return oClone;
        }

        internal void mSetBookingData(ClientInfo oClientInfo, clsTransfer oTransfer, dorrador.BusinessTasks.Accounting.Main.SessionPos oSessionPos)
        {
            // bUseOrderDate makes the document date the booking date.
            if (oTransfer.bUseOrderDate)
                dtBookingDate = oSessionPos.oMember.get_dtProp("DocumentDate", new DateTime());
            else
                dtBookingDate = oSessionPos.oMember.get_dtProp("BookingDate", new DateTime());
            // Day then month, two digits each, so day 7 of month 3 gives "0703".
            sDate = StringFunctions.Format(DataTypeFunctions.Day(dtBookingDate), "00") + StringFunctions.Format(DataTypeFunctions.Month(dtBookingDate), "00");
            sOrderNumber = oSessionPos.oMember.get_sProp("OrderNumber", "");
            sText = oSessionPos.oMember.get_sProp("BookingText", "");
            // The internal currency is looked up for the booking period. With
            // bTransferExternalCurr it is replaced by the position's own currency when that
            // differs.
            sCurrUnit = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, oSessionPos.oMember.get_lProp("BookingPeriod", 0));
            if (oTransfer.bTransferExternalCurr)
            {
                string sCurrUnit2 = oSessionPos.oMember.get_sProp("CurrUnit", "");
                if (sCurrUnit != sCurrUnit2)
                {
                    sCurrUnit = sCurrUnit2;
                    // The rate is scaled by one million and written without decimals, so 110 / 100
                    // = 1.1 gives "1100000".
                    sCurrRate = StringFunctions.Format(this.msGetCurrRate(oClientInfo, oSessionPos) * 1000000, "0");
                }
            }
            // Without bKNE the currency becomes a code, "1" for EUR and "2" for anything else,
            // including an external currency set just above.
            if (!oTransfer.bKNE)
            {
                if (sCurrUnit == "EUR")
                    sCurrUnit = "1";
                else
                    sCurrUnit = "2";
            }
            // A due date is set only for open item type 1 with at least one open item. The first
            // item's valuta date plus its payment target days is written as ddMMyy.
            if (oSessionPos.oMember.get_lProp("OpenItemType", 0) == 1)
            {
                if (oSessionPos.oOpenItems.lCount() > 0)
                {
                    dorrador.BusinessTasks.Accounting.Main.SessionPosOpenItem oOpenItem = oSessionPos.oOpenItems.get_oItem(0);
                    DateTime dtValutaDate = oOpenItem.oMember.get_dtProp("ValutaDate", new DateTime());
                    dtValutaDate = dtValutaDate.AddDays(oOpenItem.oMember.get_lProp("PaymentTarget", 0));
                    sDueDate = dtValutaDate.ToString("ddMMyy");
                    dtDueDate = dtValutaDate;
                }
            }
            if (oTransfer.bTransferCostData)
            {
                // Cost data is copied only when there is exactly one cost accounting row. With
                // none or several, the cost fields stay unset.
                if (oSessionPos.oCostAccs.lCount() == 1)
                {
                    var oCostAcc = oSessionPos.oCostAccs.get_oItem(0);
                    this.mSetCostData(oClientInfo, oCostAcc.oMember.get_lProp("CostCenter", 0), oCostAcc.oMember.get_lProp("CostObjective", 0));
                }
            }
            // Session position flag values 1 and 2 mark a prepayment.
            this.bPrePayment = (oSessionPos.oMember.get_lProp("SessionPosFlags", 0) == 1 || oSessionPos.oMember.get_lProp("SessionPosFlags", 0) == 2);
            // True when any row links this position's PosID through the open item tables to a
            // sales order with OrderType 24.
            this.bPayment = DataMethods.gbDBExists(oClientInfo, "1", "tdOpenItemsDebtSub s INNER JOIN tdOpenItemsDebtMain m ON m.OpenItemID=s.OpenItemID INNER JOIN tdOpenItemsDebtMain oi ON oi.BookingID=m.BookingID and oi.BookingSource=1 INNER JOIN tdSalesOrders o ON o.OrderID=oi.InitialSalesOrderID",
                "o.OrderType=24 AND s.BookingSource=1 AND s.BookingID=" + oSessionPos.oMember.get_lProp("PosID", 0).ToString());
        }

        internal void mSetTurnover(decimal cAmount, clsTransfer oTransfer)
        {
            // The amount is written in hundredths without decimals, so -12.34 gives "-1234".
            sTurnover = StringFunctions.Format(cAmount * 100, "0");
            // The reverse tag applies only to negative amounts when the option is on and the
            // version number is below 700.
            if (cAmount < 0 && oTransfer.bNegativeReverseTag && oTransfer.lVersionNumber < 700)
                mHandleNegativeReverseTag(oTransfer.bKNE);
        }

        /// <summary>
        /// With bKNE the tax key is shifted: 10–19 by +50 (12→62), 46 and 49 by +40, 50–59 by +20
        /// (51→71). Any other key gets a leading "2", and an empty key becomes "20". Without bKNE
        /// the "2" is prefixed to sAccount2 instead.
        /// </summary>
        private void mHandleNegativeReverseTag(bool bKNE)
        {
            if (bKNE)
            {
                if (this.sTaxKey.bIsNullOrEmpty()) this.sTaxKey = "0";

                int lTaxKey = DataTypeFunctions.glCInt(this.sTaxKey);
                if (lTaxKey > 9 && lTaxKey < 20) this.sTaxKey = (lTaxKey + 50).ToString();
                else if (lTaxKey == 46 || lTaxKey == 49) this.sTaxKey = (lTaxKey + 40).ToString();
                else if (lTaxKey > 49 && lTaxKey < 60) this.sTaxKey = (lTaxKey + 20).ToString();
                else this.sTaxKey = "2" + this.sTaxKey;
            }
            else
                sAccount2 = "2" + sAccount2;
        }

        /// <summary>
        /// A zero ID skips its lookup and leaves the earlier value in place.
        /// </summary>
        internal void mSetCostData(ClientInfo oClientInfo, int lCostCenterID, int lCostObjectiveID)
        {
            if (lCostCenterID != 0)
                sCostCenter = DataMethods.gsGetDBValue(oClientInfo, "CostCenterNumber", "tdCostCenter", "CostCenterID=" + lCostCenterID.ToString(), "");
            if (lCostObjectiveID != 0)
                sCostObjective = DataMethods.gsGetDBValue(oClientInfo, "CostObjectiveNumber", "tdCostObjectives", "CostObjectiveID=" + lCostObjectiveID.ToString(), "");
        }

        private decimal msGetCurrRate(ClientInfo oClientInfo, dorrador.BusinessTasks.Accounting.Main.SessionPos oSessionPos)
        {
            decimal cCurrRate = 1;
            decimal cBookingAmount = oSessionPos.oMember.get_cProp("BookingAmount", 0);
            decimal cBookingAmountInternal = oSessionPos.oMember.get_cProp("BookingAmountInternal", 0);
            // When the internal amount is zero the rate stays 1, which avoids dividing by zero.
            // Otherwise the ratio is rounded to four places.
            if (cBookingAmountInternal != 0)
            {
                cCurrRate = cBookingAmount / cBookingAmountInternal;
                cCurrRate = cCurrRate.gcRound(4, dorrador.Sys.Tools.ParserEquations.wfEnumParserResultType.Currency);
            }
            return cCurrRate;
        }
    }
}
