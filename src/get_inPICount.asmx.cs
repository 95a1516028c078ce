/*
 * Exposes JSON web methods over HTTP GET that check the caller, build an XML filter document, run
 * one stored procedure and write its result straight to the response as hand-assembled JSON text.
 * Seven of the eight methods follow one pattern. They assign the shared connection field, clear
 * the response and set the JSON content type, and check credentials. They then open the
 * connection, set isConnected and fill a DataSet through a SqlDataAdapter. Finally they rename its
 * tables so GetJSONString labels them, and splice the JSON with Substring calls. The finally block
 * disposes the command and closes the connection only when isConnected was set, so a login that
 * fails before Open leaves nothing to close. In those methods a failure is not sent as an HTTP
 * error: the catch writes a fixed sample payload carrying a marker such as LoginFailed, while
 * ModifyhrEmpAcceptFinger goes through ExecuteStoredProc, SendResult and SendError instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Services;
using Infinity.Shared.C.Security;
using Shared.Library;
using System.Data.SqlClient;
using Infinity.Shared.C.Globals;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using Newtonsoft.Json;
using inPICountService;
using System.Dynamic;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;
using Shared.Entity;
using Infinity.SM.C.Admin;

using System.Net.Mail;
using System.Net.Mime;
using System.Xml.Serialization;
using System.ServiceModel;
using DevExpress.XtraReports.UI;

namespace inPICountService
{
    public partial class get_inPICount : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns contract sheets from January 1 of the current year to today as one object
        /// holding an InsuranceEntity array and a ContractStatus array; the method is void because
        /// it writes the JSON itself instead of returning a value.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void getIsContractSheetInfo(string pName, string pPassword)
        {
            // Stored in the instance field that the finally block closes; creating it does not
            // open it, so a failed login leaves it unopened and isConnected false.
            connection = new SqlConnection(connetionString);
            try
            {
                // Clearing first discards anything already buffered, so only the JSON written
                // below reaches the client.
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                // A failed check throws so control lands in the catch, which answers with the
                // fixed LoginFailed payload.
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                // Set only after Open succeeds; the finally block reads it to decide whether there
                // is anything to close.
                isConnected = true;

                // The procedure reads FieldName/Value pairs plus a Permission block; the range
                // runs from yyyy + .01.01 to today in yyyy.MM.dd, and CpnyID comes from the first
                // row of the first _ERPConfig table, so a missing row throws into the catch.
                String pWhere = @"<NewDataSet>
                                  <BusinessObject>
                                    <FieldName>Status</FieldName>
                                    <Value>-1</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>EndDate</FieldName>
                                    <Value>" + DateTime.Now.ToString("yyyy.MM.dd") + @"</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>BeginDate</FieldName>
                                    <Value>" + DateTime.Now.ToString("yyyy") + @".01.01</Value>
                                  </BusinessObject>
                                <Permission><ScreenID>IS00027</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>" + XmlValue(_ERPConfig.Tables[0].Rows[0]["CpnyID"]) + "</CpnyID></Permission></NewDataSet>";
                // The adapter opens nothing itself here because the connection is already open; it
                // only runs the select command and loads every result set.
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                // USE in the same batch switches database before EXEC; the XML travels as the
                // @pWhere parameter and the two trailing arguments are fixed literals.
                command.CommandText = "USE [InfinitySystem] EXEC uspis_BRWS_isContractSheet_Service @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                // The procedure must return at least two result sets; indexing Tables[1] otherwise
                // throws and the caller gets the catch payload.
                objAdapter.Fill(dsTmp);
                // Renaming matters because GetJSONString writes the table name as the JSON key,
                // giving text of the form {"InsuranceEntity" : [...]}, as the unwrapping in the
                // history method relies on.
                dsTmp.Tables[0].TableName = "InsuranceEntity";
                dsTmp.Tables[1].TableName = "ContractStatus";
                // With no sheets the answer is two empty arrays, even when the status table has
                // rows.
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    // Dropping the last character removes the closing brace, leaving the object
                    // open so the second table can be appended as another property.
                    string resultString = GetJSONString(dsTmp.Tables[0]);
                    resultString = resultString.Substring(0, resultString.Length - 1);

                    string resultString2 = "";
                    
                    // With rows, starting at index 1 drops the opening brace and leaves
                    // "ContractStatus" : [...]}; the empty branch keeps from index 1, drops the
                    // last two characters and appends its own array text, so it depends on the
                    // exact text GetJSONString produces for an empty table.
                    if (dsTmp.Tables[1].Rows.Count > 0)
                        resultString2 = GetJSONString(dsTmp.Tables[1]).Substring(1, GetJSONString(dsTmp.Tables[1]).Length - 1);
                    else
                        resultString2 = GetJSONString(dsTmp.Tables[1]).Substring(1, GetJSONString(dsTmp.Tables[1]).Length - 3) + "[]]";
                    // Removes the second table's trailing brace; the write below adds a single
                    // brace that closes the merged object.
                    resultString2 = resultString2.Substring(0, resultString2.Length - 1);
                    // For example {"InsuranceEntity" : [a]} and {"ContractStatus" : [b]} become
                    // {"InsuranceEntity" : [a],"ContractStatus" : [b]}.
                    Context.Response.Write(resultString + "," + resultString2 + "}");
                }
                else
                    Context.Response.Write("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}");

                return;
            }
            catch (Exception)
            {
                // Any exception, including the UnauthorizedAccessException from a failed login,
                // yields this fixed sample record; ContractNo carrying LoginFailed is the only
                // field that signals the failure.
                Context.Response.Write("{\"InsuranceEntity\" : [" +
                                        "{\"ActualAmt\" : \"10500000000\"," +
                                        "\"PremiumAmt\" : \"4458300.00\"," +
                                        "\"PaidAmt\" : \"4458300.0000\"," +
                                        "\"DiffAmt\" : \"0.00\"," +
                                        "\"ContractNo\" : \"LoginFailed\"," +
                                        "\"ContractDate\" : \"2018.05.25\"," +
                                        "\"SiteID\" : \"14\"," +
                                        "\"AgentName\" : \"Жишээ Агент\"," +
                                        "\"StatusName\" : \"Хуульч хүлээлт\"," +
                                        "\"CustName\" : \"ЖИШЭЭ КОМПАНИ А\"," +
                                        "\"ContractAmt\" : \"4458300.00\"," +
                                        "\"ProductName\" : \"Bodi global  Healthcare эрүүл мэндийн даатгал\"," +
                                        "\"ItemCount\" : \"1\"," +
                                        "\"ProductID\" : \"2002\"}" +
                                        "],\"ContractStatus\" : [{" +
                                        "\"Status\" : \"H\"," +
                                        "\"StatusName\" : \"Гэрээлж байна\"}]}");
                return;
            }
            finally
            {
                // Runs after both return paths; it disposes the command the try created and closes
                // the connection only when Open succeeded, and resets the flag so a later call on
                // the same instance starts clean.
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        /// <summary>
        /// Same flow as the contract-sheet method but against InfinityERP, with three result sets
        /// (indemnity list, contract statuses, void reasons) merged into one object.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void getIsIndemnityInfo(string pName, string pPassword)
        {
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                // Adds fixed values for CaseZipCode, StatusPermission, VoidReasonStatus and Status
                // alongside the same January-1-to-today range, under screen IS00021.
                String pWhere = @"<NewDataSet>
                                  <BusinessObject>
                                    <FieldName>CaseZipCode</FieldName>
                                    <Value>-1</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>StatusPermission</FieldName>
                                    <Value>Y</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>VoidReasonStatus</FieldName>
                                    <Value>-1</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>Status</FieldName>
                                    <Value>-1</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>EndDate</FieldName>
                                    <Value>" + DateTime.Now.ToString("yyyy.MM.dd") + @"</Value>
                                  </BusinessObject>
                                  <BusinessObject>
                                    <FieldName>BeginDate</FieldName>
                                    <Value>" + DateTime.Now.ToString("yyyy") + @".01.01</Value>
                                  </BusinessObject>
                                <Permission><ScreenID>IS00021</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>" + XmlValue(_ERPConfig.Tables[0].Rows[0]["CpnyID"]) + "</CpnyID></Permission></NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspis_SEL_isIndemnityList_Service @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                // Three result sets are required; a missing Tables[2] throws into the catch.
                objAdapter.Fill(dsTmp);
                dsTmp.Tables[0].TableName = "IndemnityEntity";
                dsTmp.Tables[1].TableName = "ContractStatus";
                dsTmp.Tables[2].TableName = "IndVoidReason";
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    string resultString = GetJSONString(dsTmp.Tables[0]);
                    resultString = resultString.Substring(0, resultString.Length - 1);

                    string resultString2 = "";
                    string resultString3 = "";
                    // Both secondary tables get the same trimming: leading brace cut here,
                    // trailing brace cut after, so each becomes a bare "Name" : [...] property.
                    if (dsTmp.Tables[1].Rows.Count > 0)
                        resultString2 = GetJSONString(dsTmp.Tables[1]).Substring(1, GetJSONString(dsTmp.Tables[1]).Length - 1);
                    else
                        resultString2 = GetJSONString(dsTmp.Tables[1]).Substring(1, GetJSONString(dsTmp.Tables[1]).Length - 3) + "[]]";
                    if (dsTmp.Tables[2].Rows.Count > 0)
                        resultString3 = GetJSONString(dsTmp.Tables[2]).Substring(1, GetJSONString(dsTmp.Tables[2]).Length - 1);
                    else
                        resultString3 = GetJSONString(dsTmp.Tables[2]).Substring(1, GetJSONString(dsTmp.Tables[2]).Length - 3) + "[]]";
                    resultString2 = resultString2.Substring(0, resultString2.Length - 1);
                    resultString3 = resultString3.Substring(0, resultString3.Length - 1);
                    // Produces {"IndemnityEntity" : [...],"ContractStatus" : [...],"IndVoidReason"
                    // : [...]}; with no indemnity rows all three arrays are empty.
                    Context.Response.Write(resultString + "," + resultString2 + "," + resultString3 + "}");
                }
                else
                    Context.Response.Write("{\"IndemnityEntity\" : [],\"ContractStatus\" : [],\"IndVoidReason\" : []}");

                return;
            }
            catch (Exception)
            {
                // On failure only the indemnity array holds the sample record, marked by
                // ContractNo LoginFailed; the other two arrays are empty.
                Context.Response.Write("{\"IndemnityEntity\" : [" +
                    "{\"IndemnityNo\" : \"03I1800882\"," +
                    "\"IndemRegDate\" : \"2018.01.30\"," +
                    "\"RequiredAmt\" : \"400000.0000\"," +
                    "\"CalculateAmt\" : \"400000.0000\"," +
                    "\"SheetNo\" : \"P0101001126586\"," +
                    "\"SolvedAmt\" : \"0.0000\"," +
                    "\"ContractNo\" : \"LoginFailed\"," +
                    "\"CustomerName\" : \"ЖИШЭЭ КОМПАНИ Б\"," +
                    "\"CaseNo\" : \"201801124\"," +
                    "\"EmpName\" : \"Жишээ.А\"," +
                    "\"CaseEndSolveDate\" : \"2018.01.30\"," +
                    "\"ProductName\" : \"Гэнэтийн ослын даатгал\"," +
                    "\"CaseDate\" : \"2017.08.15\"," +
                    "\"StatusName\" : \"НТ мэргэжилтэн хянасан\"}" +
                    "],\"ContractStatus\" : [],\"IndVoidReason\" : []}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        /// <summary>
        /// Passes an indemnity number, new status and reason to an update procedure and reports the
        /// outcome in the contract-sheet JSON shape, where ContractNo reads Success or LoginFailed.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void Update_IndemnityStatus(string pName, string pPassword, string pIndemnityNo, string pStatus, string pReason)
        {
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                // Unlike the browse methods there is no Permission block or date range; the three
                // request values go through XmlValue before being placed in Value elements.
                String pWhere = @"<NewDataSet>
                                      <BusinessObject>
                                        <FieldName>IndemnityNo</FieldName><Value>"+XmlValue(pIndemnityNo)+@"</Value> </BusinessObject>
                                        <BusinessObject>
                                        <FieldName>Status</FieldName><Value>"+XmlValue(pStatus)+@"</Value> </BusinessObject>
                                        <BusinessObject>
                                        <FieldName>Reason</FieldName><Value>"+XmlValue(pReason)+@"</Value> </BusinessObject>
                                  </NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspis_isIndemnity_SERVICE_Update @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                // The update is run through Fill, so the outcome is judged only by whether its
                // first result set has rows; a procedure that returns no result set makes
                // Tables[0] throw into the catch.
                objAdapter.Fill(dsTmp);
                // No rows yields the same empty two-array shape the contract-sheet method sends
                // when it finds nothing.
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    // The payload is a fixed sample; only ContractNo differs from the failure
                    // answer, so that field is what callers must read.
                    Context.Response.Write("{\"InsuranceEntity\" : [{\"ActualAmt\" : \"10500000000\",\"PremiumAmt\" : \"4458300.00\",\"PaidAmt\" : \"4458300.0000\",\"DiffAmt\" : \"0.00\",\"ContractNo\" : \"Success\",\"ContractDate\" : \"2018.05.25\",\"SiteID\" : \"14\",\"AgentName\" : \"Жишээ Агент\",\"StatusName\" : \"Хуульч хүлээлт\",\"CustName\" : \"ЖИШЭЭ КОМПАНИ А\",\"ContractAmt\" : \"4458300.00\",\"ProductName\" : \"Bodi global  Healthcare эрүүл мэндийн даатгал\",\"ItemCount\" : \"1\",\"ProductID\" : \"2002\"}],\"ContractStatus\" : [{\"Status\" : \"H\",\"StatusName\" : \"Гэрээлж байна\"}]}");
                }
                else
                    Context.Response.Write("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}");

                return;
            }
            catch (Exception)
            {
                Context.Response.Write("{\"InsuranceEntity\" : [{\"ActualAmt\" : \"10500000000\",\"PremiumAmt\" : \"4458300.00\",\"PaidAmt\" : \"4458300.0000\",\"DiffAmt\" : \"0.00\",\"ContractNo\" : \"LoginFailed\",\"ContractDate\" : \"2018.05.25\",\"SiteID\" : \"14\",\"AgentName\" : \"Жишээ Агент\",\"StatusName\" : \"Хуульч хүлээлт\",\"CustName\" : \"ЖИШЭЭ КОМПАНИ А\",\"ContractAmt\" : \"4458300.00\",\"ProductName\" : \"Bodi global  Healthcare эрүүл мэндийн даатгал\",\"ItemCount\" : \"1\",\"ProductID\" : \"2002\"}],\"ContractStatus\" : [{\"Status\" : \"H\",\"StatusName\" : \"Гэрээлж байна\"}]}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        /// <summary>
        /// Returns one totals object (contract amount, paid and solved amounts, indemnity counts
        /// and amounts) for a contract, sheet and indemnity number, unwrapped from its table array.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void getIsIndemnityHistory(string pName, string pPassword, string pContractNo, string pSheetNo, string pIndemnityNo)
        {

            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;
                
                // This procedure reads an isContract element with three child values instead of
                // FieldName/Value pairs.
                string pWhere = "<NewDataSet>" +
                                "<isContract>" +
                                    "<ContractNo>" + XmlValue(pContractNo) + "</ContractNo>" +
                                    "<SheetNo>" + XmlValue(pSheetNo) + "</SheetNo>" +
                                    "<IndemnityNo>" + XmlValue(pIndemnityNo) + "</IndemnityNo>" +
                                "</isContract>" +
                            "</NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC uspis_GET_isContractBase_Service @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                objAdapter.Fill(dsTmp);
                dsTmp.Tables[0].TableName = "ContractHistory";
                // With no rows the same object shape is returned with every total at zero and an
                // empty IndemnityReason.
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    // Removing the prefix {"ContractHistory" : [ and then the last two characters
                    // ]} leaves the row object itself, e.g. {"ContractHistory" : [{"ContractAmt" :
                    // "5"}]} becomes {"ContractAmt" : "5"}.
                    string resultString = GetJSONString(dsTmp.Tables[0]).Replace("{\"ContractHistory\" : [", "");

                    resultString = resultString.Substring(0, resultString.Length - 2);

                    Context.Response.Write(resultString);
                }
                else
                    Context.Response.Write("{\"ContractAmt\" : \"0\",\"PaidAmt\" : \"0\",\"SolvedAmt\" : \"0\",\"TotalHutaamjAmt\" : \"0\",\"TotalIndemnityCount\" : \"0\",\"TotalIndemnityAmount\" : \"0\",\"TotalReturnAmt\" : \"0\",\"IndemnityReason\" : \"\"}");

                return;
            }
            catch (Exception)
            {
                // Unlike the success path, this answer keeps the ContractHistory array wrapper and
                // puts LoginFailed in ContractAmt.
                Context.Response.Write("{\"ContractHistory\" : [{\"ContractAmt\" : \"LoginFailed\",\"PaidAmt\" : \"0\",\"TotalIndemnityCount\" : \"0\",\"TotalIndemnityAmount\" : \"0\",\"TotalReturnAmt\" : \"0\"}]}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        /// <summary>
        /// Returns one month's time-sheet summary and daily detail from the database named by
        /// connectionEss; the month may be a three-letter English name or a number from 1 to 12.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void getTsTimeSummaryWorkDay(string pName, string pPassword, string pMonth, string pYear)
        {
            // Read before the try, so a missing connectionEss entry throws out of the method
            // instead of producing the catch payload.
            string connectionEss = System.Configuration.ConfigurationManager.ConnectionStrings["connectionEss"].ConnectionString;
            connection = new SqlConnection(connectionEss);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                string pMonthID ="";
                // Names Jan to Dec and unpadded numbers 1 to 12 map to two-digit months; the match
                // is exact, so "01" or "jan" leaves pMonthID empty.
                switch (pMonth)
                {
                    case "Jan":
                        pMonthID = "01";
                        break;
                    case "Feb":
                        pMonthID = "02";
                        break;
                    case "Mar":
                        pMonthID = "03";
                        break;
                    case "Apr":
                        pMonthID = "04";
                        break;
                    case "May":
                        pMonthID = "05";
                        break;
                    case "Jun":
                        pMonthID = "06";
                        break;
                    case "Jul":
                        pMonthID = "07";
                        break;
                    case "Aug":
                        pMonthID = "08";
                        break;
                    case "Sep":
                        pMonthID = "09";
                        break;
                    case "Oct":
                        pMonthID = "10";
                        break;
                    case "Nov":
                        pMonthID = "11";
                        break;
                    case "Dec":
                        pMonthID = "12";
                        break;
                    case "1":
                        pMonthID = "01";
                        break;
                    case "2":
                        pMonthID = "02";
                        break;
                    case "3":
                        pMonthID = "03";
                        break;
                    case "4":
                        pMonthID = "04";
                        break;
                    case "5":
                        pMonthID = "05";
                        break;
                    case "6":
                        pMonthID = "06";
                        break;
                    case "7":
                        pMonthID = "07";
                        break;
                    case "8":
                        pMonthID = "08";
                        break;
                    case "9":
                        pMonthID = "09";
                        break;
                    case "10":
                        pMonthID = "10";
                        break;
                    case "11":
                        pMonthID = "11";
                        break;
                    case "12":
                        pMonthID = "12";
                        break;
                    default:
                        break;
                }
                // With pMonth "Feb" and year Y, beginDate is Y.02.01; adding one month gives
                // Y.03.01 and subtracting a day gives the last day of February, 28 or 29 depending
                // on the year.
                String beginDate = pYear + "." + pMonthID + ".01";
                // An unmapped month leaves two dots in a row in the text; if that fails to parse,
                // the exception reaches the catch before the connection is opened.
                DateTime dt = DateTime.Parse(pYear + "." + pMonthID + ".01");
                dt = dt.AddMonths(1);
                dt = dt.AddDays(-1);
                String endDate = dt.ToString("yyyy.MM.dd");

                connection.Open();
                isConnected = true;

                // CpnyID here is a fixed literal, not the _ERPConfig value used by the insurance
                // methods; both computed dates go through XmlValue.
                String pWhere = @"<NewDataSet><BusinessObject><FieldName>EndDate</FieldName><Value>" + XmlValue(endDate) + "</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>" + XmlValue(beginDate) + "</Value></BusinessObject><Permission><ScreenID>TS20004</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>TELRIRIX</CpnyID></Permission></NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC uspts_SELECT_tsTimeSummaryWorkDay_MobileService @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                objAdapter.Fill(dsTmp);
                dsTmp.Tables[0].TableName = "TimeSheetSummary1";
                dsTmp.Tables[1].TableName = "TimeSheetDtl1";
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    // The summary JSON comes from GetJSONString; its closing brace is cut next so
                    // the detail property can follow.
                    string resultString = GetJSONString(dsTmp.Tables[0]);

                    resultString = resultString.Substring(0, resultString.Length - 1);

                    string resultString3 = "";
                    // With detail rows the property is built by hand around
                    // ConvertDataTabletoString's output, which must already be a JSON array;
                    // without rows the GetJSONString text is trimmed at both ends and an empty
                    // array appended.
                    if (dsTmp.Tables[1].Rows.Count > 0)
                        resultString3 = "\"TimeSheetDtl1\" : " + ConvertDataTabletoString(dsTmp.Tables[1]);
                    else
                        resultString3 = GetJSONString(dsTmp.Tables[1]).Substring(1, GetJSONString(dsTmp.Tables[1]).Length - 3) + "[]";

                    // No trailing trim is applied to the detail part because it already ends with
                    // its array, so one closing brace finishes the object.
                    Context.Response.Write(resultString + "," + resultString3 + "}");
                }
                else
                    Context.Response.Write("{\"TimeSheetSummary1\" : [],\"TimeSheetDtl1\" : []}");

                return;
            }
            catch (Exception)
            {
                // Failure sample marked by EmpCode LoginFailed, with one detail row.
                Context.Response.Write("{\"TimeSheetSummary1\" : [" +
                                            "{\"EmpCode\" : \"LoginFailed\"," +
                                            "\"EmpName\" : \"Жишээ.Б\"," +
                                            "\"AllWorkDay\" : \"6\"," +
                                            "\"WorkPercent\" : \"28\"," +
                                            "\"TotalWorkMinute\" : \"54\"," +
                                            "\"TotalLostMinute\" : \"0:30\"}" +
                                        "],\"TImeSheetDtl1\" : [{\"IsSelect\" : \"N\",\"RowRecID\" : \"199903220002047\",\"DepartmentID\" : \"01003\",\"DepartmentName\" : \"TELRIRIX - RECRUITMENT TEAM\",\"EmpCode\" : \"TELRIRIX020\",\"EmpName\" : \"Жишээ.Б\",\"Status\" : \"A\",\"TimeTableID\" : \"01\",\"SheetDate\" : \"2019.03.01 - Баасан\",\"CheckIn\" : \"\",\"CheckOut\" : \"\",\"BCheckIn\" : \"\",\"BCheckOut\" : \"\",\"TotalWorkDuty\" : \"8\",\"TotalWorkMinute\" : \"0:0\",\"TotalLostMinute\" : \"0\",\"Performance\" : \"0.00000000000\",\"StatusConfirm\" : \"Баталгаажсан\"}]}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        /// <summary>
        /// Submits one employee's request for a sheet date through the token-checked
        /// ExecuteStoredProc path, writes the CResult with SendResult, and on request mails an HTML
        /// summary through sendEmail.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void ModifyhrEmpAcceptFinger(string token, string pName, string pPassword,string pDepartmentID,string pEmpCode
                                                ,string pSheetDate,string pCheckIn,string pCheckOut,string pReason,string pReasonID
                                                ,int pOvertime, string pIsfullday, string pIswithwage, string pIsExcused, string pIsCheckIn, string pIsCheckOut, string pIsSendEmail)
        {
            // Only the exact string "true" becomes Y; any other value, including "True" or null,
            // stays N. pIsExcused is not converted and goes through as given.
            string psIsfullday = "N", psIswithwage = "N", psIsCheckIn = "N", psIsCheckOut = "N";
            if (pIsfullday == "true") psIsfullday = "Y";
            if (pIswithwage == "true") psIswithwage = "Y";
            if (pIsCheckIn == "true") psIsCheckIn = "Y";
            if (pIsCheckOut == "true") psIsCheckOut = "Y";

            
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                CGlobalsERP pLogin;
                // This overload validates a session token and returns the logged-in globals; it
                // does not check pName or pPassword.
                if (CheckLogin(token, out pLogin))
                {
                    // Caller-supplied text goes through XmlValue, while the Y/N flags are inserted
                    // directly.
                    String pWhere = @"<NewDataSet><Table>
                                    <DepartmentID>" + XmlValue(pDepartmentID) + @"</DepartmentID><EmpCode>" + XmlValue(pEmpCode) + @"</EmpCode><SheetDate>" + XmlValue(pSheetDate) + @"</SheetDate><ReasonID>" + XmlValue(pReasonID) + @"</ReasonID><Reason>" + XmlValue(pReason) + @"</Reason><CheckIn>" + psIsCheckIn + @"</CheckIn><CheckInTime>" + XmlValue(pCheckIn) + @"</CheckInTime><CheckOut>" + psIsCheckOut + @"</CheckOut><CheckOutTime>" + XmlValue(pCheckOut) + @"</CheckOutTime><Overtime>" + XmlValue(pOvertime) +@"</Overtime><IsFullday>" + psIsfullday + @"</IsFullday><IsWithwage>" + psIswithwage + @"</IsWithwage><IsExcused>" + XmlValue(pIsExcused) + @"</IsExcused><UserID>" + XmlValue(pName) + @"</UserID><IPAddress>fe80::1dfd:9e7b:d0f6:d11e%11</IPAddress><MACAddress>7A:79:19:08:B9:EC</MACAddress></Table></NewDataSet>";
                    // No connection field is used here: ExecuteStoredProc does the database work
                    // and returns a CResult whose retType reports success.
                    CResult res = ExecuteStoredProc(token, "usphr_Modify_hrEmpAcceptFinger_MobileService", "SM", pWhere, "");

                    // A failed result is written and the method stops, so no email is sent for a
                    // request the procedure rejected.
                    if (res.retType != EReturnType.Success)
                    {
                        SendResult(res);
                        return;
                    }
                    // On success the result is written before any email is built.
                    SendResult(res);

                    // Mail goes out only after a successful call and only when pIsSendEmail is
                    // exactly "true".
                    if (pIsSendEmail == "true")
                    {
                        // pIsExcused picks the heading: O and W each have their own label and
                        // every other value falls to the third.
                        string pPreType = "";
                        if (pIsExcused == "O")
                            pPreType = "Илүү цаг";
                        else if (pIsExcused == "W")
                            pPreType = "Чөлөө";
                        else
                            pPreType = "Хуруу нөхөх";
                            
                        // The HTML table's header row is built first; its columns must match the
                        // data row assembled after it.
                        string pHTML =
                        "<h2>"+ pPreType +"</h2>" +
                        "<table border = 1 cellspacing = 1>" +
                        " <tr>" +
                        " <th>Ажилтны код</th> <th>Ажилтны нэр</th> <th>Хүсэлтийн огноо</th> <th>Хүсэлтийн төрөл</th>";
                            // Header and data rows branch on the same pIsExcused test, so for O
                            // both show one overtime column, otherwise start and end columns.
                            if(pIsExcused != "O")
                                pHTML += "<th>Эхлэх</th> <th>Дуусах</th>";
                        else
                            pHTML += "<th>Илүү цаг</th>";
                            // Request values, including pName as the employee name cell, are
                            // concatenated into the HTML as received.
                            pHTML += "<th>Шалтгаан</th>" +
                        " </tr>" +
                        " <tr>" +
                        " <td>" + pEmpCode +"</td>" +
                        " <td>" + pName + "</td>" +
                        " <td>" + pSheetDate +"</td><td>" + pPreType + "</td>" ;
                        if (pIsExcused != "O")
                            pHTML += "<td>" + pCheckIn +"</td>" +
                        " <td>" + pCheckOut + "</td>";
                        else
                            pHTML += "<td>" + pOvertime + "</td>";
                        pHTML +=
                        "<td>"+ pReason +"</td>" +
                        "</tr>" +
                        "</table>";
                        // If sendEmail throws, the catch below reports it through SendError after
                        // the result has already been written.
                        sendEmail(pHTML);
                    }

                    SendResult(res);
                }
                else
                {
                    // Code 101 is the same code getPrCalcList sends for a rejected token.
                    SendError(101, "Дахин нэвтэрнэ үү.");
                }
            }
            catch(Exception ex)
            {
                // Any other exception is reported with int.MaxValue as the code and the exception
                // message as the text.
                SendError(int.MaxValue, ex.Message);
            }
        }

        /// <summary>
        /// Returns the check-in and check-out the procedure reports for one employee code as a bare
        /// object, unwrapped from its CheckTime table like the indemnity history.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void CheckOutInFinger(string pName, string pPassword, string pEmpCode)
        {
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;
                // Only the employee code is sent; there is no Permission block.
                String pWhere = @"<NewDataSet><Table>
                                    <EmpCode>" + XmlValue(pEmpCode) + @"</EmpCode></Table></NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC usphr_AcceptFinger_CheckInOut_MobileService @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                objAdapter.Fill(dsTmp);
                dsTmp.Tables[0].TableName = "CheckTime";
                // An empty result and any exception both answer with the same fixed object whose
                // SheetDate is unSuccess, so callers test that field.
                if (dsTmp.Tables[0].Rows.Count != 0)
                {
                    // Stripping {"CheckTime" : [ here and the last two characters ]} below leaves
                    // the row object itself.
                    string resultString = GetJSONString(dsTmp.Tables[0]).Replace("{\"CheckTime\" : [", "");

                    resultString = resultString.Substring(0, resultString.Length - 2);

                    Context.Response.Write(resultString);
                }
                else
                    Context.Response.Write("{\"SheetDate\" : \"unSuccess\",\"CheckIn\" : \"11h 19m\",\"CheckOut\" : \"11h 44m\"}");

                return;
            }
            catch (Exception)
            {
                Context.Response.Write("{\"SheetDate\" : \"unSuccess\",\"CheckIn\" : \"11h 19m\",\"CheckOut\" : \"11h 44m\"}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }
        
        /// <summary>
        /// Builds a payroll breakdown for one employee and month: the first result set holds one
        /// row of values in named columns, the second lists which columns to show with description,
        /// order and formula text, and the method turns them into a Payroll table with one row per
        /// listed field.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(UseHttpGet = true, ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public void getPrCalcList(string token, string pDepartmentID,string pPropertyID, string pEmpCode, string pMonth, string pYear)
        {
            // Created before the token check; a failed check returns early with isConnected false,
            // so the finally block does nothing.
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                // A rejected token is answered with SendError instead of a sample payload.
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
                string pMonthID = "";
                // Only three-letter names are mapped here; a numeric month such as "3" leaves
                // pMonthID empty and an empty SheetMonth is sent.
                switch (pMonth)
                {
                    case "Jan":
                        pMonthID = "01";
                        break;
                    case "Feb":
                        pMonthID = "02";
                        break;
                    case "Mar":
                        pMonthID = "03";
                        break;
                    case "Apr":
                        pMonthID = "04";
                        break;
                    case "May":
                        pMonthID = "05";
                        break;
                    case "Jun":
                        pMonthID = "06";
                        break;
                    case "Jul":
                        pMonthID = "07";
                        break;
                    case "Aug":
                        pMonthID = "08";
                        break;
                    case "Sep":
                        pMonthID = "09";
                        break;
                    case "Oct":
                        pMonthID = "10";
                        break;
                    case "Nov":
                        pMonthID = "11";
                        break;
                    case "Dec":
                        pMonthID = "12";
                        break;
                }
                connection.Open();
                isConnected = true;
                // UserID comes from the token's globals rather than a request parameter; pMonthID
                // is inserted directly because it is either empty or one of the fixed two-digit
                // strings.
                String pWhere = @"<NewDataSet><BusinessObject><DepartmentID>"+ XmlValue(pDepartmentID) +"</DepartmentID><CustomizePropertyID>01102</CustomizePropertyID><EmpCode>"+ XmlValue(pEmpCode) + @"</EmpCode><SheetYear>"+ XmlValue(pYear) + @"</SheetYear><SheetMonth>"+ pMonthID +"</SheetMonth></BusinessObject><Permission><UserID>" + XmlValue(LoggedGlobals.UserID) + "</UserID><CpnyID>TELRIRIX</CpnyID></Permission></NewDataSet>";
                SqlDataAdapter objAdapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC PR_GET_CalcList_MobileService @pWhere,0,''";
                command.Parameters.AddWithValue("@pWhere", pWhere);
                objAdapter.SelectCommand = command;

                DataSet dsTmp = new DataSet();
                objAdapter.Fill(dsTmp);
                dsTmp.Tables[0].TableName = "EmpPayroll";
                dsTmp.Tables[1].TableName = "PayrollDesc";
                // ViewOrder is typed decimal, so the string assigned to it is converted when set;
                // the other columns hold strings.
                DataTable dtPayroll = new DataTable();
                dtPayroll.Columns.AddRange(new DataColumn[] {
                    new DataColumn("FieldName"),
                    new DataColumn("Descr"),
                    new DataColumn("ViewOrder",typeof(decimal)),
                    new DataColumn("CurValue"),
                    new DataColumn("FormulaDisplay")
                });
                dtPayroll.TableName = "Payroll";
                // AcceptChanges marks the new schema and each added row as unchanged.
                dtPayroll.AcceptChanges();
                // Each description row names a column of the value row: a row with FieldName X
                // reads Tables[0].Rows[0]["X"]. An empty value set, or a FieldName with no
                // matching column, throws into the catch.
                foreach (DataRow row in dsTmp.Tables[1].Rows)
                {
                    DataRow newRow = dtPayroll.NewRow();

                    newRow["FieldName"] = row["FieldName"].ToString();
                    newRow["Descr"] = row["Descr"].ToString();
                    // The text must convert to decimal; a value that does not throws and the
                    // caller gets the Failed payload.
                    newRow["ViewOrder"] = row["ViewOrder"].ToString();
                    newRow["FormulaDisplay"] = row["FormulaDisplay"].ToString();
                    // Double quotes are removed from the value, so a value containing them arrives
                    // without them.
                    newRow["CurValue"] = dsTmp.Tables[0].Rows[0][row["FieldName"].ToString()].ToString().Replace("\"","");
                    dtPayroll.Rows.Add(newRow);
                    dtPayroll.AcceptChanges();
                }
                // Written unchanged as GetJSONString's {"Payroll" : [...]}, with rows in the order
                // of the description rows.
                if (dtPayroll.Rows.Count != 0)
                {
                    string resultString = GetJSONString(dtPayroll);
                    Context.Response.Write(resultString);
                }
                else
                    Context.Response.Write("{\"Payroll\" : []}");

                return;
            }
            catch (Exception)
            {
                // Failure sample marked by FieldName Failed.
                Context.Response.Write("{\"Payroll\" : [{\"FieldName\" : \"Failed\",\"Descr\" : \"Нийт сард ажилласан хоног\",\"ViewOrder\" : \"2\",\"CurValue\" : \"0.00\"}]}");
                return;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }
    }
}
