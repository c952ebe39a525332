/*
 * Converts customer, supplier and document numbers into fixed-length forms for transfer
 * accounting, and checks whether a document reference exists. The account-number overloads chain
 * down to one implementation, passing 0 for a missing order or account ID. That implementation
 * first lets event handlers supply a replacement number. Failing that, it tries the number stored
 * on the customer or supplier record, and otherwise reshapes the given number by one of three
 * transform methods. Failed length and leading-digit checks return an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.BusinessTasks.OpenItems.TransferAccounting.Dtv
{
    /// <summary>
    /// Plain field container for a summed position: account, net and tax totals, cost assignments,
    /// delivery date and a text of position IDs.
    /// </summary>
    public class GroupedPos
    {
        public string sAccount;
        public decimal cNetSum;
        public decimal cTaxSum;
        public string sCostCenter;
        public string sCostObjective;
        public DateTime dtDeliveryDate;
        public string sPosIDs;
    }

    public class Tools
    {

        /// <summary>
        /// Passes order ID 0, which the next overload forwards together with account ID 0.
        /// </summary>
        public static string gsTransformAccountNumber(ClientInfo oclientinfo, string sNumber,
                                                      int lLength, int lTransformMethod,
                                                      bool bCustomer)
        {
            return gsTransformAccountNumber(oclientinfo, sNumber, lLength, lTransformMethod, bCustomer, 0);
        }

        /// <summary>
        /// Passes account ID 0, which skips the stored-account lookup in the full overload.
        /// </summary>
        public static string gsTransformAccountNumber(ClientInfo oclientinfo, string sNumber,
                                                      int lLength, int lTransformMethod,
                                                      bool bCustomer, int lOrderID)
        {
            return gsTransformAccountNumber(oclientinfo, sNumber, lLength, lTransformMethod, bCustomer, lOrderID, 0);
        }

        public static string gsTransformAccountNumber(ClientInfo oclientinfo, string sNumber,
                                                      int lLength, int lTransformMethod,
                                                      bool bCustomer, int lOrderID, int lAccountID)
        {
            string sLine;
            string sCheckchar;

            // Packs every input into a property bag so before-event handlers can read them and may
            // set NewNumber.
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("Number", sNumber);
            oParams.set_Prop("Length", lLength);
            oParams.set_Prop("TransformMethod", lTransformMethod);
            oParams.set_Prop("Customer", bCustomer);
            oParams.set_Prop("OrderID", lOrderID);
            oParams.set_Prop("AccountID", lAccountID);

            SysEvents.gbRaiseBeforeEventObject(oclientinfo, "TransferAccountingDatev", "TransformAccountNumber", "", oParams);

            // A non-empty NewNumber from a handler wins and is returned without any of the length
            // or leading-digit checks below.
            if (oParams.get_sProp("NewNumber", "").bIsNotNullOrEmpty())
                return oParams.get_sProp("NewNumber", "");

            // With an account ID, the number stored on the customer or supplier record is
            // preferred; if that field is empty, control falls through to transforming sNumber.
            if (lAccountID != 0)
            {
                if (bCustomer)
                    sLine = DataMethods.gsGetDBValue(oclientinfo, "DatevAccount", "tdCustomers", "CustomerID="+lAccountID);
                else
                    sLine = DataMethods.gsGetDBValue(oclientinfo, "DatevAccount", "tdSuppliers", "SupplierID="+lAccountID);
                if (sLine.bIsNotNullOrEmpty())
                {
                    // A stored number longer than lLength returns empty at once instead of falling
                    // back to sNumber.
                    if ((sLine.Len()) > lLength)
                        return "";
                    sLine = StringFunctions.Format(sLine.glCInt(), new String('0', lLength));
                    // The leading digit is read after padding: stored 4711 with lLength 5 becomes
                    // 04711, whose 0 fails both the customer range 1 to 6 and the supplier minimum
                    // 7.
                    sCheckchar = StringFunctions.Left(sLine, 1).glCInt().ToString();
                    if (bCustomer)  
                    {
                        if(sCheckchar.glCInt() < 1 || sCheckchar.glCInt() > 6)
                            return "";
                    }
                    else
                    {
                        if (sCheckchar.glCInt() < 7)
                            return "";
                    }
                    return sLine;
                }
            }

            sLine = sNumber;
            // Zunächst nicht numerische Stellen am Anfang entfernen
            while (true)
            {
                if (sLine.bIsNullOrEmpty())
                    return "";
                if (sLine.Left(1) != "0" && sLine.IsNumeric())
                    break;
                sLine = sLine.Mid(2);
            }
            
            // Length is checked after stripping, so 00123 fits a length of 3.
            if ((sLine.Len()) > lLength)
                return "";

            // Method 0 only pads the digits, so the number must already carry a valid class digit:
            // 12345 at length 5 passes for a customer, while 42 pads to 00042 and fails.
            if (lTransformMethod == 0)
            {
                // Convert.ToInt32 throws instead of returning empty when the digits exceed the
                // Int32 range, which a lLength above 10 allows.
                sLine = StringFunctions.Format(Convert.ToInt32(sLine), new String('0', lLength));
                sCheckchar = StringFunctions.Left(sLine, 1).glCInt().ToString();
                if (bCustomer)
                {
                    if (sCheckchar.glCInt() < 1 || sCheckchar.glCInt() > 6)
                        return "";
                }
                else
                {
                    if (sCheckchar.glCInt() < 7)
                        return "";
                }

                return sLine;
            }
            else if (lTransformMethod == 1)
            {
                if ((sLine.Len()) > lLength-1)
                    return "";

                sLine = StringFunctions.Format(Convert.ToInt32(sLine), new String('0', lLength-1));

                if (bCustomer)
                    sLine = "1" + sLine;
                else
                    sLine = "7" + sLine;

                return sLine;
            }
            else
            {
                // Any other method shifts the padded leading digit. Customers add 1, so 0 to 5
                // become 1 to 6; suppliers add 7, so 0 to 2 become 7 to 9. Larger digits return
                // empty. For example, 00042 gives customer 10042 and 23456 gives supplier 93456.
                sLine = StringFunctions.Format(Convert.ToInt32(sLine), new String('0', lLength));
                sCheckchar = StringFunctions.Left(sLine, 1).glCInt().ToString();
                if (bCustomer)
                {
                    if (sCheckchar.glCInt() > 5)
                        return "";

                    sLine = StringFunctions.Left(DataTypeFunctions.gsCStr((sCheckchar.glCInt() + 1)), 1) + StringFunctions.Mid(sLine, 2);

                }
                else
                {
                    if (sCheckchar.glCInt() > 2)
                        return "";

                    sLine = StringFunctions.Left(DataTypeFunctions.gsCStr((sCheckchar.glCInt() + 7)), 1) + StringFunctions.Mid(sLine, 2);
                }
                return sLine;
            }
        }

        internal static string msTransformOrderNumber(ClientInfo oClientInfo, string sDocumentNumber, int lDATEVOrderNumberLen)
        {
            // FormD splits accented letters into a base letter plus combining marks, so the marks
            // can be dropped while the letter stays.
            string sTemp = sDocumentNumber.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < sTemp.Length; i++)
            {
                Char c = sTemp[i];
                // Letters, digits and the listed symbols are kept, combining marks are dropped,
                // and any other character such as a space or dot becomes a hyphen: Müller 1.2
                // turns into Muller-1-2.
                if ("$%&*+-/".IndexOf(c) != -1 || (Char.IsLetterOrDigit(c) == true))
                {
                    sb.Append(c);
                }
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append("-");
                }
            }
            // Keeps only the trailing characters, so with length 6 the example above becomes
            // er-1-2.
            return sb.ToString().Right(lDATEVOrderNumberLen);
        }

        /// <summary>
        /// Checks for a reference of the given entity name and ID whose document has DocumentType 4
        /// and whose DocumentGroup equals that division's configured DATEVOnlineDocumentGroup
        /// setting.
        /// </summary>
        internal static bool mbReferenceExists(ClientInfo oClientInfo, string sEntityName, int lReferenceID)
        {
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("EntityName", sEntityName);
            oParams.AddParamInt("ReferenceID", lReferenceID);
            // Values travel as query parameters, and the division from the client properties
            // limits the match, so one reference can be found in one division and not another.
            oParams.AddParamInt("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            return DataMethods.gbDBExistsPQ(oClientInfo, "1",
                "tdDocumentReferences dr "+
                "INNER JOIN tsDocumentReferenceTypes drt ON dr.TypeID=drt.TypeID AND drt.EntityName=@EntityName "+
                "INNER JOIN tdDocuments d ON dr.DocumentID=d.DocumentID AND d.DocumentType=4 "+
                "INNER JOIN tdTransferAccountingSettings s ON d.DocumentGroup=s.SettingValue AND s.Setting='DATEVOnlineDocumentGroup' AND s.DivisionNr=@DivisionNr",
                "dr.ReferenceID=@ReferenceID", oParams);
        }
    }

}
