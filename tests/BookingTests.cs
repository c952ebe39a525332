/*
 * Drives the bookings transfer for March 2026, and the AccInterface entry points directly, against
 * a test database. It checks batch CSV rows, KNE data and EV01 files, stored file groups, number
 * counters, external IDs and the messages of failing runs. goBookings loads base and bookings
 * data, sets the format type and trims the transfer queue to chosen IDs. gbRunMarch runs the
 * 'bookings' command from 2026-03-01 to 2026-03-31.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Xunit;

namespace TransferAccountingDtv.Tests
{
    public class BookingTests
    {
        private const string msBatch = "EXTF_Buchungsstapel_V9.csv";

        /// <summary>
        /// The bookings data in the format, with only the given queue rows left.
        /// </summary>
        private static TestDb goBookings(int lFormatType, params int[] lTransferIDs)
        {
            TestDb oDb = new TestDb("base", "bookings");
            oDb.SetFormatType(lFormatType);
            // Passing no IDs keeps the whole queue. Otherwise the IDs go in as one JSON array
            // expanded by json_each, so goBookings(2, 1) leaves only TransferID 1.
            if (lTransferIDs.Length > 0)
            {
                QueryParams oParams = new QueryParams();
                oParams.AddParamString("TransferIDs", JsonSerializer.Serialize(lTransferIDs));
                oDb.Exec("DELETE FROM tdTransferAccounting WHERE TransferID NOT IN (SELECT value FROM json_each(@TransferIDs))", oParams);
            }
            return oDb;
        }

        private static bool gbRunMarch(TestDb oDb) { return oDb.Run("bookings", "2026-03-01", "2026-03-31"); }

        /// <summary>
        /// Amount, S/H, account, contra account and tax key of a row.
        /// </summary>
        private static string Key(string[] sRow)
        {
            // Only the S/H and tax key fields are unquoted, so an empty tax key shows as an empty
            // last segment, as in "119;S;1200;10001;".
            return string.Join(";", sRow[0], sRow[1].Trim('"'), sRow[6], sRow[7], sRow[8].Trim('"'));
        }

        [Fact]
        public void TransferTypes_OfferLedgerAccountsOnlyWithFormatType2()
        {
            using (TestDb oDb = new TestDb())
            {
                string sTypes = "";
                // A plain TestDb offers types 1;2;5;6;8;9, and sTypes is replaced by each call.
                Assert.True(new AccInterface().gbCheckTransferTypes(oDb.oClientInfo, ref sTypes));
                Assert.Equal("1;2;5;6;8;9", sTypes);
                oDb.SetFormatType(2);
                Assert.True(new AccInterface().gbCheckTransferTypes(oDb.oClientInfo, ref sTypes));
                Assert.Equal("1;2;5;6;8;9;12", sTypes);
            }
        }

        [Fact]
        public void SalesOrder_BooksClearingLinesAndSplitLinesPerPayment()
        {
            using (TestDb oDb = goBookings(2, 1))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string sFile = oDb.File(msBatch);
                // The header line is compared literally up to its fifth field.
                Assert.StartsWith("\"EXTF\";700;21;\"Buchungsstapel\";9;", sFile);
                List<string[]> colRows = oDb.Rows(msBatch);
                // The invoice of 238 books against clearing account 1360, two lines of 100 go from
                // 1360 to the two sales accounts, and the payment is split into two lines of 119.
                Assert.Equal(new[] { "238;S;10001;1360;3", "100;S;1360;8400;", "100;S;1360;8401;", "238;S;1590;10001;3", "119;S;10001;1590;3", "119;S;10001;1590;3" },
                    colRows.Select(Key));
                Assert.Equal("\"Ausgangsrechnung RE-2026-001\"", colRows[0][13]);
                Assert.Equal("\"050426\"", colRows[5][11]);
                // After a successful run the queue row's ExternalID is DTNR: plus the transfer
                // number. It is 1 on the first run and 2 on the second, as StoreFiles shows.
                Assert.Equal("DTNR:1", oDb.Value("ExternalID", "tdTransferAccounting", "TransferID=1"));
            }
        }

        [Fact]
        public void PurchaseOrder_BooksSupplierWithInputTaxCodeAndReferenceNumber()
        {
            using (TestDb oDb = goBookings(2, 3))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string[] sRow = oDb.Rows(msBatch).Single();
                // Supplier 70001 books against 3400 with tax key 9, and field 10 carries the
                // supplier's invoice reference LR4711.
                Assert.Equal("238;S;70001;3400;9", Key(sRow));
                Assert.Equal("\"LR4711\"", sRow[10]);
                Assert.Equal("\"Eingangsrechnung\"", sRow[13]);
            }
        }

        [Fact]
        public void ReceivedPayment_BooksBankAgainstCustomer()
        {
            using (TestDb oDb = goBookings(2, 4))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string[] sRow = oDb.Rows(msBatch).Single();
                // The payment books bank 1200 against customer 10001 with no tax key, and field 10
                // carries the number of the invoice it pays.
                Assert.Equal("119;S;1200;10001;", Key(sRow));
                Assert.Equal("\"RE-2026-001\"", sRow[10]);
                Assert.Equal("\"Zahlungseingang\"", sRow[13]);
            }
            using (TestDb oDb = goBookings(2, 4))
            {
                // With TransferExternalCurr on, a USD payment of 130 worth 119 internally is
                // written as 130 USD. The rate is 1,0924, which is 130 / 119 to four places, and
                // the base currency is EUR.
                oDb.Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'TransferExternalCurr','-1');" +
                    "UPDATE tdOpenItemsDebtSub SET CurrUnitExternal='USD',Payed=130,PayedExternal=130,PayedInternal=119");
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string[] sRow = oDb.Rows(msBatch).Single();
                Assert.Equal(new[] { "130", "\"USD\"", "1,0924", "\"EUR\"" }, new[] { sRow[0], sRow[2], sRow[3], sRow[5] });
            }
        }

        [Fact]
        public void OutgoingPayment_BooksNegatedAmountWithCashDiscount()
        {
            using (TestDb oDb = goBookings(2, 5))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string[] sRow = oDb.Rows(msBatch).Single();
                // 233,24 plus the 4,76 cash discount in field 12 makes 238, and the outgoing
                // amount is written as H.
                Assert.Equal("233,24;H;1200;70001;", Key(sRow));
                Assert.Equal("4,76", sRow[12]);
                Assert.Equal("\"Zahlungsausgang\"", sRow[13]);
            }
        }

        [Fact]
        public void StoreFiles_NamesLaterGroupsOfTheDayWithLettersAndAdvancesCounters()
        {
            using (TestDb oDb = goBookings(1, 1))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                // Queues a further item between the two runs, so the second run on the same day
                // has something to book.
                oDb.Exec("INSERT INTO tdTransferAccounting (TransferID,ItemType,ItemID) VALUES (6,1,2)");
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));

                string sDay = "B" + System.DateTime.Today.ToString("ddMMyy");
                // The first group of the day is named B plus the date, and a later group that day
                // gets a letter suffix, here A.
                Assert.Equal(sDay + ";" + sDay + "A", oDb.Value("GROUP_CONCAT(FileGroupShortDesc,';')", "tdTransferAccountingFileGroups"));
                // Each KNE group stores its own ED00001 and EV01, so the file names restart in
                // every group.
                Assert.Equal("ED00001;EV01;ED00001;EV01", oDb.Value("GROUP_CONCAT(FileName,';')", "tdTransferAccountingFiles"));
                // The disk and transfer counters for fiscal year 2026 advance once per run,
                // reaching 2 after two runs.
                Assert.Equal("2|2", oDb.Value("DiskNumber || '|' || TransferNumber", "tdTransferAccountingDatevNumbers", "FiscalYear=2026"));
                Assert.Equal("DTNR:2", oDb.Value("ExternalID", "tdTransferAccounting", "TransferID=6"));
            }
        }

        [Fact]
        public void KneBookingFile_HasHeaderVersionRecordAndFullPagesCountedInEV01()
        {
            using (TestDb oDb = goBookings(1))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                string sData = oDb.File("ED00001");
                string sManage = oDb.File("EV01");

                // The data file is kept in whole 256-character pages, and its first 61 characters
                // form the header, compared literally.
                Assert.Equal(0, sData.Length % 256);
                Assert.Equal("\x1D\x18" + "1" + "001" + "11" + "AB" + "1234567" + "12345" + "000126" + "010326" + "310326" + "000" + "    SELF ID: 99999",
                    sData.Substring(0, 61));
                // Fixed positions are checked: character 79, the version record at 80 to 92, and
                // the first booking from 93 on, for RE-2026-001.
                Assert.Equal('y', sData[79]);
                Assert.Equal("\xB5" + "1,4,4,SELF\x1Cy", sData.Substring(80, 13));
                Assert.StartsWith("+23800l3a1360\xBDRE-2026-001\x1C", sData.Substring(93));
                // A negative booking of 59,5 appears here with a minus sign, whereas the CSV
                // writes it as 59,5 with H.
                Assert.Contains("-5950l3a8400", sData);
                Assert.Contains("yx97826yz\0", sData);

                // EV01 is a single 256-character record. Its second half, from 128, describes data
                // file V00001, and from 179 it gives that file's page count in five digits.
                Assert.Equal(256, sManage.Length);
                Assert.StartsWith("001   0028167Datev eG  0000100001", sManage);
                Assert.Equal("V00001", sManage.Substring(128, 6));
                Assert.Equal((sData.Length / 256).ToString("00000") + "001 11,4,4,SELF", sManage.Substring(128 + 51, 20));
            }
        }

        [Fact]
        public void KneBookingRun_WritesQueuedMasterDataToAFileOfItsOwn()
        {
            using (TestDb oDb = new TestDb("base", "bookings", "masterdata"))
            {
                oDb.SetFormatType(1);
                AccInterface oInterface = new AccInterface();
                // The interface is called in this order: init for transfer type 1, start with the
                // type and date range, process item 1, transfer customer 2, then close. The files
                // are read only after gCloseTransfer.
                object oTransfer = oInterface.goInitTransfer(oDb.oClientInfo, 1);
                DynamicObject oProperties = new DynamicObject();
                oProperties.set_Prop("TransferType", 1);
                oProperties.set_Prop("DateFrom", new System.DateTime(2026, 3, 1));
                oProperties.set_Prop("DateTo", new System.DateTime(2026, 3, 31));
                string sExternalID = "";
                Assert.True(oInterface.gbStartTransfer(oDb.oClientInfo, oTransfer, oProperties, true));
                Assert.True(oInterface.gbProcessTransfer(oDb.oClientInfo, oTransfer, 1, ref sExternalID));
                Assert.True(oInterface.gbTransferCustomer(oDb.oClientInfo, oTransfer, 2, ref sExternalID));
                oInterface.gCloseTransfer(oDb.oClientInfo, oTransfer);

                Assert.Empty(oDb.Errors);
                Assert.StartsWith("+23800l3a1360", oDb.File("ED00001").Substring(93));
                // The customer record goes to ED00002 rather than into the booking file. The EV01
                // field at 23 then reads 0000100002, and there is one record per data file, at 128
                // and at 256.
                Assert.Contains("t102\x1E" + "10002\x1Cy", oDb.File("ED00002"));
                string sManage = oDb.File("EV01");
                Assert.Equal("0000100002", sManage.Substring(23, 10));
                Assert.Equal(new[] { "V00001", "V00002" }, new[] { sManage.Substring(128, 6), sManage.Substring(256, 6) });
            }
        }

        [Fact]
        public void KneHeader_RefusesAdvisorNumberLongerThanSevenDigits()
        {
            using (TestDb oDb = goBookings(1, 1))
            {
                // An advisor number of eight digits fails the run before any file row is stored.
                oDb.Exec("UPDATE tdTransferAccountingSettings SET SettingValue='12345678' WHERE Setting='AdvisorNr'");
                Assert.False(gbRunMarch(oDb));
                Assert.Contains("Beraternummer hat ungültige Länge. Erwartet werden maximal 7 Stellen.", oDb.Errors);
                Assert.Equal("0", oDb.Value("COUNT(*)", "tdTransferAccountingFiles"));
            }
        }

        [Fact]
        public void EntryBatchRow_FlipsNegativeAmountsLeavesTaxKeyZeroEmptyAndFlagsReversals()
        {
            using (TestDb oDb = goBookings(2, 2, 4))
            {
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                List<string[]> colRows = oDb.Rows(msBatch);
                // Transfer 2 gives a negative amount, written as 59,5 with H and flagged G in
                // field 117. The payment row, whose tax key is zero, leaves both field 8 and field
                // 117 empty.
                Assert.Equal("59,5;H;10001;8400;3", Key(colRows[0]));
                Assert.Equal("\"G\"", colRows[0][117]);
                Assert.Equal("\"\"", colRows[1][8]);
                Assert.Equal("\"\"", colRows[1][117]);
            }
            using (TestDb oDb = goBookings(2, 2))
            {
                // Without the NegativeReverseTag setting the same negative row gets no flag.
                oDb.Exec("DELETE FROM tdTransferAccountingSettings WHERE Setting='NegativeReverseTag'");
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                Assert.Equal("\"\"", oDb.Rows(msBatch).Single()[117]);
            }
        }

        [Fact]
        public void OrderGrouping_PutsTaxRoundingOnBiggestGroupAndDropsZeroGroups()
        {
            using (TestDb oDb = goBookings(2, 0))
            {
                // With BookingModeNoClearing set, RE-3 gets two lines of 10,03 on different sales
                // accounts and one zero line, and RE-4 gets only a zero line.
                oDb.Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'BookingModeNoClearing','-1');" +
                    "INSERT INTO tdSalesOrders (OrderID,OrderNumber,OrderType,BookingDate,BookingPeriod,DivisionNr,CustomerID,CustomerNumber,CurrUnit,PriceType) VALUES" +
                    " (3,'RE-3',1,'2026-03-12',2026003,1,1,'10001','EUR',0),(4,'RE-4',1,'2026-03-12',2026003,1,1,'10001','EUR',0);" +
                    "INSERT INTO tdSalesOrderPos (OrderPosID,OrderID,PosType,TaxKey,Turnover,SalesAccountID) VALUES" +
                    " (31,3,1,3,10.03,1),(32,3,1,3,10.03,2),(33,3,1,3,0,7),(41,4,1,3,0,1);" +
                    "INSERT INTO tdSalesOrderTaxes VALUES (3,3,20.06,3.81),(4,3,0,0);" +
                    "INSERT INTO tdTransferAccounting (TransferID,ItemType,ItemID) VALUES (7,1,3),(8,1,4)");
                Assert.True(gbRunMarch(oDb), string.Join(" | ", oDb.Errors));
                // Tax of 3,81 on 20,06 halves to 1,905, which cannot round the same way twice
                // without missing the total. So one group takes 1,90 and the other 1,91, giving
                // 11,93 and 11,94, which sum to 23,87.
                Assert.Equal(new[] { "11,93;S;10001;8400;3", "11,94;S;10001;8401;3" }, oDb.Rows(msBatch).Select(Key));
                // The zero groups are dropped and reported once, as the only message, while the
                // run still succeeds.
                Assert.Equal(new[] { "Buchungen mit dem Wert 0 werden nicht in die Übergabedatei geschrieben." }, oDb.Errors);
            }
        }

        /// <summary>
        /// Each case breaks one thing the run needs: the DFVNR setting, the tax code for key 3, or
        /// a payment account that exists.
        /// </summary>
        [Theory]
        [InlineData("DELETE FROM tdTransferAccountingSettings WHERE Setting='DFVNR'", 1, "Unvollständige Grundlagen-Konfiguration (DFVNR,Berater,Mandant).")]
        [InlineData("DELETE FROM tdTaxKeyTaxCodes WHERE TaxKey=3", 1, "Die Steuercodetransformation für Schlüssel '3' ist nicht angelegt")]
        [InlineData("UPDATE tdOpenItemsDebtSub SET AccountID=99", 4, "Kein Standardkonto für die Verbuchung der Zahlung angegeben.")]
        public void BookingRun_EndsInItsMessage(string sBreak, int lTransferID, string sMessage)
        {
            using (TestDb oDb = goBookings(2, lTransferID))
            {
                oDb.Exec(sBreak);
                Assert.False(gbRunMarch(oDb));
                Assert.Contains(sMessage, oDb.Errors);
                // A failed run leaves the remaining queue row without an external ID.
                Assert.Equal("", oDb.Value("ExternalID", "tdTransferAccounting"));
            }
        }
    }
}
