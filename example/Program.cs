// The host's part of starting the plug-in, and no more: it opens the database, builds the
// ClientInfo, runs one transfer through the plug-in's entry points, prints the messages and writes
// the stored file group into a folder beside the database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace DtvExample
{
    /// <summary>
    /// Runs one plug-in transfer against a database file and writes out the files that transfer
    /// stored. Main opens the database through a ClientInfo and notes the highest FileGroupID
    /// already present. It then hands the command to gbRun, which either drives an AccInterface run
    /// through gbTransfer or calls FMSTransfer or FMSAccountBalancesTransfer directly. Afterwards
    /// Main prints the errors gathered in ClientInfo.oErrors and writes every file group newer than
    /// the noted ID. The same ClientInfo carries the connection, errors and session cache through
    /// every step. The group ID must therefore be read before the run, so that only groups this run
    /// created are written.
    /// </summary>
    public static class HostRun
    {
        /// <summary>
        /// Printed when fewer than two arguments are given. It is also the message of the
        /// ArgumentException thrown for an unknown command.
        /// </summary>
        private const string msUsage =
            "Aufruf: DtvExample DATENBANK types | bookings VON BIS | customers IDS | suppliers IDS | accounts IDS\n" +
            "        | sessions IDS | reset-sessions IDS | balances KONTOIDS GEGENKONTOID VONPERIODE BISPERIODE [total]";

        public static int Main(string[] sArgs)
        {
            // Exit codes: 2 for a usage error, 1 for a failed transfer, 0 for success.
            if (sArgs.Length < 2)
            {
                Console.Error.WriteLine(msUsage);
                return 2;
            }
            string sDatabase = Path.GetFullPath(sArgs[0]);
            ClientInfo oClientInfo = goCreateClientInfo(sDatabase);
            // Read before the run so gcolWriteFiles skips older groups. On an empty table MAX
            // gives NULL, and glGetDBValue then returns its default of 0.
            int lLastGroup = DataMethods.glGetDBValue(oClientInfo, "MAX(FileGroupID)", "tdTransferAccountingFileGroups", "");

            // The range drops the database path, so in gbRun index 0 is the command and its
            // arguments follow.
            bool bOk = gbRun(oClientInfo, sArgs[1..], Console.Out);

            // Errors are printed whether or not the run succeeded, since the plug-in reports its
            // problems here.
            foreach (ErrorItem oError in oClientInfo.oErrors)
                Console.WriteLine(oError.lType + ": " + oError.sText);
            // Files are written even after a failed run, so groups stored before the failure still
            // come out.
            foreach (string sFile in gcolWriteFiles(oClientInfo, lLastGroup, Path.GetDirectoryName(sDatabase)))
                Console.WriteLine("Datei: " + sFile);
            Console.WriteLine(bOk ? "Übergabe erfolgreich" : "Übergabe fehlgeschlagen");
            return bOk ? 0 : 1;
        }

        /// <summary>
        /// Division 1, the machine's user, language D, today as booking date and the database's
        /// folder as document path.
        /// </summary>
        public static ClientInfo goCreateClientInfo(string sDatabase)
        {
            // The constructor opens the database connection at once.
            ClientInfo oClientInfo = new ClientInfo(sDatabase);
            oClientInfo.oClientProperties.lDivisionNr = 1;
            oClientInfo.oClientProperties.sCurrentUser = Environment.UserName;
            oClientInfo.oClientProperties.sCurrentLanguage = "D";
            oClientInfo.oClientProperties.dtBookingDate = DateTime.Today;
            oClientInfo.sDocPath = Path.GetDirectoryName(sDatabase);
            return oClientInfo;
        }

        /// <summary>
        /// Runs one command as the host would; true when every step succeeded.
        /// </summary>
        public static bool gbRun(ClientInfo oClientInfo, string[] sArgs, TextWriter oOut)
        {
            AccInterface oInterface = new AccInterface();
            // A missing argument for a command raises IndexOutOfRangeException, and a non-numeric
            // one gives a FormatException from int.Parse.
            switch (sArgs[0])
            {
                case "types":
                    string sTypes = "";
                    bool bTypes = oInterface.gbCheckTransferTypes(oClientInfo, ref sTypes);
                    oOut.WriteLine("Übergabearten: " + sTypes);
                    return bTypes;
                case "bookings":
                    // A null item delegate makes gbTransfer work off the queue table over a date
                    // range instead of a list of IDs.
                    return gbTransfer(oClientInfo, oInterface, 1, sArgs, null);
                case "customers":
                    return gbTransfer(oClientInfo, oInterface, 3, sArgs, oInterface.gbTransferCustomer);
                case "suppliers":
                    return gbTransfer(oClientInfo, oInterface, 4, sArgs, oInterface.gbTransferSupplier);
                case "accounts":
                    return gbTransfer(oClientInfo, oInterface, 12, sArgs, oInterface.gbTransferAccount);
                case "sessions":
                    // These two commands bypass the AccInterface run and get the ID list as the
                    // raw string.
                    return FMSTransfer.gbTransferSessions(oClientInfo, sArgs[1]);
                case "reset-sessions":
                    return FMSTransfer.gbResetSessions(oClientInfo, sArgs[1]);
                case "balances":
                    // For example, "balances 10;11 1200 1 12 total" passes Items "10;11",
                    // ContraAccount 1200 and periods 1 to 12, with TransferTotalBalance true.
                    // Without a sixth argument it is false.
                    DynamicObject oProperties = new DynamicObject();
                    oProperties.set_Prop("Items", sArgs[1]);
                    oProperties.set_Prop("ContraAccount", int.Parse(sArgs[2]));
                    oProperties.set_Prop("PeriodFrom", int.Parse(sArgs[3]));
                    oProperties.set_Prop("PeriodTo", int.Parse(sArgs[4]));
                    oProperties.set_Prop("TransferTotalBalance", sArgs.Length > 5 && sArgs[5] == "total");
                    // Only a return value of -1 counts as success; every other value means
                    // failure.
                    return FMSAccountBalancesTransfer.glTransferBalances(oClientInfo, oProperties) == -1;
                default:
                    throw new ArgumentException(msUsage);
            }
        }

        /// <summary>
        /// Matches gbTransferCustomer, gbTransferSupplier and gbTransferAccount, so one loop serves
        /// all three.
        /// </summary>
        private delegate bool TransferItem(ClientInfo oClientInfo, object oTransfer, int lID, ref string sExternalID);

        /// <summary>
        /// One run: init, start, the items (the queued rows of tdTransferAccounting for bookings,
        /// else the given IDs), close.
        /// </summary>
        private static bool gbTransfer(ClientInfo oClientInfo, AccInterface oInterface, int lTransferType, string[] sArgs, TransferItem oItem)
        {
            // The division comes from ClientInfo, which goCreateClientInfo sets to 1.
            object oTransfer = oInterface.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
            DynamicObject oProperties = new DynamicObject();
            oProperties.set_Prop("TransferType", lTransferType);
            oProperties.set_Prop("BatchID", 0);
            if (oItem == null)
            {
                // The dates must be exactly yyyy-MM-dd, or ParseExact throws a FormatException.
                oProperties.set_Prop("DateFrom", DateTime.ParseExact(sArgs[1], "yyyy-MM-dd", CultureInfo.InvariantCulture));
                oProperties.set_Prop("DateTo", DateTime.ParseExact(sArgs[2], "yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            // If the start fails, the method returns before gCloseTransfer is ever called.
            if (!oInterface.gbStartTransfer(oClientInfo, oTransfer, oProperties, true))
                return false;

            bool bOk = true;
            // One variable is shared by all items and never reset, so each call receives the
            // previous item's external ID by ref.
            string sExternalID = "";
            if (oItem == null)
            {
                // The queue is every row whose ExternalID is NULL or empty, in TransferID order.
                // The loop stops at the first failed row.
                Recordset rsQueue = DataMethods.grsGetDBRecordset(oClientInfo, "TransferID", "tdTransferAccounting", "IFNULL(ExternalID,'')=''", "", "TransferID");
                for (; !rsQueue.EOF && bOk; rsQueue.MoveNext())
                {
                    bOk = oInterface.gbProcessTransfer(oClientInfo, oTransfer, rsQueue["TransferID"].lValue, ref sExternalID);
                    if (bOk)
                    {
                        // Storing the returned ExternalID takes the row out of the queue, so a
                        // later run does not process it again.
                        QueryParams oParams = new QueryParams("TransferID", rsQueue["TransferID"].lValue);
                        oParams.AddParamString("ExternalID", sExternalID);
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdTransferAccounting", "ExternalID=@ExternalID", "TransferID=@TransferID", oParams);
                    }
                }
            }
            else
            {
                // "5;7" gives 5, then 7. After the first failure, the && skips both the parse and
                // the call for every remaining ID.
                foreach (string sID in StringFunctions.Split(sArgs[1], ";"))
                    bOk = bOk && oItem(oClientInfo, oTransfer, int.Parse(sID), ref sExternalID);
            }
            // On failure gCloseTransfer is not called.
            if (!bOk)
                return false;
            oInterface.gCloseTransfer(oClientInfo, oTransfer);
            // Even when every item passed, the run fails if the plug-in left a non-zero
            // AccTrans/Datev/Err value in the session cache. A missing value counts as 0.
            return oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == 0;
        }

        /// <summary>
        /// Writes the files of every file group stored after lLastGroup into a folder named by the
        /// group's short name, byte for byte; returns their paths.
        /// </summary>
        public static List<string> gcolWriteFiles(ClientInfo oClientInfo, int lLastGroup, string sFolder)
        {
            List<string> colFiles = new List<string>();
            // All files of all groups are read in FileID order, and the groups are filtered below.
            Recordset rsFiles = DataMethods.grsGetDBRecordset(oClientInfo, "g.FileGroupID,g.FileGroupShortDesc,f.FileName,f.FileContent",
                "tdTransferAccountingFiles f INNER JOIN tdTransferAccountingFileGroups g ON f.FileGroupID=g.FileGroupID", "", "", "f.FileID");
            for (; !rsFiles.EOF; rsFiles.MoveNext())
            {
                if (rsFiles["FileGroupID"].lValue <= lLastGroup)
                    continue;
                // The folder is named by the group's short description. Files with the same name
                // in the same folder overwrite each other, and the later FileID wins.
                string sGroupFolder = Path.Combine(sFolder, rsFiles["FileGroupShortDesc"].sValue);
                Directory.CreateDirectory(sGroupFolder);
                string sFile = Path.Combine(sGroupFolder, rsFiles["FileName"].sValue);
                // Latin-1 turns each character up to U+00FF into the byte of the same value. This
                // gives back the single-byte content held in the text column.
                File.WriteAllBytes(sFile, Encoding.Latin1.GetBytes(rsFiles["FileContent"].sValue));
                colFiles.Add(sFile);
            }
            return colFiles;
        }
    }
}
