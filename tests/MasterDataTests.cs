/*
 * Exercises the master-data export against a test database. Each test builds a TestDb from the
 * base and masterdata fixtures and sets a format type. It may change rows with SQL, then runs
 * customers, suppliers or accounts with a semicolon-separated ID list. Format type 2 writes EXTF
 * CSV files, checked by header prefix and zero-based column positions. Format type 1 writes
 * ED00001/EV01 files, checked by tagged fields and fixed layout. Failures are read from Errors,
 * which also serves as the assertion message on expected success.
 */
using System.Linq;
using dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv;
using dorrador.Sys.Data;
using Xunit;

namespace TransferAccountingDtv.Tests
{
    public class MasterDataTests
    {
        /// <summary>
        /// Returns a new TestDb on every call, which the caller disposes through using, so SQL
        /// edits made by one test stay in that instance.
        /// </summary>
        private static TestDb goMasterData(int lFormatType)
        {
            TestDb oDb = new TestDb("base", "masterdata");
            oDb.SetFormatType(lFormatType);
            return oDb;
        }

        /// <summary>
        /// Single throws unless the run gives exactly one row, so callers pass one ID.
        /// </summary>
        private static string[] gsCustomerRow(TestDb oDb, string sID)
        {
            // Joining Errors into the message shows why the run failed when this assertion trips.
            Assert.True(oDb.Run("customers", sID), string.Join(" | ", oDb.Errors));
            return oDb.Rows("EXTF_Debitoren_V5.csv").Single();
        }

        [Fact]
        public void Customer_WritesAddressBankContactPaymentConditionAndShipmentAddress()
        {
            using (TestDb oDb = goMasterData(2))
            {
                Assert.True(oDb.Run("customers", "2;3"), string.Join(" | ", oDb.Errors));
                // Only the header prefix is compared, so later header fields may vary.
                Assert.StartsWith("\"EXTF\";700;16;\"Debitoren/Kreditoren\";5;", oDb.File("EXTF_Debitoren_V5.csv"));
                string[] sRow = oDb.Rows("EXTF_Debitoren_V5.csv")[0];
                // Text fields come quoted while numeric ones such as the account number do not.
                Assert.Equal(new[] { "10002", "\"Beispiel KG\"" }, sRow.Take(2));
                // The empty quoted field is the PO-box column, which is left empty when the street
                // address is used, as the address test below shows.
                Assert.Equal(new[] { "\"Ringstr. 7\"", "\"\"", "\"50667\"", "\"Köln\"", "\"DE\"" }, sRow.Skip(15).Take(5));
                Assert.Equal(new[] { "\"Vertrieb\"", "\"Firma\"", "\"Beispiel KG Lager - 50829 Köln\"", "\"Lagerweg 9\"" }, sRow.Skip(21).Take(4));
                Assert.Equal(new[] { "\"37050198\"", "\"Sparkasse Köln\"", "\"1234567\"", "\"DE\"", "\"DE89370501980001234567\"" }, sRow.Skip(40).Take(5));
                Assert.Equal(new[] { "\"COLSDE33XXX\"", "\"\"", "\"1\"" }, sRow.Skip(46).Take(3));
                Assert.Equal(new[] { "\"37010050\"", "\"Postbank\"", "\"7654321\"" }, sRow.Skip(51).Take(3));
                Assert.Equal(new[] { "\"10002\"", "\"214/5678/9012\"", "1", "\"Frau Kontakt\"", "\"VERTRETER\"" }, sRow.Skip(98).Take(5));
                Assert.Equal(new[] { "5000", "10", "30", "2" }, sRow.Skip(107).Take(4));
                Assert.Equal("\"MANDAT-001\"", sRow[221]);
                // The second row comes from the second requested ID.
                Assert.Equal(new[] { "\"Huber\"", "\"Anna\"", "\"\"", "\"1\"" }, oDb.Rows("EXTF_Debitoren_V5.csv")[1].Skip(3).Take(4));
            }
        }

