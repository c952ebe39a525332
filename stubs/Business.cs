// Stand-in of the host ERP (not part of the plug-in): the business objects, loaded from their
// tables with no calculation, the base class of transfer interfaces and the host's enums.
using System;
using System.Collections.Generic;
using dorrador.Sys.Business;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.File
{
    public enum wfTransferTypes { wfDatev = 1 }
}

namespace dorrador.Sys.Business
{
    public enum wfAccountTypes { wfImpersonal = 1, wfCustomer = 2, wfSupplier = 3 }

    public enum wfTaxTypes { wfInputTax = 2 }

    public enum wfEntities { wfOrderSale = 1, wfOrderPurchase = 2 }

    /// <summary>
    /// A row of a business object's sub-table.
    /// </summary>
    public class MemberItem
    {
        public DynamicObject oMember;
    }

    public class OrderTax
    {
        public int lTaxKey;
        public decimal cTaxBase;
        public decimal cTaxValue;
    }

    /// <summary>
    /// An order with its positions, payments and taxes, read from tdXOrders, tdXOrderPos,
    /// tdXOrderPayments and tdXOrderTaxes (X = Sales or Purchase).
    /// </summary>
    public abstract class OrderBase<TPos, TPayment, TTax>
        where TPos : MemberItem, new() where TPayment : MemberItem, new() where TTax : OrderTax, new()
    {
        private string msPrefix;
        public int lOrderID;
        public DynamicObject oMember;
        public TypedCollection<TPos> Positions = new TypedCollection<TPos>();
        public TypedCollection<TPayment> Payments = new TypedCollection<TPayment>();
        public TypedCollection<TTax> Taxes = new TypedCollection<TTax>();

        protected OrderBase(string sPrefix) { msPrefix = sPrefix; }

        public bool gbLoad(ClientInfo oClientInfo, int lOrderID, bool bLock)
        {
            QueryParams oParams = new QueryParams("OrderID", lOrderID);
            List<DynamicObject> colOrder = DataMethods.mcolGetMembers(oClientInfo, "td" + msPrefix + "Orders", "OrderID=@OrderID", oParams, "");
            if (colOrder.Count == 0)
                return false;
            this.lOrderID = lOrderID;
            oMember = colOrder[0];
            Positions.mLoad(DataMethods.mcolGetMembers(oClientInfo, "td" + msPrefix + "OrderPos", "OrderID=@OrderID", oParams, "rowid"), o => new TPos { oMember = o });
            Payments.mLoad(DataMethods.mcolGetMembers(oClientInfo, "td" + msPrefix + "OrderPayments", "OrderID=@OrderID", oParams, "rowid"), o => new TPayment { oMember = o });
            Taxes.mLoad(DataMethods.mcolGetMembers(oClientInfo, "td" + msPrefix + "OrderTaxes", "OrderID=@OrderID", oParams, "rowid"),
                o => new TTax { lTaxKey = o.get_lProp("TaxKey", 0), cTaxBase = o.get_cProp("TaxBase", 0), cTaxValue = o.get_cProp("TaxValue", 0) });
            return true;
        }
    }
}

namespace dorrador.BusinessTasks.Sales.Orders
{
    public class SalesOrderPos : MemberItem { }
    public class SalesOrderPayment : MemberItem { }
    public class SalesOrderTax : OrderTax { }

    public class SalesOrder : OrderBase<SalesOrderPos, SalesOrderPayment, SalesOrderTax>
    {
        public SalesOrder() : base("Sales") { }
    }
}

namespace dorrador.BusinessTasks.Purchase.Orders
{
    public class PurchaseOrderPos : MemberItem { }
    public class PurchaseOrderPayment : MemberItem { }
    public class PurchaseOrderTax : OrderTax { }

    public class PurchaseOrder : OrderBase<PurchaseOrderPos, PurchaseOrderPayment, PurchaseOrderTax>
    {
        public PurchaseOrder() : base("Purchase") { }
    }
}

namespace dorrador.BusinessTasks.Accounting.Main
{
    public enum wfLedgerPosTypes { wfCredit = 2, wfDebit = 3, wfCashDiscount = 4, wfAppreciationDiscount = 5, wfChargeOff = 6 }

    public class SessionPosSplit : MemberItem { }
    public class SessionPosCostAcc : MemberItem { }
    public class SessionPosOpenItem : MemberItem { }

