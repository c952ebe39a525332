/*
 * Runs the booking-session and account-balance transfers against a test database through TestDb
 * and checks the written batch CSV rows, the KNE data file and the marks the runs leave in the
 * tables. goSessions and goBalances load the shared base data plus one scenario and set the format
 * type before any run. Key reduces a CSV row to the compared fields, and Marks condenses each
 * position's batch ID and each session's transfer flag into one string. Run takes its arguments as
 * strings, with several IDs joined by ';', and returns false on failure, leaving its messages in
 * Errors.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace TransferAccountingDtv.Tests
{
    public class AccountingTests
    {
        private const string msBatch = "EXTF_Buchungsstapel_V9.csv";

        /// <summary>
        /// In these tests format type 2 produces the batch CSV read through Rows, and type 1
        /// produces the KNE files read through File.
        /// </summary>
        private static TestDb goSessions(int lFormatType)
        {
            TestDb oDb = new TestDb("base", "sessions");
            oDb.SetFormatType(lFormatType);
            return oDb;
        }

        /// <summary>
        /// Amount, S/H, account, contra account, tax key, document number, cash discount and cost
        /// centre of a row.
        /// </summary>
        private static string Key(string[] sRow)
        {
            // Quotes are trimmed so text and number fields compare alike, and empty fields stay as
            // empty segments, which is why expected keys can end in ';;'.
            return string.Join(";", new[] { sRow[0], sRow[1], sRow[6], sRow[7], sRow[8], sRow[10], sRow[12], sRow[36] }.Select(s => s.Trim('"')));
        }

        private static string Marks(TestDb oDb)
        {
            // Each position is shown as 'PosID:batch', with nothing after the colon when no batch
            // is set, and the part after ' / ' lists each session's transfer flag.
            return oDb.Value("GROUP_CONCAT(PosID || ':' || IFNULL(DatevBatchID,''),' ')", "tdBookingSessionPos") + " / " +
                oDb.Value("GROUP_CONCAT(DatevTransferFlag,' ')", "tdBookingSessions");
        }

        [Fact]
        public void Sessions_BookEveryPositionKindIntoOneBatch()
        {
            using (TestDb oDb = goSessions(2))
            {
                Assert.True(oDb.Run("sessions", "1;2"), string.Join(" | ", oDb.Errors));
                // Both sessions land in one batch file. RE-101 books two sales accounts, and ER-55
                // splits 119 into 71,4 and 47,6 over cost centres KST100 and KST200. ZE-7 books
                // 116,62 with 2,38 cash discount, which makes 119 in all.
                Assert.Equal(new[] {
                    "119;S;10001;8400;3;RE-100;;",
                    "119;S;10001;8400;3;RE-101;;", "59,5;S;10001;8401;3;RE-101;;",
                    "71,4;S;4985;70001;9;ER-55;;KST100", "47,6;S;4985;70001;9;ER-55;;KST200",
                    "116,62;S;1200;10001;3;ZE-7;2,38;", "50;S;1200;10001;;RE-101;;",
                    "10;S;1200;10001;;ZE-8;;", "1,5;S;1200;8401;;ZE-8;;", "5;S;4985;10001;3;ZE-8;;", "20;S;1360;1590;;ZE-8;;" },
                    oDb.Rows(msBatch).Select(Key));
                Assert.Equal("\"040426\"", oDb.Rows(msBatch)[0][11]);
                // All five positions carry batch 1, both sessions carry flag 2, and exactly one
                // file group and one batch row point at that batch.
                Assert.Equal("1:1 2:1 3:1 4:1 5:1 / 2 2", Marks(oDb));
                Assert.Equal("1", oDb.Value("DatevBatchID", "tdTransferAccountingFileGroups"));
                Assert.Equal("1", oDb.Value("COUNT(*)", "tdDatevTransferBatches"));
            }
        }

        [Fact]
        public void Sessions_DebitPositionWithSeveralOpenItemsBooksEachItemOnce()
        {
            using (TestDb oDb = goSessions(2))
            {
                // Switches on split bookings with clearing account 5, gives position 4 open item
                // type 3, drops position 5, and then runs only session 2.
                oDb.Exec("INSERT INTO tdTransferAccountingSettings VALUES (1,'CreateSplittingBookings','-1'),(1,'SplitBookingsClearingAccount','5');" +
                    "UPDATE tdBookingSessionPos SET OpenItemType=3 WHERE PosID=4; DELETE FROM tdBookingSessionPos WHERE PosID=5");
                Assert.True(oDb.Run("sessions", "2"), string.Join(" | ", oDb.Errors));
                // Only two rows remain, each document once, and the RE-101 line now posts as H
                // instead of the S it had in the full run.
                Assert.Equal(new[] { "116,62;S;1200;10001;3;ZE-7;2,38;", "50;H;1200;10001;;RE-101;;" }, oDb.Rows(msBatch).Select(Key));
            }
        }

        [Fact]
        public void Sessions_KneFileCarriesTheSameBookings()
        {
            using (TestDb oDb = goSessions(1))
            {
                Assert.True(oDb.Run("sessions", "1;2"), string.Join(" | ", oDb.Errors));
                string sData = oDb.File("ED00001");
                // The KNE data file is padded to whole 256-character pages.
                Assert.Equal(0, sData.Length % 256);
                // These are the same bookings as in the CSV run, compared as raw strings, with
                // amounts written without a decimal separator: 11900 for 119 and 11662 for 116,62.
                Assert.Contains("+11900l3a8400\xBDRE-100\x1C\xBE" + "040426\x1C" + "d0503e10001\x1ERechnung 100\x1C", sData);
                Assert.Contains("+7140l9a70001\xBD" + "ER-55\x1C" + "d0703e4985\xBBKST100\x1C", sData);
                Assert.Contains("+11662l3a10001\xBDZE-7\x1C" + "d2003e1200h238\x1E", sData);
            }
        }

        [Fact]
        public void ResetSessions_ClearsMarksSoTheSessionTransfersAgain()
        {
            using (TestDb oDb = goSessions(2))
            {
                Assert.True(oDb.Run("sessions", "1;2"), string.Join(" | ", oDb.Errors));
                // Resetting session 2 clears the batch IDs of positions 4 and 5 and sets that
                // session's flag to 0. Session 1 keeps its marks.
                Assert.True(oDb.Run("reset-sessions", "2"));
                Assert.Equal("1:1 2:1 3:1 4: 5: / 2 0", Marks(oDb));
                // The re-run puts the two freed positions into a new batch 2, and the batch file
                // then holds six rows.
                Assert.True(oDb.Run("sessions", "2"), string.Join(" | ", oDb.Errors));
                Assert.Equal("1:1 2:1 3:1 4:2 5:2 / 2 2", Marks(oDb));
                Assert.Equal(6, oDb.Rows(msBatch).Count);
            }
        }

        [Fact]
        public void Sessions_FailingPositionRollsBackTheWholeBatch()
        {
            using (TestDb oDb = goSessions(2))
            {
                // Adds to session 2 a position with tax key 7, for which no tax code
                // transformation exists.
                oDb.Exec("INSERT INTO tdBookingSessionPos (PosID,SessionID,BookingDate,BookingPeriod,DocumentNumber,TaxKey,TaxType,OpenItemType," +
                    "DebitAccount,DebitAccountType,CreditAccount,CreditAccountType,BookingAmountInternal) VALUES (6,2,'2026-03-22',2026003,'RE-999',7,1,1,1,2,1,1,50)");
                Assert.False(oDb.Run("sessions", "1;2"));
                Assert.Contains("Die Steuercodetransformation für Schlüssel '7' ist nicht angelegt. Belegnummer RE-999", oDb.Errors);
                // Nothing is kept, even for session 1, which would have booked on its own. No
                // position has a batch ID, both flags stay 0, and neither a batch row nor a file
                // group row is left.
                Assert.Equal("1: 2: 3: 4: 5: 6: / 0 0", Marks(oDb));
                Assert.Equal("0|0", oDb.Value("(SELECT COUNT(*) FROM tdDatevTransferBatches) || '|' || COUNT(*)", "tdTransferAccountingFileGroups"));
            }
        }

        [Fact]
        public void Sessions_EmptyListEndsInItsMessage()
        {
            using (TestDb oDb = goSessions(2))
            {
                // An empty session list fails both commands, and each of them adds the same
                // message.
                Assert.False(oDb.Run("sessions", ""));
                Assert.False(oDb.Run("reset-sessions", ""));
                Assert.Equal(new[] { "Keine Buchungssitzung angegeben", "Keine Buchungssitzung angegeben" }, oDb.Errors);
            }
        }

        private static TestDb goBalances()
        {
            TestDb oDb = new TestDb("base", "balances");
            oDb.SetFormatType(2);
            return oDb;
        }

        [Fact]
        public void Balances_BookEachAccountAgainstContraAccountSwappingCreditBalances()
        {
            using (TestDb oDb = goBalances())
            {
                // The arguments are account IDs '1;4', contra account ID '5' and the period range
                // 2026002 to 2026003. Field 13 of the first row names the account and that range.
                Assert.True(oDb.Run("balances", "1;4", "5", "2026002", "2026003"), string.Join(" | ", oDb.Errors));
                List<string[]> colRows = oDb.Rows(msBatch);
                // The second account books against 8400 with 1590 on the debit side, so a credit
                // balance has its sides swapped instead of being written as H.
                Assert.Equal(new[] { "250;S;1200;1590;;;;", "730,5;S;1590;8400;;;;" }, colRows.Select(Key));
                Assert.Equal(new[] { "3103", "\"Saldo 1200 002/2026 - 003/2026\"" }, new[] { colRows[0][9], colRows[0][13] });
                // Adding the 'total' argument raises both amounts for the same accounts, 250 to
                // 1250 and 730,5 to 1030,5.
                Assert.True(oDb.Run("balances", "1;4", "5", "2026002", "2026003", "total"), string.Join(" | ", oDb.Errors));
                Assert.Equal(new[] { "1250;S;1200;1590;;;;", "1030,5;S;1590;8400;;;;" }, oDb.Rows(msBatch).Select(Key));
                // The second run on the same day gets a file group named K plus the date with
                // suffix A, which MAX picks out.
                Assert.Equal("K" + System.DateTime.Today.ToString("ddMMyy") + "A", oDb.Value("MAX(FileGroupShortDesc)", "tdTransferAccountingFileGroups"));
            }
        }

        [Fact]
        public void Balances_RefuseAPeriodRangeAcrossYears()
        {
            using (TestDb oDb = goBalances())
            {
                // Periods 2025012 to 2026003 span two fiscal years, so the run fails and this is
                // its only message.
                Assert.False(oDb.Run("balances", "1;4", "5", "2025012", "2026003"));
                Assert.Equal(new[] { "Datev-Übergaben können nicht jahresübergreifend vorgenommen werden." }, oDb.Errors);
            }
        }
    }
}