        [Fact]
        public void Supplier_WritesReferenceNumberAndKneCashDiscountTerms()
        {
            using (TestDb oDb = goMasterData(2))
            {
                Assert.True(oDb.Run("suppliers", "2"), string.Join(" | ", oDb.Errors));
                string[] sRow = oDb.Rows("EXTF_Kreditoren_V5.csv").Single();
                Assert.Equal(new[] { "70002", "\"Großhandel GmbH\"" }, sRow.Take(2));
                Assert.Equal("\"KD-998877\"", sRow[98]);
            }
            // The same supplier in format type 1 goes into ED00001, and each value sits between a
            // tag and separator characters, so Contains checks tag and value together.
            using (TestDb oDb = goMasterData(1))
            {
                Assert.True(oDb.Run("suppliers", "2"), string.Join(" | ", oDb.Errors));
                string sData = oDb.File("ED00001");
                Assert.Contains("t102\x1E" + "70002\x1Cy", sData);
                Assert.Contains("t104\x1EKD-998877\x1Cy", sData);
                // Tags 120 to 122 must appear adjacent and in this order.
                Assert.Contains("t120\x1E" + "0730\x1Cyt121\x1E" + "1415\x1Cyt122\x1E" + "014\x1Cy", sData);
            }
        }

        [Fact]
        public void Customer_KneMasterDataFileMapsUmlautsAndDropsInvalidSigns()
        {
            using (TestDb oDb = goMasterData(1))
            {
                // The underscore and hash show how signs are handled: 'Beispiel_KG #1' is expected
                // as 'BeispielKG 1', with the underscore dropped and the hash turned into a space.
                oDb.Exec("UPDATE tdAddresses SET Name1='Beispiel_KG #1' WHERE AddressID=3");
                Assert.True(oDb.Run("customers", "2"), string.Join(" | ", oDb.Errors));
                string sData = oDb.File("ED00001");
                // The file length must be a whole multiple of 256.
                Assert.Equal(0, sData.Length % 256);
                Assert.Equal("\x1D\x18" + "1" + "001" + "13AB" + "1234567" + "12345" + "0189", sData.Substring(0, 26));
                Assert.Contains("t101\x1E" + "1\x1Cyt102\x1E" + "10002\x1Cy", sData);
                // The ö of Köln must appear as the single character 0x94.
                Assert.Contains("t107\x1EK\x94ln\x1Cy", sData);
                Assert.Contains("t103\x1E" + "BeispielKG 1\x1Cy", sData);
                // The companion EV01 file must carry V00001 at offset 128.
                Assert.Equal("V00001", oDb.File("EV01").Substring(128, 6));
            }
        }

        [Fact]
        public void LedgerAccounts_WriteDatevAccountOrNumberWithLabel()
        {
            using (TestDb oDb = goMasterData(2))
            {
                Assert.True(oDb.Run("accounts", "1;7"), string.Join(" | ", oDb.Errors));
                Assert.StartsWith("\"EXTF\";700;20;\"Kontenbeschriftungen\";2;", oDb.File("EXTF_Sachkontenbeschriftungen_V2.csv"));
                // Rows are rejoined with semicolons to compare whole lines, one per requested ID,
                // in request order.
                Assert.Equal(new[] { "8400;\"Erlöse 19 %\";\"de-DE\"", "4985;\"Sonstiger Aufwand\";\"de-DE\"" },
                    oDb.Rows("EXTF_Sachkontenbeschriftungen_V2.csv").Select(s => string.Join(";", s)));
            }
        }

        /// <summary>
        /// With method 0 a number is kept only when its first digit fits the customer or supplier
        /// range, and a leading letter is stripped, as in 'K70001' to '70001'. Methods 1 and 2
        /// widen '42' to five digits, with 1 in front for customers and 7 for suppliers. Passing
        /// customer ID 2 yields its stored '23456', and ID 3 with '123' yields empty.
        /// </summary>
        [Theory]
        [InlineData("10001", 0, true, 0, "10001")]
        [InlineData("70001", 0, true, 0, "")]
        [InlineData("K70001", 0, false, 0, "70001")]
        [InlineData("42", 1, true, 0, "10042")]
        [InlineData("42", 1, false, 0, "70042")]
        [InlineData("42", 2, true, 0, "10042")]
        [InlineData("42", 2, false, 0, "70042")]
        [InlineData("61234", 2, true, 0, "")]
        [InlineData("99999", 0, true, 2, "23456")]
        [InlineData("99999", 0, true, 3, "")]
        public void AccountNumberTransform_AppliesMethodStoredAccountAndFirstDigitRange(string sNumber, int lMethod, bool bCustomer, int lCustomerID, string sExpected)
        {
            using (TestDb oDb = goMasterData(2))
            {
                // Only the rows passing customer ID 2 or 3 are meant to reach these stored values.
                oDb.Exec("UPDATE tdCustomers SET DatevAccount='23456' WHERE CustomerID=2; UPDATE tdCustomers SET DatevAccount='123' WHERE CustomerID=3");
                Assert.Equal(sExpected, Tools.gsTransformAccountNumber(oDb.oClientInfo, sNumber, 5, lMethod, bCustomer, 0, lCustomerID));
            }
        }

