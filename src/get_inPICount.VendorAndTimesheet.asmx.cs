/*
 * Exposes session-enabled ASMX web methods, called over HTTP GET and answering in JSON, for the
 * main menu, monthly timesheet summaries, vendor dashboards and balances, fingerprint-attendance
 * requests, and customer lookup and update. Most methods check the token with CheckLogin, build an
 * XML parameter document from the request values, and run a stored procedure in one of two ways.
 * One way goes through the ExecuteStoredProc or ExecuteQuery helpers and passes the CResult to
 * SendResult or SendData. The other way uses ADO.NET directly on the shared connection and command
 * fields and writes hand-assembled JSON to Context.Response. On that direct path the shared
 * isConnected flag is set only after connection.Open succeeds, and each finally block clears the
 * flag, disposes the command and closes the connection only when the flag is set. A failed login
 * is answered with SendError code 101, while empty results and caught exceptions use
 * Int32.MaxValue as the code.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Data;
using System.Data.SqlClient;
using Infinity.Shared.C.Globals;
using System.Web.Script.Services;
using Infinity.SM.S.Admin;
using Infinity.SM.C.Admin;
using Infinity.Shared.C.Security;
using Shared.Library;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace inPICountService
{
    public partial class get_inPICount : System.Web.Services.WebService
    {
        /// <summary>
        /// Returns the main-menu rows as a JSON array string instead of writing to Context.Response
        /// as the other methods here do. It takes no token and calls no CheckLogin. It reads its
        /// own "mainConnectionString" configuration entry rather than connetionString. An empty
        /// first table and any exception both produce the same one-element array whose Status is
        /// "unSuccess".
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public string getMainMenu()
        {
            string mainConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["mainConnectionString"].ConnectionString;
            connection = new System.Data.SqlClient.SqlConnection(mainConnectionString);
            try
            {
                // isConnected becomes true only once Open has returned. If Open throws, the
                // finally block leaves command and connection alone, because command has not been
                // created yet.
                connection.Open();
                isConnected = true;

                // The parameter document is a fixed literal, so every call sends the procedure the
                // same XML whoever the caller is.
                string strXMLPara = "<NewDataSet><isContract><ContractNo>231</ContractNo><SheetNo>21</SheetNo><IndemnityNo>12</IndemnityNo></isContract></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                // The batch starts with USE [InfinityERP] so that the EXEC runs in that database
                // whatever the connection string's default is. The XML goes in as an N'...'
                // Unicode literal, followed by the two trailing arguments 0 and ''.
                command.CommandText = "USE [InfinityERP] EXEC uspin_SEL_MainMenu N'" + strXMLPara + "',0,''";
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                // The name set here is the same key the Replace below strips, "MainMenu", so the
                // two have to stay in step.
                ds.Tables[0].TableName = "MainMenu";

                if (ds.Tables[0].Rows.Count != 0)
                {
                    // Example: if GetJSONString yields {"MainMenu" : [{"A":1}]}, the Replace
                    // leaves [{"A":1}]} and the Substring then drops the last character, the
                    // closing brace, giving [{"A":1}]. If the text did not start with that exact
                    // prefix, the Replace would match nothing and the Substring would still cut
                    // one character.
                    string strResult = GetJSONString(ds.Tables[0]).Replace("{\"MainMenu\" : ", "");
                    strResult = strResult.Substring(0, strResult.Length - 1);
                    return strResult;
                }
                else
                {
                    return "[{\"Status\" : \"unSuccess\"}]";
                }
            }
            catch (Exception)
            {
                return "[{\"Status\" : \"unSuccess\"}]";
            }
            finally
            {
                // The flag is cleared before the dispose and close, so a later method on this
                // instance starts from false.
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns one month's timesheet summary for the user in pName, or the summary for an
        /// explicit range when the caller supplies one. Dates are computed only when EndDate and
        /// BeginDate are both empty strings. If either one is given, both are passed on exactly as
        /// received, so a caller who sends only one gets an empty value in the other field.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeSummaryMonth(string token, string pName, string pPassword, string pMonth, string pYear, string EndDate, string BeginDate)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);

            try
            {
                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                // The response is cleared and typed as JSON only after the login check passes. The
                // failed-login branch goes straight to SendError.
                if (CheckLogin(token, out LoggedGlobals))
                {
                    Context.Response.Clear();
                    Context.Response.ContentType = "application/json";

                    string bMonth = "";
                    // The switch pads months "1" to "9" with a leading zero so that the date text
                    // has the yyyy.MM.dd shape, and it maps "10" to "12" to themselves. Any other
                    // text, including "01", " 3" or an empty string, matches no case and leaves
                    // bMonth empty.
                    switch (pMonth)
                    {
                        case "1":
                            bMonth = "01";
                            break;
                        case "2":
                            bMonth = "02";
                            break;
                        case "3":
                            bMonth = "03";
                            break;
                        case "4":
                            bMonth = "04";
                            break;
                        case "5":
                            bMonth = "05";
                            break;
                        case "6":
                            bMonth = "06";
                            break;
                        case "7":
                            bMonth = "07";
                            break;
                        case "8":
                            bMonth = "08";
                            break;
                        case "9":
                            bMonth = "09";
                            break;
                        case "10":
                            bMonth = "10";
                            break;
                        case "11":
                            bMonth = "11";
                            break;
                        case "12":
                            bMonth = "12";
                            break;
                    }

                    // Example: pMonth "4" gives BeginDate pYear + ".04.01". The steps below then
                    // parse that date, move to the first of May, step back one day, and give
                    // EndDate ending in ".04.30".
                    if (EndDate == "" && BeginDate == "")
                    {
                        BeginDate = pYear + "." + bMonth + ".01";

                        // DateTime.Parse(string) uses the current culture. An empty bMonth
                        // produces text such as pYear + "..01". If Parse rejects the text, the
                        // catch below reports the exception message.
                        DateTime dtTill = DateTime.Parse(pYear + "." + bMonth + ".01");
                        // Adding one month and then subtracting one day always lands on the last
                        // day of the requested month. February gives the 28th or the 29th
                        // depending on the year. December first rolls into January of the next
                        // year, so stepping back gives ".12.31" of pYear.
                        dtTill = dtTill.AddMonths(1);
                        dtTill = dtTill.AddDays(-1);

                        EndDate = dtTill.ToString("yyyy.MM.dd");
                    }

                    // Each request value passes through XmlValue before it is placed in element
                    // text. ScreenID and CpnyID are fixed literals, and UserID comes from pName,
                    // not from the session.
                    string rptParams = "<NewDataSet><BusinessObject><FieldName>EndDate</FieldName><Value>" + XmlValue(EndDate) + "</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>" + XmlValue(BeginDate) + "</Value></BusinessObject><Permission><ScreenID>TS20004</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>SCC</CpnyID></Permission></NewDataSet>";

                    Shared.Library.CResult result = ExecuteStoredProc(token, "uspts_GET_tsTimeSummaryMonth_MobileService", "SM", rptParams, "");

                    // Success and failure are both answered through SendResult. The early return
                    // only ends the failure path sooner.
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    // Code 101 is used for every failed CheckLogin in this service.
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a date that fails to parse, is reported with code
                // Int32.MaxValue and the exception's message.
                SendError(Int32.MaxValue, exc.Message);
                return;
            }
        }

        /// <summary>
        /// Works like getTsTimeSummaryMonth, but the range is always the whole calendar month given
        /// by pMonth and pYear, because no date parameters are accepted. The call goes to the
        /// procedure whose name ends in _RTM.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeSummaryMonth_RTM(string token, string pName, string pPassword, string pMonth, string pYear)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);

            try
            {
                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    Context.Response.Clear();
                    Context.Response.ContentType = "application/json";

                    string bMonth = "";
                    // The same padding applies: "7" becomes "07", and text outside "1" to "12"
                    // leaves bMonth empty, so the Parse below is likely to throw into the catch.
                    switch (pMonth)
                    {
                        case "1":
                            bMonth = "01";
                            break;
                        case "2":
                            bMonth = "02";
                            break;
                        case "3":
                            bMonth = "03";
                            break;
                        case "4":
                            bMonth = "04";
                            break;
                        case "5":
                            bMonth = "05";
                            break;
                        case "6":
                            bMonth = "06";
                            break;
                        case "7":
                            bMonth = "07";
                            break;
                        case "8":
                            bMonth = "08";
                            break;
                        case "9":
                            bMonth = "09";
                            break;
                        case "10":
                            bMonth = "10";
                            break;
                        case "11":
                            bMonth = "11";
                            break;
                        case "12":
                            bMonth = "12";
                            break;
                    }

                    string BeginDate = pYear + "." + bMonth + ".01";

                    // Example: pMonth "11" gives the first of November. One month later is the
                    // first of December, and stepping back one day gives EndDate ending in
                    // ".11.30".
                    DateTime dtTill = DateTime.Parse(pYear + "." + bMonth + ".01");
                    dtTill = dtTill.AddMonths(1);
                    dtTill = dtTill.AddDays(-1);

                    string EndDate = dtTill.ToString("yyyy.MM.dd");

                    string rptParams = "<NewDataSet><BusinessObject><FieldName>EndDate</FieldName><Value>" + XmlValue(EndDate) + "</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>" + XmlValue(BeginDate) + "</Value></BusinessObject><Permission><ScreenID>TS20004</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>SCC</CpnyID></Permission></NewDataSet>";

                    Shared.Library.CResult result = ExecuteStoredProc(token, "uspts_GET_tsTimeSummaryMonth_MobileService_RTM", "SM", rptParams, "");

                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception exc)
            {
                SendError(Int32.MaxValue, exc.Message);
                return;
            }
        }

        /// <summary>
        /// Returns four dashboard result sets for a vendor and date range as one JSON object with
        /// the keys table1 to table4. It queries the database directly on the shared connection
        /// instead of going through the helpers.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getDashboard(string token, string pName, string pVendID, string pBDate, string pEDate)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                // The response is cleared and typed before the login check, so the 101 error is
                // written to a clean JSON response as well.
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }

                // The flag marks that Open succeeded, and the finally block relies on it to know
                // that command exists and the connection must be closed.
                connection.Open();
                isConnected = true;

                string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><VendID>" + XmlValue(pVendID) + "</VendID><BeginDate>" + XmlValue(pBDate) + "</BeginDate><EndDate>" + XmlValue(pEDate) + "</EndDate></BusinessObject></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspws_SEL_Dashboard_WebService @pXml,0,''";
                // The XML is sent as an NVarChar parameter of size -1, which SqlClient treats as
                // nvarchar(max), so long documents are not cut to a fixed length.
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                // These renames index Tables[0] to Tables[3] directly. A procedure that returns
                // fewer than four result sets throws IndexOutOfRangeException here, and the catch
                // reports it.
                ds.Tables[0].TableName = "table1";
                ds.Tables[1].TableName = "table2";
                ds.Tables[2].TableName = "table3";
                ds.Tables[3].TableName = "table4";

                string graphFirst = "";
                string graphSecond = "";
                string graphThird = "";
                string graphFourth = "";

                // Only the first table's row count decides the branch. When it has rows, all four
                // tables are serialized even if the others are empty. When it is empty, the caller
                // gets SendError with a fixed message and code Int32.MaxValue instead of data.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    graphFirst = ConvertDataTabletoString(ds.Tables[0]);
                    graphSecond = ConvertDataTabletoString(ds.Tables[1]);
                    graphThird = ConvertDataTabletoString(ds.Tables[2]);
                    graphFourth = ConvertDataTabletoString(ds.Tables[3]);

                    // The object is built by concatenation, and each ConvertDataTabletoString
                    // result is inserted verbatim as a value, so each of those strings must itself
                    // be valid JSON for the whole reply to parse.
                    Context.Response.Write("{ \"table1\":" + graphFirst + " , \"table2\":" + graphSecond + " , \"table3\":" + graphThird + ", \"table4\":" + graphFourth + "}");
                }
                else
                {
                    SendError(Int32.MaxValue, "Мэдээлэл олдсонгүй.");
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns inventory balances for a vendor and date range through ExecuteQuery, passing
        /// "IN" where the other helper calls pass "SM". Five result sets are renamed and handed to
        /// SendData. No finally block is needed because this method never opens the shared
        /// connection.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getInvtBalance(string token, string pName, string pVendID, string pBDate, string pEDate)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><VendID>" + XmlValue(pVendID) + "</VendID><BeginDate>" + XmlValue(pBDate) + "</BeginDate><EndDate>" + XmlValue(pEDate) + "</EndDate></BusinessObject></NewDataSet>";

                    Shared.Library.CResult result = ExecuteQuery(token, "uspws_SEL_InvtBalance_WebService", "IN", strXMLPara, "");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    // The as cast yields null when retData is not a DataSet. The next line then
                    // throws NullReferenceException, which the catch reports with code
                    // Int32.MaxValue.
                    DataSet ds = result.retData as DataSet;

                    // All five renames index directly, so the procedure must return at least five
                    // result sets or the catch takes over.
                    ds.Tables[0].TableName = "table1";
                    ds.Tables[1].TableName = "table2";
                    ds.Tables[2].TableName = "table3";
                    ds.Tables[3].TableName = "table4";
                    ds.Tables[4].TableName = "table5";

                    SendData(ds);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
            }
        }

        /// <summary>
        /// Returns one purchase return looked up by its number. A hit is written as an object with
        /// the single key table1, and no rows is written as "[]", so a client has to accept either
        /// an object or an empty array.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getWsPurchaseReturn(string token, string pName, string pPReturnNo)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }

                connection.Open();
                isConnected = true;

                string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><PReturnNo>" + XmlValue(pPReturnNo) + "</PReturnNo></BusinessObject></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                // The procedure gets the user and the return number only inside the @pXml
                // document, passed as nvarchar(max).
                command.CommandText = "USE [InfinityERP] EXEC uspws_SEL_wsPurchaseReturn_WebService @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                ds.Tables[0].TableName = "table1";

                string graphFirst = "";

                if (ds.Tables[0].Rows.Count != 0)
                {
                    graphFirst = ConvertDataTabletoString(ds.Tables[0]);

                    Context.Response.Write("{ \"table1\":" + graphFirst + "}");
                }
                else
                {
                    // The empty case writes a bare empty array instead of calling SendError,
                    // unlike getDashboard's empty case.
                    Context.Response.Write("[]");
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns the items of one tariff payment by number. The reply shapes match
        /// getWsPurchaseReturn: an object with key table1 on a hit and "[]" when the first table
        /// has no rows.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getCmTarifPaymentItem(string token, string pName, string pTarifPaymentNo)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }

                connection.Open();
                isConnected = true;

                string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><TarifPaymentNo>" + XmlValue(pTarifPaymentNo) + "</TarifPaymentNo></BusinessObject></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspws_SEL_cmTarifPaymentItem_WebService @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                ds.Tables[0].TableName = "table1";

                string graphFirst = "";

                if (ds.Tables[0].Rows.Count != 0)
                {
                    graphFirst = ConvertDataTabletoString(ds.Tables[0]);

                    Context.Response.Write("{ \"table1\":" + graphFirst + "}");
                }
                else
                {
                    Context.Response.Write("[]");
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns tariff payments for a vendor and date range as an object with keys table1 to
        /// table4. Unlike getDashboard, it runs in the TERMINALERP database and judges emptiness by
        /// the number of result sets, not by rows.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTarifPayment(string token, string pName, string pVendID, string pBDate, string pEDate)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }

                connection.Open();
                isConnected = true;

                string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><VendID>" + XmlValue(pVendID) + "</VendID><BeginDate>" + XmlValue(pBDate) + "</BeginDate><EndDate>" + XmlValue(pEDate) + "</EndDate></BusinessObject></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                // USE [TERMINALERP] switches this batch to a different database from the
                // InfinityERP one used by the other direct queries.
                command.CommandText = "USE [TERMINALERP] EXEC uspws_SEL_cmTarifPayment_WebService @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                ds.Tables[0].TableName = "table1";
                ds.Tables[1].TableName = "table2";
                ds.Tables[2].TableName = "table3";
                ds.Tables[3].TableName = "table4";

                string graphFirst = "";
                string graphSecond = "";
                string graphThird = "";
                string graphFourth = "";

                // Because the test is on Tables.Count, a first table with no rows still produces
                // the four-key object rather than "[]".
                if (ds.Tables.Count != 0)
                {
                    graphFirst = ConvertDataTabletoString(ds.Tables[0]);
                    graphSecond = ConvertDataTabletoString(ds.Tables[1]);
                    graphThird = ConvertDataTabletoString(ds.Tables[2]);
                    graphFourth = ConvertDataTabletoString(ds.Tables[3]);

                    Context.Response.Write("{ \"table1\":" + graphFirst + " , \"table2\":" + graphSecond + " , \"table3\":" + graphThird + ", \"table4\":" + graphFourth + " }");
                }
                else
                {
                    Context.Response.Write("[]");
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns balances for one inventory item, filtered by vendor and date range, as an object
        /// with keys table1 and table2. It writes "[]" when the first table has no rows.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getInvtBalanceByInvt(string token, string pName, string pInvtID, string pVendID, string pBDate, string pEDate)
        {
            connection = new System.Data.SqlClient.SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                CGlobalsERP LoggedGlobals;
                if (!CheckLogin(token, out LoggedGlobals))
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }

                connection.Open();
                isConnected = true;

                // InvtID is the extra element compared with getInvtBalance's document, and every
                // value goes through XmlValue.
                string strXMLPara = "<NewDataSet><BusinessObject><UserID>" + XmlValue(pName) + "</UserID><InvtID>" + XmlValue(pInvtID) + "</InvtID><VendID>" + XmlValue(pVendID) + "</VendID><BeginDate>" + XmlValue(pBDate) + "</BeginDate><EndDate>" + XmlValue(pEDate) + "</EndDate></BusinessObject></NewDataSet>";

                SqlDataAdapter adapter = new SqlDataAdapter();
                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspws_SEL_InvtBalance_WebServiceByInvt @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                adapter.SelectCommand = command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                ds.Tables[0].TableName = "table1";
                ds.Tables[1].TableName = "table2";

                string graphFirst = "";
                string graphSecond = "";

                // Both tables are serialized whenever the first has rows, even if the second is
                // empty.
                if (ds.Tables[0].Rows.Count != 0)
                {
                    graphFirst = ConvertDataTabletoString(ds.Tables[0]);
                    graphSecond = ConvertDataTabletoString(ds.Tables[1]);

                    Context.Response.Write("{ \"table1\":" + graphFirst + " , \"table2\":" + graphSecond + "}");
                }
                else
                {
                    Context.Response.Write("[]");
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Requests fingerprint-attendance records for a window centred on the server's current
        /// local time and passes the outcome to SendResult. The dates come from DateTime.Now, not
        /// from the request values.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeFingerRequest(string token, string pName, string sheetdate)
        {
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    string sDate;
                    string eDate;

                    // Example: the window runs from 31 days before to 31 days after DateTime.Now,
                    // both ends formatted as yyyy.MM.dd. The two ends can therefore fall in
                    // different months or years.
                    DateTime dateT = DateTime.Now;
                    dateT = dateT.AddDays(31);
                    eDate = dateT.ToString("yyyy.MM.dd");

                    dateT = DateTime.Now;
                    dateT = dateT.AddDays(-31);
                    sDate = dateT.ToString("yyyy.MM.dd");

                    // The dates are produced by ToString with a fixed format rather than taken
                    // from the request, so they are placed without XmlValue. The element names
                    // differ from the BusinessObject layout used elsewhere.
                    string strXMLPara = "<NewDataSet><Table><SheetDate>" + sDate + "</SheetDate><SheetDateEnd>" + eDate + "</SheetDateEnd></Table></NewDataSet>";

                    // This is the one helper call here whose last argument is "WEB" rather than an
                    // empty string.
                    Shared.Library.CResult result = ExecuteStoredProc(token, "HR_AcceptFinger", "SM", strXMLPara, "WEB");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
            }
        }

        /// <summary>
        /// Approves a fingerprint-attendance record in two steps. It first looks the record up by
        /// employee code, sheet date and registration date, then sends a rebuilt record to
        /// usphr_Modify_FingerAllow. The second call happens only when the lookup succeeds and
        /// returns at least one row.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeFingerConfirm(string token, string pName, string pEmpCode, string pSheetdate, string pLast)
        {
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    // The lookup document is built inline, with all three request values escaped
                    // through XmlValue.
                    Shared.Library.CResult result = ExecuteQuery(token, "uspis_GET_hrEmpAcceptFinger", "SM", "<NewDataSet><EmpAcceptFinger><EmpCode>" + XmlValue(pEmpCode) + "</EmpCode><SheetDate>" + XmlValue(pSheetdate) + "</SheetDate><RegDate>" + XmlValue(pLast) + "</RegDate></EmpAcceptFinger></NewDataSet>", "");

                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    // A retData that is not a DataSet makes ds null, and the row-count check then
                    // throws into the catch.
                    DataSet ds = result.retData as DataSet;
                    string rptParams = "";
                    // Only the first row is read, even when the lookup returns several.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // The literal starts with CR LF and indentation, which only add whitespace
                        // between elements. EmpFullname and Descr are always sent empty, and
                        // isCheck is always "Y".
                        rptParams = "<NewDataSet>\r\n                              <hrEmpAcceptFinger>\r\n                                <isCheck>Y</isCheck>" +
                                        "<EmpCode>" + ds.Tables[0].Rows[0]["EmpCode"].ToString() + "</EmpCode>" +
                                        "<EmpFullname></EmpFullname>" +
                                        "<Descr></Descr>" +
                                        "<SheetDate>" + ds.Tables[0].Rows[0]["SheetDate"].ToString() + "</SheetDate>";

                        // IsExcused "O", or IsExcused "W" together with IsFullDay "N" and
                        // IsWithWage "N", puts the first fixed text into both CheckIn and
                        // CheckOut. Every other combination, for example "W" with IsFullDay "Y",
                        // puts in the second fixed text. The values compared are the ToString
                        // forms, so a DBNull compares as an empty string and takes the second
                        // branch.
                        if (ds.Tables[0].Rows[0]["IsExcused"].ToString() == "O" ||
                            (ds.Tables[0].Rows[0]["IsExcused"].ToString() == "W" && ds.Tables[0].Rows[0]["IsFullDay"].ToString() == "N" && ds.Tables[0].Rows[0]["IsWithWage"].ToString() == "N"))
                        {
                            rptParams = rptParams + "<CheckIn>Нөхүүлэхгүй</CheckIn><CheckOut>Нөхүүлэхгүй</CheckOut>";
                        }
                        else
                        {
                            rptParams = rptParams + "<CheckIn>Нөхүүлнэ</CheckIn><CheckOut>Нөхүүлнэ</CheckOut>";
                        }

                        // The remaining fields are copied from the looked-up row with ToString, so
                        // a DBNull column becomes an empty element. The Permission UserID comes
                        // from pName.
                        rptParams = rptParams + "<CheckInTime>" + ds.Tables[0].Rows[0]["CheckInTime"].ToString() + "</CheckInTime>" +
                                        "<CheckOutTime>" + ds.Tables[0].Rows[0]["CheckOutTime"].ToString() + "</CheckOutTime>" +
                                        "<ReasonDescr>" + ds.Tables[0].Rows[0]["ReasonDescr"].ToString() + "</ReasonDescr>" +
                                        "<RegUserID>" + ds.Tables[0].Rows[0]["RegUserID"].ToString() + "</RegUserID>" +
                                        "<RegDate>" + ds.Tables[0].Rows[0]["RegDate"].ToString() + "</RegDate>" +
                                        "<IsExcused>" + ds.Tables[0].Rows[0]["IsExcused"].ToString() + "</IsExcused>" +
                                        "<Overtime>" + ds.Tables[0].Rows[0]["Overtime"].ToString() + "</Overtime>" +
                                        "<IsFullDay>" + ds.Tables[0].Rows[0]["IsFullDay"].ToString() + "</IsFullDay>" +
                                        "<IsWithWage>" + ds.Tables[0].Rows[0]["IsWithWage"].ToString() + "</IsWithWage>" +
                                        "<IPAddress>" + ds.Tables[0].Rows[0]["IPAddress"].ToString() + "</IPAddress>" +
                                        "<MACAddress>" + ds.Tables[0].Rows[0]["MACAddress"].ToString() + "</MACAddress>" +
                                      "</hrEmpAcceptFinger>" +
                                      "<Permission>" +
                                        "<UserID>" + XmlValue(pName) + "</UserID>" +
                                        "<CpnyID>SCC</CpnyID>" +
                                      "</Permission>" +
                                   "</NewDataSet>";
                    }
                    else
                    {
                        // No row means no modify call is made, and the caller gets a fixed message
                        // with code Int32.MaxValue.
                        SendError(Int32.MaxValue, "Мэдээлэл олдсонгүй.");
                        return;
                    }

                    // result is reused for the modify call, so whatever SendResult sends below
                    // describes the update, not the lookup.
                    result = ExecuteStoredProc(token, "usphr_Modify_FingerAllow", "SM", rptParams, "");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
                return;
            }
            finally
            {
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Denies a fingerprint-attendance record. It does the same lookup as
        /// getTsTimeFingerConfirm, then sends usphr_Modify_FingerDeny a record that carries the
        /// stored CheckIn and CheckOut values, the caller's reason as BReason, and the row's
        /// AcceptFingerNo.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeFingerDeny(string token, string pName, string pEmpCode, string pSheetdate, string pLast, string pReason)
        {
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";

                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    Shared.Library.CResult result = ExecuteQuery(token, "uspis_GET_hrEmpAcceptFinger", "SM", "<NewDataSet><EmpAcceptFinger><EmpCode>" + XmlValue(pEmpCode) + "</EmpCode><SheetDate>" + XmlValue(pSheetdate) + "</SheetDate><RegDate>" + XmlValue(pLast) + "</RegDate></EmpAcceptFinger></NewDataSet>", "");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    DataSet ds = result.retData as DataSet;
                    string rptParams = "";
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        // Two different user identities are placed here: the UserID inside
                        // hrEmpAcceptFinger comes from pName, while the Permission UserID comes
                        // from LoggedGlobals.UserID for the session behind the token.
                        // getTsTimeFingerConfirm uses pName for its Permission block. Row values
                        // are copied with ToString, and only pReason, pName and the session UserID
                        // go through XmlValue.
                        rptParams = "<NewDataSet>\r\n                              <hrEmpAcceptFinger>\r\n                                <isCheck>Y</isCheck>" +
                                                   "<EmpCode>" + ds.Tables[0].Rows[0]["EmpCode"].ToString() + "</EmpCode>" +
                                                   "<EmpFullname></EmpFullname>" +
                                                   "<Descr></Descr>" +
                                                   "<SheetDate>" + ds.Tables[0].Rows[0]["SheetDate"].ToString() + "</SheetDate>" +
                                                   "<CheckIn>" + ds.Tables[0].Rows[0]["CheckIn"].ToString() + "</CheckIn>" +
                                                   "<CheckOut>" + ds.Tables[0].Rows[0]["CheckOut"].ToString() + "</CheckOut>" +
                                                   "<CheckInTime>" + ds.Tables[0].Rows[0]["CheckInTime"].ToString() + "</CheckInTime>" +
                                                   "<CheckOutTime>" + ds.Tables[0].Rows[0]["CheckOutTime"].ToString() + "</CheckOutTime>" +
                                                   "<BReason>" + XmlValue(pReason) + "</BReason>" +
                                                   "<AcceptFingerNo>" + ds.Tables[0].Rows[0]["AcceptFingerNo"].ToString() + "</AcceptFingerNo>" +
                                                   "<UserID>" + XmlValue(pName) + "</UserID>" +
                                                   "<IPAddress>" + ds.Tables[0].Rows[0]["IPAddress"].ToString() + "</IPAddress>" +
                                                   "<MACAddress>" + ds.Tables[0].Rows[0]["MACAddress"].ToString() + "</MACAddress>" +
                                               "</hrEmpAcceptFinger>" +
                                               "<Permission>" +
                                                   "<UserID>" + XmlValue(LoggedGlobals.UserID) + "</UserID>" +
                                                   "<CpnyID>SCC</CpnyID>" +
                                               "</Permission>" +
                                               "</NewDataSet>";
                    }
                    else
                    {
                        // When the lookup finds nothing, the deny procedure is not called.
                        SendError(Int32.MaxValue, "Мэдээлэл олдсонгүй.");
                        return;
                    }

                    // The deny call's CResult replaces the lookup result and is what the caller
                    // receives.
                    result = ExecuteStoredProc(token, "usphr_Modify_FingerDeny", "SM", rptParams, "");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
            }
        }

        /// <summary>
        /// Returns the fingerprint-request history for the user in pName through ExecuteQuery.
        /// Unlike most methods here, it does not clear the response or set its content type before
        /// calling SendResult or SendError.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getTsTimeFingerHistory(string token, string pName)
        {
            try
            {
                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    string strXMLPara = "<NewDataSet><Table><UserID>" + XmlValue(pName) + "</UserID></Table></NewDataSet>";

                    Shared.Library.CResult result = ExecuteQuery(token, "HR_AcceptFinger_History", "SM", strXMLPara, "");
                    if (result.retType != EReturnType.Success)
                    {
                        SendResult(result);
                        return;
                    }

                    SendResult(result);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SendError(Int32.MaxValue, ex.Message);
            }
        }

        /// <summary>
        /// Looks up customers by code or by name and sends them as a one-table DataSet whose table
        /// is named "Customer". At least one of the two values must be non-blank after trimming. A
        /// null CustID or Name makes Trim throw, and the catch reports that with code
        /// Int32.MaxValue. The token is handed to ExecuteQuery, and no CheckLogin call is made
        /// here.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void ContractSheet_GetCustomer(string token, string CustID, string Name)
        {
            try
            {
                DataSet result = new DataSet();
                // Example: CustID "  " and Name "" both trim to "", so the request is rejected
                // with a fixed message. CustID "" with Name "A" goes ahead.
                if (CustID.Trim() == "" && Name.Trim() == "") { SendError(Int32.MaxValue, "Даатгуулагчийн код эсвэл нэрийн аль нэгийг оруулна уу."); return; }

                DataTable customer;

                // Both criteria are always sent as FieldName/Value pairs, even when one of them is
                // empty.
                string XMLBO = "<NewDataSet>" +
                                    "<BusinessObject>" +
                                    "<FieldName>CustID</FieldName>" +
                                    "<Value>" + XmlValue(CustID) + "</Value>" +
                                    "</BusinessObject>" +
                                    "<BusinessObject>" +
                                    "<FieldName>Name</FieldName>" +
                                    "<Value>" + XmlValue(Name) + "</Value>" +
                                    "</BusinessObject>" +
                                "</NewDataSet>";

                CResult cr = ExecuteQuery(token, "uspar_GET_ContractCustomer", "SM", XMLBO, "");

                if (cr.retType != EReturnType.Success)
                {
                    // Error
                    SendResult(cr);
                    return;
                }

                // ToTable copies the first result table into a new DataTable named "Customer".
                // With no filter or sort set on DefaultView, every row is copied in order. The
                // copy is needed because a DataTable can belong to only one DataSet, so adding the
                // original table from cr.retData to result would throw.
                customer = (cr.retData as DataSet).Tables[0].DefaultView.ToTable("Customer");
                result.Tables.Add(customer);

                SendData(result);
            }
            catch (Exception x)
            {
                SendError(Int32.MaxValue, x.Message);
            }
        }

        /// <summary>
        /// Updates a customer from a JSON document, after a successful CheckLogin. The JSON is
        /// converted to XML, checked for a non-empty CustID and Name, enriched with values from the
        /// session, and sent to uspis_UPDATE_arCustomerDLG. The procedure's CResult goes back to
        /// the caller through SendResult.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void ContractSheet_ModifyCustomer(string token, string json)
        {
            try
            {
                Infinity.Shared.C.Globals.CGlobalsERP LoggedGlobals;
                if (CheckLogin(token, out LoggedGlobals))
                {
                    // DeserializeXNode wraps the JSON under a root named NewDataSet. Example:
                    // {"arCustomer":{"CustID":"A1","Name":"B"}} becomes
                    // <NewDataSet><arCustomer><CustID>A1</CustID><Name>B</Name></arCustomer></NewDataSet>.
                    // Malformed JSON throws into the catch.
                    XDocument xml = JsonConvert.DeserializeXNode(json, "NewDataSet");

                    // Element returns the first arCustomer only. If the JSON has no arCustomer
                    // property, customerXBO is null, the check below throws
                    // NullReferenceException, and the catch reports it. A missing CustID or Name
                    // element fails the same way.
                    XElement customerXBO = xml.Root.Element("arCustomer");


                    // Both checks compare with "" exactly, so a value made only of spaces passes.
                    if (customerXBO.Element("CustID").Value == "")
                    {
                        SendError(Int32.MaxValue, "Регистрийн дугаар мэдээллийг оруулаагүй байна.");
                        return;
                    }
                    if (customerXBO.Element("Name").Value == "")
                    {
                        SendError(Int32.MaxValue, "Харилцагчийн нэр мэдээллийг оруулаагүй байна.");
                        return;
                    }

                    // RegNo is set to a copy of CustID. CpnyID and LastUserName come from
                    // LoggedGlobals, the session returned by CheckLogin, not from the JSON.
                    customerXBO.Add(new XElement("RegNo", customerXBO.Element("CustID").Value));
                    customerXBO.Add(new XElement("CpnyID", LoggedGlobals.CompanyID));
                    customerXBO.Add(new XElement("LastUserName", LoggedGlobals.LoggedSysuser.UserName));

                    // The whole document, including the three appended elements, goes to the
                    // procedure as text.
                    CResult cr = ExecuteQuery(token, "uspis_UPDATE_arCustomerDLG", "SM", xml.ToString(), "");

                    // SendResult is called whatever retType is, so success and failure share one
                    // reply path.
                    SendResult(cr);
                }
                else
                {
                    SendError(101, "Дахин нэвтэрнэ үү.");
                }
            }
            catch (Exception x)
            {
                SendError(Int32.MaxValue, x.Message);
            }
        }
    }
}
