/*
 * Exposes JSON web methods that act for a caller identified by a token, whose signed-in
 * application server context is looked up in HttpRuntime.Cache. Helpers check the token, insert a
 * permission block into the XML parameters and forward queries, stored procedures, file downloads
 * and report requests to the remote server, one call at a time under a static lock. SendResult
 * writes each result to the HTTP response as JSON. File and PDF bytes are cached for five minutes
 * under a fresh token, and that token is returned instead of the bytes. Other helpers use SQL
 * Server directly to send mail or check a user id, or turn DataTables into JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Services;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Xml.Linq;
using Shared.Library;
using Shared.Entity;
using System.Net;
using System.Net.Mail;
using System.Data.SqlClient;
using System.IO.Compression;
using Newtonsoft.Json;
using Infinity.Shared.C.Globals;
using Infinity.Shared.C.Security;
using Infinity.SM.S.Admin;
using DevExpress.XtraReports.UI;

namespace inPICountService
{
    public partial class get_inPICount : System.Web.Services.WebService
    {
        /// <summary>
        /// Holds the ERPConfig.xml rows once ReadConfig succeeds. InitGlobals reads the Server,
        /// Port, Key and CpnyID columns of row 0, so it must not run before a successful
        /// ReadConfig.
        /// </summary>
        private DataSet _ERPConfig = new DataSet();
        JavaScriptSerializer resultJson = new JavaScriptSerializer();
        public bool isWeb = false;

        //хөгжүүлэлтийн
        string connetionString = System.Configuration.ConfigurationManager.ConnectionStrings["connetionString"].ConnectionString;
        //Сервер
        string connetionString1 = System.Configuration.ConfigurationManager.ConnectionStrings["connetionString1"].ConnectionString;

        /// <summary>
        /// Хэрэглэгчийн ажилчдын гэрээг татаж авна.
        /// </summary>
        /// <param name="empDocID"></param>
        /// <param name="empCode"></param>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_EmpDocument(string token, string empDocID, string empCode)
        {
            // The response is written through SendResult, SendError or GenerateFile rather than
            // returned, so each branch writes one result and returns. SendResult clears the
            // response, so a later write would replace an earlier one.
            try
            {
                // Only the document id is required; an empty empCode still goes through, escaped
                // into the XML.
                if (string.IsNullOrEmpty(empDocID))
                {
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                    return;
                }

                // Both FieldName/Value pairs sit inside one BusinessObject element.
                // SecurityElement.Escape turns characters such as < and & into entities, so the
                // values stay inside their elements. ExecuteQuery then checks the token and
                // inserts the permission block before the closing tag.
                CResult result = ExecuteQuery(token, "Web_employeeDoc", "HR", "<NewDataSet><BusinessObject><FieldName>EmpDocID</FieldName><Value>" + System.Security.SecurityElement.Escape(empDocID) + "</Value><FieldName>EmpCode</FieldName><Value>" + System.Security.SecurityElement.Escape(empCode) + "</Value></BusinessObject></NewDataSet>");

                if (result.retType != EReturnType.Success)
                {
                    SendResult(result);
                    return;
                }

                DataSet ds = result.retData as DataSet;
                // Only the first row's FilePath is used; any further rows are ignored.
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    SendError(int.MaxValue, "Мэдээлэл олдсонгүй.");
                    return;
                }

                // GenerateFile writes back a download token, not the file content itself.
                GenerateFile(token, ds.Tables[0].Rows[0]["FilePath"].ToString());
            }
            catch (Exception ex)
            {
                // Any exception, including a missing FilePath column or a non-byte download,
                // becomes an error result with code int.MaxValue and the exception message.
                SendError(int.MaxValue, ex.Message);
            }
        }
        /// <summary>
        /// Encrypts the new password locally, then has uspis_Update_LoginPass store it for empCode.
        /// ExecuteStoredProc checks the caller's token before the procedure runs.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_PasswordChange(string token, string loginPassNew, string empCode)
        {
            try
            {
                string encryptPass = "";
                CSysUserDC userDC = new CSysUserDC();
                Shared.Entity.CConnInfo conn = new Shared.Entity.CConnInfo();
                // The encryption call gets an empty connection-info object and the plain password
                // as its only argument; its retData is taken as the encrypted text.
                Shared.Library.CResult result = userDC.EncryptPass(conn, new object[] { loginPassNew });
                if (result.retType == EReturnType.Success)
                {
                    encryptPass = result.retData.ToString();
                }
                else
                {
                    // A failed encryption is reported with code 101 and a fixed English message,
                    // replacing whatever description the encryption call returned.
                    result.retType = 101;
                    result.retDesc = "Password Encryption failed!";
                    SendResult(result);
                    return;
                }
                string parameter = "<NewDataSet><BusinessObject><loginPassNew>" + System.Security.SecurityElement.Escape(encryptPass) + "</loginPassNew><EmpCode>" + System.Security.SecurityElement.Escape(empCode) + "</EmpCode></BusinessObject></NewDataSet>";
                // No ScreenID is given, so the permission block carries an empty ScreenID.
                result = ExecuteStoredProc(token, "uspis_Update_LoginPass", "SM", parameter, "");
                if (result.retType != EReturnType.Success)
                {
                    SendResult(result);
                    return;
                }
                // Success and failure both end in SendResult with the stored procedure's result;
                // the failure branch only returns earlier.
                SendResult(result);
            }
            catch (Exception ex)
            {
                SendError(int.MaxValue, ex.Message);
            }
        }
        /// <summary>
        /// Sends pData as an HTML mail body to a fixed recipient. Sender, host, port, password and
        /// SSL flag are read from the smConstants table over a direct SQL connection. Returns true
        /// once SmtpClient.Send finishes and false on any exception. The starting values set below
        /// are overwritten as soon as the lookups run.
        /// </summary>
        public bool sendEmail(string pData)
        {
            DataTable dt;
            string fMail = "notify@mail.example";
            string smtp = "smtp.gmail.com";
            string port = "587";
            string pass = "";

            try
            {
                connection = new SqlConnection(connetionString);
                connection.Open();
                isConnected = true;

                SqlDataAdapter adap = new SqlDataAdapter();
                command = connection.CreateCommand();
                // Reads all mail settings in one query. NOLOCK reads without waiting for locks
                // held by other transactions.
                command.CommandText = "SELECT ConstType, ValueStr1 FROM InfinitySystem..smConstants WITH(NOLOCK) WHERE ConstType IN('PRemail_lastSent','PRemail_from','PRemail_password','PRemail_SMTPHost', 'PRemail_Port','PRemail_TimeOut','PRemail_EnableSSL','PRemail_UseDefCred');";
                adap.SelectCommand = command;
                DataSet ds = new DataSet();

                adap.Fill(ds);
                dt = ds.Tables[0].Copy();
                dt.AcceptChanges();

                // Each Select(...)[0] throws IndexOutOfRangeException when its ConstType row is
                // absent, and the outer catch turns that into false.
                fMail = dt.Select("ConstType = 'PRemail_from'")[0]["ValueStr1"].ToString();
                smtp = dt.Select("ConstType = 'PRemail_SMTPHost'")[0]["ValueStr1"].ToString();
                port = dt.Select("ConstType = 'PRemail_Port'")[0]["ValueStr1"].ToString();
                pass = dt.Select("ConstType = 'PRemail_password'")[0]["ValueStr1"].ToString();

                try
                {
                    using (MailMessage mail = new MailMessage())
                    {
                        mail.From = new MailAddress(fMail.Trim());
                        mail.To.Add("timesheet@insurer.example");

                        mail.Subject = "Timesheet Notification";
                        mail.Body = pData;
                        mail.IsBodyHtml = true;

                        // Convert.ToInt32 throws FormatException for a non-numeric port. Like
                        // SmtpException, that is not a WebException, so it passes the inner catch
                        // and the outer one returns false.
                        using (SmtpClient smtpClient = new SmtpClient(smtp.Trim(), Convert.ToInt32(port)))
                        {
                            smtpClient.UseDefaultCredentials = false;
                            smtpClient.Credentials = new System.Net.NetworkCredential(fMail.Trim(), pass);
                            smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                            // SSL is enabled only when the stored value is exactly Y; y or Yes
                            // leave it off.
                            smtpClient.EnableSsl = dt.Select("ConstType = 'PRemail_EnableSSL'")[0]["ValueStr1"].ToString() == "Y";
                            // SmtpClient.Timeout is in milliseconds, so a send is allowed 90
                            // seconds.
                            smtpClient.Timeout = 90000;
                            smtpClient.SendCompleted += new SendCompletedEventHandler(smtp_SendCompleted);
                            // Send is synchronous, so control returns only after the server
                            // accepts the message or an exception is thrown.
                            smtpClient.Send(mail);
                        }
                    }
                    return true;
                }
                catch (WebException)
                {
                    // isConnected guards the cleanup, so the finally block, which also runs after
                    // these returns, does not dispose and close a second time.
                    if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
                    return false;
                }

            }
            catch (Exception)
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
                return false;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }
            }
        }

        private void smtp_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
        /// <summary>
        /// Tracks whether connection and command still need cleanup; sendEmail and checkLogin both
        /// set and clear it on the same instance.
        /// </summary>
        public bool isConnected = false;
        /// <summary>
        /// Sent to the application server as VersionID by InitGlobals.
        /// </summary>
        public static string mVersion = "3.3.0.2";
        /// <summary>
        /// Static, so one lock is shared by every instance in the process, and the remote calls
        /// below run one at a time.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Checks a user id directly against the database through uspsm_chk_LoginInfo. Returns true
        /// only when the first row's Status is LoginSuccess. No password is sent. A missing table
        /// or row throws and yields false.
        /// </summary>
        public bool checkLogin(string pName)
        {

            try
            {
                connection = new SqlConnection(connetionString);
                connection.Open();
                isConnected = true;
                string prm = "<DataSet>" + "<BusinessObject>" + "<FieldName>UserID</FieldName>" + "<Value>" + XmlValue(pName) + "</Value></BusinessObject></DataSet>";
                SqlDataAdapter adap = new SqlDataAdapter();
                command = connection.CreateCommand();
                // USE switches the batch to the InfinitySystem database before EXEC. The XML goes
                // in as the @prm parameter, and the two further arguments are fixed at 0 and an
                // empty string.
                command.CommandText = "USE [InfinitySystem] EXEC uspsm_chk_LoginInfo @prm,0,''";
                command.Parameters.AddWithValue("@prm", prm);
                adap.SelectCommand = command;
                DataSet ds = new DataSet();

                adap.Fill(ds);
                if (ds.Tables[0].Rows[0]["Status"].ToString() == "LoginSuccess") return true;

                return false;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (isConnected) { isConnected = false; command.Dispose(); connection.Close(); }

            }
        }

        /// <summary>
        /// Builds a remote connection context from ERPConfig.xml row 0 without connecting. Site and
        /// terminal are left empty for AppServerLogin to pass on. ReadConfig must have filled
        /// _ERPConfig first, or Tables[0] throws.
        /// </summary>
        private CGlobalsERP InitGlobals()
        {
            CGlobalsERP _globals = new CGlobalsERP();
            _globals.ConnectionMode = Shared.Library.EnumConnectionMode.REMOTE;
            _globals.Init(false);
            _globals.Remote.IP = _ERPConfig.Tables[0].Rows[0]["Server"].ToString();
            _globals.Remote.Port = Convert.ToInt32(_ERPConfig.Tables[0].Rows[0]["Port"]);
            _globals.AppName = "InfinityERP";
            _globals.Remote.TimeOutSeconds = 10000000;
            _globals.Remote.Key = _ERPConfig.Tables[0].Rows[0]["Key"].ToString();
            _globals.ProgID = "ERP";
            _globals.VersionID = mVersion;
            _globals.CompanyID = _ERPConfig.Tables[0].Rows[0]["CpnyID"].ToString();
            _globals.LoggedTerminal = new CLoggedTerminal();
            _globals.LoggedTerminal.SiteID = "";
            _globals.LoggedTerminal.TerminalNo = "";
            return _globals;
        }
        private string appServerConnection(string uname, string pass)
        {
            try
            {
                return "success";
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        /// <summary>
        /// Fills the shared _Constants table from the server's constants list. When retData is null
        /// the table stays as it was, so GetSystemConstants tries again on its next call.
        /// </summary>
        private void LoadConstants(CGlobalsERP _globals)
        {
            CResult result = _globals.Remote.Execute("Infinity.Shared.S.Globals", "CGlobals", "GetListConstants", "", 200, new object[0], _globals.ConnectionMode);
            if (result.retData != null)
                _Constants = (result.retData as DataSet).Tables[0];
        }

        /// <summary>
        /// Connects, logs in and loads the user entity, returning success or the first error text.
        /// Connect signals success with an empty string. On success the globals hold the terminal
        /// details from retParams indices 0 to 4, IsLogged, and the LoggedSysuser later read by
        /// ExecuteQuery and CheckPermissions.
        /// </summary>
        private string AppServerLogin(CGlobalsERP _globals, string uname, string pass)
        {
            string msg = _globals.Remote.Connect(_globals.Remote.IP, _globals.Remote.Port);

            if (msg == "")
            {

                CUserAccess userLogin = new CUserAccess(_globals);
                Shared.Library.CResult retValue = userLogin.Login(_globals.ProgID, _globals.CompanyID, _globals.LoggedTerminal.SiteID, _globals.LoggedTerminal.TerminalNo, _globals.SystemDate, uname, pass, _globals.ConnectionMode);

                if (retValue.retType != EReturnType.Success) return retValue.retDesc;

                _globals.UserID = _globals.UserID.Trim();
                _globals.LoggedTerminal.SiteNameMon = CShared.ToStr(((object[])retValue.retParams)[0]);
                _globals.LoggedTerminal.SiteNameEng = CShared.ToStr(((object[])retValue.retParams)[1]);
                _globals.LoggedTerminal.IsLocked = CShared.ToBool(((object[])retValue.retParams)[2]);
                _globals.LoggedTerminal.CurrentDate = CShared.ToStr(((object[])retValue.retParams)[3]);
                _globals.LoggedTerminal.LastDate = CShared.ToStr(((object[])retValue.retParams)[4]);
                _globals.Remote.IsLogged = true;

                Infinity.SM.C.Admin.CSysUserCont sysUser = new Infinity.SM.C.Admin.CSysUserCont(_globals);
                // The user entity is fetched with the trimmed UserID.
                retValue = sysUser.GetEntity(_globals.UserID);
                if (retValue.retType != EReturnType.Success)
                    return retValue.retDesc;

                _globals.LoggedSysuser = (Infinity.SM.Entity.CSysUser)retValue.retData;
            }
            else return msg;

            return "success";
        }

        /// <summary>
        /// Produces a 32-character lowercase hex string from a new Guid's 16 bytes, each formatted
        /// with x2 (byte 10 becomes 0a). Used as the cache key for downloadable files and reports.
        /// </summary>
        private string GenerateToken()
        {
            byte[] key = Guid.NewGuid().ToByteArray();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < key.Length; i++)
                sb.Append(key[i].ToString("x2"));
            return sb.ToString();
        }
        /// <summary>
        /// Loads bin/ERPConfig.xml into _ERPConfig and reports whether it yielded at least one
        /// table with a row. A missing file returns false without reading.
        /// </summary>
        private bool ReadConfig()
        {

            string file = System.IO.Path.Combine(Server.MapPath("~/bin"), "ERPConfig.xml");

            if (!System.IO.File.Exists(file))
                return false;
            else
            {
                // ReadXml infers the tables and columns from the file content.
                _ERPConfig.ReadXml(file);
                if (_ERPConfig.Tables.Count == 0 || _ERPConfig.Tables[0].Rows.Count == 0)
                    return false;
                else
                    return true;

            }
        }

        /// <summary>
        /// Looks up the session object stored in HttpRuntime.Cache under the token. A missing,
        /// expired or non-CGlobalsERP entry gives false with _globals null.
        /// </summary>
        private bool CheckLogin(string token, out CGlobalsERP _globals)
        {
            _globals = HttpRuntime.Cache[token] as CGlobalsERP;
            return _globals != null;
        }

        /// <summary>
        /// Checks the name and password of the methods that take no token, through the same
        /// application server sign-in as Login. Those methods answer a failed check from their catch.
        /// </summary>
        private bool CheckLogin(string pName, string pPassword)
        {
            if (!ReadConfig()) return false;
            CGlobalsERP _globals = InitGlobals();
            string strResult = AppServerLogin(_globals, pName, pPassword);
            // The connection serves only this check, so it is closed before the result is
            // returned.
            _globals.Remote.Disconnect();
            return strResult == "success";
        }

        /// <summary>
        /// Runs a named query through MobileServer.ExecuteQuery after the token check. The XML must
        /// be an empty NewDataSet element or end in a closing NewDataSet tag. A permission block
        /// with screen, user, name, employee code and company goes before that tag, so the server
        /// sees who is asking. An invalid token gives code 101 without contacting the server.
        /// </summary>
        private CResult ExecuteQuery(string token, string QueryID, string ModuleId, string XmlParams = "<NewDataSet/>", string ScreenID = "")
        {
            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                CResult ret;
                string permissionParams = string.Format(
                    "<Permission><ScreenID>{0}</ScreenID><UserID>{1}</UserID><UserName>{2}</UserName><EmpCode>{3}</EmpCode><CpnyID>{4}</CpnyID></Permission></NewDataSet>",
                    XmlValue(ScreenID), XmlValue(_globals.UserID), XmlValue(_globals.LoggedSysuser.EmpFLName), XmlValue(_globals.LoggedSysuser.EmpCode), XmlValue(_globals.CompanyID));
                // The comparison ignores spaces and case, so a lowercase form with a space before
                // the slash also counts as empty. Otherwise every closing NewDataSet tag gets the
                // block inserted in front of it.
                if (XmlParams.Replace(" ", "").ToUpper() == "<NEWDATASET/>")
                    XmlParams = "<NewDataSet>" + permissionParams;
                else
                    XmlParams = XmlParams.Replace("</NewDataSet>", permissionParams);

                lock (lockObj)
                {
                    // The 300 ms pause is taken while the static lock is held. Remote calls from
                    // all requests are therefore serialized, and each holds the lock for at least
                    // 300 ms plus the call time.
                    ret = _globals.Remote.Execute("Infinity.Shared.S.Txn", "MobileServer", "ExecuteQuery", "", 200, new object[] { QueryID, ModuleId, XmlParams }, _globals.ConnectionMode);
                    System.Threading.Thread.Sleep(300);
                }
                return ret;
            }
            else
                return new CResult(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Дэлгэцтэй uspis_ API -ын хэсэг. api-г хэсэгчлэн нэвтрэлт шалгахын тулд ашиглана
        /// </summary>
        private CResult ExecuteStoredProc(string token, string ProcName, string ModuleId, string XmlParams = "<NewDataSet/>", string ScreenID = "")
        {
            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                // Same insertion as ExecuteQuery, but the block carries only ScreenID, UserID and
                // CpnyID.
                if (XmlParams.Replace(" ", "").ToUpper() == "<NEWDATASET/>")
                    XmlParams = string.Format("<NewDataSet><Permission><ScreenID>{0}</ScreenID><UserID>{1}</UserID><CpnyID>{2}</CpnyID></Permission></NewDataSet>", ScreenID, _globals.UserID, _globals.CompanyID);
                else
                    XmlParams = XmlParams.Replace("</NewDataSet>", string.Format("<Permission><ScreenID>{0}</ScreenID><UserID>{1}</UserID><CpnyID>{2}</CpnyID></Permission></NewDataSet>", ScreenID, _globals.UserID, _globals.CompanyID));

                CResult ret;
                lock (lockObj)
                {
                    // The argument order differs from ExecuteQuery: procedure name, XML, then
                    // module id.
                    ret = _globals.Remote.Execute("Infinity.Shared.S.Txn", "MobileServer", "ExecuteStoredProcedure", "", 200, new object[] { ProcName, XmlParams, ModuleId }, _globals.ConnectionMode);
                    System.Threading.Thread.Sleep(300);
                }
                return ret;
            }
            else
                return new CResult(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Fetches the definition of another query by id through the SS_GET_QueryDetail query in
        /// module SM.
        /// </summary>
        private CResult GetQueryDetail(string token, string QueryID)
        {
            string XmlParam = "<NewDataSet><QueryDetail><QueryID>" + System.Security.SecurityElement.Escape(QueryID) + "</QueryID></QueryDetail></NewDataSet>";
            return ExecuteQuery(token, "SS_GET_QueryDetail", "SM", XmlParam);
        }

        /// <summary>
        /// Системын тогтмол утгуудыг авна
        /// </summary>
        private CResult GetSystemConstants(string token, string ConstType)
        {
            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                lock (lockObj)
                {
                    // Loaded only while _Constants is null; later calls reuse the table, yet still
                    // take the 300 ms pause under the lock.
                    if (_Constants == null)
                        LoadConstants(_globals);

                    System.Threading.Thread.Sleep(300);
                }
                // The result copies the matching rows, keeps only ConstKey, ValueNum, ValueStr1
                // and ValueStr2, and names the table after ConstType. With no match, Clone
                // supplies an empty table with the same schema, so the four columns are still
                // present.
                DataRow[] drows = _Constants.Select("ConstType = '" + ConstType + "'");
                return new CResult(EReturnType.Success, "",
                    (drows.Length > 0 ? drows.CopyToDataTable() : _Constants.Clone())
                    .DefaultView.ToTable(ConstType, false, "ConstKey", "ValueNum", "ValueStr1", "ValueStr2"));
            }
            else
                return new CResult(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Builds a PDF report and writes back a token for it. It looks up the report's name, data
        /// procedure and schema by ReportID, runs that procedure with XmlParam, fetches the layout
        /// bytes, renders the layout with the data and caches the PDF. Each failing step writes its
        /// own error and stops.
        /// </summary>
        private void GenerateReport(string token, string ReportID, string Suffix, string XmlParam)
        {
            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                CResult ret = ExecuteQuery(token, "SS_RPT_GetReport", "SM", "<NewDataSet><BusinessObject><ReportID>" + System.Security.SecurityElement.Escape(ReportID) + "</ReportID></BusinessObject></NewDataSet>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                DataSet dsRpt = ret.retData as DataSet;
                if (dsRpt == null || dsRpt.Tables.Count == 0)
                {
                    SendError(int.MaxValue, "Тайлангийн мэдээллийг авахад алдаа гарлаа.");
                    return;
                }

                if (dsRpt.Tables[0].Rows.Count == 0)
                {
                    SendError(int.MaxValue, "< " + ReportID + " > кодтой тайлангийн мэдээлэл олдсонгүй.");
                    return;
                }

                // The file name is ReportName followed by Suffix; for example, Payslip with a
                // Suffix of .pdf gives Payslip.pdf.
                string fileName = dsRpt.Tables[0].Rows[0]["ReportName"] + Suffix;
                string objName = dsRpt.Tables[0].Rows[0]["ObjName"].ToString();
                string objSchema = dsRpt.Tables[0].Rows[0]["ModuleName"].ToString();
                // ObjName is run as the data procedure, with ModuleName passed as its module id;
                // ExecuteStoredProc adds the permission block.
                ret = ExecuteStoredProc(token, objName, objSchema, XmlParam);
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                dsRpt = ret.retData as DataSet;
                lock (lockObj)
                {
                    // The layout bytes come back in retParams[0], not in retData.
                    ret = _globals.Remote.Execute("Infinity.Shared.S.Txn", "MobileServer", "GetReportStream", "", 200, new object[] { ReportID, fileName, "N", "SM" }, _globals.ConnectionMode);
                    System.Threading.Thread.Sleep(300);
                }
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                using (var msLayout = new System.IO.MemoryStream((byte[])((object[])ret.retParams)[0]))
                {
                    XtraReport report = new XtraReport();
                    report.LoadLayout(msLayout);
                    // Adds a hidden avatarUrl parameter holding the physical path of the avatars
                    // folder, which the layout can reference by name.
                    report.Parameters.Add(new DevExpress.XtraReports.Parameters.Parameter()
                    {
                        Name = "avatarUrl",
                        Type = typeof(string),
                        Value = Server.MapPath("~/avatars"),
                        Visible = false,
                    });
                    report.DataSource = dsRpt;
                    report.CreateDocument();
                    using (var msPdf = new System.IO.MemoryStream())
                    {
                        report.ExportToPdf(msPdf);
                        string reportToken = GenerateToken();
                        // The PDF bytes are cached under a new token for an absolute five minutes
                        // with NotRemovable priority, so memory pressure does not evict them
                        // early. The client receives only the token.
                        HttpRuntime.Cache.Add(reportToken, msPdf.ToArray(), null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
                        SendData(reportToken);
                    }
                }
            }
            else
                SendError(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Downloads a stored file through the remote FileProc call. Like GenerateReport, it caches
        /// the bytes under a new five-minute token and writes that token as the result. This
        /// Execute overload takes no connection mode argument.
        /// </summary>
        private void GenerateFile(string token, string FilePath)
        {
            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                CResult ret;
                lock (lockObj)
                {
                    ret = _globals.Remote.Execute("Infinity.GL.S.Txn", "ComClass", "FileProc", "Sys_Execution", 40,
                        new object[] { "Download", new object[] { FilePath } });
                    System.Threading.Thread.Sleep(300);
                }
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }


                string reportToken = GenerateToken();
                // retData is cast to byte[]; any other type throws InvalidCastException, which the
                // calling web method reports.
                HttpRuntime.Cache.Add(reportToken, (byte[])ret.retData, null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.NotRemovable, null);
                SendData(reportToken);

            }
            else
                SendError(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Reports the caller's rights on the screens named in the screen request header. Without
        /// the header it returns an empty DataTable array and skips the token check. Otherwise it
        /// resolves the form names to screens and has the server fill one CPermission per screen.
        /// Each permission becomes a table named after its form, holding one row of five bools.
        /// </summary>
        private CResult CheckPermissions(string token)
        {
            string[] formName = Context.Request.Headers.GetValues("screen");
            if (formName == null || formName.Length < 1)
                return new CResult() { retData = new DataTable[] { } };

            CGlobalsERP _globals;
            if (CheckLogin(token, out _globals))
            {
                // Only the first value of the header is used, passed as FormNames.
                CResult ret = ExecuteStoredProc(token, "uspsm_SEL_smScreenByFormNames", "SM", "<NewDataSet><smScreen><FormNames>" + System.Security.SecurityElement.Escape(formName[0]) + "</FormNames></smScreen></NewDataSet>");
                if (ret.retType != EReturnType.Success)
                    return ret;

                DataSet ds = ret.retData as DataSet;
                if (ds == null || ds.Tables.Count < 1)
                    return new CResult(int.MaxValue, "Эрхийн тохиргоог татахад алдаа гарлаа.");

                CPermissions pers = new CPermissions();
                foreach (DataRow dr in ds.Tables[0].Rows)
                    pers.Add(new CPermission()
                    {
                        UserID = _globals.LoggedSysuser.UserID,
                        NameSpace = dr["NameSpace"].ToString(),
                        FormName = dr["FormName"].ToString(),
                        InsertPermission = false,
                        DeletePermission = false,
                        ReadPermission = false,
                        ExecutePermission = false,
                        ModifyPermission = false,
                        IsObjectValid = false,
                        ObjectName = "",
                        ObjectValue = ""
                    });

                lock (lockObj)
                {
                    ret = _globals.Remote.Execute("Infinity.Shared.S.Security", "CUserPermission", "CheckPermissions", "", 1, new object[] { pers }, _globals.ConnectionMode);
                    System.Threading.Thread.Sleep(300);
                }

                if (ret.retType != EReturnType.Success)
                    return ret;

                pers = (CPermissions)ret.retData;
                DataTable[] permTables = new DataTable[pers.Count];
                for (int i = 0; i < pers.Count; i++)
                {
                    permTables[i] = new DataTable(pers[i].FormName);
                    permTables[i].Columns.AddRange(new[] {
                        new DataColumn("ReadPermission", typeof(bool)),
                        new DataColumn("InsertPermission", typeof(bool)),
                        new DataColumn("ModifyPermission", typeof(bool)),
                        new DataColumn("DeletePermission", typeof(bool)),
                        new DataColumn("ExecutePermission", typeof(bool))
                    });
                    // Example: a form granting read and modify gives one row of True, False, True,
                    // False, False, in the order Read, Insert, Modify, Delete, Execute.
                    permTables[i].Rows.Add(pers[i].ReadPermission, pers[i].InsertPermission, pers[i].ModifyPermission, pers[i].DeletePermission, pers[i].ExecutePermission);
                }
                // The returned CResult keeps the server's retType and retDesc; only its data is
                // replaced.
                ret.retData = permTables;
                return ret;
            }
            else return new CResult(101, "Дахин нэвтэрнэ үү.");
        }

        /// <summary>
        /// Writes the CResult as JSON through Newtonsoft. Clear discards anything already buffered,
        /// so only the last result written in a request reaches the client. The web methods return
        /// void and rely on this write.
        /// </summary>
        private void SendResult(CResult result)
        {
            string jsonResult = JsonConvert.SerializeObject(result);
            Context.Response.Clear();
            Context.Response.ContentType = "application/json";
            Context.Response.Write(jsonResult);
        }

        /// <summary>
        /// Wraps a code and message into a CResult. Callers use 101 for an invalid token and
        /// int.MaxValue for other failures.
        /// </summary>
        private void SendError(int errorno, string desc)
        {
            SendResult(new CResult(errorno, desc));
        }

        private void SendData(object data)
        {
            SendResult(new CResult(EReturnType.Success, "", data));
        }

        /// <summary>
        /// Builds JSON by hand from a column template. Each column yields "Caption" :
        /// "Caption{i}¾", and each row replaces those placeholders with the JavaScript-encoded cell
        /// text, apostrophes removed. Example: table T with column A and one row x gives {"T" :
        /// [{"A" : "x"}]}. With no columns, Remove on the empty template throws, and the catch
        /// returns an error object with code 103.
        /// </summary>
        public string GetJSONString(DataTable dt)
        {
            try
            {
                StringBuilder sbColumns = new StringBuilder(dt.Columns.Count * 5);

                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    sbColumns.AppendFormat("\"{0}\" : \"{0}{1}¾\",", dt.Columns[i].Caption, i);
                }

                sbColumns.Remove(sbColumns.Length - 1, 1);


                StringBuilder sb = new StringBuilder(dt.Rows.Count * 5);
                sb.Append("{\"");
                sb.Append(dt.TableName);
                sb.Append("\" : [");

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    string objs = sbColumns.ToString();

                    sb.Append("{");

                    for (int j = 0; j < dt.Columns.Count; j++)
                    {
                        string value = dt.Rows[i][j].ToString().Replace("'", "");
                        // The placeholder joins caption, column index and the ¾ marker, so each
                        // column's slot is replaced by its own cell value.
                        objs = objs.Replace(dt.Columns[j].Caption + j.ToString() + "¾", HttpUtility.JavaScriptStringEncode(value));
                    }
                    sb.Append(objs + "},");
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                var jsonModel = new { error = new { code = "103", desc = ex.ToString() } };
                return resultJson.Serialize(jsonModel);
            }
        }
        /// <summary>
        /// Serializes the table as a JSON array with one object per row, keyed by ColumnName rather
        /// than the Caption used by GetJSONString; an empty table gives [].
        /// </summary>
        public string ConvertDataTabletoString(DataTable dt)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, object> row;
            foreach (DataRow dr in dt.Rows)
            {
                row = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    row.Add(col.ColumnName, dr[col]);
                }
                rows.Add(row);
            }
            return serializer.Serialize(rows);
        }
    }
}
