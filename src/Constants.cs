/*
 * Integer-backed enumerations for format types, entry types, data categories and credit/debit
 * signs.
 */
namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    public enum wfFormatType : int
    {
        Text = 0,
        Number,
        Account,
        Date
    }

    public enum wfBuchungstyp : int
    {
        SO = 0,
        AA,
        AG,
        AV,
        SR,
        SU,
        /// <summary>
        /// The explicit 6 matches the implicit run from SO=0 to SU=5, so it adds no gap or
        /// duplicate.
        /// </summary>
        SG =6
    }

    public enum wfDataCategory : int
    {
        /// <summary>
        /// Codes are explicit and unordered, so declaration order does not follow value order.
        /// </summary>
        EntryBatch = 21,
        RecurringEntries = 65,
        EntryTextConstants = 67,
        LedgerAccountLabels = 20,
        AccountNotes = 47,
        CustomersOrVendors = 16,
        TextCodes = 44,
        PaymentConditions = 46,
        MiscellaneousAddresses = 48,
        AssetAccountingEntryRecords = 63,
        AssetAccountingBranches = 62
    }

    public enum wfCreditDebitSign : int
    {
        S=0,    // Soll
        H       // Haben
    }
}
