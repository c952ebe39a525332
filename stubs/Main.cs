// Stand-in of the host ERP (not part of the plug-in): the host services, each read from a table
// of db/schema.sql. Missing rows give 0, "" or false. Only the members the plug-in calls.
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Main
{
    public static class Dictionary
    {
        /// <summary>
        /// German is the host's base language, so the text is returned as it is.
        /// </summary>
        public static string gsTranslate(ClientInfo oClientInfo, string sText) { return sText; }
    }

    public static class GeneralProperties
    {
        public static string gsGetGeneralProperty(ClientInfo oClientInfo, string sName)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("Name", sName);
            return DataTypeFunctions.gsCStr(DataMethods.mvntGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName=@Name", oParams));
        }

        public static int glGetGeneralProperty(ClientInfo oClientInfo, string sName)
        {
            return DataTypeFunctions.glCInt(gsGetGeneralProperty(oClientInfo, sName));
        }

        public static bool gbGetGeneralProperty(ClientInfo oClientInfo, string sName)
        {
            return DataTypeFunctions.gbCBool(gsGetGeneralProperty(oClientInfo, sName));
        }
    }

    public static class Settings
    {
        public static string gsGetSetting(ClientInfo oClientInfo, string sName, string sDefault)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("Name", sName);
            object vntValue = DataMethods.mvntGetDBValue(oClientInfo, "SettingValue", "tdSettings", "SettingName=@Name", oParams);
            return vntValue == null ? sDefault : DataTypeFunctions.gsCStr(vntValue);
        }
    }

    public static class User
    {
        public static string gsGetUserLoginName(ClientInfo oClientInfo) { return oClientInfo.oClientProperties.sCurrentUser; }

        public static string gsGetUserDesc(ClientInfo oClientInfo)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("Login", oClientInfo.oClientProperties.sCurrentUser);
            return DataTypeFunctions.gsCStr(DataMethods.mvntGetDBValue(oClientInfo, "UserDesc", "tdUsers", "LoginName=@Login", oParams));
        }
    }

    public static class ClientValues
    {
        public static bool gbSetClientValue(ClientInfo oClientInfo, string sName, object vntValue)
        {
            oClientInfo.mdicClientValues[sName] = vntValue;
            return true;
        }
    }

    public static class RecordID
    {
        /// <summary>
        /// The next number of the table's counter in tsRecordIDs, starting at 1.
        /// </summary>
        public static int glGetNextRecordID(ClientInfo oClientInfo, string sTable)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("Table", sTable);
            if (DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tsRecordIDs SET LastID=LastID+1 WHERE TableName=@Table", oParams) == 0)
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tsRecordIDs(TableName,LastID) VALUES (@Table,1)", oParams);
            return DataTypeFunctions.glCInt(DataMethods.mvntGetDBValue(oClientInfo, "LastID", "tsRecordIDs", "TableName=@Table", oParams));
        }
    }

    public static class Currencies
    {
        /// <summary>
        /// The internal currency is the general property CurrUnitInternal, EUR when unset.
        /// </summary>
        public static string gsCurrUnitInternal(ClientInfo oClientInfo, int lPeriod = 0)
        {
            string sCurrUnit = GeneralProperties.gsGetGeneralProperty(oClientInfo, "CurrUnitInternal");
            return string.IsNullOrEmpty(sCurrUnit) ? "EUR" : sCurrUnit;
        }

        /// <summary>
        /// Converts a foreign amount into the internal currency: amount / rate, the rate being
        /// foreign units per internal unit, the one passed or else the latest valid on the date.
        /// Without a rate the amount stays as it is.
        /// </summary>
        public static decimal gcCurrConvert(ClientInfo oClientInfo, decimal cAmount, DateTime dtDate, string sCurrUnit, double dRate = 0)
        {
            if (string.IsNullOrEmpty(sCurrUnit) || sCurrUnit == gsCurrUnitInternal(oClientInfo))
                return cAmount;
            decimal cRate = (decimal)dRate;
            if (cRate == 0)
            {
                QueryParams oParams = new QueryParams();
                oParams.AddParamString("CurrUnit", sCurrUnit);
                oParams.AddParamString("Date", DataTypeFunctions.gsCStr(dtDate.Date));
                cRate = DataTypeFunctions.gcCCur(DataMethods.mvntGetDBValue(oClientInfo, "Rate", "tdCurrencyRates", "CurrUnit=@CurrUnit AND ValidFrom<=@Date", oParams, "ValidFrom DESC"));
            }
            return cRate == 0 ? cAmount : cAmount / cRate;
        }
    }

    public static class Period
    {
        /// <summary>
        /// The start (bStart) or end date of a period yyyyNNN, DateTime.MinValue when unknown.
        /// </summary>
        public static DateTime gdtPeriod2Date(ClientInfo oClientInfo, int lPeriod, bool bStart = true)
        {
            return DataTypeFunctions.gdtCDate(DataMethods.mvntGetDBValue(oClientInfo, bStart ? "StartDate" : "EndDate", "tdPeriods", "Period=@Period", new QueryParams("Period", lPeriod)));
        }

        /// <summary>
        /// The period holding the date, 0 when there is none.
        /// </summary>
        public static int glDate2Period(ClientInfo oClientInfo, DateTime dtDate)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("Date", DataTypeFunctions.gsCStr(dtDate.Date));
            return DataTypeFunctions.glCInt(DataMethods.mvntGetDBValue(oClientInfo, "Period", "tdPeriods", "StartDate<=@Date AND EndDate>=@Date", oParams));
        }

        /// <summary>
        /// For example "001/2026 - 003/2026".
        /// </summary>
        public static string gsGetPeriodsCaption(ClientInfo oClientInfo, int lPeriodFrom, int lPeriodTo)
        {
            return (lPeriodFrom % 1000).ToString("000") + "/" + (lPeriodFrom / 1000) + " - " + (lPeriodTo % 1000).ToString("000") + "/" + (lPeriodTo / 1000);
        }
    }

    public static class Tax
    {
        public static decimal gcGetTaxRate2(ClientInfo oClientInfo, int lTaxKey)
        {
            return DataTypeFunctions.gcCCur(DataMethods.mvntGetDBValue(oClientInfo, "TaxRate", "tdTaxKeys", "TaxKey=@TaxKey", new QueryParams("TaxKey", lTaxKey)));
        }

        /// <summary>
        /// The tax on a net amount (bNet), or the tax contained in a gross amount; unrounded.
        /// </summary>
        public static decimal gcGetTaxValue2(ClientInfo oClientInfo, int lTaxKey, decimal cAmount, bool bNet)
        {
            decimal cRate = gcGetTaxRate2(oClientInfo, lTaxKey);
            return bNet ? cAmount * cRate / 100 : cAmount * cRate / (100 + cRate);
        }

        /// <summary>
        /// The DATEV code of a tax key from tdTaxKeyTaxCodes, the row with the latest ValidFrom
        /// on or before the date; lDefault when there is none.
        /// </summary>
        private static int mlGetTaxCode(ClientInfo oClientInfo, string sColumn, int lTaxKey, DateTime dtDate, int lDefault)
        {
            QueryParams oParams = new QueryParams("TaxKey", lTaxKey);
            oParams.AddParamString("Date", DataTypeFunctions.gsCStr(dtDate.Date));
            object vntValue = DataMethods.mvntGetDBValue(oClientInfo, sColumn, "tdTaxKeyTaxCodes", "TaxKey=@TaxKey AND ValidFrom<=@Date", oParams, "ValidFrom DESC");
            return vntValue == null ? lDefault : DataTypeFunctions.glCInt(vntValue);
        }

        public static int glGetTaxKeyTaxCode(ClientInfo oClientInfo, int lAppType, int lTaxKey, DateTime dtDate)
        {
            return mlGetTaxCode(oClientInfo, "TaxCode", lTaxKey, dtDate, -1);
        }

        public static int glGetTaxKeyTaxCode2(ClientInfo oClientInfo, int lAppType, int lTaxKey, DateTime dtDate)
        {
            return mlGetTaxCode(oClientInfo, "TaxCodeInput", lTaxKey, dtDate, -1);
        }

        public static int glGetTaxKeyTaxCode3(ClientInfo oClientInfo, int lAppType, int lTaxKey, DateTime dtDate)
        {
            return mlGetTaxCode(oClientInfo, "TaxCodeLL", lTaxKey, dtDate, 0);
        }
    }

    public static class TaxKeysTaxCodes
    {
        private static object mvntGetValue(ClientInfo oClientInfo, string sColumn, bool bSales, int lTaxKey, int lDivisionNr)
        {
            QueryParams oParams = new QueryParams("TaxKey", lTaxKey);
            oParams.AddParamInt("DivisionNr", lDivisionNr);
            oParams.AddParamInt("Sales", bSales ? -1 : 0);
            return DataMethods.mvntGetDBValue(oClientInfo, sColumn, "tdTaxKeyAccounts", "TaxKey=@TaxKey AND DivisionNr=@DivisionNr AND Sales=@Sales", oParams);
        }

        public static int glGetDefaultAccount(ClientInfo oClientInfo, bool bSales, int lTaxKey, int lDivisionNr)
        {
            return DataTypeFunctions.glCInt(mvntGetValue(oClientInfo, "DefaultAccount", bSales, lTaxKey, lDivisionNr));
        }

        public static int glGetClearingAccount(ClientInfo oClientInfo, bool bSales, int lTaxKey, int lDivisionNr)
        {
            return DataTypeFunctions.glCInt(mvntGetValue(oClientInfo, "ClearingAccount", bSales, lTaxKey, lDivisionNr));
        }

        public static string gsGetAccountTemplate(ClientInfo oClientInfo, bool bSales, int lTaxKey, int lDivisionNr)
        {
            return DataTypeFunctions.gsCStr(mvntGetValue(oClientInfo, "AccountTemplate", bSales, lTaxKey, lDivisionNr));
        }
    }

    public static class SysEvents
    {
        /// <summary>
        /// The stand-in host has no add-ons installed, so no handler runs.
        /// </summary>
        public static bool gbRaiseBeforeEventObject(ClientInfo oClientInfo, string sObject, string sEvent, string sInfo, DynamicObject oArgs) { return true; }

        public static bool gbRaiseAfterEventObject(ClientInfo oClientInfo, string sObject, string sEvent, string sInfo, DynamicObject oArgs) { return true; }
    }
}
