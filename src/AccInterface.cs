/*
 * Converts accounting data into Datev transfer files. It writes the records through the
 * DatevTransferInterface writer held in a clsTransfer object, and stores the finished files in the
 * database. goInitTransfer builds that object from the division's rows in
 * tdTransferAccountingSettings. gbStartTransfer then creates an output folder, advances the
 * per-year disk number and writes the header records. Next, gbProcessTransfer, gbTransferAccount,
 * gbTransferCustomer and gbTransferSupplier write one record set per booking or master-data item.
 * Last, gCloseTransfer writes the closing record, closes the writer and copies every file of the
 * folder into tdTransferAccountingFiles. Every step shares the clsTransfer object with its
 * settings, writer, disk number and lErrCount, and gCloseTransfer reports failure through the
 * session-cache value AccTrans/Datev/Err.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

using dorrador.BusinessTasks.Sales.Orders;
using dorrador.BusinessTasks.Purchase.Orders;
using dorrador.BusinessTasks.OpenItems.Main;

using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Main.Currencies;
using static dorrador.Sys.Main.Period;
using static dorrador.Sys.Main.Tax;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv {
    /// <summary>
    /// Overrides the TransferAccounts hooks for the Datev output. Callers must pass back the object
    /// returned by goInitTransfer as oTransfer, because every hook casts it to clsTransfer.
    /// </summary>
    public class AccInterface : TransferAccounts {
        /// <summary>
        /// Returns the transfer types offered for the current division as a semicolon-separated
        /// list. Format type 2 adds type 12 to the six base types. A missing FormatType row reads
        /// as 0 and gives the short list. The method always returns true.
        /// </summary>
        public override bool gbCheckTransferTypes(ClientInfo oclientinfo, ref string sTypes) {
            long lFormatType;
            lFormatType = DataMethods.glGetDBValue(oclientinfo, "SettingValue", "tdTransferAccountingSettings", "Setting='FormatType' AND DivisionNr=" + oclientinfo.oClientProperties.lDivisionNr.ToString(), 0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            if (lFormatType == 2)
                sTypes = "1;2;5;6;8;9;12";
            else
                sTypes = "1;2;5;6;8;9";

            return true;
        }

        /// <summary>
        /// Looks up ItemType and ItemID of the tdTransferAccounting row for lTransferID and
        /// dispatches on the type. Sales and purchase orders go to mbTransferOrder, and received
        /// and outgoing open-item payments go to mbTransferPayment with bReceived true or false. A
        /// null transfer object, a missing row or an unknown type adds an error and returns false.
        /// </summary>
        public override Boolean gbProcessTransfer(ClientInfo oClientinfo, object oTransfer, Int32 lTransferID, ref String sExternalID) {
            Recordset rs;
            Int32 lType,lID;

            if(oTransfer==null) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Interner Fehler beim Verarbeiten der Buchung: Schnittstelle nicht initialisiert"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }
            rs=DataMethods.grsGetDBRecordset(oClientinfo,"ItemType,ItemID","tdTransferAccounting","TransferID=" + lTransferID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(rs.EOF) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Interner Fehler beim Verarbeiten der Buchung: TransferID ungültig"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }
            lType=rs.get_Fields("ItemType").lValue;
            lID=rs.get_Fields("ItemID").lValue;

            // The cast fails with an exception if oTransfer is not the clsTransfer created by
            // goInitTransfer.
            clsTransfer oTrns=(clsTransfer)oTransfer;

            if(lType==(Int32)PublicEnums.wfEnumTransferTypes.wfTrfTypeSales)
                return mbTransferSalesOrder(oClientinfo,oTrns,lID,ref sExternalID);
            else if(lType==(Int32)PublicEnums.wfEnumTransferTypes.wfTrfTypePurchase)
                return mbTransferPurchaseOrder(oClientinfo,oTrns,lID,ref sExternalID);
            else if(lType==(Int32)PublicEnums.wfEnumTransferTypes.wfTrfTypeOpenItemReceived)
                return mbTransferPayment(oClientinfo,true,oTrns,lID,ref sExternalID);
            else if(lType==(Int32)PublicEnums.wfEnumTransferTypes.wfTrfTypeOpenItemPayment)
                return mbTransferPayment(oClientinfo,false,oTrns,lID,ref sExternalID);
            else {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Interner Fehler beim Verarbeiten der Buchung: Transfer Typ ungültig"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }
        }

        /// <summary>
        /// Undo is a no-op that reports success, so records already written for a batch item are
        /// not removed here.
        /// </summary>
        public override Boolean gbUndoProcess(ClientInfo oclientinfo, Object oTransfer, Int32 lBatchItemID) {
            return true;
        }

        /// <summary>
        /// Finishes a transfer in four steps: closing record, write, writer close, storing the
        /// files. A null transfer object returns at once without touching the error flag.
        /// </summary>
        public override void gCloseTransfer(ClientInfo oClientinfo,Object oTransfer) {
            clsTransfer oTrns=null;

            if(oTransfer==null)
                return;

            oTrns=(clsTransfer)oTransfer;
        
            // The writer's Close receives oTrns and may need the current client info, so it is
            // refreshed here.
            oTrns.oClientInfo=oClientinfo;
            // The Err flag is cleared first, so afterwards it reflects only this close. mbError
            // and the store failure below set it to -1.
            oClientinfo.oSessionCache.gbSetValue("AccTrans","Datev","Err",0);

            // Without a writer nothing was opened, so there is nothing to close or store and the
            // flag stays 0.
            if(oTrns.oWrite!=null) {
                // Each writer call returns a nonzero code on failure. mbError logs that code, sets
                // Err to -1 and makes the method stop at the first failing step. Because only
                // mbStoreFiles deletes the output folder, any earlier failure leaves the files on
                // disk.
                if(mbError(oClientinfo,oTrns.oWrite.CreateTempSet("Datev-Mandantenende")))
                    return;
                if(mbError(oClientinfo,oTrns.oWrite.WriteTempSet(ref oTrns.lErrCount)))
                    return;
                if(mbError(oClientinfo,oTrns.oWrite.Close(oTrns)))
                    return;
                
                // The files are stored only after Close succeeded, so the copies saved in the
                // database are the completed files.
                if(!mbStoreFiles(oClientinfo, oTrns)) {
                    oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo,"Fehler beim Sichern der Ausgabedateien."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    oClientinfo.oSessionCache.gbSetValue("AccTrans","Datev","Err",-1);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the transfer state for one division from its tdTransferAccountingSettings rows
        /// and creates the writer. Every setting falls back to 0, false or an empty string when its
        /// row is missing, so an unconfigured division gets a transfer with every option off.
        /// </summary>
        public override Object goInitTransfer(ClientInfo oClientInfo,Int32 lDivisionNr) {
            clsTransfer oTransfer=new clsTransfer();
            // The fragment ends with an opening quote, and each lookup appends the setting name
            // and the closing quote. For division 3 and FormatType this gives DivisionNr=3 AND
            // Setting='FormatType'.
            String sWhereDivision="DivisionNr=" + lDivisionNr.ToString() + " AND Setting='";

            oTransfer.lAppType=(int)PublicEnums.wfEnumBusinessFunctions.wfBFOpenItems;
            oTransfer.lDivisionNr=lDivisionNr;

            oTransfer.lFormatType=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "FormatType'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bCostObjectives=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "CostObjectives'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bUseOrderDate=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "UseOrderDate'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bNoClearing=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "BookingModeNoClearing'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bNegativeReverseTag=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "NegativeReverseTag'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bPurchaseFixOrderNumber=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "PurchaseFixOrderNumber'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bPurchaseNoDueDate=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "PurchaseNoDueDate'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.lTransformLength=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "AccountNumberLength'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.lTransformMethod=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "AccountNumberTransform'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.sBookingTextSales=DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "BookingTextSales'","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.sBookingTextPurchase=DataMethods.gsGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "BookingTextPurchase'","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bUseOrderDueDate=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "UseOrderDueDate'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bNoEUCountry=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "NoEUCountry'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bPOBoxPreferentially=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "POBoxPreferentially'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bTransferCostData=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "TransferCostData'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bTransferExternalCurr=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "TransferExternalCurr'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bUseDefaultAccountOnEmptyRevenueCodes=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "UseDefaultAccountOnEmptyRevenueCodes'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bCurrWinLossBookings=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "CurrWinLossBookings'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bWithoutLock=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "WithoutLock'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bSplitByDelivery=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "SplitByDelivery'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bWithoutPerformanceDate=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "WithoutPerformanceDate'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bChargeOffBookings=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "ChargeOffBookings'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bDownPaymentDetailBookings=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "DownPaymentDetailBookings'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.lInvoiceLink=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "InvoiceLink'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            oTransfer.bCreateSplittingBookings=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "CreateSplittingBookings'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            // The clearing account for split bookings is read only when split bookings are
            // enabled. The booking builders check it again and report a missing account with an
            // error.
            if(oTransfer.bCreateSplittingBookings)
                oTransfer.lSplitBookingsClearingAccount=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "SplitBookingsClearingAccount'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);

            oTransfer.oWrite=new DatevTransferInterface(oClientInfo);

            // KNE record layouts are used when the global DatevExport64Bit setting is true or the
            // format type is above 0. Formats 1 and 2 therefore always use KNE.
            oTransfer.bKNE=gbCBool(Settings.gsGetSetting(oClientInfo,"DatevExport64Bit","")) || (oTransfer.lFormatType>0);
            // Format 2 reads a version number, where 0 (missing) becomes 700. Version 700 allows
            // 36-character document numbers, and any other version allows 12. Example: no
            // VersionNumber row gives 0, then 700, so lOrderNumberLen is 36.
            if(oTransfer.lFormatType==2) {
                oTransfer.lVersionNumber=(int)DataMethods.glGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "VersionNumber'",0,PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(oTransfer.lVersionNumber==0) {
                    oTransfer.lVersionNumber=700;
                }

                if(oTransfer.lVersionNumber==700) {
                    oTransfer.lOrderNumberLen=36;
                }
                else {
                    oTransfer.lOrderNumberLen=12;
                }

                oTransfer.bMatchcodeToName=DataMethods.gbGetDBValue(oClientInfo,"SettingValue","tdTransferAccountingSettings",sWhereDivision + "MatchcodeToName'",false,PublicEnums.wfEnumDataSources.wfDBDataSource);
            }
            else {
                // Other formats take the length from the general property DATEVOrderNumberLen.
                // When it is not positive, the default is 12 for KNE and 6 otherwise.
                oTransfer.lOrderNumberLen=GeneralProperties.glGetGeneralProperty(oClientInfo,"DATEVOrderNumberLen");
                if(oTransfer.lOrderNumberLen<=0) {
                    if(oTransfer.bKNE)
                        oTransfer.lOrderNumberLen=12;
                    else
                        oTransfer.lOrderNumberLen=6;
                }
            }


            return oTransfer;
        }

        /// <summary>
        /// Opens the output for one run and writes the header records. It needs the object from
        /// goInitTransfer and the run properties TransferType, BatchID and, for types 1, 2 and 13,
        /// DateFrom and DateTo. It returns false on the first failure. Writer error codes are
        /// returned without an extra message here. Configuration problems add an error.
        /// </summary>
        public override Boolean gbStartTransfer(ClientInfo oClientinfo,Object oTransfer,DynamicObject oProperties, Boolean bFirstBatch) {
            Int32 lError,lTransferType,lDisk;
            DateTime dtFrom,dtTo;
            Int32 lTransferNumber;
            clsTransfer oTrns=(clsTransfer)oTransfer;

            String sDFVNR, sBerater, sMandant, sPasswort;

            lTransferType=oProperties.get_lProp("TransferType",0);
            oTrns.lTransferType=lTransferType;
            oTrns.lBatchID=oProperties.get_lProp("BatchID",0);

            // Every start creates its own output folder. An empty path means msGetFilePath has
            // already logged why.
            oTrns.sFilePath=msGetFilePath(oClientinfo,oTrns,oProperties);
            if(Extensions.bIsNullOrEmpty(oTrns.sFilePath))
                return false;

            // Types 1, 2 and 13 cover a date range from the properties. All other types use the
            // client's booking date as both ends of the range.
            if(lTransferType==1 || lTransferType==2 || lTransferType==13) {
                dtFrom=oProperties.get_dtProp("DateFrom",new DateTime(0L));
                dtTo=oProperties.get_dtProp("DateTo",new DateTime(0L));
            }
            else {
                dtFrom=oClientinfo.oClientProperties.dtBookingDate;
                dtTo=dtFrom;
            }

            // Both dates must be valid and fall in the same calendar year, because the disk and
            // transfer counters below are kept per fiscal year, keyed by Year(dtFrom).
            if(!gbDate(dtFrom) || !gbDate(dtTo)) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo, "Keine gültige Datumsangabe."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            } else if (Year(dtFrom)!=Year(dtTo)) {
                oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Datev-Übergaben können nicht jahresübergreifend vorgenommen werden."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }

            // -1 means there is no row for this year yet. The row is inserted with DiskNumber 1
            // and the local value starts from 0, so the increment below gives the first run of a
            // year disk number 1.
            lDisk=(int)DataMethods.glGetDBValue(oClientinfo,"DiskNumber","tdTransferAccountingDatevNumbers","FiscalYear=" + Year(dtFrom).ToString(),-1,PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(lDisk==-1) {
                DataMethods2.glDBExecute(oClientinfo,"INSERT INTO tdTransferAccountingDatevNumbers(DiskNumber,FiscalYear) VALUES (1," + Year(dtFrom).ToString() + ")");
                lDisk=0;
            }

            // The disk number runs from 1 to 999 and wraps. A stored 999 becomes 1000 here and is
            // reset to 1. The new value is written back, so the next start continues from it.
            lDisk++;
            if(lDisk>999)
                lDisk=1; 
            DataMethods2.glDBUpdate(oClientinfo,"tdTransferAccountingDatevNumbers","DiskNumber=" + lDisk.ToString(),"FiscalYear=" + Year(dtFrom).ToString());
            
            oTrns.lDiskNumber=lDisk;

            // Format 2 keeps the login name, the date range and the fiscal-year start on the
            // transfer object, where the writer can reach them when Close receives oTrns.
            if(oTrns.lFormatType==2) {
                oTrns.sCurrentUser=User.gsGetUserLoginName(oClientinfo);
                oTrns.dtDateFrom=dtFrom;
                oTrns.dtDateTo=dtTo;
                oTrns.dtFYBegin=mGetFYBegin(oClientinfo,dtFrom);
            }

            //FBOP-Datei
            if(lTransferType==1 || lTransferType==2 || lTransferType==13)  {
                if(oTrns.bKNE)
                    lError=oTrns.oWrite.Open("Datev-FBOP-BW-KNE","",oTrns.sFilePath,2,99999);
                else
                    lError=oTrns.oWrite.Open("Datev-FBOP-BW-OBE","",oTrns.sFilePath,2,99999);

                if(lError!=0)
                    return false;

                //Vorlaufsatz
                if(oTrns.bKNE)
                    lError=oTrns.oWrite.CreateTempSet("Datev-FBOP-Vollvorlauf-KNE");
                else
                    lError=oTrns.oWrite.CreateTempSet("Datev-FBOP-Vollvorlauf-OBE");
                if(lError!=0)
                    return false;
            
                // Only this first field assignment is checked for an error code. The settings
                // fields below are written without checking their return values.
                lError= oTrns.oWrite.SetField("Datentraegernummer",gsCStr(lDisk),ref oTrns.lErrCount);
                if(lError!=0)
                    return false;

                // The data-transmission number, advisor number and client number are required and
                // are checked together before any of them is written. The password is optional and
                // is written only when it is present.
                sDFVNR=DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='DFVNR' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                sBerater=DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='AdvisorNr' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                sMandant=DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='ClientNumber' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                sPasswort=DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='Password' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if((Extensions.bIsNullOrEmpty(sDFVNR)  || Extensions.bIsNullOrEmpty(sBerater) || Extensions.bIsNullOrEmpty(sMandant))) {
                    oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Unvollständige Grundlagen-Konfiguration (DFVNR,Berater,Mandant)."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);

                    return false;
                }

                oTrns.oWrite.SetField("DFV-Kennzeichen",sDFVNR, ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Berater",sBerater, ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Mandant",sMandant,ref oTrns.lErrCount);
                if(Extensions.bIsNotNullOrEmpty(sPasswort))
                    oTrns.oWrite.SetField("Passwort",sPasswort,ref oTrns.lErrCount);
                // The PN page setting is written as three digits, so a stored 5 becomes 005, and a
                // missing row becomes 000.
                oTrns.oWrite.SetField("PN-Seite",Format(DataMethods.glGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='PNPage' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource),"000"),ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Datum-von", Format(dtFrom,"ddmmyy"), ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Datum-bis", Format(dtTo,"ddmmyy"), ref oTrns.lErrCount);
                // The transfer number is kept per fiscal year next to the disk number. Once the
                // disk number is above 69 it is reset to 1. It is written as four digits plus the
                // two-digit year of dtTo, for example 0007 and 24.
                lTransferNumber=(int)DataMethods.glGetDBValue(oClientinfo,"TransferNumber","tdTransferAccountingDatevNumbers","FiscalYear=" + Year(dtFrom).ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
                lTransferNumber++;
                if(lDisk>69)
                    lTransferNumber=1;
                DataMethods2.glDBUpdate(oClientinfo,"tdTransferAccountingDatevNumbers","TransferNumber=" + lTransferNumber.ToString(),"FiscalYear=" + Year(dtFrom).ToString());
                oTrns.oWrite.SetField("Abrechnungsnummer", Format(lTransferNumber,"0000") + Format(dtTo,"yy"), ref oTrns.lErrCount);

                lError = oTrns.oWrite.WriteTempSet(ref oTrns.lErrCount);
                if(lError!=0)
                    return false;

                // KNE files carry a version record after the header, built from the account length
                // minus one. Example: lTransformLength 5 gives 1,4,4,SELF.
                if(oTrns.bKNE) {
                    //Versionssatz
                    lError= oTrns.oWrite.CreateTempSet("Datev-FBOP-Versionssatz"); 
                    if(lError!=0)
                        return false;
                    lError = oTrns.oWrite.SetField("Versionskennzeichen","1," + gsCStr(oTrns.lTransformLength-1) + "," + gsCStr(oTrns.lTransformLength-1) + ",SELF", ref oTrns.lErrCount);
                    if(lError!=0)
                        return false;
                    lError=oTrns.oWrite.WriteTempSet(ref oTrns.lErrCount);

                    if(lError!=0)
                        return false;

                }
            }

            //OPOS-Datei
            if((lTransferType>1 && lTransferType<7) || lTransferType==(int)PublicEnums.wfEnumOpenItemJournalTransferTypes.ACC_LEDGER_LABELS)  {
                if(oTrns.bKNE)
                    lError=oTrns.oWrite.Open("Datev-OPOS-ST-KNE","",oTrns.sFilePath,2,99999);
                else
                    lError=oTrns.oWrite.Open("Datev-OPOS-ST-OBE","",oTrns.sFilePath,2,99999);

                if(lError!=0)
                    return false;

                //Vorlaufsatz
                if(oTrns.bKNE)
                    lError=oTrns.oWrite.CreateTempSet("Datev-OPOS-Kurzvorlauf-KNE");
                else
                    lError=oTrns.oWrite.CreateTempSet("Datev-OPOS-Kurzvorlauf-OBE");
                if(lError!=0)
                    return false;
                
                lError= oTrns.oWrite.SetField("Datentraegernummer",gsCStr(lDisk),ref oTrns.lErrCount);
                if(lError!=0)
                    return false;

                // Only the password is read into a variable, so it can be skipped when empty.
                // Unlike the FBOP header, the other three settings are written without a
                // completeness check.
                sPasswort=DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='Password' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                oTrns.oWrite.SetField("DFV-Kennzeichen",DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='DFVNR' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource), ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Berater",DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='AdvisorNr' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource), ref oTrns.lErrCount);
                oTrns.oWrite.SetField("Mandant",DataMethods.gsGetDBValue(oClientinfo,"SettingValue","tdTransferAccountingSettings","Setting='ClientNumber' AND DivisionNr=" + oTrns.lDivisionNr.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource), ref oTrns.lErrCount);
                if(Extensions.bIsNotNullOrEmpty(sPasswort))
                    oTrns.oWrite.SetField("Passwort",sPasswort,ref oTrns.lErrCount);
                // The OPOS header uses a fixed number prefix plus the two-digit year of the client
                // booking date. It does not advance the TransferNumber counter.
                oTrns.oWrite.SetField("Abrechnungsnummer","0189" + Format(oClientinfo.oClientProperties.dtBookingDate,"yy"), ref oTrns.lErrCount);

                lError = oTrns.oWrite.WriteTempSet(ref oTrns.lErrCount);
                if(lError!=0)
                    return false;

                if(oTrns.bKNE) {
                    //Versionssatz
                    lError= oTrns.oWrite.CreateTempSet("Datev-OPOS-Versionssatz");
                    if(lError!=0)
                        return false;
                    lError = oTrns.oWrite.SetField("Versionskennzeichen","1," + gsCStr(oTrns.lTransformLength-1) + "," + gsCStr(oTrns.lTransformLength-1) + ",SELF", ref oTrns.lErrCount);
                    if(lError!=0)
                        return false;
                    lError=oTrns.oWrite.WriteTempSet(ref oTrns.lErrCount);

                    if(lError!=0)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the start of the fiscal year that contains dtDate. The year comes from the period
        /// number, where lPeriod/1000 is the year; for example, 2024003 gives 2024. A period of 0
        /// falls back to the calendar year of the date.
        /// </summary>
        private DateTime mGetFYBegin(ClientInfo oClientInfo,DateTime dtDate) {
            Int32 lPeriod=glDate2Period(oClientInfo,dtDate);
            Int32 lYear;

            if(lPeriod==0)
                lYear=dtDate.Year;
            else
                lYear=(lPeriod/1000);

            // The earliest StartDate of all periods whose number begins with that year is taken.
            // If that start lies after dtDate, the fiscal year must have begun in the previous
            // numbered year, so that year's earliest start is used instead.
            DateTime dtBeginPeriod=DataMethods.gdtGetDBValue(oClientInfo,"min(StartDate)","tdPeriods","Period like " + Extensions.gs2Sql(lYear.ToString() + "%"),new DateTime(0L),PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(dtBeginPeriod.Date>dtDate.Date)
                dtBeginPeriod=DataMethods.gdtGetDBValue(oClientInfo,"min(StartDate)","tdPeriods","Period like " + Extensions.gs2Sql((lYear-1).ToString() + "%"),new DateTime(0L),PublicEnums.wfEnumDataSources.wfDBDataSource);
            // When no period rows match, the lookup default equals DateTime.MinValue, and the
            // method falls back to 1 January of lYear.
            if(dtBeginPeriod==DateTime.MinValue)
                dtBeginPeriod=new DateTime(lYear,1,1);

            return dtBeginPeriod;
        }

        /// <summary>
        /// Writes one master-data record set for an impersonal (general ledger) account. A
        /// before-event handler can cancel the transfer by returning false, or can supply its own
        /// recordset as AccountData. Otherwise the account is read from tdImpersonalAccounts.
        /// sExternalID is left unchanged.
        /// </summary>
        public override Boolean gbTransferAccount(ClientInfo oClientInfo,Object oTransfer,Int32 lAccountID,ref String sExternalID) {
            Recordset rs;
            Int32 lError;
            String s;
            clsTransfer oTrns=(clsTransfer)oTransfer;

            DynamicObject oDynMember=new DynamicObject();
            oDynMember.set_Prop("AccountID",lAccountID);
            if(!SysEvents.gbRaiseBeforeEventObject(oClientInfo,"TransferAccountingDatev","GetAccountData","",oDynMember)) {
                return false;
            }
            rs=(Recordset)oDynMember.get_vntProp("AccountData",null);
            if(rs==null) {
                rs=DataMethods.grsGetDBRecordset(oClientInfo,"DATEVAccount,AccountDesc,AccountNumber","tdImpersonalAccounts","AccountID=" + lAccountID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(rs.EOF) {
                    oClientInfo.oErrors.bAdd(0,gsTranslate(oClientInfo,"Fehler beim Ermitteln von Konto") + " " + lAccountID.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return false;
                }
            }
            
            if(oTrns.bKNE)
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz-KNE");
            else
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz");
            if(lError!=0) {
                return false;
            }

            // The account number sent is DATEVAccount when that is filled, otherwise
            // AccountNumber, reduced by gsGetNumber. An empty result is reported as a
            // transformation error.
            s=rs.get_Item("DATEVAccount").sValue;
            if(Extensions.bIsNullOrEmpty(s))
                s=rs.get_Item("AccountNumber").sValue;
            s=gsGetNumber(s);
            if(String.IsNullOrEmpty(s)) {
                oClientInfo.oErrors.bAdd(0,Replace(gsTranslate(oClientInfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",rs.get_Fields("AccountNumber").sValue,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }

            // The number is padded with zeros and cut to lTransformLength minus one characters.
            // With length 5, 84 becomes 8400, and 123456 becomes 1234.
            s=Left(s +"000000000",oTrns.lTransformLength - 1);

            // Each item goes out as its own Kennziffer/Wert record in the set created above. The
            // results of these writes are not checked.
            mbWriteBaseDataItem(oClientInfo,oTrns,"101","1",1);
            mbWriteBaseDataItem(oClientInfo,oTrns,"Account",s,8);
            mbWriteBaseDataItem(oClientInfo,oTrns,"AccountDesc",rs.get_Item("AccountDesc").sValue,40);

            return true;
        }

        /// <summary>
        /// Writes the master-data record set for one customer account. Customer data can come from
        /// the GetCustomerData event as CustomerData, or from tdAddresses joined with tdCustomers.
        /// A false event result or a missing customer returns false. Bank rows and an after-event
        /// follow the address items.
        /// </summary>
        public override Boolean gbTransferCustomer(ClientInfo oclientinfo,Object oTransfer,Int32 lCustomerID,ref String sExternalID) {
            Recordset rsCustomer,rs;
            String s;
            Int32 lError;
            clsTransfer oTrns=(clsTransfer)oTransfer;

            String sName, sName2,s3;

            DynamicObject oDynMember=new DynamicObject();
            oDynMember.set_Prop("CustomerID",lCustomerID);
            if(!SysEvents.gbRaiseBeforeEventObject(oclientinfo,"TransferAccountingDatev","GetCustomerData","",oDynMember)) {
                return false;
            }
            rsCustomer=(Recordset)oDynMember.get_vntProp("CustomerData",null);
            if(rsCustomer==null) {
            rsCustomer=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID","CustomerID=" + lCustomerID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(rsCustomer.EOF) {
                oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Fehler beim Ermitteln von Kunde") + " " + lCustomerID.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }
            }

            // The customer number is turned into the exported account number. The true argument
            // marks a customer and the 0 means that no order is involved. An empty result aborts
            // with an error.
            s=Tools.gsTransformAccountNumber(oclientinfo,rsCustomer.get_Fields("CustomerNumber").sValue,oTrns.lTransformLength,oTrns.lTransformMethod,true,0,lCustomerID);
            if(Extensions.bIsNullOrEmpty(s)) {
                oclientinfo.oErrors.bAdd(0,Replace(gsTranslate(oclientinfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",rsCustomer.get_Fields("CustomerNumber").sValue,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }

            if(oTrns.bKNE)
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz-KNE");
            else
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz");
            if(lError!=0) {
                return false;
            }

            // When Name1 is empty, Name2 moves into the main name and item 203 becomes empty.
            // Empty values are skipped by mbWriteBaseDataItem, so 203 is then not written.
            sName=rsCustomer.get_Item("Name1").sValue;
            sName2=rsCustomer.get_Item("Name2").sValue;
            if(Extensions.bIsNullOrEmpty(sName)) {
                sName=sName2;
                sName2="";
            }

            // Every string value is cut to the length given as the last argument. Empty values
            // produce no record at all.
            mbWriteBaseDataItem(oclientinfo,oTrns,"101","1",1);                        //SachKontoNr
            mbWriteBaseDataItem(oclientinfo,oTrns,"102",s,9);                          //DebitorNr
            mbWriteBaseDataItem(oclientinfo,oTrns,"104",rsCustomer.get_Fields("CustomerNumber").sValue,15);              //Matchcode
            mbWriteBaseDataItem(oclientinfo,oTrns,"106",rsCustomer.get_Fields("PostalCode").sValue,10);                //PLZ
            mbWriteBaseDataItem(oclientinfo,oTrns,"107",rsCustomer.get_Fields("City").sValue,30);                    //Ort
            mbWriteBaseDataItem(oclientinfo,oTrns,"108",rsCustomer.get_Fields("Street").sValue,36);                  //Strasse
            mbWriteBaseDataItem(oclientinfo,oTrns,"109","1",1);                        //Währungskennung
                                
            mbWriteBaseDataItem(oclientinfo,oTrns,"203",sName2,20);
                
            // Format 2 adds named items. The numeric ones go through the Decimal overload, which
            // has no empty check, so DefaultShipmentAddress, IsPrivateAddress and CreditLimit are
            // written even when they are 0.
            if(oTrns.lFormatType==2) {
                //neue Felder (Datev-Format 700)
                mbWriteBaseDataItem(oclientinfo,oTrns,"DefaultShipmentAddress",rsCustomer.get_Fields("DefaultShipmentAddress").lValue);
                mbWriteBaseDataItem(oclientinfo,oTrns,"IsPrivateAddress",rsCustomer.get_Fields("IsPrivateAddress").lValue);
                mbWriteBaseDataItem(oclientinfo,oTrns,"AddrTitle",rsCustomer.get_Fields("AddrTitle").sValue,30);
                mbWriteBaseDataItem(oclientinfo,oTrns,"AddrContactTitle",rsCustomer.get_Fields("AddrContactTitle").sValue,25);
                mbWriteBaseDataItem(oclientinfo,oTrns,"Name2",rsCustomer.get_Fields("Name2").sValue,30);
                mbWriteBaseDataItem(oclientinfo,oTrns,"POBox",rsCustomer.get_Fields("POBox").sValue,10);
                mbWriteBaseDataItem(oclientinfo,oTrns,"POPostalCode",rsCustomer.get_Fields("POPostalCode").sValue,10);
                mbWriteBaseDataItem(oclientinfo,oTrns,"POCity",rsCustomer.get_Fields("POCity").sValue,30);
                mbWriteBaseDataItem(oclientinfo,oTrns,"Matchcode",rsCustomer.get_Fields("Matchcode").sValue,100);
                mbWriteBaseDataItem(oclientinfo,oTrns,"TaxNumber",rsCustomer.get_Fields("TaxNumber").sValue,20);
                mbWriteBaseDataItem(oclientinfo,oTrns,"CreditLimit",rsCustomer.get_Fields("CreditLimit").cValue);

                int lAddressID=rsCustomer.get_Fields("AddressID").lValue;
                // Only the first active contact of the address is used, with rows ordered by
                // UseForReminders and then MainContact. Its matchcode becomes the Contact item.
                FastRecordset frs=DataMethods.gfrsGetFastRecordset(oclientinfo,"Matchcode", "tdContacts", "InActive=0 AND AddressID="+lAddressID, string.Empty,"UseForReminders,MainContact",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(!frs.EOF) {
                    mbWriteBaseDataItem(oclientinfo, oTrns, "Contact", frs.get_Fields(0).sValue,40);
                    frs=null;
                }

                // Item 103 carries the name. In format 2 it is the customer matchcode instead when
                // bMatchcodeToName is set, with up to 50 characters. Other formats get the name
                // with up to 40.
                if(oTrns.bMatchcodeToName) {
                    mbWriteBaseDataItem(oclientinfo, oTrns, "103",rsCustomer.get_Fields("Matchcode").sValue  ,50);
                } else {
                    mbWriteBaseDataItem(oclientinfo, oTrns, "103",sName ,50);
                }
            }
            else 
                mbWriteBaseDataItem(oclientinfo,oTrns,"103",sName,40);

            // A VAT number with its spaces removed takes item 500. Without one, the two-letter EU
            // country is written instead, unless bNoEUCountry is set or the country is DE or D.
            s=rsCustomer.get_Fields("EUVATNumber").sValue;
            s=Replace(s," ","",true);
            if(Extensions.bIsNotNullOrEmpty(s))
                mbWriteBaseDataItem(oclientinfo,oTrns,"500",s,15);                   //EU-USt-Id
            else if(!oTrns.bNoEUCountry && Extensions.bIsNotNullOrEmpty(rsCustomer.get_Item("TaxEUCountry").sValue) && rsCustomer.get_Item("TaxEUCountry").sValue!="DE" && rsCustomer.get_Item("TaxEUCountry").sValue!="D") 
                mbWriteBaseDataItem(oclientinfo,oTrns,"500",rsCustomer.get_Fields("TaxEUCountry").sValue,2);    //EU-Land

            mbWriteBaseDataItem(oclientinfo,oTrns,"700",rsCustomer.get_Fields("POBox").sValue,10);
            mbWriteBaseDataItem(oclientinfo,oTrns,"701",rsCustomer.get_Fields("Street2").sValue,30);
            mbWriteBaseDataItem(oclientinfo,oTrns,"710",rsCustomer.get_Fields("PhoneNr").sValue,20);
            mbWriteBaseDataItem(oclientinfo,oTrns,"711",rsCustomer.get_Fields("FaxNr").sValue,20);
            mbWriteBaseDataItem(oclientinfo,oTrns,"712",rsCustomer.get_Fields("EMail").sValue,40);
            mbWriteBaseDataItem(oclientinfo,oTrns,"803",rsCustomer.get_Fields("Homepage").sValue,40);

            String sCountry,sLanguage;
            // Country and language are exported as the ExternalID of their lookup rows, through
            // cached reads. A language ID that is not numeric is dropped, so item 703 is omitted.
            sCountry=DataMethods.gsGetDBValueCache(oclientinfo,"ExternalID","tdCountries","CountryID=" + gsStr2Sql(rsCustomer.get_Item("Country").sValue),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            sLanguage=DataMethods.gsGetDBValueCache(oclientinfo, "ExternalID", "tdUserLanguages", "LanguageID=" + gsStr2Sql(rsCustomer.get_Item("Language").sValue), "",PublicEnums.wfEnumDataSources.wfDBDataSource);
            
            if(!IsNumeric(sLanguage))
                sLanguage="";

            if(Extensions.bIsNotNullOrEmpty(sCountry))
                mbWriteBaseDataItem(oclientinfo,oTrns,"702",sCountry,3);                         //Land
            if(Extensions.bIsNotNullOrEmpty(sLanguage))
                mbWriteBaseDataItem(oclientinfo,oTrns,"703",sLanguage,2);                        //Sprache

            // The payment condition is exported only through its ExternalID, and only when that ID
            // is numeric. The supplier variant also writes the cash-discount and due-day items.
            rs=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdPaymentConditions","ConditionID=" + rsCustomer.get_Item("PaymentConditions").lValue.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);

            if(!rs.EOF) {
                if(Extensions.bIsNotNullOrEmpty(rs.get_Item("ExternalID").sValue)) {
                    s3=rs.get_Item("ExternalID").sValue;
                    if(IsNumeric(s3))
                        mbWriteBaseDataItem(oclientinfo,oTrns,"123",s3,3);                   //Zahlungsbedingung ID
                }
            }

            // A representative is exported by the matchcode of the representative's address, when
            // one is found.
            Int32 lRepID;
            lRepID=rsCustomer.get_Item("Representative").lValue;
            if(lRepID>0) {
                String sDBName="tdAddresses inner join tdRepresentatives on tdAddresses.AddressID=tdRepresentatives.AddressID";
                String sMcRep=DataMethods.gsGetDBValue(oclientinfo,"Matchcode",sDBName,"RepresentativeID=" + lRepID.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(Extensions.bIsNotNullOrEmpty(sMcRep))
                    mbWriteBaseDataItem(oclientinfo,oTrns,"731",sMcRep,40);
            }

            // Fill Account Data
            oDynMember=new DynamicObject();
            oDynMember.set_Prop("CustomerID",lCustomerID);
            SysEvents.gbRaiseBeforeEventObject(oclientinfo,"TransferAccountingDatev","GetCustomerBankData","",oDynMember);
            rs=(Recordset)oDynMember.get_vntProp("CustomerBankData",null);
            if(rs==null)
                rs=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdBankData","CustomerID=" + lCustomerID.ToString(),"","DefaultBank",PublicEnums.wfEnumDataSources.wfDBDataSource);

            mWriteBankDataItems(oclientinfo,oTrns,rs);

            // The after-event receives the transfer object, so handlers can append further items
            // to the same record output.
            oDynMember=new DynamicObject();
            oDynMember.set_Prop("CustomerID",lCustomerID);
            oDynMember.set_Prop("Transfer",oTrns);
            SysEvents.gbRaiseAfterEventObject(oclientinfo,"TransferAccountingDatev","TransferCustomer","",oDynMember);

            return true;
        }

        /// <summary>
        /// Mirrors gbTransferCustomer for a supplier account, with these differences: a false
        /// transformation flag, ReferenceNumber as the preferred matchcode, and cash-discount items
        /// from the payment condition. There is no contact, credit limit or representative.
        /// Supplier bank rows come from tdBankDataS.
        /// </summary>
        public override Boolean gbTransferSupplier(ClientInfo oclientinfo,Object oTransfer,Int32 lSupplierID,ref String sExternalID) {
            Recordset rsSupplier,rs;
            String s;
            Int32 lError;
            clsTransfer oTrns=(clsTransfer)oTransfer;

            String sName, sName2,s3;

            DynamicObject oDynMember=new DynamicObject();
            oDynMember.set_Prop("SupplierID",lSupplierID);
            if(!SysEvents.gbRaiseBeforeEventObject(oclientinfo,"TransferAccountingDatev","GetSupplierData","",oDynMember)) {
                return false;
            }
            rsSupplier=(Recordset)oDynMember.get_vntProp("SupplierData",null);
            if(rsSupplier==null) {
            rsSupplier=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdAddresses a INNER JOIN tdSuppliers c ON a.AddressID=c.AddressID","SupplierID=" + lSupplierID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(rsSupplier.EOF) {
                oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Fehler beim Ermitteln von Lieferant") + " " + lSupplierID.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }
            }

            //Kontonummerntransformation
            s=Tools.gsTransformAccountNumber(oclientinfo,rsSupplier.get_Fields("SupplierNumber").sValue,oTrns.lTransformLength,oTrns.lTransformMethod,false,0,lSupplierID);
            if(Extensions.bIsNullOrEmpty(s)) {
                oclientinfo.oErrors.bAdd(0,Replace(gsTranslate(oclientinfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",rsSupplier.get_Fields("SupplierNumber").sValue,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return false;
            }

            if(oTrns.bKNE)
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz-KNE");
            else
                lError=oTrns.oWrite.CreateTempSet("Datev-Stammsatz");
            if(lError!=0) {
                return false;
            }

            //Felder für Stammsatz
            mbWriteBaseDataItem(oclientinfo,oTrns,"101","1",1);      //SachKontoNr

            mbWriteBaseDataItem(oclientinfo,oTrns,"102",s,9);        //KreditorNr

            // Item 104 uses the supplier's ReferenceNumber and falls back to the supplier number
            // when that is empty.
            s=rsSupplier.get_Item("ReferenceNumber").sValue;
            if(Extensions.bIsNullOrEmpty(s))
                s=rsSupplier.get_Fields("SupplierNumber").sValue;
            mbWriteBaseDataItem(oclientinfo, oTrns, "104", s,15);      //Matchcode

            mbWriteBaseDataItem(oclientinfo, oTrns, "106", rsSupplier.get_Fields("PostalCode").sValue,10);   //PLZ
            mbWriteBaseDataItem(oclientinfo, oTrns, "107", rsSupplier.get_Fields("City").sValue,30);         //Ort
            mbWriteBaseDataItem(oclientinfo, oTrns, "108", rsSupplier.get_Fields("Street").sValue,36);       //Strasse
            mbWriteBaseDataItem(oclientinfo, oTrns, "109", "1",1);                //Währungskennung

            sName=rsSupplier.get_Item("Name1").sValue;
            sName2=rsSupplier.get_Item("Name2").sValue;
            if(Extensions.bIsNullOrEmpty(sName)) {
                sName=sName2;
                sName2="";
            }
            mbWriteBaseDataItem(oclientinfo,oTrns,"203",sName2,20);                      //Name2

            if(oTrns.lFormatType==2) {
                //neue Felder (Datev-Format 700)
                mbWriteBaseDataItem(oclientinfo, oTrns, "DefaultShipmentAddress",rsSupplier.get_Fields("DefaultShipmentAddress").lValue);
                mbWriteBaseDataItem(oclientinfo, oTrns, "IsPrivateAddress",rsSupplier.get_Fields("IsPrivateAddress").lValue);
                mbWriteBaseDataItem(oclientinfo, oTrns, "AddrTitle",rsSupplier.get_Fields("AddrTitle").sValue,30);
                mbWriteBaseDataItem(oclientinfo, oTrns, "AddrContactTitle",rsSupplier.get_Fields("AddrContactTitle").sValue,25);
                mbWriteBaseDataItem(oclientinfo, oTrns, "Name2",rsSupplier.get_Fields("Name2").sValue,30);
                mbWriteBaseDataItem(oclientinfo, oTrns, "POBox", rsSupplier.get_Fields("POBox").sValue,10);
                mbWriteBaseDataItem(oclientinfo, oTrns, "POPostalCode",rsSupplier.get_Fields("POPostalCode").sValue,10);
                mbWriteBaseDataItem(oclientinfo, oTrns, "POCity",rsSupplier.get_Fields("POCity").sValue,30);
                mbWriteBaseDataItem(oclientinfo, oTrns, "Matchcode",rsSupplier.get_Fields("Matchcode").sValue,100);
                mbWriteBaseDataItem(oclientinfo, oTrns, "TaxNumber",rsSupplier.get_Fields("TaxNumber").sValue,20);

                // In format 2 with bMatchcodeToName, the supplier name and matchcode are joined
                // with a space before the 50-character cut, whereas customers get the matchcode
                // alone.
                if(oTrns.bMatchcodeToName)
                    mbWriteBaseDataItem(oclientinfo, oTrns, "103",sName + " " + rsSupplier.get_Fields("Matchcode").sValue,50);
                else
                    mbWriteBaseDataItem(oclientinfo, oTrns, "103",sName,50);
            }
            else
                mbWriteBaseDataItem(oclientinfo, oTrns, "103",sName,40);

            s=rsSupplier.get_Fields("EUVATNumber").sValue;
            s=Replace(s," ","",true);
            if(Extensions.bIsNotNullOrEmpty(s))
                mbWriteBaseDataItem(oclientinfo,oTrns,"500",s,15);                   //EU-USt-Id
            else if(!oTrns.bNoEUCountry && Extensions.bIsNotNullOrEmpty(rsSupplier.get_Item("TaxEUCountry").sValue) && rsSupplier.get_Item("TaxEUCountry").sValue!="DE" && rsSupplier.get_Item("TaxEUCountry").sValue!="D") 
                mbWriteBaseDataItem(oclientinfo,oTrns,"500",rsSupplier.get_Fields("TaxEUCountry").sValue,2);    //EU-Land

            mbWriteBaseDataItem(oclientinfo,oTrns,"700",rsSupplier.get_Fields("POBox").sValue,10);
            mbWriteBaseDataItem(oclientinfo,oTrns,"701",rsSupplier.get_Fields("Street2").sValue,30);
            mbWriteBaseDataItem(oclientinfo,oTrns,"710",rsSupplier.get_Fields("PhoneNr").sValue,20);
            mbWriteBaseDataItem(oclientinfo,oTrns,"711",rsSupplier.get_Fields("FaxNr").sValue,20);
            mbWriteBaseDataItem(oclientinfo,oTrns,"712",rsSupplier.get_Fields("EMail").sValue,40);
            mbWriteBaseDataItem(oclientinfo,oTrns,"803",rsSupplier.get_Fields("Homepage").sValue,40);

            String sCountry,sLanguage;
            sCountry=DataMethods.gsGetDBValueCache(oclientinfo,"ExternalID","tdCountries","CountryID=" + gsStr2Sql(rsSupplier.get_Item("Country").sValue),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            sLanguage=DataMethods.gsGetDBValueCache(oclientinfo, "ExternalID", "tdUserLanguages", "LanguageID=" + gsStr2Sql(rsSupplier.get_Item("Language").sValue), "",PublicEnums.wfEnumDataSources.wfDBDataSource);
            
            if(!IsNumeric(sLanguage))
                sLanguage="";
            
            if(Extensions.bIsNotNullOrEmpty(sCountry))
                mbWriteBaseDataItem(oclientinfo,oTrns,"702",sCountry,3);                         //Land Lieferant
            if(Extensions.bIsNotNullOrEmpty(sLanguage))
                mbWriteBaseDataItem(oclientinfo,oTrns,"703",sLanguage,2);                        //Sprache

            rs=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdPaymentConditions","ConditionID=" + rsSupplier.get_Item("PaymentConditions").lValue.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);

            if(!rs.EOF) {
                //Nachkomma lt. DATEV:= x.10
                if(rs.get_Item("CashDiscountDuration1").lValue!=0 && rs.get_Item("CashDiscountPercent1").cValue!=0) {
                    // The cash-discount item is the two-digit day count followed by the last two
                    // digits of the percentage times ten. Example: 14 days at 2.5 percent gives 14
                    // and 25, so the value is 1425. At 3 percent it is 1430.
                    s3=Right("00" + rs.get_Item("CashDiscountDuration1").lValue.ToString(),2) +  Right(Convert.ToString(Convert.ToInt32(10*rs.get_Item("CashDiscountPercent1").cValue)),2);
                    mbWriteBaseDataItem(oclientinfo,oTrns,"120",s3,4);                               //Skonto 1
                }
                // The second cash-discount tier is encoded the same way under item 121, and it is
                // also skipped when its days or percentage are 0.
                if(rs.get_Item("CashDiscountDuration2").lValue!=0 && rs.get_Item("CashDiscountPercent2").cValue!=0) {
                    //Nachkomma lt. DATEV:= x.10
                    s3=Right("00" + rs.get_Item("CashDiscountDuration2").lValue.ToString(),2) +  Right(Convert.ToString(Convert.ToInt32(10*rs.get_Item("CashDiscountPercent2").cValue)),2);
                    mbWriteBaseDataItem(oclientinfo,oTrns,"121",s3,4);                               //Skonto 2
                }
                if(rs.get_Item("PaymentTarget").lValue!=0) {
                    // The net due days are written as three digits, so 30 becomes 030.
                    s3=Right("000" + rs.get_Item("PaymentTarget").lValue.ToString(),3);
                    mbWriteBaseDataItem(oclientinfo,oTrns,"122",s3,3);                               //Nettotage
                }

                if(Extensions.bIsNotNullOrEmpty(rs.get_Item("ExternalID").sValue)) {
                    s3=rs.get_Item("ExternalID").sValue;
                    if(IsNumeric(s3))
                        mbWriteBaseDataItem(oclientinfo,oTrns,"123",s3,3);                   //Zahlungsbedingung ID
                }
            }

            // Fill Account Data
            oDynMember=new DynamicObject();
            oDynMember.set_Prop("SupplierID",lSupplierID);
            SysEvents.gbRaiseBeforeEventObject(oclientinfo,"TransferAccountingDatev","GetSupplierBankData","",oDynMember);
            rs=(Recordset)oDynMember.get_vntProp("SupplierBankData",null);
            if(rs==null)
                rs=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdBankDataS","SupplierID=" + lSupplierID.ToString(),"","DefaultBank",PublicEnums.wfEnumDataSources.wfDBDataSource);

            mWriteBankDataItems(oclientinfo,oTrns,rs);

            oDynMember=new DynamicObject();
            oDynMember.set_Prop("SupplierID",lSupplierID);
            oDynMember.set_Prop("Transfer",oTrns);
            SysEvents.gbRaiseAfterEventObject(oclientinfo,"TransferAccountingDatev","TransferSupplier","",oDynMember);

            return true;
        }

        /// <summary>
        /// No open-item XML is produced for customers, so the result is always an empty string.
        /// </summary>
        public override String gsXmlGetOpenItemsCust(ClientInfo oclientinfo,Object oTransfer,Int32 lCustomerID) {
            return "";
        }

        /// <summary>
        /// Sales orders share mbTransferOrder with purchase orders. The flag selects the sales
        /// builder and table names.
        /// </summary>
        private Boolean mbTransferSalesOrder(ClientInfo oClientinfo,clsTransfer oTransfer,Int32 lOrderID,ref String sExternalID) {
            return mbTransferOrder(oClientinfo,oTransfer,lOrderID,true,ref sExternalID);
        }

        /// <summary>
        /// Builds the booking positions of one order and writes one FBOP booking record per
        /// position. A null collection means the builder logged an error, and the method returns
        /// false. An empty collection returns true without writing, with sExternalID left empty.
        /// </summary>
        private Boolean mbTransferOrder(ClientInfo oClientinfo,clsTransfer oTransfer,Int32 lOrderID,Boolean bSales, ref String sExternalID) {
            String sGuid=null;
            Int32 lError;
            Collection colPos;
            String sTable;
            String sTable2=null;

            sExternalID=string.Empty;

            if(bSales) {
                colPos=mcolGetSalesOrderBookingPos(oClientinfo,oTransfer,lOrderID);
                sTable="tdSalesOrders";
                sTable2="SalesOrders";
            } else {
                colPos=mcolGetPurchaseOrderBookingPos(oClientinfo,oTransfer,lOrderID);
                sTable="tdPurchaseOrders";
                sTable2="PurchaseOrders";
            }

            if(colPos==null)
                return false;

            if(colPos.Count()==0)
                return true;

            // When invoice linking is on, a new GUID is stored in the order's DATEVInvoice column
            // and sent with each position in format 2. Mode 2 does this only when
            // Tools.mbReferenceExists finds a reference for the order. In all other cases sGuid
            // stays null.
            if(oTransfer.lInvoiceLink!=0) {
                if(oTransfer.lInvoiceLink!=2 || Tools.mbReferenceExists(oClientinfo,sTable2,lOrderID)) {
                    sGuid=System.Guid.NewGuid().ToString();

                    QueryParams qp=new QueryParams("Order",lOrderID);
                    qp.AddParamString("DATEVGuid",sGuid);

                    DataMethods2.glDBUpdatePQ(oClientinfo,sTable,"DATEVInvoice=@DATEVGuid","OrderID=@Order",qp);
                }
            }

            // The before-event receives the position collection itself, so handlers can change or
            // add positions before they are written.
            DynamicObject oDynMember=new DynamicObject();
            oDynMember.set_Prop("OrderID",lOrderID);
            oDynMember.set_Prop("Transfer",oTransfer);
            oDynMember.set_Prop("colPos",colPos);
            
            if(bSales)
                SysEvents.gbRaiseBeforeEventObject(oClientinfo,"DatevTransfer","TransferSalesOrder","",oDynMember);
            else
                SysEvents.gbRaiseBeforeEventObject(oClientinfo,"DatevTransfer","TransferPurchaseOrder","",oDynMember);

            // The record set is created once for the order. ResetTempSet clears it before each
            // position is filled.
            if(oTransfer.bKNE)
                lError=oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz-KNE");
            else
                lError=oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz");
            if(lError!=0)
                return false;
            
            foreach(BookingPos oPos in colPos) {
                // Both accounts must be numeric and not 0. A bad position aborts the order, and
                // positions already written stay in the file.
                if(!IsNumeric(oPos.sAccount) || !IsNumeric(oPos.sAccount2)) {
                    oClientinfo.oErrors.bAdd(gsTranslate(oClientinfo, "Ungültige Buchungskonten:") +  " " + oPos.sAccount + " " + oPos.sAccount2);
                    return false;
                }
                if(glCInt(oPos.sAccount)==0 || glCInt(oPos.sAccount2)==0) {
                    oClientinfo.oErrors.bAdd(gsTranslate(oClientinfo, "Ungültige Buchungskonten:") +  " " + oPos.sAccount + " " + oPos.sAccount2);
                    return false;
                }

                oTransfer.oWrite.ResetTempSet();
                // Format 2 adds dates, the tax key, the invoice link, the EU country and the
                // booking side (S or P). Other formats cut the text to 30 characters instead.
                if(oTransfer.lFormatType==2) {
                    oTransfer.oWrite.SetField("CreditDebitSign","S",ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("BookingDate",oPos.dtBookingDate,ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("DeliveryDate",oPos.dtDeliveryDate,ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("TaxKey",oPos.lTaxKey.ToString(),ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("DueDate",oPos.dtDueDate,ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("DATEVInvoiceLink",sGuid,ref oTransfer.lErrCount);
                    oTransfer.oWrite.SetField("TaxEUCountry",oPos.sTaxEUCountry,ref oTransfer.lErrCount);

                    if(bSales) {
                        oTransfer.oWrite.SetField("internalBookingType","S",ref oTransfer.lErrCount);
                    } else {
                        oTransfer.oWrite.SetField("internalBookingType","P",ref oTransfer.lErrCount);
                    }

                } else
                    oPos.sText=Left(oPos.sText,30);    //DATEV unterstützt 30 Zeichen
                oTransfer.oWrite.SetField("Konto",oPos.sAccount,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Gegenkonto",oPos.sAccount2,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("BU-Schluessel",oPos.sTaxKey,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Umsatz",oPos.sTurnover,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Belegfeld1",oPos.sOrderNumber,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Datum",oPos.sDate,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Text",oPos.sText,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("EG-ID",oPos.sEUID,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("Waehrungskennung",oPos.sCurrUnit,ref oTransfer.lErrCount);

                oTransfer.oWrite.SetField("Kost1",oPos.sCostCenter,ref oTransfer.lErrCount);
                if(Extensions.bIsNotNullOrEmpty(oPos.sCostObjective))
                    oTransfer.oWrite.SetField("Kost2",oPos.sCostObjective,ref oTransfer.lErrCount);

                String sField2="";
                // This general property is read again for every position. When set, Belegfeld2
                // carries the ExternalID of the order's default payment condition (IsDefault=-1).
                // Otherwise it carries the position's due date in ddMMyy form.
                bool bUseDueDateField2=GeneralProperties.gbGetGeneralProperty(oClientinfo,"DatevTransferPaymentCondInField2");

                if(bUseDueDateField2) {
                    Int32 lPaymCondID=0;
                    if(bSales) {
                        lPaymCondID=(int)DataMethods.glGetDBValue(oClientinfo,"PaymentCondition","tdSalesOrderPayments","IsDefault=-1 AND OrderID=" + lOrderID.ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
                    } else {
                        lPaymCondID=(int)DataMethods.glGetDBValue(oClientinfo,"PaymentCondition","tdPurchaseOrderPayments","IsDefault=-1 AND OrderID=" + lOrderID.ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
                    }
                    if(lPaymCondID!=0) {
                        sField2=DataMethods.gsGetDBValue(oClientinfo,"ExternalID","tdPaymentConditions","ConditionID=" + lPaymCondID.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    }
                } else {
                    sField2=oPos.sDueDate;
                }

                if(Extensions.bIsNotNullOrEmpty(sField2))
                    oTransfer.oWrite.SetField("Belegfeld2",sField2,ref oTransfer.lErrCount);

                if(Extensions.bIsNotNullOrEmpty(oPos.sCurrRate))
                    oTransfer.oWrite.SetField("Kurs",oPos.sCurrRate,ref oTransfer.lErrCount);

                // The after-event runs before WriteTempSet, so handlers can still change the
                // fields of the pending record for this position.
                oDynMember.set_Prop("oPos",oPos);
                if(bSales)
                    SysEvents.gbRaiseAfterEventObject(oClientinfo,"DatevTransfer","TransferSalesOrderPos","",oDynMember);
                else
                    SysEvents.gbRaiseAfterEventObject(oClientinfo,"DatevTransfer","TransferPurchaseOrderPos","",oDynMember);

                lError=oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);
                if(lError!=0)
                    return false;
            }

            // The external ID records the disk number of the run. Disk 12, for example, gives
            // DTNR:12.
            sExternalID="DTNR:" + oTransfer.lDiskNumber.ToString();
            return true;
        }

        private Boolean mbTransferPurchaseOrder(ClientInfo oClientinfo,clsTransfer oTransfer,Int32 lOrderID,ref String sExternalID) {
            return mbTransferOrder(oClientinfo,oTransfer,lOrderID,false,ref sExternalID);
        }

        /// <summary>
        /// Reports a nonzero writer code as a translated error, sets the session value
        /// AccTrans/Datev/Err to -1 and returns true. A code of 0 returns false and leaves both
        /// untouched.
        /// </summary>
        internal static Boolean mbError(ClientInfo oClientinfo,Int32 lError) {
            if(lError!=0) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Fehler bei Datev-Übergabe") + " " + lError.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                oClientinfo.oSessionCache.gbSetValue("AccTrans","Datev","Err",-1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns one sales order into booking positions. It loads the order, determines the
        /// customer account, currency, sign and text, then builds positions for each tax entry, and
        /// appends payment-split bookings when configured. It returns null after logging an error,
        /// and an empty collection when nothing is to be booked.
        /// </summary>
        private Collection mcolGetSalesOrderBookingPos(ClientInfo oClientinfo,clsTransfer oTransfer,Int32 lOrderID) {
            Boolean bReduce;
            String sTmp,sTmp2;

            SalesOrder oSalesOrder=new SalesOrder();
            if(!oSalesOrder.gbLoad(oClientinfo,lOrderID,false)) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Fehler beim Lesen des Belegs") + " " + lOrderID.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }

            //export
            Collection colOut=new Collection();
            
            // The document number is adapted to lOrderNumberLen, which goInitTransfer derives from
            // the format and version.
            String sOrderNr=Tools.msTransformOrderNumber(oClientinfo,oSalesOrder.oMember.get_sProp("OrderNumber",""),oTransfer.lOrderNumberLen);
            DateTime dtDeliveryDate=oSalesOrder.oMember.get_dtProp("DeliveryDate",new DateTime(0L));            

            // bUseOrderDate switches from the booking date to the order date. The short date is
            // day then month, so 7 March gives 0703.
            DateTime dtBookingDate=oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));
            if(oTransfer.bUseOrderDate)
                dtBookingDate=oSalesOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
            
            String sDate;
            sDate=Format(Day(dtBookingDate),"00") + Format(Month(dtBookingDate),"00");

            String sCustNumber;

            // The invoice recipient replaces the ordering customer when InvoiceTo is set. The
            // AccountingDatev/SalesOrder event may then supply CustAccount, which is used as it is
            // and skips the account-number transformation.
            DynamicObject oDynMember=new DynamicObject();
            oDynMember.set_Prop("CustomerID",oSalesOrder.oMember.get_lProp("CustomerID",0));
            oDynMember.set_Prop("CustomerNumber",oSalesOrder.oMember.get_sProp("CustomerNumber",""));

             //Rechnungsempfänger!= Auftragsadresse
            if(oSalesOrder.oMember.get_lProp("InvoiceTo",0)!=0) {
                oDynMember.set_Prop("CustomerID",oSalesOrder.oMember.get_lProp("InvoiceTo",0));
                oDynMember.set_Prop("CustomerNumber",DataMethods.gsGetDBValue(oClientinfo,"CustomerNumber","tdCustomers","CustomerID=" + oSalesOrder.oMember.get_lProp("InvoiceTo",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource));
            }
            SysEvents.gbRaiseBeforeEventObject(oClientinfo,"AccountingDatev","SalesOrder","",oDynMember);

            if(Extensions.bIsNotNullOrEmpty(oDynMember.get_sProp("CustAccount","")))
                sCustNumber=oDynMember.get_sProp("CustAccount","");
            else {
                sCustNumber=Tools.gsTransformAccountNumber(oClientinfo,oDynMember.get_sProp("CustomerNumber",""),oTransfer.lTransformLength,oTransfer.lTransformMethod,true,lOrderID,oDynMember.get_lProp("CustomerID",0));
                if(Extensions.bIsNullOrEmpty(sCustNumber)) {
                    oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",oDynMember.get_sProp("CustomerNumber",""),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return null;
                }
            }

            // The currency defaults to the internal currency of the booking period. With
            // bTransferExternalCurr, a differing order currency is exported with its rate string
            // from msGetCurrRate. Non-KNE formats replace the code with 1 for EUR and 2 for any
            // other currency.
            String sCurrUnit=gsCurrUnitInternal(oClientinfo,oSalesOrder.oMember.get_lProp("BookingPeriod",0));
            String sCurrRate=String.Empty;

            //Wenn Rechnung in fremder Währung
            if(oTransfer.bTransferExternalCurr) {
                if(sCurrUnit!=oSalesOrder.oMember.get_sProp("CurrUnit","")) {
                    sCurrUnit=oSalesOrder.oMember.get_sProp("CurrUnit","");
                    sCurrRate=msGetCurrRate(oClientinfo,oSalesOrder.oMember.get_cProp("CurrRate",Decimal.Zero));
                }
            }

            if(!oTransfer.bKNE)
                sCurrUnit=IIf(sCurrUnit == "EUR","1","2");

            bool bPINV=false;

            // The order type decides the sign. A positive Fincancials value, such as 1 or 2,
            // negates every amount. Otherwise, an order type without direct payment sets bPINV,
            // which also stores the computed due date in dtDueDate.
            Int32 lFinancials=(int)DataMethods.glGetDBValue(oClientinfo,"Fincancials","tdSalesOrderTypes","OrderType=" + oSalesOrder.oMember.get_lProp("OrderType",0).ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            Int32 lDirectPayment=(int)DataMethods.glGetDBValue(oClientinfo,"DirectPayment","tdSalesOrderTypes","OrderType=" + oSalesOrder.oMember.get_lProp("OrderType",0).ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);

            if(lFinancials>0) {
                bReduce=true;
            } else {
                bReduce=false;
                if(lDirectPayment==0) {
                    bPINV=true;
                }
            }

            string sText;
            // The default booking text follows Fincancials. The SalesOrderBookingText event can
            // replace it, and the result is kept as sTmpText for the $1 placeholder.
            switch(lFinancials) {
                case 1:
                    sText=gsTranslate(oClientinfo,"Gutschrift");
                    break;
                case 2:
                    sText=gsTranslate(oClientinfo,"Stornorechnung");
                    break;
                case -3:
                    sText=gsTranslate(oClientinfo,"Anzahlungsrechnung");
                    break;
                case -4:
                    sText=gsTranslate(oClientinfo,"Schlussrechnung");
                    break;
                default:
                    sText=gsTranslate(oClientinfo,"Ausgangsrechnung");
                    break;
            }

            oDynMember=new DynamicObject();
            oDynMember.set_Prop("SalesOrder",oSalesOrder);
            oDynMember.set_Prop("BookingText",sText);
            SysEvents.gbRaiseBeforeEventObject(oClientinfo,"AccountingDatev","SalesOrderBookingText","",oDynMember);

            sText=oDynMember.get_sProp("BookingText","");
            String sTmpText=sText;

            //Sonder-Buchungstext für Datevschnittstelle
            if (Extensions.bIsNotNullOrEmpty(oTransfer.sBookingTextSales))
            {
                sText = oTransfer.sBookingTextSales;
                if (sText.Contains("$10"))
                    sText = Replace(sText, "$10", oSalesOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientinfo, "ProjectNumber", "tdProjects", "ProjectID=" + oSalesOrder.oMember.get_lProp("ProjectID", 0), "", PublicEnums.wfEnumDataSources.wfDBDataSource) : string.Empty, true);
                
                if(sText.Contains("$11"))
                    sText = Replace(sText, "$11", oSalesOrder.oMember.get_sProp("PaymentRefInfo", ""), true);

                sText = Replace(sText,"$1", sTmpText, true);
                sText = Replace(sText,"$2",oSalesOrder.oMember.get_sProp("OrderNumber",""),true);
                sText = Replace(sText,"$3",oSalesOrder.oMember.get_sProp("CustomerNumber",""),true);
                sText = Replace(sText,"$4",oSalesOrder.oMember.get_sProp("Matchcode",""),true);
                sText = Replace(sText,"$5",oSalesOrder.oMember.get_sProp("ReferenceText",""),true);
                sText = Replace(sText,"$6",oSalesOrder.oMember.get_sProp("ReferenceOrderNumber",""),true);
                sText = Replace(sText,"$7",oSalesOrder.oMember.get_sProp("MainReferenceNumber",""),true);
                sText = Replace(sText,"$8",oSalesOrder.oMember.get_sProp("Name1",""),true);
                sText = Replace(sText,"$9",oSalesOrder.oMember.get_sProp("Name2",""),true);
            }
               
            // Positions are grouped per tax entry of the order, so each tax key is booked
            // separately.
            foreach(SalesOrderTax oSalesTax in oSalesOrder.Taxes) {
                //group all sales positions of that tax key by sales account (and authorisation, but not needed)
                Collection colReduce=mcolGetGroupedSalesOrderPos(oTransfer,oClientinfo,oSalesOrder,oSalesTax);
                if(colReduce==null)
                    return null;

                // With several groups and clearing enabled, one entry books the tax entry total
                // from the customer to the clearing account for the tax key. Each group is then
                // booked from the clearing account to its revenue account with the net sum.
                // Otherwise each group is booked directly against the customer with net plus tax.
                if(colReduce.Count()>1 && !oTransfer.bNoClearing) {
                    Int32 lID=TaxKeysTaxCodes.glGetClearingAccount(oClientinfo,true,oSalesTax.lTaxKey,oSalesOrder.oMember.get_lProp("DivisionNr",0));
                    if(lID==0) {
                        oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo,"Verrechnungskonto für Steuerschlüssel $1 fehlt"),"$1",gsCStr(oSalesTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                        return null;
                    }
                    Recordset rsAcc=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts","AccountID=" + lID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    if(rsAcc.EOF) {
                        oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Verrechnungskonto für Steuerschlüssel $1 fehlerhaft"),"$1",gsCStr(oSalesTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                        return null;
                    }
                    // DatevAccount is preferred when it is not NULL, and AccountNumber is used
                    // otherwise. The same rule applies to every account read in this file.
                    if(IsDBNull(rsAcc.get_Fields("DatevAccount").Value))
                        sTmp2=rsAcc.get_Fields("AccountNumber").sValue;
                    else
                        sTmp2=rsAcc.get_Fields("DatevAccount").sValue;

                    Boolean bAuto=rsAcc.get_Fields("DatevAutomatic").bValue;
                    
                    rsAcc.Close();

                    sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                    String sAccGeg=sTmp2;

                    BookingPos oPos=new BookingPos();
                    // An automatic clearing account is booked without a tax code. Otherwise the
                    // tax key's code is needed: KNE sends it in sTaxKey, and the other formats
                    // prefix it to the last five account digits. Example: code 9 and account 8400
                    // give 908400.
                    if(bAuto)
                        oPos.sAccount2=sTmp2;
                    else {
                        Int32 lTaxCode=glGetTaxKeyTaxCode(oClientinfo,oTransfer.lAppType,oSalesTax.lTaxKey,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)));
                        // -1 means no tax-code transformation is set up for this tax key on the
                        // booking date.
                        if(lTaxCode==-1) {
                            oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt"),"$1",gsCStr(oSalesTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                            return null;
                        }
                        oPos.lTaxKey=oSalesTax.lTaxKey;
                        if(oTransfer.bKNE) {
                            oPos.sAccount2=sTmp2;
                            oPos.sTaxKey=gsCStr(lTaxCode);
                        }
                        else {
                            sTmp2=lTaxCode.ToString() + Format(Convert.ToDecimal(Right(sTmp2,5)),"00000");
                            oPos.sAccount2=sTmp2;
                        }
                    }

                    Decimal cVal;
                    // With a nonzero PriceType the tax base alone is booked, and otherwise base
                    // plus tax. The grouping code treats the base as gross in the first case.
                    if(oSalesOrder.oMember.get_lProp("PriceType",0)!=0)
                        cVal=oSalesTax.cTaxBase;
                    else
                        cVal=oSalesTax.cTaxBase + oSalesTax.cTaxValue;

                    // Unless foreign-currency transfer is on, amounts are converted with the
                    // order's currency and rate on its booking date.
                    if(!oTransfer.bTransferExternalCurr)
                        cVal=gcCurrConvert(oClientinfo,cVal,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oSalesOrder.oMember.get_sProp("CurrUnit",""),oSalesOrder.oMember.get_dProp("CurrRate",0d));

                    if(bReduce)
                        cVal=-cVal;
                    
                    // Amounts are sent in cents without a decimal point: 119.00 becomes 11900, or
                    // -11900 for a reducing order type.
                    oPos.sTurnover=Format(cVal * 100,"0");
                    oPos.sOrderNumber=sOrderNr;
                    oPos.sDate=sDate;
                    oPos.dtBookingDate=dtBookingDate;
                    oPos.dtDeliveryDate=dtDeliveryDate;
                    oPos.sText=sText;
                    oPos.sAccount=sCustNumber;
                    oPos.sEUID=oSalesOrder.oMember.get_sProp("VATNumber","");
                    oPos.sTaxEUCountry=oSalesOrder.oMember.get_sProp("TaxEUCountry","");
                    oPos.sCurrUnit=sCurrUnit;
                    oPos.sCurrRate=sCurrRate;
                    oPos.sCostCenter="";
                    oPos.sCostObjective="";

                    // The due date is the order date when bUseOrderDueDate is set. Otherwise it is
                    // the first payment's valuta date, or the booking date when that is invalid,
                    // plus its PaymentTarget days. Without payments no due date is set.
                    if(oTransfer.bUseOrderDueDate) {
                        DateTime dt=oSalesOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                        oPos.sDueDate=dt.ToString("ddMMyy");
                        if(bPINV)
                            oPos.dtDueDate=dt;
                    }
                    else if(oSalesOrder.Payments.lCount()>0) {
                        DateTime dt=oSalesOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                        if(!gbDate(dt))
                            dt=oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                        dt=DateAdd("d",oSalesOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                        oPos.sDueDate=dt.ToString("ddMMyy");
                        if(bPINV)
                            oPos.dtDueDate=dt;
                    }
                    
                    colOut.Add(oPos);

                    // Each group becomes a net booking with the clearing account as Konto and the
                    // revenue account as Gegenkonto.
                    foreach(GroupedPos oGroupedPos in colReduce) {
                        oPos=new BookingPos();
                        Recordset rs=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts", "Accountnumber="+ Extensions.gs2Sql(oGroupedPos.sAccount),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);

                        if(rs.EOF)
                            sTmp2=oGroupedPos.sAccount;
                        else {
                            if(IsDBNull(rs.get_Fields("DatevAccount").Value))
                                sTmp2=rs.get_Fields("AccountNumber").sValue;
                            else
                                sTmp2=rs.get_Fields("DatevAccount").sValue;
                        }
                        Boolean bAutomatic=false;
                        if(!rs.EOF)
                            bAutomatic=rs.get_Item("DATEVAutomatic").bValue;
                        rs.Close();

                        sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                        // If the clearing account or the revenue account is automatic, tax code 40
                        // is attached, either as sTaxKey in KNE or as a prefix to the last five
                        // digits. When neither is automatic, the plain padded account is used.
                        if(!bAuto && !bAutomatic)
                            oPos.sAccount2=sTmp2;
                        else {
                            if(oTransfer.bKNE) {
                                oPos.sAccount2=sTmp2;
                                oPos.sTaxKey="40";
                            }
                            else {
                                sTmp2="40" + Format(Convert.ToDecimal(Right(sTmp2,5)),"00000");
                                oPos.sAccount2=sTmp2;
                            }
                        }

                        cVal=oGroupedPos.cNetSum;

                        if(!oTransfer.bTransferExternalCurr)
                            cVal=gcCurrConvert(oClientinfo,cVal,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oSalesOrder.oMember.get_sProp("CurrUnit",""),oSalesOrder.oMember.get_dProp("CurrRate",0d));

                        if(bReduce)
                            cVal=-cVal;

                        oPos.sTurnover=Format(cVal * 100,"0");
                        oPos.sOrderNumber=sOrderNr;
                        oPos.sDate=sDate;
                        oPos.dtBookingDate=dtBookingDate;
                        oPos.sText=sText;
                        oPos.sAccount=sAccGeg;
                        oPos.sEUID=oSalesOrder.oMember.get_sProp("VATNumber","");
                        oPos.sTaxEUCountry=oSalesOrder.oMember.get_sProp("TaxEUCountry","");
                        oPos.sCurrUnit=sCurrUnit;
                        oPos.sCurrRate=sCurrRate;
                        oPos.sCostCenter=oGroupedPos.sCostCenter;
                        oPos.sCostObjective=oGroupedPos.sCostObjective;
                        if(oTransfer.bSplitByDelivery)
                            oPos.dtDeliveryDate=oGroupedPos.dtDeliveryDate;
                        else
                            oPos.dtDeliveryDate=dtDeliveryDate;


                        if(oTransfer.bUseOrderDueDate) {
                            DateTime dt=oSalesOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }
                        else if(oSalesOrder.Payments.lCount()>0) {
                            DateTime dt=oSalesOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                            if(!gbDate(dt))
                                dt=oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                            dt=DateAdd("d",oSalesOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }

                        // The position IDs collected for the group travel with the booking in
                        // oDynMember, where event handlers can read them.
                        if(Extensions.bIsNotNullOrEmpty(oGroupedPos.sPosIDs)) {
                            if(oPos.oDynMember==null)
                                oPos.oDynMember=new DynamicObject();

                            oPos.oDynMember.set_Prop("sPosIDs",oGroupedPos.sPosIDs);
                        }

                        colOut.Add(oPos);
                    }
                }
                else if(colReduce.Count()==1 || oTransfer.bNoClearing) {
                    foreach(GroupedPos oGroupedPos in colReduce) {
                        BookingPos oPos=new BookingPos();
                        Boolean bAutomatic=false;
                        Recordset rs=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts","Accountnumber="+ Extensions.gs2Sql(oGroupedPos.sAccount),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                        // An account number that is not in tdImpersonalAccounts is treated as
                        // automatic, so it is sent without a tax code.
                        if(rs.EOF) {
                            sTmp2=oGroupedPos.sAccount;
                            bAutomatic=true;
                        }
                        else {
                            if(IsDBNull(rs.get_Fields("DatevAccount").Value))
                                sTmp2=rs.get_Fields("AccountNumber").sValue;
                            else
                                sTmp2=rs.get_Fields("DatevAccount").sValue;
                            bAutomatic=rs.get_Fields("DatevAutomatic").bValue;
                        }
                        rs.Close();
                        
                        sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                        if(bAutomatic)
                            oPos.sAccount2=sTmp2;
                        else {
                            Int32 lTaxCode=glGetTaxKeyTaxCode(oClientinfo,oTransfer.lAppType,oSalesTax.lTaxKey,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)));
                            if(lTaxCode==-1) {
                                oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt"),"$1",gsCStr(oSalesTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                                return null;
                            }
                            oPos.lTaxKey=oSalesTax.lTaxKey;
                            
                            if(oTransfer.bKNE) {
                                oPos.sTaxKey=gsCStr(lTaxCode);
                            }
                            else {
                                sTmp2=lTaxCode.ToString() + Format(Convert.ToDecimal(Right(sTmp2,5)),"00000");
                            }
                            oPos.sAccount2=sTmp2;
                        }

                        // The group's gross amount is used here, because no separate clearing
                        // entry carries the tax.
                        Decimal cVal=oGroupedPos.cNetSum + oGroupedPos.cTaxSum;

                        if(!oTransfer.bTransferExternalCurr)
                            cVal=gcCurrConvert(oClientinfo,cVal,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oSalesOrder.oMember.get_sProp("CurrUnit",""),oSalesOrder.oMember.get_dProp("CurrRate",0d));

                        if(bReduce)
                            cVal=-cVal;

                        oPos.sTurnover=Format(cVal * 100,"0");
                        oPos.sOrderNumber=sOrderNr;
                        oPos.sDate=sDate;
                        oPos.dtBookingDate=dtBookingDate;
                        oPos.sText=sText;
                        oPos.sAccount=sCustNumber;
                        oPos.sEUID=oSalesOrder.oMember.get_sProp("VATNumber","");
                        oPos.sTaxEUCountry=oSalesOrder.oMember.get_sProp("TaxEUCountry","");
                        oPos.sCurrUnit=sCurrUnit;
                        oPos.sCurrRate=sCurrRate;
                        oPos.sCostCenter=oGroupedPos.sCostCenter;
                        oPos.sCostObjective=oGroupedPos.sCostObjective;
                        if(oTransfer.bSplitByDelivery)
                            oPos.dtDeliveryDate=oGroupedPos.dtDeliveryDate;
                        else
                            oPos.dtDeliveryDate=dtDeliveryDate;
                        

                        if(oTransfer.bUseOrderDueDate) {
                            DateTime dt=oSalesOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }
                        else if(oSalesOrder.Payments.lCount()>0) {
                            DateTime dt=oSalesOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                            if(!gbDate(dt))
                                dt=oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                            dt=DateAdd("d",oSalesOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }

                        if(Extensions.bIsNotNullOrEmpty(oGroupedPos.sPosIDs)) {
                            if(oPos.oDynMember==null)
                                oPos.oDynMember=new DynamicObject();

                            oPos.oDynMember.set_Prop("sPosIDs",oGroupedPos.sPosIDs);
                        }

                        colOut.Add(oPos);
                    }
                }
            }

            // Payment splitting applies only with positions present, the option enabled and at
            // least two payments. It first books the order's gross sum from the customer to the
            // split clearing account. Then it books each payment back from the clearing account to
            // the customer, with that payment's own due date and amount.
            if(colOut.Count()>0 && oTransfer.bCreateSplittingBookings && oSalesOrder.Payments.lCount()>1) {
                if(oTransfer.lSplitBookingsClearingAccount==0) {
                    oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Verrechnungskonto für Zahlungsaufteilung fehlt"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return null;
                }
                Recordset rsAcc=DataMethods.grsGetDBRecordset(oClientinfo,"DatevAccount,AccountNumber,DatevAutomatic","tdImpersonalAccounts","AccountID=" + oTransfer.lSplitBookingsClearingAccount.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(rsAcc.EOF) {
                    oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo, "Verrechnungskonto für Zahlungsaufteilung fehlerhaft"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return null;
                }
                if(IsDBNull(rsAcc.get_Fields("DatevAccount").Value))
                    sTmp=rsAcc.get_Fields("AccountNumber").sValue;
                else
                    sTmp=rsAcc.get_Fields("DatevAccount").sValue;

                Boolean bAuto=rsAcc.get_Fields("DatevAutomatic").bValue;

                sTmp=Left(sTmp + "000000000",oTransfer.lTransformLength - 1);

                // The clone copies the first position's document number, text, currency and EU
                // data. The dates, cost fields, accounts and amount are overwritten below.
                BookingPos oPos=(BookingPos)((BookingPos)colOut[0]).Clone();

                oPos.sDate=sDate;
                oPos.dtBookingDate=dtBookingDate;
                oPos.dtDeliveryDate=dtDeliveryDate;
                oPos.sCostObjective=string.Empty;
                oPos.sCostCenter=string.Empty;

                // An automatic split clearing account gets tax code 40, either as sTaxKey in KNE
                // or as a prefix to its last five digits.
                if(bAuto) {
                    if(oTransfer.bKNE) {
                        oPos.sTaxKey="40";
                    }
                    else {
                        sTmp="40" + Format(Convert.ToDecimal(Right(sTmp,5)),"00000");
                    }
                }
                oPos.sAccount=sTmp;
                oPos.sAccount2=sCustNumber;

                Decimal cAmount=oSalesOrder.oMember.get_cProp("OrderSumGross",Decimal.Zero);
                if(!oTransfer.bTransferExternalCurr)
                    cAmount=gcCurrConvert(oClientinfo,cAmount,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oSalesOrder.oMember.get_sProp("CurrUnit",""),oSalesOrder.oMember.get_dProp("CurrRate",0d));

                if(bReduce)
                    cAmount=-cAmount;

                oPos.sTurnover=Format(cAmount * 100,"0");
                colOut.Add(oPos);

                // Each payment entry swaps the two accounts of the gross entry and carries its own
                // valuta date plus PaymentTarget as the due date.
                foreach(SalesOrderPayment oPayment in oSalesOrder.Payments) {
                    BookingPos oPos2=(BookingPos)oPos.Clone();
                    oPos2.sAccount2=oPos2.sAccount;
                    oPos2.sAccount=sCustNumber;

                    DateTime dt=oPayment.oMember.get_dtProp("ValutaDate",new DateTime(0L));
                    if(!gbDate(dt))
                        dt=oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                    dt=DateAdd("d",oPayment.oMember.get_lProp("PaymentTarget"),dt);

                    oPos2.sDueDate=dt.ToString("ddMMyy");
                    if(bPINV)
                        oPos2.dtDueDate=dt;


                    cAmount=oPayment.oMember.get_cProp("PaymentSum",Decimal.Zero);
                    if(!oTransfer.bTransferExternalCurr)
                        cAmount=gcCurrConvert(oClientinfo,cAmount,oSalesOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oSalesOrder.oMember.get_sProp("CurrUnit",""),oSalesOrder.oMember.get_dProp("CurrRate",0d));

                    if(bReduce)
                        cAmount=-cAmount;

                    oPos2.sTurnover=Format(cAmount * 100,"0");
                    colOut.Add(oPos2);
                }
            }

            return colOut;
        }

        /// <summary>
        /// Purchase counterpart of mcolGetSalesOrderBookingPos with the same booking scheme, apart
        /// from these differences. The document number may come from ReferenceOrderNumber. There is
        /// no account event. Tax codes come from glGetTaxKeyTaxCode2. Negative Fincancials reduce.
        /// Due dates can be suppressed.
        /// </summary>
        private Collection mcolGetPurchaseOrderBookingPos(ClientInfo oClientinfo,clsTransfer oTransfer,Int32 lOrderID) {
            BookingPos oPos;
            Collection colReduce, colOut;

            Boolean bReduce;

            Int32 lFinancials;
            String sOrderNr;
            DateTime dtDeliveryDate, dtBookingDate;
            String sTmp;
            String sTmp2;

            PurchaseOrder oPurchaseOrder=new PurchaseOrder();
            if(!oPurchaseOrder.gbLoad(oClientinfo,lOrderID,false)) {
                oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo,"Fehler beim Lesen des Belegs") + " " + lOrderID.ToString(),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }

            //export
            colOut=new Collection();
            
            sOrderNr=oPurchaseOrder.oMember.get_sProp("OrderNumber","");
            // The supplier's reference number replaces the order number unless
            // bPurchaseFixOrderNumber is set. Spaces are removed before the length transformation.
            if(!oTransfer.bPurchaseFixOrderNumber && Extensions.bIsNotNullOrEmpty(oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber",""))) {
                sOrderNr=oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber","");
            }
            sOrderNr=Replace(sOrderNr," ","",true);

            sOrderNr=Tools.msTransformOrderNumber(oClientinfo,sOrderNr,oTransfer.lOrderNumberLen);
            dtDeliveryDate=oPurchaseOrder.oMember.get_dtProp("DeliveryDate",new DateTime(0L));

            dtBookingDate=oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));
            if(oTransfer.bUseOrderDate)
                dtBookingDate=oPurchaseOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
            
            String sDate=Format(Day(dtBookingDate),"00") + Format(Month(dtBookingDate),"00");

            String sSupplierNumber;
            Int32 lSupplierID=oPurchaseOrder.oMember.get_lProp("SupplierID",0);
            sSupplierNumber=oPurchaseOrder.oMember.get_sProp("SupplierNumber","");

            //Rechnungsempfänger!= Auftragsadresse
            if(oPurchaseOrder.oMember.get_lProp("InvoiceFrom",0)!=0) {
                lSupplierID=oPurchaseOrder.oMember.get_lProp("InvoiceFrom",0);
                sSupplierNumber=DataMethods.gsGetDBValue(oClientinfo,"SupplierNumber","tdSuppliers","SupplierID=" + lSupplierID.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            }

            // The untransformed supplier number is kept in sCustNumber only for the error message
            // below.
            String sCustNumber=sSupplierNumber;
            sSupplierNumber=Tools.gsTransformAccountNumber(oClientinfo,sSupplierNumber,oTransfer.lTransformLength,oTransfer.lTransformMethod,false,lOrderID,lSupplierID);
            if(Extensions.bIsNullOrEmpty(sSupplierNumber)) {
                oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",sCustNumber,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }

            String sCurrUnit=gsCurrUnitInternal(oClientinfo,oPurchaseOrder.oMember.get_lProp("BookingPeriod",0));
            String sCurrRate=String.Empty;

            //Wenn Rechnung in fremder Währung
            if(oTransfer.bTransferExternalCurr) {
                if(sCurrUnit!=oPurchaseOrder.oMember.get_sProp("CurrUnit","")) {
                    sCurrUnit=oPurchaseOrder.oMember.get_sProp("CurrUnit","");
                    sCurrRate=msGetCurrRate(oClientinfo,oPurchaseOrder.oMember.get_cProp("CurrRate",Decimal.Zero));
                }
            }

            if(!oTransfer.bKNE)
                sCurrUnit=IIf(sCurrUnit == "EUR","1","2");

            bool bPINV=false;

            lFinancials=(int)DataMethods.glGetDBValue(oClientinfo,"Fincancials","tdPurchaseOrderTypes","OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType",0).ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            // The sign rule is the reverse of the sales side. A negative Fincancials value negates
            // the amounts and sets bPINV, and any other value books unchanged.
            if(lFinancials<0) {
                bReduce=true;
                bPINV=true;
            } else {
                bReduce=false;
            }

            String sText;
            switch(lFinancials) {
                case 1:
                    sText=gsTranslate(oClientinfo,"Gutschrift");
                    break;
                case 2:
                    sText=gsTranslate(oClientinfo,"Stornorechnung");
                    break;
                default:
                    sText=gsTranslate(oClientinfo,"Eingangsrechnung");
                    break;
            }

            String sTmpText=sText;

            //Sonder-Buchungstext für Datevschnittstelle
            if (Extensions.bIsNotNullOrEmpty(oTransfer.sBookingTextPurchase))
            {
                sText = oTransfer.sBookingTextPurchase;
                // Purchase texts support $10 but not $11. $10 is still replaced before $1 for the
                // same reason as on the sales side.
                if (sText.Contains("$10"))
                    sText = Replace(sText, "$10", oPurchaseOrder.oMember.get_lProp("ProjectID", 0) > 0 ? DataMethods.gsGetDBValue(oClientinfo, "ProjectNumber", "tdProjects", "ProjectID=" + oPurchaseOrder.oMember.get_lProp("ProjectID", 0), "", PublicEnums.wfEnumDataSources.wfDBDataSource) : string.Empty, true);

                sText = Replace(sText,"$1", sTmpText, true);
                sText = Replace(sText,"$2",oPurchaseOrder.oMember.get_sProp("OrderNumber",""),true);
                sText = Replace(sText,"$3",oPurchaseOrder.oMember.get_sProp("SupplierNumber",""),true);
                sText = Replace(sText,"$4",oPurchaseOrder.oMember.get_sProp("Matchcode",""),true);
                sText = Replace(sText,"$5",oPurchaseOrder.oMember.get_sProp("ReferenceText",""),true);
                sText = Replace(sText,"$6",oPurchaseOrder.oMember.get_sProp("ReferenceOrderNumber",""),true);
                sText = Replace(sText,"$7",oPurchaseOrder.oMember.get_sProp("MainReferenceNumber",""),true);
                sText = Replace(sText,"$8",oPurchaseOrder.oMember.get_sProp("Name1",""),true);
                sText = Replace(sText,"$9",oPurchaseOrder.oMember.get_sProp("Name2",""),true);
            }
            
            foreach(PurchaseOrderTax oPurchaseTax in oPurchaseOrder.Taxes) {
                //group all purchase positions of that tax key by sales account (and authorisation, but not needed)
                colReduce=mcolGetGroupedPurchaseOrderPos(oTransfer,oClientinfo,oPurchaseOrder,oPurchaseTax);
                if(colReduce==null)
                    return null;

                //bei Aufteilung werden 1. Aufwandskonto mit NettoSumme und eine steuer gebucht
                if(colReduce.Count()>1 && !oTransfer.bNoClearing) {
                    Int32 lID=TaxKeysTaxCodes.glGetClearingAccount(oClientinfo,false,oPurchaseTax.lTaxKey,oPurchaseOrder.oMember.get_lProp("DivisionNr",0));
                    if(lID==0) {
                        oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo,"Verrechnungskonto für Steuerschlüssel $1 fehlt"),"$1",gsCStr(oPurchaseTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                        return null;
                    }

                    oPos=new BookingPos();
                    Recordset rsAcc=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts","AccountID=" + lID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    if(rsAcc.EOF) {
                        oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Verrechnungskonto für Steuerschlüssel $1 fehlerhaft"),"$1",gsCStr(oPurchaseTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                        return null;
                    }
                    if(IsDBNull(rsAcc.get_Fields("DatevAccount").Value))
                        sTmp2=rsAcc.get_Fields("AccountNumber").sValue;
                    else
                        sTmp2=rsAcc.get_Fields("DatevAccount").sValue;

                    Boolean bAuto=rsAcc.get_Fields("DatevAutomatic").bValue;
                    
                    rsAcc.Close();

                    sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                    String sAccGeg=sTmp2;

                    if(bAuto)
                        oPos.sAccount2=sTmp2;
                    else {
                        Int32 lTaxCode=glGetTaxKeyTaxCode2(oClientinfo,oTransfer.lAppType,oPurchaseTax.lTaxKey,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)));
                        if(lTaxCode==-1) {
                            oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt"),"$1",gsCStr(oPurchaseTax.lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                            return null;
                        }
                        oPos.lTaxKey=oPurchaseTax.lTaxKey;

                        if(oTransfer.bKNE) {
                            oPos.sAccount2=sTmp2;
                            oPos.sTaxKey=gsCStr(lTaxCode);
                        }
                        else {
                            sTmp2=lTaxCode.ToString() + Format(Convert.ToDecimal(Right(sTmp2,5)),"00000");
                            oPos.sAccount2=sTmp2;
                        }
                    }

                    Decimal cVal;
                    if(oPurchaseOrder.oMember.get_lProp("PriceType",0)!=0)
                        cVal=oPurchaseTax.cTaxBase;
                    else
                        cVal=oPurchaseTax.cTaxBase+oPurchaseTax.cTaxValue;

                    if(!oTransfer.bTransferExternalCurr)
                        cVal=gcCurrConvert(oClientinfo,cVal,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oPurchaseOrder.oMember.get_sProp("CurrUnit",""),oPurchaseOrder.oMember.get_dProp("CurrRate",0d));

                    if(bReduce)
                        cVal=-cVal;

                    oPos.sTurnover=Format(cVal * 100,"0");
                    oPos.sOrderNumber=sOrderNr;
                    oPos.sDate=sDate;
                    oPos.dtBookingDate=dtBookingDate;
                    oPos.dtDeliveryDate=dtDeliveryDate;
                    oPos.sText=sText;
                    oPos.sAccount=sSupplierNumber;
                    oPos.sEUID=oPurchaseOrder.oMember.get_sProp("VATNumber","");
                    oPos.sTaxEUCountry=oPurchaseOrder.oMember.get_sProp("TaxEUCountry","");
                    oPos.sCurrUnit=sCurrUnit;
                    oPos.sCurrRate=sCurrRate;
                    oPos.sCostCenter="";
                    oPos.sCostObjective="";

                    if(oTransfer.bUseOrderDueDate) {
                        DateTime dt=oPurchaseOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                        oPos.sDueDate=dt.ToString("ddMMyy");
                        if(bPINV)
                            oPos.dtDueDate=dt;
                    }
                    else if(oPurchaseOrder.Payments.lCount()>0 && !oTransfer.bPurchaseNoDueDate) {
                        DateTime dt=oPurchaseOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                        if(!gbDate(dt))
                            dt=oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                        dt=DateAdd("d",oPurchaseOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                        oPos.sDueDate=dt.ToString("ddMMyy");
                        if(bPINV)
                            oPos.dtDueDate=dt;
                    }
                    
                    colOut.Add(oPos);


                    //Neue (echte) Positionen
                    foreach(GroupedPos oGroupedPos in colReduce) {
                        oPos=new BookingPos();
                        Recordset rs=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts", "Accountnumber="+ Extensions.gs2Sql(oGroupedPos.sAccount),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);

                        if(rs.EOF)
                            sTmp2=oGroupedPos.sAccount;
                        else {
                            if(IsDBNull(rs.get_Fields("DatevAccount").Value))
                                sTmp2=rs.get_Fields("AccountNumber").sValue;
                            else
                                sTmp2=rs.get_Fields("DatevAccount").sValue;
                        }
                        Boolean bAutomatic=false;
                        if(!rs.EOF)
                            bAutomatic=rs.get_Item("DATEVAutomatic").bValue;
                        rs.Close();

                        sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                        if(!bAuto && !bAutomatic)
                            oPos.sAccount2=sTmp2;
                        else {
                            if(oTransfer.bKNE) {
                                oPos.sAccount2=sTmp2;
                                oPos.sTaxKey="40";
                            }
                            else {
                                sTmp2="40" + Format(Convert.ToDecimal(Right(sTmp2,5)),"00000");
                                oPos.sAccount2=sTmp2;
                            }
                        }

                        cVal=oGroupedPos.cNetSum;

                        if(!oTransfer.bTransferExternalCurr)
                            cVal=gcCurrConvert(oClientinfo,cVal,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oPurchaseOrder.oMember.get_sProp("CurrUnit",""),oPurchaseOrder.oMember.get_dProp("CurrRate",0d));

                        if(bReduce)
                            cVal=-cVal;

                        oPos.sTurnover=Format(cVal * 100,"0");
                        oPos.sOrderNumber=sOrderNr;
                        oPos.sDate=sDate;
                        oPos.dtBookingDate=dtBookingDate;
                        oPos.sText=sText;
                        oPos.sAccount=sAccGeg;
                        oPos.sEUID=oPurchaseOrder.oMember.get_sProp("VATNumber","");
                        oPos.sTaxEUCountry=oPurchaseOrder.oMember.get_sProp("TaxEUCountry","");
                        oPos.sCurrUnit=sCurrUnit;
                        oPos.sCurrRate=sCurrRate;
                        oPos.sCostCenter=oGroupedPos.sCostCenter;
                        oPos.sCostObjective=oGroupedPos.sCostObjective;
                        if(oTransfer.bSplitByDelivery)
                            oPos.dtDeliveryDate=oGroupedPos.dtDeliveryDate;
                        else
                            oPos.dtDeliveryDate=dtDeliveryDate;

                        if(oTransfer.bUseOrderDueDate) {
                            DateTime dt=oPurchaseOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }
                        else if(oPurchaseOrder.Payments.lCount()>0 && !oTransfer.bPurchaseNoDueDate) {
                            DateTime dt=oPurchaseOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                            if(!gbDate(dt))
                                dt=oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                            dt=DateAdd("d",oPurchaseOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }

                        if(Extensions.bIsNotNullOrEmpty(oGroupedPos.sPosIDs)) {
                            if(oPos.oDynMember==null)
                                oPos.oDynMember=new DynamicObject();

                            oPos.oDynMember.set_Prop("sPosIDs",oGroupedPos.sPosIDs);
                        }

                        colOut.Add(oPos);
                    }
                }
                else if(colReduce.Count()==1 || oTransfer.bNoClearing) {
                    foreach(GroupedPos oGroupedPos in colReduce) {
                        oPos=new BookingPos();
                        Recordset rs=DataMethods.grsGetDBRecordset(oClientinfo,"*","tdImpersonalAccounts", "Accountnumber="+ Extensions.gs2Sql(oGroupedPos.sAccount),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);

                        Boolean bAuto;
                        // A missing account row counts as automatic here as well. sAccount2 is set
                        // after the branch, so it holds either the plain padded account or the
                        // tax-coded form.
                        if(rs.EOF) {
                            sTmp2=oGroupedPos.sAccount;
                            bAuto=true;
                        }
                        else {
                            if(IsDBNull(rs.get_Fields("DatevAccount").Value))
                                sTmp2=rs.get_Fields("AccountNumber").sValue;
                            else
                                sTmp2=rs.get_Fields("DatevAccount").sValue;
                            bAuto=rs.get_Fields("DatevAutomatic").bValue;
                        }
                        rs.Close();

                        sTmp2=Left(sTmp2 + "000000000",oTransfer.lTransformLength - 1);
                        if (!bAuto)
                        {
                            Int32 lTaxCode = glGetTaxKeyTaxCode2(oClientinfo, oTransfer.lAppType, oPurchaseTax.lTaxKey, oPurchaseOrder.oMember.get_dtProp("BookingDate", new DateTime(0L)));
                            if (lTaxCode == -1)
                            {
                                oClientinfo.oErrors.bAdd(0, Replace(gsTranslate(oClientinfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt"), "$1", gsCStr(oPurchaseTax.lTaxKey), true), "", PublicEnums.wfEnumErrorTypes.wfAppErrors);
                                return null;
                            }
                            oPos.lTaxKey = oPurchaseTax.lTaxKey;

                            if (oTransfer.bKNE)
                            {
                                oPos.sTaxKey = gsCStr(lTaxCode);
                            }
                            else
                            {
                                sTmp2 = lTaxCode.ToString() + Format(Convert.ToDecimal(Right(sTmp2, 5)), "00000");
                            }
                        }
                        oPos.sAccount2=sTmp2;

                        Decimal cVal=oGroupedPos.cNetSum + oGroupedPos.cTaxSum;

                        if(!oTransfer.bTransferExternalCurr)
                            cVal=gcCurrConvert(oClientinfo,cVal,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oPurchaseOrder.oMember.get_sProp("CurrUnit",""),oPurchaseOrder.oMember.get_dProp("CurrRate",0d));

                        if(bReduce)
                            cVal=-cVal;

                        oPos.sTurnover=Format(cVal * 100,"0");
                        oPos.sOrderNumber=sOrderNr;
                        oPos.sDate=sDate;
                        oPos.dtBookingDate=dtBookingDate;
                        oPos.sText=sText;
                        oPos.sAccount=sSupplierNumber;
                        oPos.sEUID=oPurchaseOrder.oMember.get_sProp("VATNumber","");
                        oPos.sTaxEUCountry=oPurchaseOrder.oMember.get_sProp("TaxEUCountry","");
                        oPos.sCurrUnit=sCurrUnit;
                        oPos.sCurrRate=sCurrRate;
                        oPos.sCostCenter=oGroupedPos.sCostCenter;
                        oPos.sCostObjective=oGroupedPos.sCostObjective;
                        if(oTransfer.bSplitByDelivery)
                            oPos.dtDeliveryDate=oGroupedPos.dtDeliveryDate;
                        else
                            oPos.dtDeliveryDate=dtDeliveryDate;

                        if(oTransfer.bUseOrderDueDate) {
                            DateTime dt=oPurchaseOrder.oMember.get_dtProp("OrderDate",new DateTime(0L));
                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }
                        else if(oPurchaseOrder.Payments.lCount()>0 && !oTransfer.bPurchaseNoDueDate) {
                            DateTime dt=oPurchaseOrder.Payments.get_oItem(0).oMember.get_dtProp("ValutaDate",new DateTime(0L));
                            if(!gbDate(dt))
                                dt=oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                            dt=DateAdd("d",oPurchaseOrder.Payments.get_oItem(0).oMember.get_lProp("PaymentTarget"),dt);

                            oPos.sDueDate=dt.ToString("ddMMyy");
                            if(bPINV)
                                oPos.dtDueDate=dt;
                        }

                        if(Extensions.bIsNotNullOrEmpty(oGroupedPos.sPosIDs)) {
                            if(oPos.oDynMember==null)
                                oPos.oDynMember=new DynamicObject();

                            oPos.oDynMember.set_Prop("sPosIDs",oGroupedPos.sPosIDs);
                        }

                        colOut.Add(oPos);
                    }
                }
            }

            // Payment splitting works as on the sales side, with the supplier account in place of
            // the customer account.
            if(colOut.Count()>0 && oTransfer.bCreateSplittingBookings && oPurchaseOrder.Payments.lCount()>1) {
                if(oTransfer.lSplitBookingsClearingAccount==0) {
                    oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Verrechnungskonto für Zahlungsaufteilung fehlt"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return null;
                }
                Recordset rsAcc=DataMethods.grsGetDBRecordset(oClientinfo,"DatevAccount,AccountNumber,DatevAutomatic","tdImpersonalAccounts","AccountID=" + oTransfer.lSplitBookingsClearingAccount.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
                if(rsAcc.EOF) {
                    oClientinfo.oErrors.bAdd(0,gsTranslate(oClientinfo, "Verrechnungskonto für Zahlungsaufteilung fehlerhaft"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return null;
                }
                if(IsDBNull(rsAcc.get_Fields("DatevAccount").Value))
                    sTmp=rsAcc.get_Fields("AccountNumber").sValue;
                else
                    sTmp=rsAcc.get_Fields("DatevAccount").sValue;

                Boolean bAuto=rsAcc.get_Fields("DatevAutomatic").bValue;

                sTmp=Left(sTmp + "000000000",oTransfer.lTransformLength - 1);

                oPos=(BookingPos)((BookingPos)colOut[0]).Clone();

                oPos.sDate=sDate;
                oPos.dtBookingDate=dtBookingDate;
                oPos.dtDeliveryDate=dtDeliveryDate;
                oPos.sCostObjective=string.Empty;
                oPos.sCostCenter=string.Empty;
                if(bAuto) {
                    if(oTransfer.bKNE) {
                        oPos.sTaxKey="40";
                    }
                    else {
                        sTmp="40" + Format(Convert.ToDecimal(Right(sTmp,5)),"00000");
                    }
                }
                oPos.sAccount=sTmp;
                oPos.sAccount2=sSupplierNumber;

                Decimal cAmount=oPurchaseOrder.oMember.get_cProp("OrderSumGross",Decimal.Zero);
                if(!oTransfer.bTransferExternalCurr)
                    cAmount=gcCurrConvert(oClientinfo,cAmount,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oPurchaseOrder.oMember.get_sProp("CurrUnit",""),oPurchaseOrder.oMember.get_dProp("CurrRate",0d));

                if(bReduce)
                    cAmount=-cAmount;

                oPos.sTurnover=Format(cAmount * 100,"0");
                colOut.Add(oPos);

                foreach(PurchaseOrderPayment oPayment in oPurchaseOrder.Payments) {
                    BookingPos oPos2=(BookingPos)oPos.Clone();
                    oPos2.sAccount2=oPos2.sAccount;
                    oPos2.sAccount=sSupplierNumber;

                    DateTime dt=oPayment.oMember.get_dtProp("ValutaDate",new DateTime(0L));
                    if(!gbDate(dt))
                        dt=oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L));

                    dt=DateAdd("d",oPayment.oMember.get_lProp("PaymentTarget"),dt);

                    oPos2.sDueDate=dt.ToString("ddMMyy");
                    if(bPINV)
                        oPos2.dtDueDate=dt;

                    cAmount=oPayment.oMember.get_cProp("PaymentSum",Decimal.Zero);
                    if(!oTransfer.bTransferExternalCurr)
                        cAmount=gcCurrConvert(oClientinfo,cAmount,oPurchaseOrder.oMember.get_dtProp("BookingDate",new DateTime(0L)),oPurchaseOrder.oMember.get_sProp("CurrUnit",""),oPurchaseOrder.oMember.get_dProp("CurrRate",0d));

                    if(bReduce)
                        cAmount=-cAmount;

                    oPos2.sTurnover=Format(cAmount * 100,"0");
                    colOut.Add(oPos2);
                }
            }

            return colOut;
        }

        /// <summary>
        /// Writes one master-data item as a Kennziffer/Wert record, with the value cut to
        /// lMaxLength characters. A null or empty value writes nothing and counts as success. The
        /// result is true when WriteTempSet returns 0.
        /// </summary>
        private Boolean mbWriteBaseDataItem(ClientInfo oclientinfo,clsTransfer oTransfer,String sItem,String sValue,Int32 lMaxLength) {
            Int32 lError;

            if(Extensions.bIsNullOrEmpty(sValue)) {
                return true;
            }

            oTransfer.oWrite.SetField("Kennziffer",sItem, ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Wert",Left(sValue,lMaxLength), ref oTransfer.lErrCount);

            lError=oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);

            return lError==0;
        }

        /// <summary>
        /// The numeric overload has no empty check, so a zero value is still written as an item.
        /// </summary>
        private Boolean mbWriteBaseDataItem(ClientInfo oclientinfo,clsTransfer oTransfer,String sItem,Decimal cValue) {
            Int32 lError;

            oTransfer.oWrite.SetField("Kennziffer",sItem, ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Wert",cValue, ref oTransfer.lErrCount);

            lError=oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);

            return lError==0;
        }

        /// <summary>
        /// Writes up to five bank rows of a customer or supplier. Row 0 uses items 130, 132 and 133
        /// for bank name, account and bank code. Row n uses 813+10n, 814+10n and 812+10n, so row 1
        /// uses 823, 824 and 822. These items are written only when code and account are numeric
        /// after removing spaces.
        /// </summary>
        private void mWriteBankDataItems(ClientInfo oClientinfo,clsTransfer oTransfer,Recordset rs) {
            Int32 lCount;
            String sAccNr, sCode;
            Boolean bDefault;
            
            lCount=0;
            // rs must not be null. Rows after the fifth are ignored.
            while(!rs.EOF && lCount<5) {
                bDefault=false;
                sAccNr=Replace(rs.get_Item("BankAccountNumber").sValue," ","",true);
                sCode=Replace(rs.get_Item("BankNumber").sValue," ","",true);
                if(IsNumeric(sCode) && IsNumeric(sAccNr)) {
                    if(lCount==0) {
                        mbWriteBaseDataItem(oClientinfo,oTransfer, "130", rs.get_Item("Bank").sValue,27);
                        mbWriteBaseDataItem(oClientinfo, oTransfer, "132", sAccNr,10);
                        mbWriteBaseDataItem(oClientinfo, oTransfer, "133", sCode,10);
                        bDefault=rs.get_Item("DefaultBank").bValue;
                    } else {
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(813 + lCount * 10).ToString(), rs.get_Item("Bank").sValue, 27);
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(814 + lCount * 10).ToString(), sAccNr, 10);
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(812 + lCount * 10).ToString(), sCode, 10);
                    }
                }
                
                //SEPA Mandat
                if(oTransfer.lFormatType==2) {
                    // In format 2 each row's SEPA mandate goes out under SEPAMandat followed by
                    // the row index, for example SEPAMandat0.
                    mbWriteBaseDataItem(oClientinfo, oTransfer,"SEPAMandat" + lCount.ToString(), rs.get_Item("SEPAMandat").sValue, 35);
                }

                // Item 140 is written only for the first row: 6 when it is the default bank, 9
                // otherwise. bDefault is read only when the numeric check passed, so a row that
                // failed it gets 9.
                if(lCount==0) {
                    if(bDefault)
                        mbWriteBaseDataItem(oClientinfo,oTransfer,"140","6",1);
                    else
                        mbWriteBaseDataItem(oClientinfo,oTransfer,"140","9",1);
                }

                // IBAN-related items are written only when the bank country maps to an ExternalID
                // and IBAN or BIC is present. Row n uses 811+10n for the country, 815+10n for IBAN
                // and 816+10n for BIC, so row 0 uses 811, 815 and 816.
                string sBankCountry = DataMethods.gsGetDBValueCache(oClientinfo,"ExternalID","tdCountries", "CountryID=" + gsStr2Sql(rs.get_Item("BankCountry").sValue), "", PublicEnums.wfEnumDataSources.wfDBDataSource);
                if (Extensions.bIsNotNullOrEmpty(sBankCountry))
                {
                    sAccNr=Replace(rs.get_Item("BankIBAN").sValue," ","",true);
                    sCode=Replace(rs.get_Item("BankBIC").sValue," ","",true);
                    if(Extensions.bIsNotNullOrEmpty(sCode) || Extensions.bIsNotNullOrEmpty(sAccNr)) {                    
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(811 + lCount * 10).ToString(), sBankCountry,2);
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(815 + lCount * 10).ToString(), sAccNr,34);
                        mbWriteBaseDataItem(oClientinfo, oTransfer,(816 + lCount * 10).ToString(), sCode,11);
                    }
                }

                lCount++;
                rs.MoveNext();
            }

        }

        /// <summary>
        /// Returns an output folder with a trailing backslash, or an empty string after logging an
        /// error. A configured DatevTempPath takes precedence over the client document path.
        /// </summary>
        private String msGetFilePath(ClientInfo oclientinfo,clsTransfer oTransfer,DynamicObject oProperties) {
            Folder oFolder=null;
 
            //Ausgabepfad
            String sTmpPath = GeneralProperties.gsGetGeneralProperty(oclientinfo,"DatevTempPath");

            if(Extensions.bIsNotNullOrEmpty(sTmpPath)) {
                if(StringFunctions.Right(sTmpPath,1)!="\\")
                    sTmpPath = sTmpPath + "\\";
                // The folder name is DTV plus Rnd()*100000 converted with glCInt, for example
                // DTV12345. An existing folder of that name is reused as it is, together with any
                // files already in it.
                sTmpPath=sTmpPath + "DTV" + glCInt(BasicFunctions.Rnd() * 100000).ToString();

                oFolder=FileSystem.GetFolder(sTmpPath);
                if(oFolder==null) {
                    oFolder=FileSystem.CreateFolder(sTmpPath);
                    if(oFolder==null) {
                        oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Fehler beim Erstellen des Ausgabe-Pfads."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                        return "";
                    }
                }
                return sTmpPath + "\\";
            }

            String sTmpPathBase,sTmpPath2;
            String sPath;

            // Without DatevTempPath the folder is DocPath, then the current database, then the
            // client ID followed by a random number.
            sPath=oclientinfo.sClientID + glCInt(BasicFunctions.Rnd() * 100000).ToString();

            sTmpPathBase=oclientinfo.sDocPath + "\\" + oclientinfo.oClientProperties.get_sCurrentDatabase(true);
            sTmpPath2=sTmpPathBase + "\\" + sPath;

            oFolder=null;
            // Exceptions from the file system are swallowed, and a null folder is treated as a
            // failure. A leftover folder with the same name is deleted first, so files from an
            // earlier run are not stored with this one.
            try {
                oFolder=FileSystem.GetFolder(sTmpPath2);
            }catch {
            }

            if(oFolder!=null) {
                try {
                    oFolder.Delete(true);
                }catch {
                }
            }

            oFolder=null;
            try {
                oFolder=FileSystem.GetFolder(sTmpPathBase);
            } catch {
            }

            if(oFolder==null) {
                try {
                    oFolder=FileSystem.CreateFolder(sTmpPathBase);
                } catch {
                }
                if(oFolder==null) {
                    oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Fehler beim Erstellen des Ausgabe-Pfads."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                    return "";
                }
            }

            oFolder=null;
            try {
                oFolder=FileSystem.CreateFolder(sTmpPath2);
            } catch {

            }
            if(oFolder==null) {
                oclientinfo.oErrors.bAdd(0, gsTranslate(oclientinfo, "Fehler beim Erstellen des Ausgabe-Pfads."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return "";
            }

            return sTmpPath2 + "\\";
        }

        /// <summary>
        /// Saves every file in the output folder into the database under a new file group, then
        /// deletes the folder. The group label starts with S for master data, K for type 13 and B
        /// for bookings, followed by the formatted current date.
        /// </summary>
        private Boolean mbStoreFiles(ClientInfo oclientinfo,clsTransfer oTransfer) {
            String sDesc,sShortDesc;
            Folder oFolder;

            oFolder=FileSystem.GetFolder(oTransfer.sFilePath);

            if((oTransfer.lTransferType>2 && oTransfer.lTransferType<7) || oTransfer.lTransferType==(int)PublicEnums.wfEnumOpenItemJournalTransferTypes.ACC_LEDGER_LABELS) {
                sShortDesc="S" + Format(DateTime.Today,"ddmmyy");
                sDesc=gsTranslate(oclientinfo,"Stammdatenübergabe Datev");
            }
            else if(oTransfer.lTransferType==13) {
                sShortDesc="K" + Format(DateTime.Today,"ddmmyy");
                sDesc=gsTranslate(oclientinfo,"Kontensaldenübergabe Datev");
            }
            else {
                sShortDesc="B" + Format(DateTime.Today,"ddmmyy");
                sDesc=gsTranslate(oclientinfo,"Bewegungsdatenübergabe Datev");
            }

            //Nummernkreis prüfen
            String sEnd=DataMethods.gsGetDBValue(oclientinfo,"MAX(FileGroupShortDesc)","tdTransferAccountingFileGroups","FileGroupShortDesc Like " + Extensions.gs2Sql(sShortDesc +"%") ,"",PublicEnums.wfEnumDataSources.wfDBDataSource);

            // The label prefix is 7 characters long. An existing label of exactly 7 characters, or
            // one ending in Z, gets an A appended, and any other existing label has its last
            // letter advanced. With prefix P, the sequence runs P, PA, PB, and PZ is followed by
            // PZA. When no label exists yet, sEnd is empty and the plain prefix is used.
            Int32 lLen=Len(sEnd);
            if(lLen>6) {
                if(lLen==7 || sEnd.EndsWith("Z")) {
                    sShortDesc=sEnd  + "A";
                } else
                    sShortDesc=sEnd.Substring(0,lLen - 1) + Chr(Asc(Right(sEnd,1)) + 1).ToString();
            }
                
            sDesc= sDesc + " " + sShortDesc;

            sDesc=sDesc + " " + User.gsGetUserDesc(oclientinfo);

            String sDBGroups= "tdTransferAccountingFileGroups";
            Int32 lID=RecordID.glGetNextRecordID(oclientinfo, sDBGroups);
            String sSQL;
            
            // The group row records division, creation time, user, label, description, batch IDs
            // and a fixed application ID. The files reference it through FileGroupID.
            sSQL="INSERT INTO tdTransferAccountingFileGroups(FileGroupID,DivisionNr,CreationDate, CreationUser,FileGroupShortDesc,FileGroupDesc,ApplicationID,BatchID,DatevBatchID)  VALUES (" + lID.ToString() +"," + oclientinfo.oClientProperties.lDivisionNr.ToString() +"," + Extensions.gs2Sql(DateTime.Now,true) + "," + Extensions.gs2Sql(oclientinfo.oClientProperties.sCurrentUser) + "," + Extensions.gs2Sql(sShortDesc) + "," + Extensions.gs2Sql(sDesc) + ",5," + oTransfer.lBatchID.ToString() + "," + oTransfer.lDatevBatchID.ToString() + ")";
            DataMethods2.glDBExecute(oclientinfo,sSQL);
            
            sSQL="INSERT INTO tdTransferAccountingFiles(FileID,FileGroupID,FileName,Binary) VALUES(@File,@FileGroup,@FileName,-1)";

            QueryParams qp=new QueryParams();

            // Each file is read whole into a string and inserted as a row with Binary set to -1.
            // The content is then written into the FileContent memo in a separate update.
            foreach(File oFI in oFolder.Files) {
                BinReader oReader=FileSystem.OpenBinaryFile(oFI.Path);

                String sContent=oReader.ReadAll(false);

                oReader.Close();

                Int32 lFileID=RecordID.glGetNextRecordID(oclientinfo, "tdTransferAccountingFiles");

                qp.AddParamInt("File",lFileID);
                qp.AddParamInt("FileGroup",lID);
                qp.AddParamString("FileName",oFI.Name);

                DataMethods2.glDBExecutePQ(oclientinfo,sSQL,qp);

                DataMethods2.gbUpdateMemo(oclientinfo,"tdTransferAccountingFiles","FileContent",sContent,"FileID=" + lFileID.ToString());
            }

            // The folder is deleted only after all files are stored. Errors on the way surface as
            // exceptions, not as a false result.
            oFolder.Delete(true);

            return true;
        }

        /// <summary>
        /// Groups the sales positions of one tax entry into booking lines. It uses positions of
        /// type 1 or 2 with the same tax key. The grouping key is revenue account, cost center,
        /// cost objective and delivery date. Net and per-position tax are summed, rounding
        /// differences against the order's tax entry are corrected, and empty groups are dropped.
        /// </summary>
        private Collection mcolGetGroupedSalesOrderPos(clsTransfer oTransfer,ClientInfo oClientinfo,SalesOrder oSalesOrder, SalesOrderTax oSalesTax) {
            GroupedPos oGroupedPos=null, oOldBiggestGroupedPos=null;
            Collection colOut=new Collection();
            String sTmpAccount=String.Empty;
            String sOrderCostObjective,sTmpCostCenter,sTmpCostObjective=String.Empty;
            Decimal cNetCmp=0,cTaxCmp=0,cDiffVal;
            Boolean bCostObjectives;
            Boolean bSplitByDelivery;

            bSplitByDelivery=oTransfer.bSplitByDelivery;

            DateTime dtDeliveryDate=oSalesOrder.oMember.get_dtProp("DeliveryDate",new DateTime(0L));
            // Without bSplitByDelivery, every group keeps the order's delivery date, so delivery
            // dates never separate the groups.
            DateTime dtPosDeliveryDate=dtDeliveryDate;

            String sOrderCostCenter=DataMethods.gsGetDBValue(oClientinfo,"CostCenterNumber","tdCostCenter","CostCenterID=" + oSalesOrder.oMember.get_lProp("CostCenter",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);

            bCostObjectives=oTransfer.bCostObjectives;
            if(bCostObjectives) 
                sOrderCostObjective=DataMethods.gsGetDBValue(oClientinfo,"CostObjectiveNumber","tdCostObjectives","CostObjectiveID=" + oSalesOrder.oMember.get_lProp("CostObjective",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            else
                sOrderCostObjective="";

            Int32 lTaxKey=oSalesTax.lTaxKey;
            // A default revenue account must exist for the tax key, because it is the fallback
            // when a position has no account of its own.
            Int32 lDefaultSalesAcc=TaxKeysTaxCodes.glGetDefaultAccount(oClientinfo,true,lTaxKey,oSalesOrder.oMember.get_lProp("DivisionNr",0));
            if(lDefaultSalesAcc==0) {
                oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo,"Kontenzuordnung für Steuerschlüssel $1 fehlt"),"$1",gsCStr(lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }
            String sDefaultSalesAcc=DataMethods.gsGetDBValue(oClientinfo,"AccountNumber","tdImpersonalAccounts","AccountID=" + lDefaultSalesAcc.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            String sTemplateAcc=TaxKeysTaxCodes.gsGetAccountTemplate(oClientinfo,true,lTaxKey,oSalesOrder.oMember.get_lProp("DivisionNr",0));
            foreach(SalesOrderPos oPos in oSalesOrder.Positions) {
                Int32 lPosType=oPos.oMember.get_lProp("PosType",0);

                //normale Position oder Text/Summe
                if((lPosType==1 || lPosType==2) && lTaxKey==oPos.oMember.get_lProp("TaxKey",0)) {
                    // A position without its own cost center uses the order's cost center. The
                    // same holds for cost objectives when they are enabled; otherwise the cost
                    // objective stays empty.
                    if(oPos.oMember.get_lProp("CostCenter",0)==0)
                        sTmpCostCenter=sOrderCostCenter;
                    else
                        sTmpCostCenter=DataMethods.gsGetDBValue(oClientinfo,"CostCenterNumber","tdCostCenter","CostCenterID=" + oPos.oMember.get_lProp("CostCenter",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);

                    if(bCostObjectives) {
                        if(oPos.oMember.get_lProp("CostObjective",0)==0)
                            sTmpCostObjective=sOrderCostObjective;
                        else
                            sTmpCostObjective=DataMethods.gsGetDBValue(oClientinfo,"CostObjectiveNumber","tdCostObjectives","CostObjectiveID=" + oPos.oMember.get_lProp("CostObjective",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    }

                    //find sales account number for this position
                    Boolean bOwnRevenueCode=Extensions.bIsNotNullOrEmpty(oSalesOrder.oMember.get_sProp("RevenueCode","")) || Extensions.bIsNotNullOrEmpty(oPos.oMember.get_sProp("RevenueCode",""));

                    // The account is chosen in this order: the position's own SalesAccountID
                    // first. Next comes the tax key's template filled with revenue codes, used
                    // when a template exists and either a revenue code is present or
                    // bUseDefaultAccountOnEmptyRevenueCodes is off. The default revenue account
                    // comes last.
                    if(oPos.oMember.get_lProp("SalesAccountID",0)!=0) {
                        sTmpAccount=DataMethods.gsGetDBValue(oClientinfo,"AccountNumber","tdImpersonalAccounts","AccountID=" + oPos.oMember.get_lProp("SalesAccountID",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    } else {
                        if(Extensions.bIsNotNullOrEmpty(sTemplateAcc) && (bOwnRevenueCode || !oTransfer.bUseDefaultAccountOnEmptyRevenueCodes)) {
                            sTmpAccount=msFillRevenueTemplate(oClientinfo,sTemplateAcc,oSalesOrder.oMember.get_sProp("RevenueCode",""),oPos.oMember.get_sProp("RevenueCode",""));
                            if(Extensions.bIsNullOrEmpty(sTmpAccount))
                                return null;
                        } else
                            sTmpAccount=sDefaultSalesAcc; //use the default sales account for that tax key (set in Tax&Currencies)
                    }

                    // When splitting by delivery, a position without a delivery date falls back to
                    // the order's date.
                    if(bSplitByDelivery) {
                        dtPosDeliveryDate=oPos.oMember.get_dtProp("DeliveryDate",new DateTime(0L));
                        if(dtPosDeliveryDate == DateTime.MinValue)
                            dtPosDeliveryDate=dtDeliveryDate;
                    }

                    DynamicObject oDynMember=new DynamicObject();
                    oDynMember.set_Prop("OrderID",oSalesOrder.lOrderID);
                    oDynMember.set_Prop("OrderPosID",oPos.oMember.get_lProp("OrderPosID",0));
                    oDynMember.set_Prop("AccountNumber",sTmpAccount);
                    // The SalesPosAccount event may replace the chosen account number for this
                    // position before it is grouped.
                    SysEvents.gbRaiseBeforeEventObject(oClientinfo,"ERPDatevTransfer","SalesPosAccount","",oDynMember);

                    sTmpAccount=oDynMember.get_sProp("AccountNumber","");

                    // A linear search looks for a group with the same four-part key. A match
                    // appends the position ID to sPosIDs with a semicolon.
                    Boolean bFound=false;
                    foreach(GroupedPos oPos2 in colOut) {
                        if(oPos2.sAccount==sTmpAccount && oPos2.sCostCenter==sTmpCostCenter && oPos2.sCostObjective==sTmpCostObjective && oPos2.dtDeliveryDate==dtPosDeliveryDate) {
                            bFound=true;
                            oGroupedPos=oPos2;
                            break;
                        }
                    }
                    
                    if(!bFound) {
                        oGroupedPos=new GroupedPos();

                        oGroupedPos.sAccount=sTmpAccount;
                        oGroupedPos.sCostCenter=sTmpCostCenter;
                        oGroupedPos.sCostObjective=sTmpCostObjective;
                        oGroupedPos.dtDeliveryDate=dtPosDeliveryDate;
                        oGroupedPos.sPosIDs=oPos.oMember.get_sProp("OrderPosID","");

                        colOut.Add(oGroupedPos);
                    }
                    else {
                        oGroupedPos.sPosIDs=oGroupedPos.sPosIDs + ";" + oPos.oMember.get_sProp("OrderPosID","");
                    }

                    Decimal cVal=oPos.oMember.get_cProp("Turnover",Decimal.Zero);

                    // Tax is computed per position and rounded to 2 decimals. The sum of these
                    // values can therefore differ from the order's tax entry.
                    Decimal cTax=System.Math.Round(Tax.gcGetTaxValue2(oClientinfo,lTaxKey,cVal,true),2);
                
                    cNetCmp=cNetCmp + cVal;
                    cTaxCmp=cTaxCmp + cTax;

                    oGroupedPos.cNetSum+=cVal;
                    oGroupedPos.cTaxSum+=cTax;

                    // The group with the largest tax sum at the time of each update receives the
                    // rounding correction. On equal sums the earlier group is kept.
                    if(oOldBiggestGroupedPos==null)
                        oOldBiggestGroupedPos=oGroupedPos;
                    else {
                        if(oGroupedPos.cTaxSum>oOldBiggestGroupedPos.cTaxSum)
                        oOldBiggestGroupedPos=oGroupedPos;
                    }
                }
            }
            
            if(colOut.Count()==0)
                return colOut;

            // Differences are subtracted from that group. Example: if the rounded position taxes
            // sum to 5.71 and the tax entry says 5.70, its tax sum is lowered by 0.01.
            if(cTaxCmp!=oSalesTax.cTaxValue) {
                cDiffVal=cTaxCmp-oSalesTax.cTaxValue;
                oOldBiggestGroupedPos.cTaxSum-=cDiffVal;
            }
            // With a nonzero PriceType the tax base is treated as gross, so the net target is base
            // minus tax. Otherwise the base itself is the net target.
            if(oSalesOrder.oMember.get_lProp("PriceType",0)!=0) {
                if(cNetCmp!=oSalesTax.cTaxBase-oSalesTax.cTaxValue) {
                    cDiffVal=cNetCmp-(oSalesTax.cTaxBase - oSalesTax.cTaxValue);
                    oOldBiggestGroupedPos.cNetSum-=cDiffVal;
                }
            } else if(cNetCmp!=oSalesTax.cTaxBase) {
                cDiffVal=cNetCmp-oSalesTax.cTaxBase;
                oOldBiggestGroupedPos.cNetSum-=cDiffVal;
            }

            Int32 lCount;
            lCount=colOut.Count();
            // The loop runs backwards so that removing an entry does not shift the indexes still
            // to be checked. A group is dropped only when both its net and tax sums are zero.
            for(int lInd=lCount-1;lInd>=0;lInd--) {
                oGroupedPos=(GroupedPos)colOut[lInd];

                if(oGroupedPos.cNetSum==Decimal.Zero && oGroupedPos.cTaxSum==Decimal.Zero)
                    colOut.Remove(lInd);
            }

            // A warning is added only when groups existed and all of them were dropped as zero.
            if(lCount!=0 && colOut.Count()==0)
                oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Buchungen mit dem Wert 0 werden nicht in die Übergabedatei geschrieben."),"",PublicEnums.wfEnumErrorTypes.wfAppWarnings);
                
            return colOut;
        }

        /// <summary>
        /// Purchase counterpart of mcolGetGroupedSalesOrderPos. It uses PurchaseAccountID, expense
        /// codes, the purchase template and default account (the false argument), and the
        /// PurchasePosAccount event. The rounding correction and the zero-group removal are the
        /// same as on the sales side.
        /// </summary>
        private Collection mcolGetGroupedPurchaseOrderPos(clsTransfer oTransfer,ClientInfo oClientinfo,PurchaseOrder oPurchaseOrder, PurchaseOrderTax oPurchaseTax) {
            Int32 lPosType;
            GroupedPos oGroupedPos=null, oOldBiggestGroupedPos=null;
            Collection colOut=new Collection();
            String sTmpAccount=String.Empty;
            String sOrderCostObjective,sTmpCostCenter,sTmpCostObjective=String.Empty;
            Decimal cNetCmp=0,cTaxCmp=0,cDiffVal;
            Boolean bCostObjectives;
            Boolean bSplitByDelivery;

            bSplitByDelivery=oTransfer.bSplitByDelivery;

            DateTime dtDeliveryDate=oPurchaseOrder.oMember.get_dtProp("DeliveryDate",new DateTime(0L));
            DateTime dtPosDeliveryDate=dtDeliveryDate;

            String sOrderCostCenter=DataMethods.gsGetDBValue(oClientinfo,"CostCenterNumber","tdCostCenter","CostCenterID=" + oPurchaseOrder.oMember.get_lProp("CostCenter",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);

            bCostObjectives=oTransfer.bCostObjectives;
            if(bCostObjectives) 
                sOrderCostObjective=DataMethods.gsGetDBValue(oClientinfo,"CostObjectiveNumber","tdCostObjectives","CostObjectiveID=" + oPurchaseOrder.oMember.get_lProp("CostObjective",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            else
                sOrderCostObjective="";

            Int32 lTaxKey=oPurchaseTax.lTaxKey;
            Int32 lDefaultPurchaseAcc=TaxKeysTaxCodes.glGetDefaultAccount(oClientinfo,false,lTaxKey,oPurchaseOrder.oMember.get_lProp("DivisionNr",0));
            if(lDefaultPurchaseAcc==0) {
                oClientinfo.oErrors.bAdd(0,Replace(gsTranslate(oClientinfo,"Kontenzuordnung für Steuerschlüssel $1 fehlt"),"$1",gsCStr(lTaxKey),true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }
            String sTemplateAcc=TaxKeysTaxCodes.gsGetAccountTemplate(oClientinfo,false,lTaxKey,oPurchaseOrder.oMember.get_lProp("DivisionNr",0));
            String sDefaultPurchaseAcc=DataMethods.gsGetDBValue(oClientinfo,"AccountNumber","tdImpersonalAccounts","AccountID=" + lDefaultPurchaseAcc.ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
            foreach(PurchaseOrderPos oPos in oPurchaseOrder.Positions) {
                lPosType=oPos.oMember.get_lProp("PosType",0);

                //normale Position oder Text/Summe
                if((lPosType==1 || lPosType==2) && lTaxKey==oPos.oMember.get_lProp("TaxKey",0)) {
                    if(oPos.oMember.get_lProp("CostCenter",0)==0)
                        sTmpCostCenter=sOrderCostCenter;
                    else
                        sTmpCostCenter=DataMethods.gsGetDBValue(oClientinfo,"CostCenterNumber","tdCostCenter","CostCenterID=" + oPos.oMember.get_lProp("CostCenter",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);

                    if(bCostObjectives) {
                        if(oPos.oMember.get_lProp("CostObjective",0)==0)
                            sTmpCostObjective=sOrderCostObjective;
                        else
                            sTmpCostObjective=DataMethods.gsGetDBValue(oClientinfo,"CostObjectiveNumber","tdCostObjectives","CostObjectiveID=" + oPos.oMember.get_lProp("CostObjective",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    }

                    //find purchase account number for this position
                    Boolean bOwnRevenueCode=Extensions.bIsNotNullOrEmpty(oPurchaseOrder.oMember.get_sProp("ExpenseCode","")) || Extensions.bIsNotNullOrEmpty(oPos.oMember.get_sProp("ExpenseCode",""));

                    if(oPos.oMember.get_lProp("PurchaseAccountID",0)!=0) {
                        sTmpAccount=DataMethods.gsGetDBValue(oClientinfo,"AccountNumber","tdImpersonalAccounts","AccountID=" + oPos.oMember.get_lProp("PurchaseAccountID",0).ToString(),"",PublicEnums.wfEnumDataSources.wfDBDataSource);
                    } else {
                        if(Extensions.bIsNotNullOrEmpty(sTemplateAcc) && (bOwnRevenueCode || !oTransfer.bUseDefaultAccountOnEmptyRevenueCodes)) {
                            sTmpAccount=msFillRevenueTemplate(oClientinfo,sTemplateAcc,oPurchaseOrder.oMember.get_sProp("ExpenseCode",""),oPos.oMember.get_sProp("ExpenseCode",""));
                            if(Extensions.bIsNullOrEmpty(sTmpAccount))
                                return null;
                        } else
                            sTmpAccount=sDefaultPurchaseAcc; //use the standard purchase account for that tax key (set in Tax & Currencies)
                    }

                    if(bSplitByDelivery) {
                        dtPosDeliveryDate=oPos.oMember.get_dtProp("DeliveryDate",new DateTime(0L));
                        if(dtPosDeliveryDate == DateTime.MinValue)
                            dtPosDeliveryDate=dtDeliveryDate;
                    }

                    DynamicObject oDynMember=new DynamicObject();
                    oDynMember.set_Prop("OrderID",oPurchaseOrder.lOrderID);
                    oDynMember.set_Prop("OrderPosID",oPos.oMember.get_lProp("OrderPosID",0));
                    oDynMember.set_Prop("AccountNumber",sTmpAccount);
                    SysEvents.gbRaiseBeforeEventObject(oClientinfo,"ERPDatevTransfer","PurchasePosAccount","",oDynMember);

                    sTmpAccount=oDynMember.get_sProp("AccountNumber","");

                    Boolean bFound=false;
                    foreach(GroupedPos oPos2 in colOut) {
                        if(oPos2.sAccount==sTmpAccount && oPos2.sCostCenter==sTmpCostCenter && oPos2.sCostObjective==sTmpCostObjective && oPos2.dtDeliveryDate==dtPosDeliveryDate) {
                            bFound=true;
                            oGroupedPos=oPos2;
                            break;
                        }
                    }
                    
                    if(!bFound) {
                        oGroupedPos=new GroupedPos();

                        oGroupedPos.sAccount=sTmpAccount;
                        oGroupedPos.sCostCenter=sTmpCostCenter;
                        oGroupedPos.sCostObjective=sTmpCostObjective;
                        oGroupedPos.dtDeliveryDate=dtPosDeliveryDate;
                        oGroupedPos.sPosIDs=oPos.oMember.get_sProp("OrderPosID","");

                        colOut.Add(oGroupedPos);
                    }
                    else {
                        oGroupedPos.sPosIDs=oGroupedPos.sPosIDs + ";" + oPos.oMember.get_sProp("OrderPosID","");
                    }

                    Decimal cVal=oPos.oMember.get_cProp("Turnover",Decimal.Zero);

                    Decimal cTax=System.Math.Round(Tax.gcGetTaxValue2(oClientinfo,lTaxKey,cVal,true),2);
                
                    cNetCmp=cNetCmp + cVal;
                    cTaxCmp=cTaxCmp + cTax;

                    oGroupedPos.cNetSum+=cVal;
                    oGroupedPos.cTaxSum+=cTax;

                    if(oOldBiggestGroupedPos==null)
                        oOldBiggestGroupedPos=oGroupedPos;
                    else {
                        if(oGroupedPos.cTaxSum>oOldBiggestGroupedPos.cTaxSum)
                        oOldBiggestGroupedPos=oGroupedPos;
                    }
                }
            }
            
            if(colOut.Count()==0)
                return colOut;

            if(cTaxCmp!=oPurchaseTax.cTaxValue) {
                cDiffVal=cTaxCmp-oPurchaseTax.cTaxValue;
                oOldBiggestGroupedPos.cTaxSum-=cDiffVal;
            }
            if(oPurchaseOrder.oMember.get_lProp("PriceType",0)!=0) {
                if(cNetCmp!=oPurchaseTax.cTaxBase-oPurchaseTax.cTaxValue) {
                    cDiffVal=cNetCmp-(oPurchaseTax.cTaxBase - oPurchaseTax.cTaxValue);
                    oOldBiggestGroupedPos.cNetSum-=cDiffVal;
                }
            } else if(cNetCmp!=oPurchaseTax.cTaxBase) {
                cDiffVal=cNetCmp-oPurchaseTax.cTaxBase;
                oOldBiggestGroupedPos.cNetSum-=cDiffVal;
            }

            Int32 lCount;
            lCount=colOut.Count();
            for(int lInd=lCount - 1;lInd>=0;lInd--) {
                oGroupedPos=(GroupedPos)colOut[lInd];

                if(oGroupedPos.cNetSum==Decimal.Zero && oGroupedPos.cTaxSum==Decimal.Zero)
                    colOut.Remove(lInd);
            }

            if(lCount!=0 && colOut.Count()==0)
                oClientinfo.oErrors.bAdd(0, gsTranslate(oClientinfo, "Buchungen mit dem Wert 0 werden nicht in die Übergabedatei geschrieben."),"",PublicEnums.wfEnumErrorTypes.wfAppWarnings);

            return colOut;
        }

        /// <summary>
        /// Fills an account template from revenue codes. Runs of x take the position code, runs of
        /// y the order code, and runs of z the position code, or the order code when the position
        /// has none.
        /// </summary>
        private String msFillRevenueTemplate(ClientInfo oclientinfo,String sRevenueTemplate, String sRevenueCodeOrder, String sRevenueCodePos) {
            int lInd;
            char cInd=' ';
            String sRevenueCode="";
            String sNewAccNr=sRevenueTemplate;

            for(lInd=1;lInd<=3;lInd++) {
                if(lInd==1) {
                    cInd='x';
                    sRevenueCode=sRevenueCodePos;
                } else if(lInd==2) {
                    cInd='y';
                    sRevenueCode=sRevenueCodeOrder;
                } else if(lInd==3) {
                    cInd='z';
                    sRevenueCode=IIf(Extensions.bIsNotNullOrEmpty(sRevenueCodePos),sRevenueCodePos,sRevenueCodeOrder);
                }

                int lMaxCnt=0;
                // Only the longest run of the letter, from five down to one, is located and
                // replaced. Every occurrence of exactly that run is replaced, and shorter runs
                // elsewhere in the template stay as letters.
                for(int lCnt=5;lCnt>=1;lCnt--) {
                    if(StringFunctions.InStr(1,sNewAccNr,new String(cInd,lCnt),false)!=0) {
                        lMaxCnt=lCnt;
                        break;
                    }
                }
                // One leading zero is removed from the code before it is fitted into the run.
                if(Left(sRevenueCode,1)=="0")
                    sRevenueCode=Mid(sRevenueCode,2);

                // The code is right-aligned and zero-padded to the run length. Template 84xx with
                // code 7 gives 8407. A longer code is logged as an error and still replaced with
                // its last characters, so code 123 in a two-letter run gives 23.
                if(lMaxCnt>0) {
                    if(Len(sRevenueCode)>lMaxCnt)
                        oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Fehler bei Konten-Erlöscode-Ermittlung") + " " + sRevenueTemplate + " " + sRevenueCode,"",PublicEnums.wfEnumErrorTypes.wfAppErrors);

                    sNewAccNr=Replace(sNewAccNr,new String(cInd,lMaxCnt),Right("00000" + sRevenueCode,lMaxCnt),true);
                }
            }

            return sNewAccNr;
        }

        //Zahlungs-Buchungen
        private Boolean mbTransferPayment(ClientInfo oClientinfo,Boolean bReceived,clsTransfer oTransfer,Int32 lPaymentID,ref String sExternalID) {
            sExternalID="";

            BookingPos oPos=moGetPaymentBookingPos(oClientinfo,bReceived,oTransfer,lPaymentID);
            if(oPos==null)
                return false;

            Int32 lError;
            if(oTransfer.bKNE)
                lError=oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz-KNE");
            else
                lError=oTransfer.oWrite.CreateTempSet("Datev-FBOP-Buchungssatz");
            if(lError!=0)
                return false;

            oTransfer.oWrite.ResetTempSet();
            if(oTransfer.lFormatType==2) {
                oTransfer.oWrite.SetField("CreditDebitSign","S",ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("BookingDate",oPos.dtBookingDate,ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("TaxKey",oPos.lTaxKey.ToString(),ref oTransfer.lErrCount);
                oTransfer.oWrite.SetField("DATEVInvoiceLink",oPos.sDATEVInvoice,ref oTransfer.lErrCount);
            } else
                oPos.sText=Left(oPos.sText,30);    //DATEV unterstützt 30 Zeichen
            oTransfer.oWrite.SetField("Konto",oPos.sAccount,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Gegenkonto",oPos.sAccount2,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("BU-Schluessel",oPos.sTaxKey,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Umsatz",oPos.sTurnover,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Belegfeld1",oPos.sOrderNumber,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Datum",oPos.sDate,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Text",oPos.sText,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Skonto",oPos.sCashDiscount,ref oTransfer.lErrCount);
            oTransfer.oWrite.SetField("Waehrungskennung",oPos.sCurrUnit,ref oTransfer.lErrCount);
            if(Extensions.bIsNotNullOrEmpty(oPos.sCurrRate))
                oTransfer.oWrite.SetField("Kurs",oPos.sCurrRate,ref oTransfer.lErrCount);
            
            lError=oTransfer.oWrite.WriteTempSet(ref oTransfer.lErrCount);
            if(lError!=0)
                return false;

            sExternalID="DTNR:" + oTransfer.lDiskNumber.ToString();
            return true;
        }

        /// <summary>
        /// Builds the booking for one open-item payment row. bReceived selects the debtor or
        /// creditor tables. The customer or supplier account becomes the counter account with the
        /// tax code. The payment account comes from the row or from the division settings. It
        /// returns null after logging an error.
        /// </summary>
        private BookingPos moGetPaymentBookingPos(ClientInfo oclientinfo,Boolean bReceived,clsTransfer oTransfer,Int32 lPaymentID) {
            Recordset rs,rsAccount;
            string sSQL;

            if(bReceived) {
                sSQL="tdOpenItemsDebtSub s INNER JOIN tdOpenItemsDebtMain m ON s.OpenItemID=m.OpenItemID";
            } else {
                sSQL="tdOpenItemsCredSub s INNER JOIN tdOpenItemsCredMain m ON s.OpenItemID=m.OpenItemID";
            }

            rs=DataMethods.grsGetDBRecordset(oclientinfo,"*",sSQL,"OpenItemSubID=" + lPaymentID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            if(rs.EOF) {
                oclientinfo.oErrors.bAdd(0,gsTranslate(oclientinfo,"Keine Daten vorhanden"),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null; 
            }

            String sTmp,sAccountNr;
            Int64 lTaxCode;
            Decimal cVal;
            DateTime dt=rs.get_Fields("DocumentDate").dtValue;
            Int32 lPeriod;
            
            lPeriod=Period.glDate2Period(oclientinfo,dt);
            BookingPos oPos=new BookingPos();

            // The document number is the open-item number, and the booking date is the document
            // date, stored both as a DateTime and as a four-digit day-month string.
            oPos.sOrderNumber=Tools.msTransformOrderNumber(oclientinfo,rs.get_Fields("OpenItemNr").sValue,oTransfer.lOrderNumberLen);
 
            oPos.sDate=Format(Day(dt),"00") + Format(Month(dt),"00");

            oPos.dtBookingDate=dt;
            oPos.dtDueDate=rs.get_Fields("DueDate").dtValue;

            Int32 lCustomerSupplierID;
            if(bReceived) {
                sTmp=DataMethods.gsGetDBValue(oclientinfo,"CustomerNumber", "tdCustomers", "CustomerID=" + rs.get_Fields("CustomerID").lValue.ToString(), "",PublicEnums.wfEnumDataSources.wfDBDataSource);
                lCustomerSupplierID=rs.get_Fields("CustomerID").lValue;
            } else {
                sTmp=DataMethods.gsGetDBValue(oclientinfo,"SupplierNumber", "tdSuppliers", "SupplierID=" + rs.get_Fields("SupplierID").lValue.ToString(), "",PublicEnums.wfEnumDataSources.wfDBDataSource);
                lCustomerSupplierID=rs.get_Fields("SupplierID").lValue;
            }

            sAccountNr=Tools.gsTransformAccountNumber(oclientinfo,sTmp,oTransfer.lTransformLength,oTransfer.lTransformMethod,bReceived,0,lCustomerSupplierID);
            if(Extensions.bIsNullOrEmpty(sAccountNr)) {
                oclientinfo.oErrors.bAdd(0,Replace(gsTranslate(oclientinfo, "Fehler bei der Kontentransformation von Konto '$1'"),"$1",sTmp,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }

            oPos.lTaxKey=rs.get_Fields("TaxKey").lValue;
            // Received payments use glGetTaxKeyTaxCode and outgoing ones glGetTaxKeyTaxCode2,
            // matching the sales and purchase order builders.
            if(bReceived)
                lTaxCode=glGetTaxKeyTaxCode(oclientinfo,oTransfer.lAppType,oPos.lTaxKey,rs.get_Fields("DocumentDate").dtValue);
            else
                lTaxCode=glGetTaxKeyTaxCode2(oclientinfo,oTransfer.lAppType,oPos.lTaxKey,rs.get_Fields("DocumentDate").dtValue);
            
            if(lTaxCode==-1) {
                oclientinfo.oErrors.bAdd(0, Replace(gsTranslate(oclientinfo, "Die Steuercodetransformation für Schlüssel '$1' ist nicht angelegt"),"$1", rs.get_Fields("TaxKey").lValue,true),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }

            // KNE keeps the transformed account and sends the tax code separately. Other formats
            // prefix the code to the last five digits, so code 3 and account 10001 give 310001.
            if(oTransfer.bKNE) {
                oPos.sAccount2=sAccountNr;
                oPos.sTaxKey=gsCStr(lTaxCode);
            }
            else {
                sAccountNr=lTaxCode.ToString() + Format(Convert.ToDecimal(Right(sAccountNr,5)),"00000");
                oPos.sAccount2=sAccountNr;
            }

            oPos.sCurrUnit=gsCurrUnitInternal(oclientinfo,lPeriod);

            // A differing external currency is exported with the rate from msGetCurrRatePayment
            // only when foreign-currency transfer is on.
            if(oTransfer.bTransferExternalCurr) {
                if(oPos.sCurrUnit!=rs.get_Item("CurrUnitExternal").sValue) {
                    oPos.sCurrUnit=rs.get_Item("CurrUnitExternal").sValue;
                    oPos.sCurrRate=msGetCurrRatePayment(oclientinfo,rs);
                }
            }

            if(!oTransfer.bKNE)
                oPos.sCurrUnit=IIf(oPos.sCurrUnit == "EUR","1","2");

            // Without foreign-currency transfer, the code is set again from the internal currency
            // of the period: in full for KNE, and as 1 or 2 otherwise.
            sTmp=gsCurrUnitInternal(oclientinfo,lPeriod);
            if(!oTransfer.bTransferExternalCurr) {
                if(oTransfer.bKNE)
                    oPos.sCurrUnit=sTmp;
                else
                    oPos.sCurrUnit=IIf(sTmp=="EUR","1","2");
            }

            Int32 lAccountID=0;
            // A NULL or zero AccountID on the row falls back to the division setting
            // AccountReceivedPayments or AccountPayments, depending on the direction.
            if(!IsDBNull(rs.get_Fields("AccountID").Value))
                lAccountID=(int)rs.get_Fields("AccountID").lValue;

            if(lAccountID==0)
                lAccountID=(int)DataMethods.glGetDBValue(oclientinfo,"SettingValue","tdTransferAccountingSettings","Setting=" + Extensions.gs2Sql(IIf(bReceived,"AccountReceivedPayments","AccountPayments")) + " AND DivisionNr=" + oclientinfo.oClientProperties.lDivisionNr.ToString(),0,PublicEnums.wfEnumDataSources.wfDBDataSource);
            else
                lAccountID=(int)rs.get_Fields("AccountID").lValue;

            rsAccount=DataMethods.grsGetDBRecordset(oclientinfo,"*","tdImpersonalAccounts","AccountID=" + lAccountID.ToString(),"","",PublicEnums.wfEnumDataSources.wfDBDataSource);
            
            // A missing account row is reported as a missing standard account for payment booking.
            if(rsAccount.EOF) {
                oclientinfo.oErrors.bAdd(0, gsTranslate(oclientinfo, "Kein Standardkonto für die Verbuchung der Zahlung angegeben."),"",PublicEnums.wfEnumErrorTypes.wfAppErrors);
                return null;
            }
            if(IsDBNull(rsAccount.get_Fields("DatevAccount").Value))
                sTmp=rsAccount.get_Fields("AccountNumber").sValue;
            else
                sTmp=rsAccount.get_Fields("DatevAccount").sValue;
            oPos.sAccount=Left(sTmp + "000000000",oTransfer.lTransformLength - 1);

            // The paid amount is converted without a rate argument when it is booked in internal
            // currency. Outgoing payments are negated, and the cash discount keeps its sign. Both
            // values are sent in cents.
            cVal=rs.get_Fields("Payed").cValue;
            if(!oTransfer.bTransferExternalCurr)
                cVal=gcCurrConvert(oclientinfo,cVal,dt,rs.get_Fields("CurrUnitExternal").sValue);

            if(!bReceived)
                cVal=-cVal;

            sTmp=Format(cVal * 100,"0");
            oPos.sTurnover=sTmp;

            cVal=rs.get_Fields("CashDiscount").cValue;
            if(!oTransfer.bTransferExternalCurr)
                cVal=gcCurrConvert(oclientinfo,cVal,dt,rs.get_Fields("CurrUnitExternal").sValue);

            sTmp=Format(cVal * 100,"0");
            oPos.sCashDiscount=sTmp;

            // The booking text is a fixed German label for an incoming or outgoing payment.
            oPos.sText=IIf(bReceived,"Zahlungseingang","Zahlungsausgang");
        
            return oPos;
        }
        
        /// <summary>
        /// Rounds the rate to four decimals and sends it times one million without a decimal point.
        /// For example, 1.08456 becomes 1.0846 and then 1084600.
        /// </summary>
        private String msGetCurrRate(ClientInfo oclientinfo,Decimal cRate) {
            cRate=gcRound(cRate,4,DataTypeFunctions.wfEnumRoundMode.wfRoundEvenUp);
            return Format(cRate * 1000000,"0");
        }

        /// <summary>
        /// Derives the payment's rate as external paid amount divided by internal paid amount.
        /// Example: 110 over 100 gives 1.1, sent as 1100000. When the internal amount is 0, the
        /// rate stays 1 and 1000000 is sent.
        /// </summary>
        private static String msGetCurrRatePayment(ClientInfo oClientInfo,Recordset rs) {
            Decimal cRate=1;
            Decimal cPayedExternal=rs.get_Item("PayedExternal").cValue;
            Decimal cPayedInternal=rs.get_Item("PayedInternal").cValue;
            if(cPayedInternal!=0) {
                cRate=cPayedExternal / cPayedInternal;
                cRate=gcRound(cRate,4,DataTypeFunctions.wfEnumRoundMode.wfRoundEvenUp);
            }
            return Format(cRate * 1000000,"0");
        }

    }
}
