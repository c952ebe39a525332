/*
 * Collects DATEV export records in memory and writes them to a destination folder, either as paged
 * data files with a management file or as ASCII files through separate format classes. A caller
 * opens a session with Open and then builds records with CreateTempSet, SetField and WriteTempSet.
 * Each record is a DynamicObject that moCreateTempSet adds to the management, booking or
 * master-data collection as soon as it is created, so later SetField calls change the stored
 * object in place. Close turns the booking and master-data collections into numbered ED files and
 * then writes EV01, which holds a 128-character header followed by one 128-character management
 * record per ED file. The header and version sets in the management collection feed every file, so
 * they must be created and filled before Close or the ASCII methods run. The int-returning public
 * methods return 0 on success and 1 or 2 on failure, and they report details through
 * moClientInfo.oErrors.
 */
using System;
using System.Text;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using dorrador.BusinessTasks.OpenItems;
using System.Linq;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
	/// <summary>
	/// One instance serves one session. The format name stored by Open decides which set kinds
	/// moCreateTempSet accepts, and records build up in the three collections until Close or the
	/// ASCII methods write them.
	/// </summary>
	public class DatevInterface
	{
		private ClientInfo moClientInfo;
		private int mlMode;
		private bool mbDatevAsciiFormat;
		private int mlIDNumber;
		private string msDestFolderName;
		/// <summary>
		/// Stays empty until Open succeeds. Open refuses to start while it holds a value, and
		/// moCreateTempSet uses it to choose between the two supported formats.
		/// </summary>
		private string msFormatName = "";

		/// <summary>
		/// The record currently being filled. Except for Mandantenende sets, it is already held in
		/// one of the collections, so clearing this reference does not discard the record.
		/// </summary>
		private DynamicObject moActiveTempSet = null;
		/// <summary>
		/// The five-digit number used in ED file names and management records. It starts at 1, and
		/// Close raises it to 2 when both a booking file and a master-data file are written;
		/// mClearWorkingFolder and msGetManageFileHeader rely on its final value.
		/// </summary>
		private int mlFileCounter = 1;
		/// <summary>
		/// The kind passed to the last successful CreateTempSet. SetField and ResetTempSet use it
		/// to start a new record of the same kind after WriteTempSet has cleared the active one.
		/// </summary>
		private string msLastTempSetType = "";

		/// <summary>
		/// Header and version sets in creation order; moGetDynManagData returns the first one of a
		/// requested kind.
		/// </summary>
		private Collection mcolManageFileTempSets = new Collection();
		/// <summary>
		/// Booking sets for both the ED booking file and the ASCII booking file; the writers skip
		/// empty ones.
		/// </summary>
		private Collection mcolBookingFileTempSets = new Collection();
		/// <summary>
		/// Kennziffer/Wert sets for the master-data files, kept in the order they were created.
		/// </summary>
		private Collection mcolBaseDataFileTempSets = new Collection();


		public DatevInterface(ClientInfo oClientInfo)
		{
			moClientInfo = oClientInfo;
		}


		/// <summary>
		/// Only drops the reference. The record stays in its collection, and if it is still empty
		/// the writers skip it later.
		/// </summary>
		public bool FreeTempSet() 
		{
			moActiveTempSet = null;
			return true;
		}

		/// <summary>
		/// Returns 1 when a record with content is still active or moCreateTempSet rejects the
		/// kind, and 0 otherwise. An active record that is still empty is simply replaced. It
		/// remains in its collection but is skipped at write time, because mbEmptyTempSet reports
		/// it as empty.
		/// </summary>
		public int CreateTempSet(string sSetKind)
		{
			if (moActiveTempSet != null && !mbEmptyTempSet(moActiveTempSet)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Es ist noch ein Datensatz aktiv"), "", wfEnumErrorTypes.Error);
				return 1;
			} else {
				moActiveTempSet = moCreateTempSet(sSetKind);
				if (moActiveTempSet == null) {
					return 1;
				} else {
					// Only a successful creation updates the remembered kind, so a rejected kind
					// does not affect later SetField calls.
					msLastTempSetType = sSetKind;
					return 0;
				}
			}

		}


		/// <summary>
		/// Validates the active record with CheckTempSet and clears the reference only on success,
		/// so a failed record stays active for correction. The record itself was already stored in
		/// its collection when it was created. lError receives CheckTempSet's flag.
		/// </summary>
		public int WriteTempSet(ref int lError)
		{
			if (moActiveTempSet == null) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Kein aktiver Datensatz"), "", wfEnumErrorTypes.Error);
				return 1;
			} else {
				int lResult = CheckTempSet(ref lError);
				if (lResult != 0) {
					return lResult;
				} else {
					moActiveTempSet = null;
					return 0;
				}
			}
		}

			/// <summary>
			/// Must run after Open and after all records are written. Builds the booking ED file
			/// first, then the master-data ED file, and writes EV01 last. EV01 holds the management
			/// header followed by the management record returned by each file builder, in that same
			/// order. If either builder fails, every ED file and EV01 are deleted from the folder
			/// and 1 is returned.
			/// </summary>
			public int Close()
		{
			string sBookingFileSet = string.Empty;
			FastString ofsBookingSets = new FastString();
			if (mcolBookingFileTempSets.Count() > 0) {
				//fallback für Verträglichkeit bei Änderungen
				DynamicObject oEventArgs = new DynamicObject();
				oEventArgs.set_Prop("BookingFileSets",mcolBookingFileTempSets);
				// Handlers receive the booking collection itself, so they can change or add sets
				// before the booking file is built.
				SysEvents.gbRaiseBeforeEventObject(moClientInfo, "TransferAccountingDatev", "ChangeBookingFileSets", "", oEventArgs);
				if (!mbCreateBookingFile(ref sBookingFileSet)) {
					mClearWorkingFolder();
					return 1;
				}
				ofsBookingSets.bAppend(sBookingFileSet);
			}

			// After a booking file the master-data file takes the next ED number, so that both
			// files are kept.
			if (mcolBaseDataFileTempSets.Count() > 0) {
				sBookingFileSet = string.Empty;
				// Example: with both kinds present, the booking file is ED00001 and the
				// master-data file ED00002; with only master data, the master-data file stays
				// ED00001.
				if (mcolBookingFileTempSets.Count() > 0) mlFileCounter++;
				if (!mbCreateBaseDataFile(ref sBookingFileSet)) {
					mClearWorkingFolder();
					return 1;
				}
				ofsBookingSets.bAppend(sBookingFileSet);
			}

			

			// The header records mlFileCounter as the last file number, so it is built only after
			// both file builders have run. An empty result means no header set was found; Close
			// then returns 1 without removing the ED files.
			sBookingFileSet = msGetManageFileHeader();
			if (string.IsNullOrEmpty(sBookingFileSet)) {
				return 1;
			}
			// The header is written first, then the management records in file order.
			string sFileName = msDestFolderName + "EV01";
			FileWriter oFile = FileSystem.CreateTextFileANSI(sFileName,true);
			oFile.Write(sBookingFileSet);
			oFile.Write(ofsBookingSets.sString);
			oFile.Close();
			return 0;
		}

		/// <summary>
		/// Returns 1 when a session is already open, 2 when no file can be created in the
		/// destination folder, and 0 otherwise. The folder is probed by creating and deleting
		/// Test.txt. Format, mode, ID number and folder are stored only after this probe succeeds.
		/// </summary>
		public int Open(string sFormatname, string sFileName, string sDestFolderName, int lMode, int lIDNumber)
		{
			if (!string.IsNullOrEmpty(msFormatName)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Fehler beim Öffnen der Datev-Schnittstelle: Es ist noch eine Sitzung aktiv"), "", wfEnumErrorTypes.Error);
				return 1;
			} else {
				FileWriter oFile = null;
				// All file names are later built by plain concatenation, so the folder must end
				// with a backslash; for example "out" becomes "out\" and the booking file becomes
				// "out\ED00001".
				if (!(StringFunctions.Right(sDestFolderName,1) == "\\")) {
					sDestFolderName += "\\";
				}
				string sTestFileName = sDestFolderName + "Test.txt";
				oFile = FileSystem.CreateTextFileANSI(sTestFileName,true);
				if (oFile == null) {
					moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Zugriff auf Zielordner verweigert."), "", wfEnumErrorTypes.Error);
					return 2;
				} else {
					oFile.Close();
					FileSystem.DeleteFile(sTestFileName,true);
					msFormatName = sFormatname;
					mlMode = lMode;
					mlIDNumber = lIDNumber;
					msDestFolderName = sDestFolderName;
					return 0;
				}
			}

		}

		/// <summary>
		/// Sets one field on the active record, first creating a record of the last used kind if
		/// none is active. Returns 1 only if that creation fails. Field names outside the kind's
		/// template are accepted as optional fields, which CheckTempSet later drops when they are
		/// empty. lError is not changed.
		/// </summary>
		public int SetField(string sFieldName, string sValue, ref int lError)
		{
			if (moActiveTempSet == null) {
				// A record started here is added to its collection just as in CreateTempSet. An
				// empty msLastTempSetType is rejected as an unknown kind and leads to a return of
				// 1.
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
				if (moActiveTempSet == null) {
					return 1;
				}
			}
			moActiveTempSet.set_Prop(sFieldName , sValue);
			return 0;
		}

		/// <summary>
		/// Same as the string overload but stores a DateTime. The file builders read fields back
		/// with get_sProp or get_cProp.
		/// </summary>
		public int SetField(string sFieldName, DateTime dtValue, ref int lError) 
		{
			if (moActiveTempSet == null) {
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
				if (moActiveTempSet == null) {
					return 1;
				}
			}
			moActiveTempSet.set_Prop(sFieldName , dtValue );
			return 0;
		}
	
		/// <summary>
		/// Same as the string overload but stores a decimal. For Umsatz, the booking file reads it
		/// back both as text and as a decimal.
		/// </summary>
		public int SetField(string sFieldName, decimal cValue, ref int lError)
		{
			if (moActiveTempSet == null) {
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
				if (moActiveTempSet == null) {
					return 1;
				}
			}
			moActiveTempSet.set_Prop(sFieldName , cValue);
			return 0;
		}

		/// <summary>
		/// Same as the string overload but stores an int.
		/// </summary>
		public int SetField(string sFieldName, int lValue, ref int lError)   
		{
			if (moActiveTempSet == null) {
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
				if (moActiveTempSet == null) {
					return 1;
				}
			}
			moActiveTempSet.set_Prop(sFieldName , lValue);
			return 0;
		}

		/// <summary>
		/// Same as the string overload but stores a nested DynamicObject as the field value.
		/// </summary>
		public int SetField(string sFieldName, DynamicObject o, ref int lError)  
		{
			if (moActiveTempSet == null) {
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
				if (moActiveTempSet == null) {
					return 1;
				}
			}
			moActiveTempSet.set_Prop(sFieldName , o);
			return 0;
		}

		/// <summary>
		/// Clears the active record for reuse. Fields that belong to the kind's template are set to
		/// an empty string, and all other fields except SetKind are removed. If no record is
		/// active, one of the last used kind is created first. Always returns 0.
		/// </summary>
		public int ResetTempSet()
		{
			int lCounter;
			int lCounter2;
			bool bExists = false;
			DynamicObject oNewTempSet;
			string sRemovedFieldNames = "";
			if (moActiveTempSet == null) {
				moActiveTempSet = moCreateTempSet(msLastTempSetType);
			}
			// The template is built with bEmpty set, so it is not added to any collection; it only
			// serves as the list of field names the kind defines.
			oNewTempSet = moCreateTempSet(moActiveTempSet.get_sProp("SetKind" , ""), true);

			for (lCounter = 0; lCounter <= moActiveTempSet.lPropertyCount - 1; lCounter++) {
				if (moActiveTempSet.get_oProperty(lCounter).sName != "SetKind") {
					bExists = false;

					for (lCounter2 = 0; lCounter2 <= oNewTempSet.lPropertyCount - 1; lCounter2++) {
						if (moActiveTempSet.get_oProperty(lCounter).sName == oNewTempSet.get_oProperty(lCounter2).sName) {
							bExists = true;
							break;
						}
					}
					if (bExists) {
						moActiveTempSet.get_oProperty(lCounter).vntValue = "";
					} else {
						// Names are gathered during the loop and removed after it, because
						// removing properties while indexing them would shift the later indexes.
						if (string.IsNullOrEmpty(sRemovedFieldNames)){
							sRemovedFieldNames = moActiveTempSet.get_oProperty(lCounter).sName;
						} else {
							sRemovedFieldNames += ";" + moActiveTempSet.get_oProperty(lCounter).sName;
						}
					}
				}
			}
			foreach (var sName in StringFunctions.Split(sRemovedFieldNames, ";"))
				moActiveTempSet.gbRemoveProperty(sName);
			return 0;
		}

		/// <summary>
		/// Requires an active record, because moActiveTempSet is used without a null check. First
		/// removes optional fields (those not in the kind's template) that are empty. Then it
		/// reports every remaining field with an empty value and sets lError to 1. Example: a
		/// booking record with Umsatz "100,00", Gegenkonto "" and an optional Belegfeld1 "" loses
		/// Belegfeld1 and fails with one error, for Gegenkonto.
		/// </summary>
		public int CheckTempSet(ref int lError)
		{
			int lCounter;
			DynamicObject oNewTempSet;
			int lCounter2;
			bool bExists;
			string sRemovedFieldNames = "";
			lError = 0;
			oNewTempSet = moCreateTempSet(moActiveTempSet.get_sProp("SetKind" , ""), true);

			for (lCounter = 0; lCounter <= moActiveTempSet.lPropertyCount - 1; lCounter++) {
				// Only empty fields can be removed, so a filled optional field such as Belegfeld1
				// is kept.
				if (moActiveTempSet.get_oProperty(lCounter).sName != "SetKind" && string.IsNullOrEmpty(gsCStr(moActiveTempSet.get_oProperty(lCounter).vntValue))) {
					bExists = false;

					for (lCounter2 = 0; lCounter2 <= oNewTempSet.lPropertyCount - 1; lCounter2++) {
						if (moActiveTempSet.get_oProperty(lCounter).sName == oNewTempSet.get_oProperty(lCounter2).sName) {
							bExists = true;
							break;
						}
					}
					if (!bExists) {
						if (string.IsNullOrEmpty(sRemovedFieldNames)) {
							sRemovedFieldNames = moActiveTempSet.get_oProperty(lCounter).sName;
						} else {
							sRemovedFieldNames += ";" + moActiveTempSet.get_oProperty(lCounter).sName;
						}
					}
				}
			}
			// Skips the removal when no optional field was empty.
			if (!string.IsNullOrEmpty(sRemovedFieldNames)) {
				foreach (var sName in StringFunctions.Split(sRemovedFieldNames, ";"))
					moActiveTempSet.gbRemoveProperty(sName);
			}

			// All template fields are still present here, so every mandatory field left empty is
			// reported with its own message.
			for (lCounter = 0; lCounter <= moActiveTempSet.lPropertyCount - 1; lCounter++) {
				if (string.IsNullOrEmpty(gsCStr(moActiveTempSet.get_oProperty(lCounter).vntValue))) {
					moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Feld") + " " + moActiveTempSet.get_oProperty(lCounter).sName + " " + Dictionary.gsTranslate(moClientInfo, "darf nicht leer sein"), "", wfEnumErrorTypes.Error);
					lError = 1;
				}
			}
			if (Convert.ToBoolean(lError)) {
				return 1;
			} else return 0;
		}



		/// <summary>
		/// Builds a record of a kind that the open format allows and adds it to the matching
		/// collection unless bEmpty is set. For an unknown kind or format, it logs an error and
		/// returns null. Every record carries SetKind plus its template fields with empty values,
		/// and CheckTempSet treats those fields as mandatory.
		/// </summary>
		private DynamicObject moCreateTempSet(string sSetKind, bool bEmpty = false)
		{
			DynamicObject oTarget = null;
			// This format accepts five kinds, including booking sets; the Datev-OPOS-ST-KNE branch
			// accepts four and has no booking kind.
			if (msFormatName == "Datev-FBOP-BW-KNE") {
				switch (sSetKind) {
					case "Datev-FBOP-Vollvorlauf-KNE":
					case "Datev-FBOP-Versionssatz":
					case "Datev-FBOP-Buchungssatz-KNE":
					case "Datev-Mandantenende":
					case "Datev-Stammsatz-KNE":
					break;
					default:
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "unbekannte Satzart") + " " + sSetKind + " " + Dictionary.gsTranslate(moClientInfo, "für Format") + " " + msFormatName, "", wfEnumErrorTypes.Error);
						return null;
				}
				oTarget = new DynamicObject();
				oTarget.set_Prop("SetKind" , sSetKind);
				switch (sSetKind) {
					// Mandantenende is prefilled with "z" and never added to a collection, so it
					// reaches no output file, and mbEmptyTempSet never treats it as empty.
					case "Datev-Mandantenende":
						oTarget.set_Prop("Mandantenende" , "z");
					break;
					case "Datev-FBOP-Vollvorlauf-KNE":
						oTarget.set_Prop("Datentraegernummer" , "");
						oTarget.set_Prop("DFV-Kennzeichen" , "");
						oTarget.set_Prop("Berater" , "");
						oTarget.set_Prop("Mandant" , "");
						oTarget.set_Prop("Abrechnungsnummer" , "");
						oTarget.set_Prop("Datum-von" , "");
						oTarget.set_Prop("Datum-bis" , "");
						oTarget.set_Prop("PN-Seite" , "");
						// Records are added when they are created, not in WriteTempSet, so a
						// record is stored even if it never passes CheckTempSet.
						if (!(bEmpty)) {
							mcolManageFileTempSets.Add (oTarget, "", -1, -1);
						}
					break;
					case "Datev-FBOP-Versionssatz":
						oTarget.set_Prop("Versionskennzeichen" , "");
						if (!(bEmpty)) {
							mcolManageFileTempSets.Add (oTarget, "", -1, -1);
						}
					break;
					case "Datev-FBOP-Buchungssatz-KNE":
						oTarget.set_Prop("Umsatz" , "");
						oTarget.set_Prop("Gegenkonto" , "");
						oTarget.set_Prop("Datum" , "");
						oTarget.set_Prop("Konto" , "");
						oTarget.set_Prop("Waehrungskennung" , "");
						if (!(bEmpty)) {
							mcolBookingFileTempSets.Add (oTarget, "", -1, -1);
						}
					break;
					case "Datev-Stammsatz-KNE":
						oTarget.set_Prop("Kennziffer" , "");
						oTarget.set_Prop("Wert" , "");
						if (!(bEmpty)) {
							mcolBaseDataFileTempSets.Add (oTarget, "", -1, -1);
						}
					break;
				}
				return oTarget;
			} else if (msFormatName == "Datev-OPOS-ST-KNE") {
				switch (sSetKind) {
					case "Datev-OPOS-Kurzvorlauf-KNE":
					case "Datev-OPOS-Versionssatz":
					case "Datev-Stammsatz-KNE":
					case "Datev-Mandantenende":
					break;
					default:
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "unbekannte Satzart") + " " + sSetKind + " " + Dictionary.gsTranslate(moClientInfo, "für Format") + " " + msFormatName + " ", "", wfEnumErrorTypes.Error);
						return null;
				}
				oTarget = new DynamicObject();
				oTarget.set_Prop("SetKind" , sSetKind);
				switch (sSetKind) {
					case "Datev-Mandantenende":
						oTarget.set_Prop("Mandantenende" , "z");
					break;
					case "Datev-OPOS-Kurzvorlauf-KNE":
						oTarget.set_Prop("Datentraegernummer" , "");
						oTarget.set_Prop("DFV-Kennzeichen" , "");
						oTarget.set_Prop("Berater" , "");
						oTarget.set_Prop("Mandant" , "");
						oTarget.set_Prop("Abrechnungsnummer" , "");
						if (!(bEmpty)) {
							mcolManageFileTempSets.Add(oTarget, "", -1, -1);
						}
					break;
					case "Datev-OPOS-Versionssatz":
						oTarget.set_Prop("Versionskennzeichen" , "");
						if (!(bEmpty)) {
							mcolManageFileTempSets.Add(oTarget, "", -1, -1);
						}
					break;
					case "Datev-Stammsatz-KNE":
						oTarget.set_Prop("Kennziffer" , "");
						oTarget.set_Prop("Wert" , "");
						if (!(bEmpty)) {
							mcolBaseDataFileTempSets.Add(oTarget, "", -1, -1);
						}
					break;
				}
				return oTarget;
			} else {
				// This branch is also reached before Open has run, because msFormatName is then
				// empty.
				moClientInfo.oErrors.bAdd(StringFunctions.Replace(Dictionary.gsTranslate(moClientInfo, "Das Format '$1' wird nicht unterstützt."), "$1", msFormatName, true));
				return null;
			}
		}

		/// <summary>
		/// Writes the ASCII booking file. DatevEntryBatchFormat receives the transfer and the first
		/// Datev-FBOP-Vollvorlauf-KNE set, and it supplies the file name, two header lines and one
		/// line per non-empty booking set. On an exception, the error text is logged, the partial
		/// file is deleted and 1 is returned; otherwise it returns 0.
		/// </summary>
		public int glCreateBookingAsciiFile(clsTransfer oTransfer)
		{
			DynamicObject oHeaderTempSet = moGetDynManagData("Datev-FBOP-Vollvorlauf-KNE");
			DatevEntryBatchFormat oAsciiFormat = new DatevEntryBatchFormat(oTransfer, oHeaderTempSet);

			string sFileName = msDestFolderName + oAsciiFormat.GetFileName(moClientInfo);
			FileWriter oFile = null;
			try {
				oFile = FileSystem.CreateTextFileANSI(sFileName,true);
				oFile.WriteLine(oAsciiFormat.Header);
				oFile.WriteLine(oAsciiFormat.Headline);

				foreach(var dynItem in mcolBookingFileTempSets){
					if (mbEmptyTempSet((DynamicObject)dynItem)) continue;
					oFile.WriteLine(oAsciiFormat.sRowline((DynamicObject)dynItem));
				}
			}catch(Exception oException){
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, oException.ToString()), "", wfEnumErrorTypes.Error);
				if(oFile != null){
					oFile.Close();
					FileSystem.DeleteFile(sFileName,true);
				}
				return 1;
			}
			oFile.Close();
			return 0;
		}


		/// <summary>
		/// Writes ED followed by the counter, containing the 80-character header, the 13-character
		/// version block and the booking blocks, packed into 256-character pages padded with NUL
		/// characters. It returns the 128-character management record for this file through
		/// sManageDataSet. Returns false and logs an error when the header, version or a block
		/// cannot be built. The header and version are built before the file is created, so those
		/// two failures leave no file.
		/// </summary>
		private bool mbCreateBookingFile(ref string sManageDataSet)
		{
			FileWriter ofsFileWriter;
			string sTempFilename;
			string sBlockString;
			int lHugeCounter;
			int lLittleCounter;
			int lPageCounter = 0;
			FastString ofsManageFileString = new FastString();
			decimal cBookingSum = default(decimal);
			// The management record starts with "V" and the five-digit file number, for example
			// "V00001"; msGetBookingFileHeader then appends its fields.
			ofsManageFileString.bAppend("V");
			ofsManageFileString.bAppend(StringFunctions.Format(mlFileCounter, "00000"));
			string sFirstFileLine = msGetBookingFileHeader(ofsManageFileString);
			if (string.IsNullOrEmpty(sFirstFileLine)) {
				return false;
			}
			string sFileVersion = msGetBookingFileVersion();
			if (string.IsNullOrEmpty(sFileVersion)) {
				return false;
			}
			sTempFilename = msDestFolderName + "ED" + StringFunctions.Format(mlFileCounter, "00000");
			ofsFileWriter = FileSystem.CreateTextFileANSI(sTempFilename,true);
			ofsFileWriter.Write(sFirstFileLine);
			ofsFileWriter.Write(sFileVersion);
			// Position within the current 256-character page: the header and version already take
			// 80 + 13 = 93 characters.
			lLittleCounter = 93;
			foreach (var oBookingTempSetItem in mcolBookingFileTempSets) {
				var oBookingTempSet = (DynamicObject)oBookingTempSetItem;
				// Skips unused records left behind by CreateTempSet or FreeTempSet.
				if (mbEmptyTempSet(oBookingTempSet)) continue;
				sBlockString = msGetBookingFileBookingBlock(oBookingTempSet);
				if (string.IsNullOrEmpty(sBlockString)) {
					ofsFileWriter.Close();
					FileSystem.DeleteFile(sTempFilename,true);
					return false;
				}
				// A block that would end past position 250 starts a new page, and the rest of the
				// current page, up to index 255, is filled with NUL characters. Example: at
				// position 240, a 20-character block gives 260 > 250. So 16 NULs (positions 240 to
				// 255) are written, the page count becomes 1, and the block starts the next page
				// at 0.
				if (lLittleCounter + sBlockString.Length > 250) {
					for (lHugeCounter = lLittleCounter; lHugeCounter <= 255; lHugeCounter++) ofsFileWriter.Write(Chr(BasicFunctions.HexVal("&H00")).ToString());
					lPageCounter += 1;
					lLittleCounter = 0;
				}
				ofsFileWriter.Write(sBlockString);
				lLittleCounter = lLittleCounter + sBlockString.Length;
				// Sum of the signed amounts, read as decimals with 0 as the default, used for the
				// trailer.
				cBookingSum = cBookingSum + oBookingTempSet.get_cProp("Umsatz", 0M);
			}

			// The trailer is "x" for a positive sum or "w" for zero or a negative sum, then the
			// absolute sum with separators removed, then "y" and "z". For example, a sum of
			// -1234.50 that converts to "1234,50" is written as "w123450yz".
			if (cBookingSum > 0m) {
				ofsFileWriter.Write("x");
			} else {
				ofsFileWriter.Write("w");
			}
			lLittleCounter = lLittleCounter + 1;
			sBlockString = gsCStr(DataTypeFunctions.Abs(cBookingSum));
			sBlockString = StringFunctions.Replace(sBlockString, ",", "", true);
			sBlockString = StringFunctions.Replace(sBlockString, ".", "", true);
			ofsFileWriter.Write(sBlockString);
			lLittleCounter += sBlockString.Length;
			ofsFileWriter.Write("y");
			lLittleCounter += 1;
			ofsFileWriter.Write("z");
			lLittleCounter += 1;
			// The last page is padded to 256 characters and counted, so lPageCounter ends as the
			// total number of pages.
			for (lHugeCounter = lLittleCounter; lHugeCounter <= 255; lHugeCounter++) ofsFileWriter.Write(Chr(BasicFunctions.HexVal("&H00")).ToString());
			lPageCounter = lPageCounter + 1;
			// The rest of the management record is the page count, "001", a space and "1", the
			// version, and 4 + 53 spaces. With all fields at their fixed widths, that makes 118
			// characters plus the version, so only a 10-character version gives 128.
			ofsManageFileString.bAppend(StringFunctions.Format(lPageCounter, "00000"));
			ofsManageFileString.bAppend("001");
			ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H31")));
			DynamicObject oVersionSet = moGetDynManagData("Datev-FBOP-Versionssatz");
			if (oVersionSet == null)return false;
			   ofsManageFileString.bAppend(oVersionSet.get_sProp("Versionskennzeichen" , ""));
			for (lHugeCounter = 0; lHugeCounter <= 3; lHugeCounter++) ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			for (lHugeCounter = 0; lHugeCounter <= 52; lHugeCounter++) ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			sManageDataSet = ofsManageFileString.sString;

			ofsFileWriter.Close();
			// sManageDataSet is already assigned when this check fails; Close does not use it in
			// that case.
			if (sManageDataSet.Length % 128 != 0) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Verwaltungsdatensatz für Buchungsdatei fehlerhaft"), "", wfEnumErrorTypes.Error);
				return false;
			} else return true;
		}


		/// <summary>
		/// Returns the first set in mcolManageFileTempSets whose SetKind matches any of the given
		/// kinds. The outer loop runs over the sets, so creation order decides the result, not the
		/// order of the arguments. Logs an error and returns null when nothing matches.
		/// </summary>
		private DynamicObject moGetDynManagData(params  string[] sSetKinds)
		{
			foreach (DynamicObject oTempSetItem in mcolManageFileTempSets) {
				foreach (var sName in sSetKinds) {
					if (oTempSetItem.get_sProp("SetKind" , "") == sName){
						return oTempSetItem;
					}
				}
			}
			moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Verwaltungstempset konnte nicht gefunden werden"), "", wfEnumErrorTypes.Error);
			return null;
		}


		/// <summary>
		/// Builds the 80-character booking-file header from the first Datev-FBOP-Vollvorlauf-KNE
		/// set. It also appends the same fields, in the management record's layout, to
		/// ofsManageDataSet. When a field has the wrong length, it logs an error and returns an
		/// empty string; ofsManageDataSet may then hold a partial record, which the caller
		/// discards.
		/// </summary>
		private string msGetBookingFileHeader(FastString ofsManageDataSet)
		{
			int lHugeCounter;
			DynamicObject oVersionTempSet = moGetDynManagData("Datev-FBOP-Vollvorlauf-KNE");
			if (oVersionTempSet == null)return "";
			   FastString obsFirstFileLine = new FastString();
			// Three fixed leading characters that appear only in the file header, not in the
			// management record.
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H1D")));
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H18")));
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H31")));
			// Datentraegernummer is zero-padded to three characters, for example "7" becomes
			// "007". Longer values keep their last three characters. An empty value leaves the
			// header short, so the final 80-character check fails.
			if (oVersionTempSet.get_sProp("Datentraegernummer", "").Length == 1) {
				obsFirstFileLine.bAppend("00" + oVersionTempSet.get_sProp("Datentraegernummer" , ""));
			} else if (oVersionTempSet.get_sProp("Datentraegernummer", "").Length == 2) {
				obsFirstFileLine.bAppend("0" + oVersionTempSet.get_sProp("Datentraegernummer" , ""));
			} else {
				obsFirstFileLine.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("Datentraegernummer" , ""), 3));
			}
			// Booking files use "11" here and in the management record; master-data files use
			// "13".
			obsFirstFileLine.bAppend("11");
			ofsManageDataSet.bAppend("11");
			if (!(oVersionTempSet.get_sProp("DFV-Kennzeichen" , "").Length == 2)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "DFV-Kennzeichen hat ungültige Länge. Erwartet werden 2 Stellen."), "", wfEnumErrorTypes.Error);
				return "";
			} else {}
				obsFirstFileLine.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("DFV-Kennzeichen" , ""), 2));
				ofsManageDataSet.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("DFV-Kennzeichen" , ""), 2));
				if (oVersionTempSet.get_sProp("Berater" , "").Length > 7) {
					moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Beraternummer hat ungültige Länge. Erwartet werden maximal 7 Stellen."), "", wfEnumErrorTypes.Error);
					return "";
				} else {
					// Left-pads Berater with zeros to seven characters. The loop runs from the
					// current length up to 6, so "12345" gets two zeros and becomes "0012345".
					// Mandant, Abrechnungsnummer and PN-Seite follow the same scheme with widths
					// 5, 6 and 3.
					for (lHugeCounter = oVersionTempSet.get_sProp("Berater", "").Length; lHugeCounter <= 6; lHugeCounter++) {
						obsFirstFileLine.bAppend("0");
						ofsManageDataSet.bAppend("0");
					}
					obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Berater" , ""));
					ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Berater" , ""));
					if (oVersionTempSet.get_sProp("Mandant", "").Length > 5) {
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Beraternummer hat ungültige Länge. Erwartet werden maximal 5 Stellen."), "", wfEnumErrorTypes.Error);
						return "";
					} else {
						for (lHugeCounter = oVersionTempSet.get_sProp("Mandant", "").Length; lHugeCounter <= 4; lHugeCounter++) {
							obsFirstFileLine.bAppend("0");
							ofsManageDataSet.bAppend("0");
						}
						obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Mandant" , ""));
						ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Mandant" , ""));
						if (oVersionTempSet.get_sProp("Abrechnungsnummer", "").Length > 6) {
							moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Abrechnungsnummer hat ungültige Länge. Erwartet werden maximal 6 Stellen."), "", wfEnumErrorTypes.Error);
							return "";
						} else {
							for (lHugeCounter = oVersionTempSet.get_sProp("Abrechnungsnummer", "").Length; lHugeCounter <= 5; lHugeCounter++) {
								obsFirstFileLine.bAppend("0");
								ofsManageDataSet.bAppend("0");
							}
							obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Abrechnungsnummer" , ""));
							ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Abrechnungsnummer" , ""));
							if (!(oVersionTempSet.get_sProp("Datum-von", "").Length == 6)) {
								moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datum-von hat ungültige Länge. Erwartet werden 6 Stellen."), "", wfEnumErrorTypes.Error);
								return "";
							} else {
								obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Datum-von" , ""));
								// Datum-von takes six characters in the header but ten in the
								// management record, where it is prefixed with "0000".
								ofsManageDataSet.bAppend("0000" + oVersionTempSet.get_sProp("Datum-von" , ""));
								if (!(oVersionTempSet.get_sProp("Datum-bis", "").Length == 6)) {
									moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datum-bis hat ungültige Länge. Erwartet werden 6 Stellen."), "", wfEnumErrorTypes.Error);
									return "";
								} else {
									obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Datum-bis" , ""));
									ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Datum-bis" , ""));
									if (oVersionTempSet.get_sProp("PN-Seite", "").Length > 3) {
										moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Primanota-Seite hat ungültige Länge. Erwartet werden maximal 3 Stellen."), "", wfEnumErrorTypes.Error);
										return "";
									} else {
										for (lHugeCounter = oVersionTempSet.get_sProp("PN-Seite", "").Length; lHugeCounter <= 2; lHugeCounter++) {
											obsFirstFileLine.bAppend("0");
											ofsManageDataSet.bAppend("0");
										}
										obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("PN-Seite" , ""));
										ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("PN-Seite" , ""));
										//Passwort
										if (oVersionTempSet.bPropExists("Passwort")) {
											if (!(oVersionTempSet.get_sProp("Passwort" , "").Length == 4)) {
												moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Passwort hat ungültige Länge. Erwartet werden 4 Stellen."), "", wfEnumErrorTypes.Error);
												return "";
											}
											obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Passwort" , ""));
											ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Passwort" , ""));
										} else {
											for (lHugeCounter = 0; lHugeCounter <= 3; lHugeCounter++) {
												obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
												ofsManageDataSet.bAppend(Chr(BasicFunctions.HexVal("&H20")));
											}
										}
										// Fixed text followed by 2 + 16 spaces and "y"; these
										// parts appear only in the header.
										obsFirstFileLine.bAppend("SELF ID: 99999");
										for (lHugeCounter = 0; lHugeCounter <= 1; lHugeCounter++) {
											obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
										}
										for (lHugeCounter = 0; lHugeCounter <= 15; lHugeCounter++) {
											obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
										}
										obsFirstFileLine.bAppend("y");
										// Expected total: 3 + 3 + 2 + 2 + 7 + 5 + 6 + 6 + 6 + 3 +
										// 4 + 14 + 18 + 1 = 80. A field that is too short, such as
										// an empty Datentraegernummer, changes the length, and the
										// header is rejected.
										if (!(obsFirstFileLine.sString.Length == 80)) {
											moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datenblock für Vollvorlauf / Header (Buchungssätze) konnte nicht vollständig bestimmt werden."), "", wfEnumErrorTypes.Error);
											return "";
										} else return obsFirstFileLine.sString;
									}
								}
							}
						}
					}
				}
			}


		/// <summary>
		/// Puts the Versionskennzeichen of the first Datev-FBOP-Versionssatz set between one fixed
		/// character before and one after, then adds "y". Because of the 13-character check, the
		/// version must be exactly 10 characters. An empty or missing version yields an empty
		/// string.
		/// </summary>
		private string msGetBookingFileVersion()
		{
			string sFileVersion = msGetFileVersion("Datev-FBOP-Versionssatz");
			if (string.IsNullOrEmpty(sFileVersion))
				return string.Empty;
			   FastString obsBookingFileVersion = new FastString();
			obsBookingFileVersion.bAppend(Chr(BasicFunctions.HexVal("&HB5")));
			obsBookingFileVersion.bAppend(sFileVersion);
			obsBookingFileVersion.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
			obsBookingFileVersion.bAppend("y");
			if (!(obsBookingFileVersion.sString.Length == 13)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datenblock für Versionssatz (Buchungssätze) konnte nicht vollständig bestimmt werden."), "", wfEnumErrorTypes.Error);
				return string.Empty;
			} else return obsBookingFileVersion.sString;
		}


		/// <summary>
		/// Encodes one booking as a chain of prefixed fields ending in "y". When Umsatz,
		/// BU-Schluessel, Gegenkonto, Datum or Konto is invalid, it logs an error and returns an
		/// empty string, which makes mbCreateBookingFile delete the file. Optional fields are
		/// written only when non-empty, and Kost1, Kost2, Text, EG-ID and Kurs are cut to 8, 8, 30,
		/// 15 and 11 characters.
		/// </summary>
		private string msGetBookingFileBookingBlock(DynamicObject oBookingTempSet)
		{
			string sAmount;
			FastString obsBlockString = new FastString();
			sAmount = oBookingTempSet.get_sProp("Umsatz" , "");
			if (string.IsNullOrEmpty(sAmount)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Umsatz in Buchungszeile ist leer"), "", wfEnumErrorTypes.Error);
				return "";
			} else {
				// The amount is written as digits with a sign in front. Separators are removed,
				// and a negative value's minus sign moves to the front: "-12,50" gives "-1250" and
				// "12,50" gives "+1250". The sign comes from the decimal value, not from the text.
				sAmount = StringFunctions.Replace(sAmount, ",", "", true);
				sAmount = StringFunctions.Replace(sAmount, ".", "", true);
				if (oBookingTempSet.get_cProp("Umsatz" , 0M) < 0) {
					sAmount = StringFunctions.Replace(sAmount, "-", "", true);
					obsBlockString.bAppend("-");
				} else obsBlockString.bAppend("+");
					obsBlockString.bAppend(sAmount);
					// BU-Schluessel is optional; when present, it may have at most two characters
					// and is written whole after "l".
					if (oBookingTempSet.bPropExists("BU-Schluessel")) {
						if (oBookingTempSet.get_sProp("BU-Schluessel", "").Length > 2) {
							moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Ungültiger Buchungsschlüssel") + " " + oBookingTempSet.get_sProp("BU-Schluessel" , ""), "", wfEnumErrorTypes.Error);
							return "";
						}
						obsBlockString.bAppend("l");
						obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("BU-Schluessel" , ""), oBookingTempSet.get_sProp("BU-Schluessel" , "").Length));
					}
					if (string.IsNullOrEmpty(oBookingTempSet.get_sProp("Gegenkonto" , ""))) {
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Gegenkonto darf nicht leer sein"), "", wfEnumErrorTypes.Error);
						return "";
					} else if (oBookingTempSet.get_sProp("Gegenkonto", "").Length > 9) {
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Gegenkonto hat ungültige Länge. Erwartet werden maximal 9 Stellen"), "", wfEnumErrorTypes.Error);
						return "";
					} else {
						obsBlockString.bAppend("a");
						obsBlockString.bAppend(oBookingTempSet.get_sProp("Gegenkonto" , ""));
						// msCorrectOrderField cleans Belegfeld1 and Belegfeld2 to at most 12
						// allowed characters without umlauts; a field is left out when nothing
						// survives the cleaning.
						if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Belegfeld1" , ""))) {
							sAmount = msCorrectOrderField(oBookingTempSet.get_sProp("Belegfeld1", ""),0, false);
							if (!string.IsNullOrEmpty(sAmount)) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HBD")));
								obsBlockString.bAppend(sAmount);
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
						}
						if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Belegfeld2" , ""))) {
							sAmount = msCorrectOrderField(oBookingTempSet.get_sProp("Belegfeld2", ""), 0, false);
							if (!string.IsNullOrEmpty(sAmount)) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HBE")));
								obsBlockString.bAppend(sAmount);
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
						}
						// Datum must be exactly four characters; its content is not checked.
						if (!(oBookingTempSet.get_sProp("Datum", "").Length == 4)) {
							moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Ungültiges Belegdatum."), "", wfEnumErrorTypes.Error);
							return "";
						} else {
							obsBlockString.bAppend("d");
							obsBlockString.bAppend(oBookingTempSet.get_sProp("Datum" , ""));
							// Konto is required but, unlike Gegenkonto, has no length limit here.
							if (string.IsNullOrEmpty(oBookingTempSet.get_sProp("Konto" , ""))) {
								moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Buchungskonto nicht angegeben"), "", wfEnumErrorTypes.Error);
								return "";
							}
							obsBlockString.bAppend("e");
							obsBlockString.bAppend(oBookingTempSet.get_sProp("Konto" , ""));
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Kost1" , ""))) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HBB")));
								obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("Kost1" , ""), 8));
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Kost2" , ""))) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HBC")));
								obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("Kost2" , ""), 8));
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Skonto" , ""))) {
								obsBlockString.bAppend("h");
								// Every minus sign is removed from Skonto, so it is always written
								// unsigned.
								obsBlockString.bAppend(StringFunctions.Replace(oBookingTempSet.get_sProp("Skonto", ""), "-", "", true));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Text" , ""))) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1E")));
								obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("Text", ""), 30));
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("EG-ID" , ""))) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HBA")));
								obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("EG-ID" , ""), 15));
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Waehrungskennung" , ""))) {
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&HB3")));
								obsBlockString.bAppend(oBookingTempSet.get_sProp("Waehrungskennung" , ""));
								obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
							}
							if (!string.IsNullOrEmpty(oBookingTempSet.get_sProp("Kurs" , ""))) {
								obsBlockString.bAppend("n");
								obsBlockString.bAppend(StringFunctions.Left(oBookingTempSet.get_sProp("Kurs" , ""), 11));
							}
							//-------Hook for customization
							DynamicObject oEventArgs = new DynamicObject();
							// The event runs after all standard fields but before the closing "y",
							// so handlers that append to the FastString passed as "fs" place their
							// data inside the block.
							oEventArgs.set_Prop("fs",obsBlockString);
							oEventArgs.set_Prop("BookingTempSet",oBookingTempSet);
							SysEvents.gbRaiseAfterEventObject(moClientInfo, "TransferAccountingDatevInterface", "GetBookingFileBookingBlock", "",oEventArgs);
							
							obsBlockString.bAppend("y");
							return obsBlockString.sString;
						}
					}
				}
			}


		/// <summary>
		/// The management file header is a 128-character record: 3 + 3 + 7 + 8 + 2 + 5 + 5 + 95
		/// characters: the first file number 1 and the last file number.
		/// </summary>
		private string msGetManageFileHeader()
		{
			// Uses the first header set of either format. A Datentraegernummer shorter than four
			// characters is read as an integer and formatted to three digits, so "7" becomes
			// "007"; longer values keep their last three characters.
			DynamicObject oVersionTempSet = moGetDynManagData("Datev-FBOP-Vollvorlauf-KNE" , "Datev-OPOS-Kurzvorlauf-KNE");
			if (oVersionTempSet == null)return string.Empty;
			   FastString ofsManageFileString = new FastString();
			int lHugeCounter;
			if (oVersionTempSet.get_sProp("Datentraegernummer", "").Length < 4) {
				ofsManageFileString.bAppend(StringFunctions.Format(oVersionTempSet.get_lProp("Datentraegernummer" , 0), "000"));
			} else {
				ofsManageFileString.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("Datentraegernummer" , ""), 3));
			}
			for (lHugeCounter = 0; lHugeCounter <= 2; lHugeCounter++) {
				ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			}
			// Two fixed texts of 7 and 8 characters, followed by two spaces.
			ofsManageFileString.bAppend("0028167");
			ofsManageFileString.bAppend("Datev eG");
			for (lHugeCounter = 0; lHugeCounter <= 1; lHugeCounter++) {
				ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			}
			// The first file number is always 1 and the last is mlFileCounter, so when both ED
			// files are written, this gives "00001" and "00002".
			ofsManageFileString.bAppend(StringFunctions.Format(1, "00000"));
			ofsManageFileString.bAppend(StringFunctions.Format(mlFileCounter, "00000"));
			// 95 spaces fill the record to 128 characters.
			for (lHugeCounter = 0; lHugeCounter <= 94; lHugeCounter++) {
				ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			}
			return ofsManageFileString.sString;
		}


		/// <summary>
		/// Writes the ASCII master-data file, using the first Datev-OPOS-Kurzvorlauf-KNE set as
		/// header data. The transfer type ACC_LEDGER_LABELS selects DatevLedgerAccountLabelsFormat;
		/// every other type uses DatevCustomersVendorsFormat.
		/// </summary>
		public int mlCreateBaseDataAsciiFile(clsTransfer oTransfer)
		{
			DynamicObject oHeaderTempSet = moGetDynManagData("Datev-OPOS-Kurzvorlauf-KNE");
			DatevAsciiFormat oAsciiFormat;
			switch(oTransfer.lTransferType){
				case (int)wfEnumOpenItemJournalTransferTypes.ACC_LEDGER_LABELS:oAsciiFormat = new DatevLedgerAccountLabelsFormat(oTransfer,oHeaderTempSet); break;
				default: oAsciiFormat = new DatevCustomersVendorsFormat(oTransfer,oHeaderTempSet); break;
			}
			

			string sFileName = msDestFolderName + oAsciiFormat.GetFileName(moClientInfo);
			FileWriter oFile = null;
			try {
				oFile = FileSystem.CreateTextFileANSI(sFileName,true);
				oFile.WriteLine(oAsciiFormat.Header);
				oFile.WriteLine(oAsciiFormat.Headline);
				DynamicObject oBaseDataTempSet = new DynamicObject();
				// The master-data sets form a flat list of Kennziffer/Wert pairs in which
				// Kennziffer "101" starts a new row. On each "101", the pairs collected so far are
				// written as one row keyed by Kennziffer, and the 101 pair itself is not stored.
				// Example: 101, 102=A, 103=B, 101, 102=C gives the rows {102:A, 103:B} and
				// {102:C}.
				foreach(var dynItem in mcolBaseDataFileTempSets){
					var oBookingItem = (DynamicObject)dynItem;
					if(oBookingItem.get_sProp("Kennziffer","") == "101" ){
						if(oBaseDataTempSet.lPropertyCount > 0)
							oFile.WriteLine(oAsciiFormat.sRowline(oBaseDataTempSet));
						oBaseDataTempSet = new DynamicObject();
					} else	oBaseDataTempSet.set_Prop(oBookingItem.get_sProp("Kennziffer",""),oBookingItem.get_sProp("Wert",""));
				}
				// Writes the last row, which has no following "101" to trigger it.
				if(oBaseDataTempSet.lPropertyCount > 0)	oFile.WriteLine(oAsciiFormat.sRowline(oBaseDataTempSet));
			}catch(Exception oException){
				// Besides adding it to the error list, the exception text is passed to
				// LogSysEvent; the partial file is then deleted and 1 is returned.
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, oException.ToString()), "", wfEnumErrorTypes.Error);
				moClientInfo.LogSysEvent(oException.ToString());
				if(oFile != null){
					oFile.Close();
					FileSystem.DeleteFile(sFileName,true);
				}
				return 1;
			}
			oFile.Close();
			return 0;
		}


		/// <summary>
		/// Counterpart of mbCreateBookingFile for master-data sets. It uses the same page layout
		/// and management record, but with file type "13", a 65-character header, no amount trailer
		/// and only "z" at the end. The file is created before the header is built, so a header,
		/// version or block failure closes and deletes it.
		/// </summary>
		private bool mbCreateBaseDataFile(ref string sManageDataSet)
		{
			FileWriter ofsFileWriter;
			string sTempFilename;
			string sBlockString;
			int lHugeCounter;
			int lLittleCounter;
			int lPageCounter = 0;
			FastString ofsManageFileString = new FastString();
			ofsManageFileString.bAppend("V");
			ofsManageFileString.bAppend(StringFunctions.Format(mlFileCounter, "00000"));
			sTempFilename = msDestFolderName + "ED" + StringFunctions.Format(mlFileCounter, "00000");
			ofsFileWriter = FileSystem.CreateTextFileANSI(sTempFilename,true);
			string sFirstFileLine = msGetBaseDataFileHeader(ofsManageFileString);
			if (string.IsNullOrEmpty(sFirstFileLine)) {
				ofsFileWriter.Close();
				FileSystem.DeleteFile(sTempFilename,true);
				return false;
			}
			ofsFileWriter.Write(sFirstFileLine);
			// The page position starts at the actual header and version lengths, 65 + 13 = 78.
			lLittleCounter = sFirstFileLine.Length;
			string sFileVersion = msGetBaseDataFileVersion();
			if (string.IsNullOrEmpty(sFileVersion)) {
				ofsFileWriter.Close();
				FileSystem.DeleteFile(sTempFilename,true);
				return false;
			}
			ofsFileWriter.Write(sFileVersion);
			lLittleCounter += sFileVersion.Length;
			foreach (var oBaseDataTempSetItem in mcolBaseDataFileTempSets) {
				var oBaseDataTempSet = (DynamicObject)oBaseDataTempSetItem;
				if (mbEmptyTempSet(oBaseDataTempSet)) continue;
				sBlockString = msGetBaseDataBlock(oBaseDataTempSet);
				if (string.IsNullOrEmpty(sBlockString)) {
					ofsFileWriter.Close();
					FileSystem.DeleteFile(sTempFilename,true);
					return false;
				}
				if (lLittleCounter + sBlockString.Length > 250) {
					for (lHugeCounter = lLittleCounter; lHugeCounter <= 255; lHugeCounter++) ofsFileWriter.Write(Chr(BasicFunctions.HexVal("&H00")).ToString());
					lPageCounter = lPageCounter + 1;
					lLittleCounter = 0;
				}
				// Blocks are written through mbWriteFile, which writes one byte per character and
				// replaces the umlaut and ß codes with the byte values in its switch. This matters
				// because master-data values may keep umlauts.
				mbWriteFile(ofsFileWriter, sBlockString);
				lLittleCounter = lLittleCounter + sBlockString.Length;
			}
			// Only the final "z" and the padding of the last page follow the blocks.
			ofsFileWriter.Write("z");
			lLittleCounter += 1;
			for (lHugeCounter = lLittleCounter; lHugeCounter <= 255; lHugeCounter++) ofsFileWriter.Write(Chr(BasicFunctions.HexVal("&H00")).ToString());
			lPageCounter = lPageCounter + 1;
			ofsManageFileString.bAppend(StringFunctions.Format(lPageCounter, "00000"));
			ofsManageFileString.bAppend("001");
			ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H31")));
			// Accepts the version set of either format, so this file can be built under both
			// formats.
			DynamicObject oVersionSet = moGetDynManagData("Datev-OPOS-Versionssatz", "Datev-FBOP-Versionssatz");

			if (oVersionSet == null)
				return false;
			ofsManageFileString.bAppend(oVersionSet.get_sProp("Versionskennzeichen" , ""));
			for (lHugeCounter = 0; lHugeCounter <= 3; lHugeCounter++) ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			for (lHugeCounter = 0; lHugeCounter <= 52; lHugeCounter++) ofsManageFileString.bAppend(Chr(BasicFunctions.HexVal("&H20")));
			sManageDataSet = ofsManageFileString.sString;

			ofsFileWriter.Close();
			if (sManageDataSet.Length % 128 != 0) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Verwaltungsdatensatz für Stammdatendatei fehlerhaft"), "", wfEnumErrorTypes.Error);
				return false;
			} else
				return true;
		}

		/// <summary>
		/// Builds the 65-character master-data header from the first header set of either format.
		/// It uses the same padding rules as msGetBookingFileHeader, but with file type "13" and
		/// without dates or PN-Seite in the header. In the management record, 16 spaces and a
		/// three-digit PN-Seite take the place of the date fields.
		/// </summary>
		private string msGetBaseDataFileHeader(FastString ofsManageDataSet)
		{
			int lHugeCounter;
			DynamicObject oVersionTempSet = moGetDynManagData("Datev-OPOS-Kurzvorlauf-KNE", "Datev-FBOP-Vollvorlauf-KNE");
			if (oVersionTempSet == null)return "";
			   FastString obsFirstFileLine = new FastString();
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H1D")));
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H18")));
			obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H31")));
			if (oVersionTempSet.get_sProp("Datentraegernummer", "").Length == 1) {
				obsFirstFileLine.bAppend("00" + oVersionTempSet.get_sProp("Datentraegernummer" , ""));
			} else if (oVersionTempSet.get_sProp("Datentraegernummer", "").Length == 2) {
				obsFirstFileLine.bAppend("0" + oVersionTempSet.get_sProp("Datentraegernummer" , ""));
			} else {
				obsFirstFileLine.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("Datentraegernummer" , ""), 3));
			}
			obsFirstFileLine.bAppend("13");
			ofsManageDataSet.bAppend("13");
			if (!(oVersionTempSet.get_sProp("DFV-Kennzeichen" , "").Length == 2)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "DFV-Kennzeichen hat ungültige Länge. Erwartet werden 2 Stellen."), "", wfEnumErrorTypes.Error);
				return "";
			} else {}
				obsFirstFileLine.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("DFV-Kennzeichen" , ""), 2));
				ofsManageDataSet.bAppend(StringFunctions.Right(oVersionTempSet.get_sProp("DFV-Kennzeichen" , ""), 2));
				if (oVersionTempSet.get_sProp("Berater" , "").Length > 7) {
					moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Beraternummer hat ungültige Länge. Erwartet werden maximal 7 Stellen."), "", wfEnumErrorTypes.Error);
					return "";
				} else {
					for (lHugeCounter = oVersionTempSet.get_sProp("Berater", "").Length; lHugeCounter <= 6; lHugeCounter++) {
						obsFirstFileLine.bAppend("0");
						ofsManageDataSet.bAppend("0");
					}
					obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Berater" , ""));
					ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Berater" , ""));
					if (oVersionTempSet.get_sProp("Mandant", "").Length > 5) {
						moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Beraternummer hat ungültige Länge. Erwartet werden maximal 5 Stellen."), "", wfEnumErrorTypes.Error);
						return "";
					} else {
						for (lHugeCounter = oVersionTempSet.get_sProp("Mandant", "").Length; lHugeCounter <= 4; lHugeCounter++) {
							obsFirstFileLine.bAppend("0");
							ofsManageDataSet.bAppend("0");
						}
						obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Mandant" , ""));
						ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Mandant" , ""));
						if (oVersionTempSet.get_sProp("Abrechnungsnummer", "").Length > 6) {
							moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Abrechnungsnummer hat ungültige Länge. Erwartet werden maximal 6 Stellen."), "", wfEnumErrorTypes.Error);
							return "";
						} else {
							for (lHugeCounter = oVersionTempSet.get_sProp("Abrechnungsnummer", "").Length; lHugeCounter <= 5; lHugeCounter++) {
								obsFirstFileLine.bAppend("0");
								ofsManageDataSet.bAppend("0");
							}
							obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Abrechnungsnummer" , ""));
							ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Abrechnungsnummer" , ""));
							// These 16 spaces match the 10 + 6 characters that the two dates take
							// in the booking management record, which keeps this record at 128
							// characters.
							for (lHugeCounter = 0; lHugeCounter <= 15; lHugeCounter++) ofsManageDataSet.bAppend(Chr(BasicFunctions.HexVal("&H20")));
							if (oVersionTempSet.get_sProp("PN-Seite", "").Length > 3) {
								moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Primanota-Seite hat ungültige Länge. Erwartet werden maximal 3 Stellen."), "", wfEnumErrorTypes.Error);
								return "";
							} else {
								// An empty PN-Seite is written as "001"; otherwise it is
								// zero-padded to three digits, so "5" becomes "005".
								if (oVersionTempSet.get_sProp("PN-Seite", "").Length == 0) {
									ofsManageDataSet.bAppend("001");
								} else {
									for (lHugeCounter = oVersionTempSet.get_sProp("PN-Seite", "").Length; lHugeCounter <= 2; lHugeCounter++) {
										ofsManageDataSet.bAppend("0");
									}
									ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("PN-Seite" , ""));
								}
								//Passwort
								if (oVersionTempSet.bPropExists("Passwort")) {
									if (!(oVersionTempSet.get_sProp("Passwort" , "").Length == 4)) {
										moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Passwort hat ungültige Länge. Erwartet werden 4 Stellen."), "", wfEnumErrorTypes.Error);
										return "";
									} else {}
										obsFirstFileLine.bAppend(oVersionTempSet.get_sProp("Passwort" , ""));
										ofsManageDataSet.bAppend(oVersionTempSet.get_sProp("Passwort" , ""));
								} else {
									for (lHugeCounter = 0; lHugeCounter <= 3; lHugeCounter++) {
										obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
										ofsManageDataSet.bAppend(Chr(BasicFunctions.HexVal("&H20")));
									}
								}
								obsFirstFileLine.bAppend("SELF ID: 99999");
								for (lHugeCounter = 0; lHugeCounter <= 1; lHugeCounter++) {
									obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
								}
								for (lHugeCounter = 0; lHugeCounter <= 15; lHugeCounter++) {
									obsFirstFileLine.bAppend(Chr(BasicFunctions.HexVal("&H20")));
								}
								obsFirstFileLine.bAppend("y");
								// Expected total: 3 + 3 + 2 + 2 + 7 + 5 + 6 + 4 + 14 + 18 + 1 =
								// 65.
								if (!(obsFirstFileLine.sString.Length == 65)) {
									moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datenblock für Vollvorlauf / Header (Buchungssätze) konnte nicht vollständig bestimmt werden."), "", wfEnumErrorTypes.Error);
									return "";
								} else return obsFirstFileLine.sString;
							}
						}
					}
				}
			}


		/// <summary>
		/// Returns the Versionskennzeichen of the first management set matching any given kind, or
		/// an empty string when none matches; moGetDynManagData logs that case.
		/// </summary>
		private string msGetFileVersion(params string[] sSetKind)
		{
			DynamicObject oManageFileHeaderTempSet = moGetDynManagData(sSetKind);
			if (oManageFileHeaderTempSet != null) {
				return oManageFileHeaderTempSet.get_sProp("Versionskennzeichen", "");
			} else return string.Empty;
		}

		/// <summary>
		/// Same layout as the booking version block but with a different leading character; it also
		/// needs a 10-character version to reach 13 characters.
		/// </summary>
		private string msGetBaseDataFileVersion()
		{
			string sFileVersion = msGetFileVersion("Datev-OPOS-Versionssatz", "Datev-FBOP-Versionssatz");
			if (string.IsNullOrEmpty(sFileVersion))
				return string.Empty;
			FastString obsBaseDataFileVersion = new FastString();
			obsBaseDataFileVersion.bAppend(Chr(BasicFunctions.HexVal("&HB6")));
			obsBaseDataFileVersion.bAppend(sFileVersion);
			obsBaseDataFileVersion.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
			obsBaseDataFileVersion.bAppend("y");
			if (!(obsBaseDataFileVersion.sString.Length == 13)) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Datenblock für Versionssatz (Buchungssätze) konnte nicht vollständig bestimmt werden."), "", wfEnumErrorTypes.Error);
				return string.Empty;
			} else return obsBaseDataFileVersion.sString;
		}




		/// <summary>
		/// Encodes one pair as "t", the Kennziffer of at most 9 characters, a fixed character, the
		/// value cleaned to at most 40 allowed characters with umlauts kept, another fixed
		/// character and "y". An empty Wert gives an empty middle part but still produces a block.
		/// </summary>
		private string msGetBaseDataBlock(DynamicObject oDataSet)
		{
			FastString obsBlockString = new FastString();
			obsBlockString.bAppend("t");
			if (oDataSet.get_sProp("Kennziffer", "").Length > 9) {
				moClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(moClientInfo, "Kennziffer " + oDataSet.get_sProp("Kennziffer" , "") + " hat ungültige länge"), "", wfEnumErrorTypes.Error);
				return "";
			} else {
				obsBlockString.bAppend(oDataSet.get_sProp("Kennziffer" , ""));
				obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1E")));
				string sString = msCorrectOrderField(oDataSet.get_sProp("Wert" , ""), 40, true);
				obsBlockString.bAppend(sString);
				obsBlockString.bAppend(Chr(BasicFunctions.HexVal("&H1C")));
				obsBlockString.bAppend("y");
				return obsBlockString.sString;
			}
		}


		/// <summary>
		/// Deletes ED00001 up to the current mlFileCounter, plus EV01, in the destination folder.
		/// Close calls it after a builder fails, and the range covers every ED number this instance
		/// can have used.
		/// </summary>
		private void mClearWorkingFolder()
		{
			int lCounter;
			for (lCounter = 1; lCounter <= mlFileCounter; lCounter++) {
				FileSystem.DeleteFile(msDestFolderName + "ED" + StringFunctions.Format(lCounter, "00000"),false);
			}
			FileSystem.DeleteFile(msDestFolderName + "EV01",false);
		}


		/// <summary>
		/// Cuts the input to at most lMaxLength characters (12 when 0 is given) and then filters
		/// it. Characters accepted by mbIsCorrectSign are kept; any other character is decomposed
		/// and kept as its first character only if that is a letter, otherwise it is dropped.
		/// Because cutting comes first, the result can be shorter than the limit: "Rechnung#1234"
		/// with limit 12 keeps "Rechnung#123" and returns "Rechnung123".
		/// </summary>
		private string msCorrectOrderField(string sString, int lMaxLength, bool bUmlaut)
		{
			int lCounter;
			var sResult = "";
			if (lMaxLength == 0) {
				lMaxLength = 12;
			}
			// lMaxLength becomes the last index to read. An empty input gives -1, so the loop does
			// not run and the result is empty.
			if (sString.Length < lMaxLength) {
				lMaxLength = sString.Length - 1;
			} else {
				lMaxLength = lMaxLength - 1;
			}
			for (lCounter = 0; lCounter <= lMaxLength; lCounter++) {
				var cChar = sString[lCounter];
				if (mbIsCorrectSign(cChar, bUmlaut)) {
					sResult += cChar.ToString();
				} else {
					string normalized=null;
					try{
						// FormD splits an accented letter into its base letter and combining
						// marks, so "é" yields "e"; with bUmlaut false, "ä" becomes "a". ß has no
						// decomposition and, being a letter, is kept as it is.
						normalized=cChar.ToString().Normalize(NormalizationForm.FormD);
					}catch(Exception){}
					if(normalized!=null && normalized.Length>0){
						cChar = normalized[0];
						if(Char.IsLetter(cChar)){
							sResult += cChar.ToString();
						}
					}
				}
			}
			return sResult;
		}


		/// <summary>
		/// Compares the code returned by StringFunctions.Asc with fixed ranges and values; umlaut
		/// codes count only when bUmlaut is set. Every other character returns false and is left to
		/// the caller's normalization.
		/// </summary>
		private bool mbIsCorrectSign(char cChar, bool bUmlaut)
		{
			var iAsc = StringFunctions.Asc(cChar);
			//(A-Z,a-z,0-9,$,%,&,*,+,-,/,( ,),@, ,.)
			if (iAsc >= 48 && iAsc <= 57) {
				return true;
			} else if (iAsc >= 65 && iAsc <= 90) {
				return true;
			} else if (iAsc >= 97 && iAsc <= 122) {
				return true;
			} else if (iAsc >= 36 && iAsc <= 38) {
				return true;
			} else {
				switch (iAsc) {
					case 42:
					case 43:
					case 45:
					case 47:
					case 40:
					case 41:
					case 64:
					case 32:
					case 46:
						return true;
				}
			}
			//(ä)
			//(ö)
			//(ü)
			//(Ä)
			//(Ö)
			//(Ü)
			//(ß)
			if (bUmlaut) {
				switch (iAsc) {
					case 228:
					case 246:
					case 252:
						return true;
				}
				switch (iAsc) {
					case 196:
					case 214:
					case 220:
					case 223:
						return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Writes the string as one byte per character. The seven umlaut and ß codes are replaced
		/// by the single bytes in the switch, and every other code is written as itself through
		/// Convert.ToByte. Always returns true.
		/// </summary>
		private bool mbWriteFile(FileWriter oFile, string sString)
		{
			// Flushes first so that text written earlier through Write comes before these bytes in
			// the file.
			oFile.Flush();
			int iAscii;
			int lCounter;
			int iLength = StringFunctions.Len(sString);
			char cActual;
			for (lCounter = 0; lCounter <= iLength - 1; lCounter++) {
				cActual = sString[lCounter];
				iAscii = StringFunctions.Asc(cActual);
				switch (iAscii) {
					case 228:
						oFile.WriteByte(132);
					break;
					case 246:
						oFile.WriteByte(148);
					break;
					case 252:
						oFile.WriteByte(129);
					break;
					case 196:
						oFile.WriteByte(142);
					break;
					case 214:
						oFile.WriteByte(153);
					break;
					case 220:
						oFile.WriteByte(154);
					break;
					case 223:
						oFile.WriteByte(225);
					break;
					default:
						oFile.WriteByte(Convert.ToByte(iAscii));
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Returns true when every property other than SetKind converts to an empty string, as in a
		/// freshly created template. CreateTempSet and the file writers use it to tell unused
		/// records from filled ones.
		/// </summary>
		private bool mbEmptyTempSet(DynamicObject oTempSet)
		{
			int lCounter;
			bool bEmpty = true;
			for (lCounter = 0; lCounter <= oTempSet.lPropertyCount - 1; lCounter++) {
				if (oTempSet.get_oProperty(lCounter).sName != "SetKind") {
					if (!string.IsNullOrEmpty(gsCStr(oTempSet.get_oProperty(lCounter).vntValue))) {
						bEmpty = false;
						break;
					}
				}
			}
			return bEmpty;
		}
	}
}
