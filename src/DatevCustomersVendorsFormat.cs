/*
 * Builds the customer-or-vendor master-data record layout for an accounting export and fills one
 * record per source property set. InitHeader stores the target version number in oHeader.
 * InitFields reads that number to decide whether eleven extra columns follow the 243 common ones.
 * SetValues then writes into oFields purely by list position, so the header must exist before the
 * fields are built, and the fields must exist before values are set. SetValues reads mostly from
 * the passed DynamicObject, runs up to two database lookups (default shipment address and payment
 * condition), and ends by raising an after-event that carries the record and its source set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    /// <summary>
    /// Supplies the customer/vendor header, column list and value mapping on top of the base ASCII
    /// format, which holds the shared oTransfer, oHeader, oFields and oClientInfo members used
    /// below.
    /// </summary>
    public class DatevCustomersVendorsFormat : DatevAsciiFormat
    {
        /// <summary>
        /// Passes both arguments to the base constructor unchanged and adds no state of its own.
        /// </summary>
        public DatevCustomersVendorsFormat(clsTransfer oTransfer, DynamicObject oDynManagData)
            : base(oTransfer, oDynManagData)
        { }

        /// <summary>
        /// Only the display name depends on the transfer; the category id is the same for customers
        /// and vendors.
        /// </summary>
        public override void InitFormatDescription()
        {
            // Transfer type 3 gives the name "Debitoren"; every other value, including 0, gives
            // "Kreditoren".
            if (oTransfer.lTransferType == 3)
                Name = "Debitoren";
            else
                Name = "Kreditoren";

            // Uses the same category value that InitHeader writes into the header, so format and
            // header agree on the category.
            FormatId = (int)wfDataCategory.CustomersOrVendors;
        }

        public override void InitFields()
        {
            // A fresh list replaces any earlier one, so calling InitFields again drops all values
            // set by SetValues. Column order is the contract with SetValues, which addresses
            // fields by index (index = position in this list, starting at 0). Inserting, removing
            // or moving a line shifts every later index and silently sends values to the wrong
            // columns.
            oFields = new List<DatevField>();

            // Index 0 is the only field given the extra empty string and true arguments. SetValues
            // fills it from property "102".
            oFields.Add(new DatevField("Konto", wfFormatType.Account, 9, 0, "", true));
            oFields.Add(new DatevField("Name (Adressattyp Unternehmen)", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Unternehmensgegenstand", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Name (Adressattyp natürl. Person)", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Vorname (Adressattyp natürl. Person)", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Name (Adressattyp keine Angabe)", wfFormatType.Text, 50, 0));
            // Index 6. SetValues sets it to "1" for private addresses and leaves it null
            // otherwise.
            oFields.Add(new DatevField("Adressattyp", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Kurzbezeichnung", wfFormatType.Text, 15, 0));
            oFields.Add(new DatevField("EU-Land", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("EU-UStID", wfFormatType.Text, 13, 0));
            oFields.Add(new DatevField("Anrede", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Titel/Akad. Grad", wfFormatType.Text, 25, 0));
            oFields.Add(new DatevField("Adelstitel", wfFormatType.Text, 15, 0));
            oFields.Add(new DatevField("Namensvorsatz", wfFormatType.Text, 14, 0));
            oFields.Add(new DatevField("Adressart", wfFormatType.Text, 3, 0));
            oFields.Add(new DatevField("Straße", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Postfach", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Postleitzahl", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Ort", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Land", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("Versandzusatz", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Adresszusatz", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Abweichende Anrede", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Abw. Zustellbezeichnung 1", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Abw. Zustellbezeichnung 2", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Kennz. Korrespondenzadresse", wfFormatType.Number, 1, 0));
            // Date fields here pass "ddMMyyyy" as the fifth argument; the three blocking dates
            // near the end of the list pass no format string.
            oFields.Add(new DatevField("Adresse Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Adresse Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Telefon", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (Telefon)", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Telefon GL", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (Telefon GL)", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("E-Mail", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (E-Mail)", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Internet", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (Internet)", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Fax", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (Fax)", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Sonstige", wfFormatType.Text, 60, 0));
            oFields.Add(new DatevField("Bemerkung (Sonstige)", wfFormatType.Text, 40, 0));
            // Index 40 starts the first of five bank blocks of 11 fields each (40-50, 51-61,
            // 62-72, 73-83, 84-94). SetValues relies on that stride of 11 when it fills blocks 2
            // to 5 in its loop.
            oFields.Add(new DatevField("Bankleitzahl 1", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 1", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 1", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 1", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 1", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN1 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 1", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 1", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 1", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 1 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 1 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 2", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 2", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 2", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 2", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 2", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN2 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 2", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 2", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 2", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 2 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 2 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 3", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 3", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 3", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 3", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 3", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN3 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 3", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 3", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 3", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 3 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 3 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 4", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 4", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 4", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 4", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 4", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN4 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 4", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 4", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 4", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 4 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 4 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 5", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 5", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 5", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 5", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 5", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN5 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 5", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 5", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 5", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 5 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 5 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            // Index 95 comes directly after the fifth bank block's last field at 94.
            oFields.Add(new DatevField("Leerfeld", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Briefanrede", wfFormatType.Text, 100, 0));
            oFields.Add(new DatevField("Grußformel", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Kundennummer", wfFormatType.Text, 15, 0));
            oFields.Add(new DatevField("Steuernummer", wfFormatType.Text, 20, 0));
            oFields.Add(new DatevField("Sprache", wfFormatType.Number, 2, 0));
            oFields.Add(new DatevField("Ansprechpartner", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Vertreter", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Sachbearbeiter", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Diverse-Konto", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Ausgabeziel", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Währungssteuerung", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Kreditlimit (Debitor)", wfFormatType.Number, 10, 0));
            oFields.Add(new DatevField("Zahlungsbedingung", wfFormatType.Number, 3, 0));
            oFields.Add(new DatevField("Fälligkeit in Tagen (Debitor)", wfFormatType.Number, 3, 0));
            // The fourth constructor argument is 2 only on percentage, fee, rate, limit-amount and
            // flat-charge fields like this one, and 0 on all others.
            oFields.Add(new DatevField("Skonto in Prozent (Debitor)", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Kreditoren-Ziel 1 Tg.", wfFormatType.Number, 2, 0));
            oFields.Add(new DatevField("Kreditoren-Skonto 1 %", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Kreditoren-Ziel 2 Tg.", wfFormatType.Number, 2, 0));
            oFields.Add(new DatevField("Kreditoren-Skonto 2 %", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Kreditoren-Ziel 3 Brutto Tg.", wfFormatType.Number, 3, 0));
            oFields.Add(new DatevField("Kreditoren-Ziel 4 Tg.", wfFormatType.Number, 2, 0));
            oFields.Add(new DatevField("Kreditoren-Skonto 4 %", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Kreditoren-Ziel 5 Tg.", wfFormatType.Number, 2, 0));
            oFields.Add(new DatevField("Kreditoren-Skonto 5 %", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Mahnung", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Kontoauszug", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahntext 1", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahntext 2", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahntext 3", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Kontoauszugstext", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahnlimit Betrag", wfFormatType.Number, 5, 2));
            oFields.Add(new DatevField("Mahnlimit %", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Zinsberechnung", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahnzinssatz 1", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Mahnzinssatz 2", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Mahnzinssatz 3", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Lastschrift", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Verfahren", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Mandantenbank", wfFormatType.Number, 4, 0));
            oFields.Add(new DatevField("Zahlungsträger", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Indiv. Feld 1", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 2", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 3", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 4", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 5", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 6", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 7", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 8", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 9", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 10", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 11", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 12", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 13", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 14", wfFormatType.Text, 40, 0));
            oFields.Add(new DatevField("Indiv. Feld 15", wfFormatType.Text, 40, 0));
            // Indices 151 to 163 hold the billing address. SetValues assigns none of them, nor
            // bank blocks 6 to 10 that follow (164 to 218).
            oFields.Add(new DatevField("Abweichende Anrede (Rechnungsadresse)", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Adressart (Rechnungsadresse)", wfFormatType.Text, 3, 0));
            oFields.Add(new DatevField("Straße (Rechnungsadresse)", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Postfach (Rechnungsadresse)", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Postleitzahl (Rechnungsadresse)", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Ort (Rechnungsadresse)", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Land (Rechnungsadresse)", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("Versandzusatz (Rechnungsadresse)", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Adresszusatz (Rechnungsadresse)", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Abw. Zustellbezeichnung 1 (Rechnungsadresse)", wfFormatType.Text, 50, 0));
            oFields.Add(new DatevField("Abw. Zustellbezeichnung 2 (Rechnungsadresse)", wfFormatType.Text, 36, 0));
            oFields.Add(new DatevField("Adresse Gültig von (Rechnungsadresse)", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Adresse Gültig bis (Rechnungsadresse)", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 6", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 6", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 6", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 6", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 6", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN6 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 6", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 6", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 6", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 6 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 6 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 7", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 7", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 7", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 7", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 7", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN7 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 7", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 7", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 7", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 7 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 7 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 8", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 8", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 8", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 8", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 8", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN8 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 8", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 8", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 8", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 8 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 8 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 9", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 9", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 9", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 9", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 9", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN9 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 9", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 9", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 9", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 9 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 9 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankleitzahl 10", wfFormatType.Text, 8, 0));
            oFields.Add(new DatevField("Bankbezeichnung 10", wfFormatType.Text, 30, 0));
            oFields.Add(new DatevField("Bank-Kontonummer 10", wfFormatType.Text, 10, 0));
            oFields.Add(new DatevField("Länderkennzeichen 10", wfFormatType.Text, 2, 0));
            oFields.Add(new DatevField("IBAN-Nr. 10", wfFormatType.Text, 34, 0));
            oFields.Add(new DatevField("IBAN10 korrekt", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("SWIFT-Code 10", wfFormatType.Text, 11, 0));
            oFields.Add(new DatevField("Abw. Kontoinhaber 10", wfFormatType.Text, 70, 0));
            oFields.Add(new DatevField("Kennz. Hauptbankverb. 10", wfFormatType.Text, 1, 0));
            oFields.Add(new DatevField("Bankverb 10 Gültig von", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Bankverb 10 Gültig bis", wfFormatType.Date, 8, 0, "ddMMyyyy"));
            oFields.Add(new DatevField("Nummer Fremdsystem", wfFormatType.Text, 15, 0));
            oFields.Add(new DatevField("Insolvent", wfFormatType.Number, 1, 0));
            // Indices 221 to 230. SetValues fills 221 from "SEPAMandat0" and 222 to 225 from
            // "SEPAMandat1" to "SEPAMandat4", one per bank block 1 to 5.
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 1", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 2", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 3", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 4", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 5", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 6", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 7", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 8", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 9", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("SEPA-Mandatsreferenz 10", wfFormatType.Text, 35, 0));
            oFields.Add(new DatevField("Verknüpftes OPOS-Konto", wfFormatType.Account, 9, 0));
            oFields.Add(new DatevField("Mahnsperre bis", wfFormatType.Date, 8, 0));
            oFields.Add(new DatevField("Lastschriftsperre bis", wfFormatType.Date, 8, 0));
            oFields.Add(new DatevField("Zahlungssperre bis", wfFormatType.Date, 8, 0));
            oFields.Add(new DatevField("Gebührenberechnung", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Mahngebühr 1", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Mahngebühr 2", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Mahngebühr 3", wfFormatType.Number, 2, 2));
            oFields.Add(new DatevField("Pauschalenberechnung", wfFormatType.Number, 1, 0));
            oFields.Add(new DatevField("Verzugspauschale 1", wfFormatType.Number, 3, 2));
            oFields.Add(new DatevField("Verzugspauschale 2", wfFormatType.Number, 3, 2));
            oFields.Add(new DatevField("Verzugspauschale 3", wfFormatType.Number, 3, 2));

            // This reads oHeader, so InitHeader must have run first. The eleven extra columns are
            // appended after index 242, so every index SetValues uses is the same for version 700
            // and other versions. Version 700 gives 254 fields; any other value gives 243.
            if (oHeader.VersionNumber == 700)
            {
                oFields.Add(new DatevField("Alternativer Suchname", wfFormatType.Text, 50, 0));
                oFields.Add(new DatevField("Status", wfFormatType.Number, 1, 0));
                oFields.Add(new DatevField("Anschrift manuell geändert (Korrespondenzadresse)", wfFormatType.Number, 1, 0));
                oFields.Add(new DatevField("Anschrift individuell (Korrespondenzadresse)", wfFormatType.Text, 306, 0));
                oFields.Add(new DatevField("Anschrift manuell geändert (Rechnungsadresse)", wfFormatType.Number, 1, 0));
                oFields.Add(new DatevField("Anschrift individuell (Rechnungsadresse)", wfFormatType.Text, 306, 0));
                oFields.Add(new DatevField("Fristberechnung bei Debitor", wfFormatType.Number, 1, 0));
                oFields.Add(new DatevField("Mahnfrist 1", wfFormatType.Number, 3, 0));
                oFields.Add(new DatevField("Mahnfrist 2", wfFormatType.Number, 3, 0));
                oFields.Add(new DatevField("Mahnfrist 3", wfFormatType.Number, 3, 0));
                oFields.Add(new DatevField("Letzte Frist", wfFormatType.Number, 3, 0));
            }
        }

        /// <summary>
        /// This overload for a Recordset source has an empty body and leaves every field unchanged;
        /// only the DynamicObject overload below maps values.
        /// </summary>
        public override void SetValues(Recordset rs)
        {
        }

        /// <summary>
        /// Fields that only some branches assign are first set to null; otherwise a value from an
        /// earlier call on the same instance would remain in the list. Fields assigned
        /// unconditionally need no reset. Indices up to 225 are written, which exist in both layout
        /// versions, so InitFields must have run.
        /// </summary>
        public override void SetValues(DynamicObject oSet)
        {
            // Every get_sProp call here falls back to "" when the property is missing, so Length
            // and IsNullOrWhiteSpace below never see null from these defaults.
            this.oFields[0].Value = oSet.get_sProp("102", "");

            // A missing flag defaults to false, so the set is then treated as a company address.
            bool bIsPrivatePerson = oSet.get_bProp("IsPrivateAddress", false);

            //Set all properties that need to be null dependant of the address type
            this.oFields[1].Value = null;
            this.oFields[3].Value = null;
            this.oFields[4].Value = null;
            this.oFields[6].Value = null;
            // Index 10 is assigned for both address types, so it needs no reset above.
            this.oFields[10].Value = oSet.get_sProp("AddrTitle", "");

            // For a private address, property "103" goes to index 3, "Name2" to index 4, index 6
            // becomes "1" and index 11 receives the contact title. For a company address, "103"
            // goes to index 1 instead, and index 11 is cleared here because it has no earlier
            // reset.
            if (bIsPrivatePerson)
            {
                this.oFields[6].Value = "1"; //1 = Person
                this.oFields[3].Value = oSet.get_sProp("103", "");
                this.oFields[4].Value = oSet.get_sProp("Name2", "");
                this.oFields[11].Value = oSet.get_sProp("AddrContactTitle", "");
            }
            else
            {
                this.oFields[1].Value = oSet.get_sProp("103", "");
                this.oFields[11].Value = null;
            }

            //Adding right address description
            string sPOBox = oSet.get_sProp("POBox", "");
            string sPOPostalCode = oSet.get_sProp("POPostalCode", "");
            string sPOCity = oSet.get_sProp("POCity", "");

            string sStreet = oSet.get_sProp("108", "");
            string sPostalCode = oSet.get_sProp("106", "");
            string sCity = oSet.get_sProp("107", "");

            // Indices 14 to 16 are cleared because only some branches below write them; 17 and 18
            // are written in all three branches.
            this.oFields[14].Value = null;
            this.oFields[15].Value = null;
            this.oFields[16].Value = null;

            // The PO box wins only when the transfer prefers it and all three PO-box values are
            // non-blank. Otherwise the street path needs street, postal code and city all
            // non-blank. Example: with the preference on, a PO box "4711" and a PO postal code but
            // a blank PO city, the PO-box path fails; if the street data is complete, index 14
            // becomes "STR".
            if (oTransfer.bPOBoxPreferentially &&
                !string.IsNullOrWhiteSpace(sPOBox) &&
                !string.IsNullOrWhiteSpace(sPOPostalCode) &&
                !string.IsNullOrWhiteSpace(sPOCity))
            {
                // The address kind is "PF" on the PO-box path and "STR" on the street path.
                this.oFields[14].Value = "PF";
                this.oFields[16].Value = sPOBox;
                this.oFields[17].Value = sPOPostalCode;
                this.oFields[18].Value = sPOCity;
            }
            else if (!string.IsNullOrWhiteSpace(sStreet) &&
                !string.IsNullOrWhiteSpace(sPostalCode) &&
                !string.IsNullOrWhiteSpace(sCity))
            {
                this.oFields[14].Value = "STR";
                this.oFields[15].Value = sStreet;
                this.oFields[17].Value = sPostalCode;
                this.oFields[18].Value = sCity;
            }
            else
            {
                //Fallback Normal Address
                this.oFields[15].Value = sStreet;
                // Index 14 stays null on this path, and incomplete or blank values are copied as
                // they are. For example, a street with an empty city puts the street in index 15
                // and "" in index 18.
                this.oFields[17].Value = sPostalCode;
                this.oFields[18].Value = sCity;
            }


            // Index 7 takes the short name.
            this.oFields[7].Value = oSet.get_sProp("Matchcode", "");

            //Country Code and VATNumber
            string sVAT = oSet.get_sProp("500", "");

            // Property "500" is split into a two-letter prefix (index 8) and the remainder (index
            // 9). Example: "de123456789" gives "DE" and "123456789"; exactly "at" gives "AT" and
            // ""; one character or empty gives "" for both. Only the prefix is upper-cased.
            switch (sVAT.Length)
            {
                case 0:
                case 1:
                    this.oFields[8].Value = string.Empty;
                    this.oFields[9].Value = string.Empty;
                    break;
                case 2:
                    this.oFields[8].Value = sVAT.ToUpper();
                    this.oFields[9].Value = string.Empty;
                    break;
                default:
                    this.oFields[8].Value = sVAT.Substring(0, 2).ToUpper();
                    this.oFields[9].Value = sVAT.Substring(2);
                    break;
            }

            // Index 19 keeps at most two characters: "DEU" becomes "DE", while "D" or "" pass
            // unchanged. Unlike the VAT prefix, no upper-casing is applied.
            string sCountryCode = oSet.get_sProp("702", "");

            //Country Code
            if (sCountryCode.Length > 2)
            {
                this.oFields[19].Value = sCountryCode.Substring(0, 2);
            }
            else
            {
                this.oFields[19].Value = sCountryCode;
            }

            // Index 21.
            this.oFields[21].Value = oSet.get_sProp("203", "");

            //try to get matching data from the shipment address
            oFields[22].Value = null;
            oFields[23].Value = null;
            oFields[24].Value = null;

            // Indices 22 to 24, cleared just above, stay null unless the set names a positive
            // shipment address id whose row exists; 0 or a negative id skips the query entirely.
            int lDefaultDeliveryAddress = oSet.get_lProp("DefaultShipmentAddress", 0);

            if (lDefaultDeliveryAddress > 0)
            {
                Recordset oDeliveryAddress = DataMethods.grsGetDBRecordset(oTransfer.oClientInfo, "AddrTitle,Matchcode,Name1,PostalCode,City,Street", "tdAddresses", "AddressID=" + lDefaultDeliveryAddress.ToString(), "", "", PublicEnums.wfEnumDataSources.eSearchDB);

                // Only the first returned row is read; an empty result leaves indices 22 to 24
                // null.
                if (!oDeliveryAddress.EOF)
                {
                    // Index 23 combines three columns: Name1 "Lager Nord", postal code "12345" and
                    // city "Musterstadt" give "Lager Nord - 12345 Musterstadt". Index 24 takes the
                    // street on its own.
                    string sName1 = oDeliveryAddress.get_Item("Name1").sValue + " - " + oDeliveryAddress.get_Item("PostalCode").sValue + " " + oDeliveryAddress.get_Item("City").sValue;

                    oFields[22].Value = oDeliveryAddress.get_Item("AddrTitle").sValue;
                    oFields[23].Value = sName1;
                    oFields[24].Value = oDeliveryAddress.get_Item("Street").sValue;
                }
            }

            // Contact channels go to indices 28, 32, 34 and 36; the remark field after each is not
            // assigned.
            this.oFields[28].Value = oSet.get_sProp("710", "");
            this.oFields[32].Value = oSet.get_sProp("712", "");
            this.oFields[34].Value = oSet.get_sProp("803", "");
            this.oFields[36].Value = oSet.get_sProp("711", "");

            // The first bank block (indices 40 to 46) is set outside the loop because its bank
            // code, bank name and account number come from keys "133", "130" and "132", not from
            // the 8xx pattern the loop uses. Its other keys, 811, 815 and 816, do match that
            // pattern at i = 0. Offsets 5 and 7 to 10 of each block are left alone, apart from
            // index 48 set further down.
            this.oFields[40].Value = oSet.get_sProp("133", "");
            this.oFields[41].Value = oSet.get_sProp("130", "");
            this.oFields[42].Value = oSet.get_sProp("132", "");
            this.oFields[43].Value = oSet.get_sProp("811", "");
            this.oFields[44].Value = oSet.get_sProp("815", "");
            this.oFields[46].Value = oSet.get_sProp("816", "");

            this.oFields[221].Value = oSet.get_sProp("SEPAMandat0", "");

            // Fills blocks 2 to 5 at base 40 + 11*i with keys 811+10i to 816+10i. Example i = 2:
            // indices 62, 63, 64, 65, 66 and 68 receive keys "832", "833", "834", "831", "835" and
            // "836", and index 223 receives "SEPAMandat2". The country key (ending in 1) goes to
            // the fourth field of the block, after the three keys ending in 2 to 4.
            for (int i = 1; i <= 4; i++)
            {
                this.oFields[40 + (i * 11)].Value = oSet.get_sProp((812 + i * 10).ToString(), "");
                this.oFields[41 + (i * 11)].Value = oSet.get_sProp((813 + i * 10).ToString(), "");
                this.oFields[42 + (i * 11)].Value = oSet.get_sProp((814 + i * 10).ToString(), "");
                this.oFields[43 + (i * 11)].Value = oSet.get_sProp((811 + i * 10).ToString(), "");
                this.oFields[44 + (i * 11)].Value = oSet.get_sProp((815 + i * 10).ToString(), "");
                this.oFields[46 + (i * 11)].Value = oSet.get_sProp((816 + i * 10).ToString(), "");
                this.oFields[221 + i].Value = oSet.get_sProp("SEPAMandat" + i.ToString(), "");
            }

            // Only an exact "6" in property "140" sets index 48 (offset 8 of the first bank block)
            // to "1"; any other value, including a missing one, clears it.
            bool bIsClient = (oSet.get_sProp("140", "") == "6");

            if (bIsClient)
                this.oFields[48].Value = "1";
            else
                this.oFields[48].Value = null;

            this.oFields[98].Value = oSet.get_sProp("104", "");
            this.oFields[99].Value = oSet.get_sProp("TaxNumber", "");
            // Index 100 gets a decimal from get_cProp rather than a string, defaulting to 0.
            this.oFields[100].Value = oSet.get_cProp("703", 0);
            this.oFields[101].Value = oSet.get_sProp("Contact", "");
            this.oFields[102].Value = oSet.get_sProp("731", "");

            // A positive limit goes to index 107, rounded to a whole number with Math.Round on
            // decimal, which rounds halves to even: 1500.5 gives 1500, 1501.5 gives 1502, 1500.4
            // gives 1500. Zero, a missing value or a negative limit leaves the field null.
            decimal cCreditLimitMain = oSet.get_cProp("CreditLimit", 0);

            if (cCreditLimitMain > 0)
                this.oFields[107].Value = Math.Round(cCreditLimitMain, 0);//always round ALWAYS!
            else
                this.oFields[107].Value = null;

            // Property "123" is read three ways: as a decimal for index 108, as an integer to
            // decide whether to look up, and as a string for the lookup filter.
            this.oFields[108].Value = oSet.get_cProp("123", 0);

            this.oFields[109].Value = null;
            this.oFields[110].Value = null;

            // Indices 109 and 110 stay null when the integer value is 0 or when no
            // payment-condition row has that external id. Otherwise the first matching row
            // supplies its PaymentTarget and CashDiscountPercent1 columns.
            if (oSet.get_lProp("123", 0) != 0)
            {
                Recordset oRsPaymentCondition = DataMethods.grsGetDBRecordset(oTransfer.oClientInfo, "*", "tdPaymentConditions", "ExternalID=" + oSet.get_sProp("123", "").gs2Sql(), "", "", PublicEnums.wfEnumDataSources.eSearchDB);

                if (!oRsPaymentCondition.EOF)
                {
                    oFields[109].Value = oRsPaymentCondition.get_Item("PaymentTarget").cValue;
                    oFields[110].Value = oRsPaymentCondition.get_Item("CashDiscountPercent1").cValue;
                }
            }

            // After-event handlers receive this record under "Record" and the source set under
            // "Set". Because the event is raised last, they see every value assigned above.
            DynamicObject oData = new DynamicObject();
            oData.set_Prop("Record", this);
            oData.set_Prop("Set", oSet);

            //raise the DatevCustomerVendors AfterEvent
            SysEvents.gbRaiseAfterEventObject(this.oClientInfo, "TransferAccountingDatevCustomerVendors", "SetValues", "", oData);
        }

        /// <summary>
        /// Builds a new header, replacing any earlier one, from the transfer and management data.
        /// InitFields reads its VersionNumber, so this must run before InitFields.
        /// </summary>
        public override void InitHeader(clsTransfer oTransfer, DynamicObject oDynManagData)
        {
            this.oHeader = new DatevHeader();
            this.oHeader.DataCategory = wfDataCategory.CustomersOrVendors;
            this.oHeader.FormatName = "Debitoren/Kreditoren";
            this.oHeader.VersionNumber = oTransfer.lVersionNumber;

            // Version 700 pairs with format version 5 and with the eleven extra fields in
            // InitFields; every other version number gets format version 4.
            if (oHeader.VersionNumber == 700)
            {
                this.oHeader.FormatVersion = 5;
            }
            else
            {
                this.oHeader.FormatVersion = 4;
            }
            // A missing "Berater" or "Mandant" value gives 0; a missing "DFV-Kennzeichen" gives
            // "".
            this.oHeader.Consultant = oDynManagData.get_lProp("Berater", 0);
            this.oHeader.Client = oDynManagData.get_lProp("Mandant", 0);
            // The fiscal-year start becomes an eight-digit integer: a start on 1 April of year
            // YYYY becomes YYYY0401. InvariantCulture keeps the current culture's calendar from
            // changing the digits, so int.Parse always receives a plain yyyyMMdd number.
            this.oHeader.FYBegin = int.Parse(oTransfer.dtFYBegin.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            this.oHeader.Origin = oDynManagData.get_sProp("DFV-Kennzeichen", "");
            // Stores one less than the transfer's transform length; for example, 5 gives 4.
            this.oHeader.LengthOfLedgerAccount = oTransfer.lTransformLength - 1;
            this.oHeader.ExportedBy = oTransfer.sCurrentUser;
        }
    }
}