        [Fact]
        public void Customer_OutOfRangeNumberEndsInTransformationMessage()
        {
            using (TestDb oDb = goMasterData(2))
            {
                // '70009' begins like a supplier number, so the customer run fails and names the
                // account in its error.
                oDb.Exec("UPDATE tdCustomers SET CustomerNumber='70009' WHERE CustomerID=2");
                Assert.False(oDb.Run("customers", "2"));
                Assert.Contains("Fehler bei der Kontentransformation von Konto '70009'", oDb.Errors);
            }
        }

        [Fact]
        public void CustomerAddress_PrefersCompletePOBoxThenStreetThenFallback()
        {
            using (TestDb oDb = goMasterData(2))
            {
                // With the setting at '-1' and a complete PO box, the street stays empty and PO
                // box '12 34' is used with its own postal code '50668'.
                oDb.Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'POBoxPreferentially','-1')");
                Assert.Equal(new[] { "\"\"", "\"12 34\"", "\"50668\"", "\"Köln\"" }, gsCustomerRow(oDb, "2").Skip(15).Take(4));
            }
            using (TestDb oDb = goMasterData(2))
            {
                // Without a PO-box city the box counts as incomplete, and the street address is
                // used.
                oDb.Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'POBoxPreferentially','-1'); UPDATE tdAddresses SET POCity=NULL");
                Assert.Equal(new[] { "\"Ringstr. 7\"", "\"\"", "\"50667\"", "\"Köln\"" }, gsCustomerRow(oDb, "2").Skip(15).Take(4));
            }
            using (TestDb oDb = goMasterData(2))
            {
                // Without the setting the street is used, and a missing city leaves an empty
                // quoted field instead of failing the run.
                oDb.Exec("UPDATE tdAddresses SET City=NULL");
                Assert.Equal(new[] { "\"Ringstr. 7\"", "\"\"", "\"50667\"", "\"\"" }, gsCustomerRow(oDb, "2").Skip(15).Take(4));
            }
        }

        /// <summary>
        /// A lowercase prefix is upper-cased and the rest after the space is kept. A bare
        /// two-letter prefix gives only the country, and a single letter gives neither.
        /// </summary>
        [Theory]
        [InlineData("de 123456789", "\"DE\"", "\"123456789\"")]
        [InlineData("at", "\"AT\"", "\"\"")]
        [InlineData("A", "\"\"", "\"\"")]
        public void CustomerVatId_SplitsCountryPrefix(string sVatNumber, string sCountry, string sNumber)
        {
            using (TestDb oDb = goMasterData(2))
            {
                // The value is passed as a parameter instead of being spliced into the SQL text.
                QueryParams oParams = new QueryParams();
                oParams.AddParamString("VatNumber", sVatNumber);
                oDb.Exec("UPDATE tdCustomers SET EUVATNumber=@VatNumber WHERE CustomerID=2", oParams);
                Assert.Equal(new[] { sCountry, sNumber }, gsCustomerRow(oDb, "2").Skip(8).Take(2));
            }
        }

        [Fact]
        public void KneLedgerAccounts_RefuseKennzifferLongerThanNineSigns()
        {
            using (TestDb oDb = goMasterData(1))
            {
                // Account 1's AccountDesc is longer than nine signs, so format type 1 refuses it
                // while format type 2 above accepts it.
                Assert.False(oDb.Run("accounts", "1"));
                Assert.Contains("Kennziffer AccountDesc hat ungültige länge", oDb.Errors);
            }
        }

        [Theory]
        [InlineData("customers", "Fehler beim Ermitteln von Kunde 99")]
        [InlineData("suppliers", "Fehler beim Ermitteln von Lieferant 99")]
        [InlineData("accounts", "Fehler beim Ermitteln von Konto 99")]
        public void UnknownID_EndsInItsMessage(string sCommand, string sMessage)
        {
            using (TestDb oDb = goMasterData(2))
            {
                // Errors must hold exactly this one message, so the unknown ID ends the run
                // without adding further errors.
                Assert.False(oDb.Run(sCommand, "99"));
                Assert.Equal(new[] { sMessage }, oDb.Errors);
            }
        }
    }
}