    /// <summary>
    /// A position of a booking session: the row of tdBookingSessionPos with its splits
    /// (tdBookingSessionPosSplits), cost accounts (tdBookingSessionPosCostAcc) and open items
    /// (tdBookingSessionPosOpenItems). The amounts are stored, so nothing is recalculated.
    /// </summary>
    public class SessionPos
    {
        public DynamicObject oMember;
        public TypedCollection<SessionPosSplit> oSplits = new TypedCollection<SessionPosSplit>();
        public TypedCollection<SessionPosCostAcc> oCostAccs = new TypedCollection<SessionPosCostAcc>();
        public TypedCollection<SessionPosOpenItem> oOpenItems = new TypedCollection<SessionPosOpenItem>();
        public bool bDebitSplit;
        public bool bCreditSplit;
        public int lDebitor;
        public int lCreditor;

        /// <summary>
        /// The account of the given type on the debit side, else on the credit side, else 0.
        /// </summary>
        private int mlPartner(wfAccountTypes lType)
        {
            if (oMember.get_lProp("DebitAccountType", 0) == (int)lType)
                return oMember.get_lProp("DebitAccount", 0);
            if (oMember.get_lProp("CreditAccountType", 0) == (int)lType)
                return oMember.get_lProp("CreditAccount", 0);
            return 0;
        }

        public bool bLoad(ClientInfo oClientInfo, int lPosID, bool bWithDetails)
        {
            QueryParams oParams = new QueryParams("PosID", lPosID);
            List<DynamicObject> colPos = DataMethods.mcolGetMembers(oClientInfo, "tdBookingSessionPos", "PosID=@PosID", oParams, "");
            if (colPos.Count == 0)
                return false;
            oMember = colPos[0];
            bDebitSplit = oMember.get_bProp("DebitSplit", false);
            bCreditSplit = oMember.get_bProp("CreditSplit", false);
            lDebitor = mlPartner(wfAccountTypes.wfCustomer);
            lCreditor = mlPartner(wfAccountTypes.wfSupplier);
            oSplits.mLoad(DataMethods.mcolGetMembers(oClientInfo, "tdBookingSessionPosSplits", "SessionPosID=@PosID", oParams, "rowid"), o => new SessionPosSplit { oMember = o });
            oCostAccs.mLoad(DataMethods.mcolGetMembers(oClientInfo, "tdBookingSessionPosCostAcc", "SessionPosID=@PosID", oParams, "rowid"), o => new SessionPosCostAcc { oMember = o });
            oOpenItems.mLoad(DataMethods.mcolGetMembers(oClientInfo, "tdBookingSessionPosOpenItems", "SessionPosID=@PosID", oParams, "rowid"), o => new SessionPosOpenItem { oMember = o });
            return true;
        }

        public bool bRecalc(ClientInfo oClientInfo) { return true; }
    }
}

namespace dorrador.BusinessTasks.OpenItems.Main
{
    /// <summary>
    /// The base of the host's accounting transfer interfaces. The host creates the interface,
    /// initialises and starts a run, hands it the queued items and closes it.
    /// </summary>
    public abstract class TransferAccounts
    {
        public abstract bool gbCheckTransferTypes(ClientInfo oClientInfo, ref string sTypes);
        public abstract object goInitTransfer(ClientInfo oClientInfo, int lDivisionNr);
        public abstract bool gbStartTransfer(ClientInfo oClientInfo, object oTransfer, DynamicObject oProperties, bool bFirstBatch);
        public abstract bool gbProcessTransfer(ClientInfo oClientInfo, object oTransfer, int lTransferID, ref string sExternalID);
        public abstract bool gbUndoProcess(ClientInfo oClientInfo, object oTransfer, int lBatchItemID);
        public abstract void gCloseTransfer(ClientInfo oClientInfo, object oTransfer);
        public abstract bool gbTransferAccount(ClientInfo oClientInfo, object oTransfer, int lAccountID, ref string sExternalID);
        public abstract bool gbTransferCustomer(ClientInfo oClientInfo, object oTransfer, int lCustomerID, ref string sExternalID);
        public abstract bool gbTransferSupplier(ClientInfo oClientInfo, object oTransfer, int lSupplierID, ref string sExternalID);
        public abstract string gsXmlGetOpenItemsCust(ClientInfo oClientInfo, object oTransfer, int lCustomerID);
    }
}
