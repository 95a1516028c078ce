/*
 * Serves JSON over GET for physical inventory counts, inventory lookup by barcode and insurance
 * contracts. Login accepts either a cached token or a name and password, caches the session
 * globals under a new token and returns the user's main menu. Each other method checks name and
 * password on every call, builds an escaped XML document from its inputs and passes it as the
 * single parameter of a stored procedure. It then renames the returned tables as needed and writes
 * JSON text straight into the response. These methods share the connection and command fields and
 * the isConnected flag, which their finally blocks use to decide whether to clean up. Any
 * exception in them, not only a failed login, produces a fixed placeholder body marked
 * LoginFailed.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;

using Shared.Library;
using Infinity.Shared.C.Security;

using System.Data.SqlClient;

using Infinity.SM.S.Admin;
using Infinity.SM.C.Admin;
using Infinity.Shared.C.Globals;

namespace inPICountService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public partial class get_inPICount : System.Web.Services.WebService
    {
        static DataTable _Constants;
        /// <summary>
        /// Shared by every data method: each call assigns a new connection here before its try
        /// block, and the finally block closes whatever this field holds at that point.
        /// </summary>
        private SqlConnection connection;
        /// <summary>
        /// Assigned inside each data method only after the connection opens; the finally disposes
        /// it only when isConnected is set, so a failure before Open skips the dispose.
        /// </summary>
        private SqlCommand command;

        /// <summary>
        /// Authenticates a caller and returns the main menu plus login details, including a token
        /// the client can send back instead of credentials. A token is tried only when it is
        /// non-empty and both Name and Password are empty. Otherwise, or when the token check
        /// fails, an application-server login runs and a new token replaces the one passed in.
        /// Errors go out through SendError: code 101 for a rejected login, int.MaxValue for config,
        /// menu or unexpected errors.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void Login(string token, string Name, string Password)
        {
            CGlobalsERP pGlobals = null;
            // Stays false when no token is tried, which forces the credential path below.
            bool bToken = false;

            try
            {
                // Example: token "abc" with empty Name and Password tries the cached session;
                // token "abc" with Name "u" ignores the token and logs in with the credentials.
                if (!string.IsNullOrEmpty(token) && (string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Password)))
                    bToken = CheckLogin(token, out pGlobals);


                // When the token check fails, control still falls into the credential login with
                // whatever Name and Password were sent, which may be empty.
                if (!bToken)
                {
                    // ReadConfig must succeed before _ERPConfig is read below for the expiry
                    // minutes; when it returns false, the thrown message reaches the client
                    // through the catch.
                    if (ReadConfig())
                    {
                        pGlobals = InitGlobals();

                        string strResult = AppServerLogin(pGlobals, Name, Password);

                        // Only the exact string "success" counts as a login; any other returned
                        // text is sent back as the error message with code 101.
                        if (strResult != "success")
                        {
                            SendError(101, strResult);
                            return;
                        }

                        // A new token is issued only after a credential login, so the client must
                        // keep the token from logindata rather than the one it sent.
                        token = GenerateToken();

                        // Sliding expiry in minutes from the first config row. A value of 0 or
                        // less selects NoSlidingExpiration, and together with NoAbsoluteExpiration
                        // the entry then has no time-based expiry.
                        double nConnExpireMin = _ERPConfig.Tables[0].Rows[0]["ConnExpireMin"].ToDouble();

                        // NotRemovable keeps the entry from being evicted under memory pressure,
                        // so it leaves the cache on expiry or explicit removal; the callback then
                        // disconnects that session's Remote connection. Example: with
                        // ConnExpireMin 30, the session ends after 30 minutes in which the entry
                        // is not read.
                        HttpRuntime.Cache.Add(
                            token,
                            pGlobals,
                            null,
                            Cache.NoAbsoluteExpiration,
                            nConnExpireMin > 0 ? TimeSpan.FromMinutes(nConnExpireMin) : Cache.NoSlidingExpiration,
                            CacheItemPriority.NotRemovable,
                            (key, value, reason) =>
                            {
                                CGlobalsERP pCurGlobals = value as CGlobalsERP;
                                if (value != null)
                                    pCurGlobals.Remote.Disconnect();
                            });
                    }
                    else
                        throw new Exception("Тохиргооны мэдээлэл олдсонгүй.");
                }

                // Runs under the token just validated or issued, so the menu query uses that
                // cached session; the user id comes from the logged-in user, not from request
                // input.
                CResult pResult = ExecuteStoredProc(token, "uspsm_SEL_smMaiMenu_Web", "SM", "<NewDataSet><User><UserID>" + pGlobals.LoggedSysuser.UserID + "</UserID></User></NewDataSet>", "");

                if (pResult.retType != EReturnType.Success)
                {
                    // A failed menu query is forwarded as its own CResult rather than wrapped in
                    // an error code.
                    SendResult(pResult);
                    return;
                }

                // A payload that is not a DataSet becomes null here and falls into the error
                // branch below.
                DataSet pDs = pResult.retData as DataSet;

                // Five tables are required: four menu levels renamed below and a fifth holding the
                // user's site and gender.
                if (pDs == null || pDs.Tables.Count < 5)
                {
                    SendError(int.MaxValue, "Үндсэн цэсний мэдээллийг авахад алдаа гарлаа.");
                    return;
                }

                // The new names become the keys under which each table appears when mainmenu is
                // serialized.
                pDs.Tables[0].TableName = "Screen";
                pDs.Tables[1].TableName = "GrandParent";
                pDs.Tables[2].TableName = "Parent";
                pDs.Tables[3].TableName = "Child";

                // SiteId and Gender fall back to empty strings when the fifth table has no rows;
                // only its first row is read.
                SendData(new
                {
                    mainmenu = pDs,
                    logindata = new
                    {
                        EmpCode = pGlobals.LoggedSysuser.EmpCode,
                        EmpFLName = pGlobals.LoggedSysuser.EmpFLName,
                        EmpFName = pGlobals.LoggedSysuser.EmpFName,
                        EmpLName = pGlobals.LoggedSysuser.EmpLName,
                        UserName = pGlobals.LoggedSysuser.UserName,
                        UserId = pGlobals.LoggedSysuser.UserID,
                        CompanyId = pGlobals.CompanyID,
                        SiteId = pDs.Tables[4].Rows.Count > 0 ? pDs.Tables[4].Rows[0]["SiteID"] : "",
                        Gender = pDs.Tables[4].Rows.Count > 0 ? pDs.Tables[4].Rows[0]["Gender"] : "",
                        Token = token
                    }
                });
            }
            catch (Exception ex)
            {
                // Every exception here, including the missing-config one thrown above, is reported
                // with code int.MaxValue and the exception's own message.
                SendError(int.MaxValue, ex.Message);
            }

        }

        /// <summary>
        /// Cache removal handler shape: disconnects the Remote connection of the CGlobalsERP stored
        /// as the cache value.
        /// </summary>
        private void RemovedCallback(string key, object value, CacheItemRemovedReason reason)
        {
            CGlobalsERP pCurGlobals = value as CGlobalsERP;
            pCurGlobals.Remote.Disconnect();

        }

        /// <summary>
        /// Prepares a value for XML element text. SecurityElement.Escape replaces &lt;, &gt;,
        /// &amp;, double quote and apostrophe with entities, and null becomes an empty string.
        /// Example: "A&amp;B&lt;1&gt;" becomes "A&amp;amp;B&amp;lt;1&amp;gt;".
        /// </summary>
        private static string XmlValue(object value)
        {
            return value == null ? "" : System.Security.SecurityElement.Escape(value.ToString());
        }
        
        /// <summary>
        /// Returns the lines of one count that match a barcode, as {"CountEntity":[...]}. The
        /// procedure must return at least two result sets, since table 1 is read and a shorter
        /// result throws into the catch.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getPICountItemBarCode(string pName, string pPassword, string pCountNo, string pBarcode)
        {
            // Created before the try so the finally can reach it; it is opened only after the
            // credentials check passes.
            connection = new SqlConnection(connetionString1);
            try
            {
                // Clearing first drops anything already buffered, so the body holds only the JSON
                // written below.
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                // A failed check throws instead of returning. The catch then writes the
                // LoginFailed placeholder, and the finally skips cleanup because this call has not
                // set isConnected.
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                // Set only after a successful Open; from this point the finally closes the
                // connection and disposes the command.
                isConnected = true;

                // Each filter is a BusinessObject holding a FieldName and an escaped Value, so the
                // procedure receives the names PICountNo and BarCode as data.
                string strXMLPara = "<DataSet><BusinessObject><FieldName>PICountNo</FieldName><Value>" + XmlValue(pCountNo) + "</Value></BusinessObject>" +
                                                "<BusinessObject><FieldName>BarCode</FieldName><Value>" + XmlValue(pBarcode) + "</Value></BusinessObject></DataSet>";
                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                // USE switches the connection to the named database within the same batch; the
                // procedure then runs with the XML parameter and two constant trailing arguments.
                command.CommandText = "USE [InfinityERP] EXEC uspin_SEL_inPICount_Service @pXml,0,''";
                // Size -1 makes the parameter nvarchar(max), so long XML is not truncated.
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                // Fill uses the already open connection and leaves it open, adding one table per
                // result set in order.
                sda.Fill(db);

                db.Tables[0].TableName = "inInventory";
                db.Tables[1].TableName = "CountEntity";

                if (db.Tables[1].Rows.Count != 0)
                {
                    foreach (DataRow dr in db.Tables[1].Rows)
                    {
                        // ToString on DBNull yields an empty string, so both null and empty
                        // UnitQty become 0 in the JSON. A result without a UnitQty column makes
                        // the indexer throw into the catch.
                        if (dr["UnitQty"].ToString() == "")
                        {
                            dr["UnitQty"] = 0;
                        }
                    }
                    // The header method's trimming shows that GetJSONString keys the array by
                    // table name, so this yields the same CountEntity key that the empty case
                    // writes literally.
                    Context.Response.Write(GetJSONString(db.Tables[1]));
                }
                else { Context.Response.Write("{\"CountEntity\":[]}"); }
                

            }
            catch (Exception)
            {
                // Written for every exception, not only the unauthorized one, so a database error
                // also reaches the client as RowStatus LoginFailed with zeroed fields.
                Context.Response.Write("{  \"CountEntity\":[  {  \"RowStatus\":\"LoginFailed\",\"PICountItemID\":\"\",\"PICountNo\":\"\",\"CpnyID\":\"\",\"BatchNo\":\"\",\"PIItemNo\":\"\",\"ItemNo\":\"\",\"InvtID\":\"\",\"BinCode\":\"\",\"BarCode\":\"\",\"Descr\":\"\",\"CountQty\":\"0\",\"AvgCost\":\"0\",\"CountTotalCost\":\"0\",\"UnitQty\":\"0\",\"UnitID\":\"\",\"QtyPerUnit\":\"0\",\"CountedQty\":\"0\",\"VarianceQty\":\"0\",\"VarianceTotalCost\":\"\",\"Status\":\"\",\"ReasonTypeID\":\"\",\"ReasonTypeDescr\":\"\",\"BaseUnitID\":\"\",\"Cost\":\"0\",\"ExpireDate\":\"\",\"AvgTotalCost\":\"\",\"MaterialType\":\"\",\"MaterialTypeName\":\"\",\"HStatus\":\"0\",\"StandardPrice\":\"10\"}]}");
            }
            finally
            {
                // Resetting the flag before cleanup keeps a later call that fails before Open from
                // disposing a command it never created.
                if (isConnected == true)
                {
                    isConnected = false;
                    command.Dispose();
                    connection.Close();
                }
            }

        }

        /// <summary>
        /// Returns the header of one count as a bare JSON object rather than a table wrapper. A
        /// count with no header rows gets {"CountEntity":[]}, a different shape from the header
        /// fields.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getPICountHeader(string pName, string pPassword, string pCountNo)
        {
            connection = new SqlConnection(connetionString1);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                string strXMLPara = "<DataSet><BusinessObject><FieldName>PICountNo</FieldName><Value>" + XmlValue(pCountNo) + "</Value></BusinessObject></DataSet>";

                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspin_SEL_inPICount_List_Header @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                sda.Fill(db);

                db.Tables[0].TableName = "CountHeader";

                if (db.Tables[0].Rows.Count != 0)
                {
                    // Strips the table wrapper: removing the prefix and then the last two
                    // characters turns {"CountHeader" : [{"PICountNo" : "A"}]} into {"PICountNo" :
                    // "A"}. This depends on GetJSONString producing exactly that prefix spacing
                    // and ending in ]}. With several rows, the objects are left without an
                    // enclosing array.
                    string strResult = GetJSONString(db.Tables[0]).Replace("{\"CountHeader\" : [","");
                    strResult = strResult.Substring(0, strResult.Length - 2);
                    Context.Response.Write(strResult);
                }
                else Context.Response.Write("{\"CountEntity\":[]}");
            }
            catch (Exception)
            {
                // One flat object in the header's shape with RowStatus LoginFailed, written for
                // any exception.
                Context.Response.Write("{\"PICountNo\" : \"\",\"BatchNo\" : \"\",\"CpnyID\" : \"\",\"PerPost\" : \"\",\"TxnDate\" : \"\",\"TxnEmpCode\" : \"\",\"SiteID\" : \"\",\"CountType\" : \"\",\"CountMethod\" : \"\",\"CountMethodValue\" : \"\",\"CountSortBy\" : \"0\",\"TotalCountQty\" : \"0\",\"TotalCountedQty\" : \"0\",\"TotalVarianceQty\" : \"0\",\"TotalCountCost\" : \"0\",\"TotalVarianceCost\" : \"0\",\"Acct\" : \"\",\"Sub\" : \"\",\"Descr\" : \"\",\"Status\" : \"\",\"Rlsed\" : \"\",\"AdjustNo\" : \"\",\"CreatedProgID\" : \"\",\"CreatedDate\" : \"\",\"CreatedUserName\" : \"\",\"LastUpdate\" : \"\",\"LastUserName\" : \"\",\"IPAddress\" : \"\",\"MACAddress\" : \"\",\"RowStatus\" : \"LoginFailed\"}");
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
        /// Returns all lines of a count. The header in table 0 acts as an existence check and is
        /// not itself returned.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getPICount(string pName, string pPassword, string pCountNo)
        {
            connection = new SqlConnection(connetionString1);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                string strXMLPara = "<DataSet><BusinessObject><FieldName>PICountNo</FieldName><Value>" + XmlValue(pCountNo) + "</Value></BusinessObject></DataSet>";

                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspin_SEL_inPICount_List_Service @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                sda.Fill(db);

                db.Tables[0].TableName = "CountHeader";
                db.Tables[1].TableName = "CountEntity";
                
                // Lines are written only when a header exists; a header with no lines and a
                // missing header both yield an empty CountEntity array.
                if (db.Tables[0].Rows.Count != 0)
                {
                    foreach (DataRow dr in db.Tables[1].Rows)
                    {
                        if (dr["UnitQty"].ToString() == "")
                        {
                            dr["UnitQty"] = 0;
                        }
                    }
                    if (db.Tables[1].Rows.Count > 0)
                        Context.Response.Write(GetJSONString(db.Tables[1]));
                    else
                        Context.Response.Write("{\"CountEntity\":[]}");
                }
                else
                {
                    Context.Response.Write("{\"CountEntity\":[]}");
                }
            }
            catch (Exception)
            {
                // Same shape as the barcode placeholder, but UnitQty is empty and AvgTotalCost and
                // StandardPrice are "0".
                Context.Response.Write("{  \"CountEntity\":[  {  \"RowStatus\":\"LoginFailed\",\"PICountItemID\":\"\",\"PICountNo\":\"\",\"CpnyID\":\"\",\"BatchNo\":\"\",\"PIItemNo\":\"\",\"ItemNo\":\"\",\"InvtID\":\"\",\"BinCode\":\"\",\"BarCode\":\"\",\"Descr\":\"\",\"CountQty\":\"0\",\"AvgCost\":\"0\",\"CountTotalCost\":\"0\",\"UnitQty\":\"\",\"UnitID\":\"\",\"QtyPerUnit\":\"0\",\"CountedQty\":\"0\",\"VarianceQty\":\"0\",\"VarianceTotalCost\":\"\",\"Status\":\"\",\"ReasonTypeID\":\"\",\"ReasonTypeDescr\":\"\",\"BaseUnitID\":\"\",\"Cost\":\"0\",\"ExpireDate\":\"\",\"AvgTotalCost\":\"0\",\"MaterialType\":\"\",\"MaterialTypeName\":\"\",\"HStatus\":\"0\",\"StandardPrice\":\"0\"}]}");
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
        /// Saves one counted line. pJsonData holds a serialized PICountItem, which is flattened
        /// into one XML BusinessObject and passed to the update procedure. Credentials are checked
        /// before the JSON is parsed, and a malformed body throws into the same LoginFailed
        /// placeholder.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void setPICountItemQty(string pName, string pPassword, string pCountNo, string pJsonData)
        {

            connection = new SqlConnection(connetionString1);

            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();

                JavaScriptSerializer ser = new JavaScriptSerializer();
                // JSON property names must match PICountItem's. JavaScriptSerializer leaves
                // properties missing from the JSON at their defaults, and XmlValue turns null
                // values into empty elements.
                PICountItem PICountEntity = ser.Deserialize<PICountItem>(pJsonData);

                DataTable _table = new DataTable();

                // Unlike the read methods, each field is its own element name rather than a
                // FieldName/Value pair; every value is escaped and the elements follow
                // alphabetical order.
                string strXMLPara = "<DataSet><BusinessObject> <AvgCost>" + XmlValue(PICountEntity.AvgCost) +
                "</AvgCost><AvgTotalCost>" + XmlValue(PICountEntity.AvgTotalCost) +
                "</AvgTotalCost><BarCode>" + XmlValue(PICountEntity.BarCode) +
                "</BarCode><BaseUnitID>" + XmlValue(PICountEntity.BaseUnitID) +
                "</BaseUnitID><BatchNo>" + XmlValue(PICountEntity.BatchNo) +
                "</BatchNo><BinCode>" + XmlValue(PICountEntity.BinCode) +
                "</BinCode><Cost>" + XmlValue(PICountEntity.Cost) +
                "</Cost><CountedQty>" + XmlValue(PICountEntity.CountedQty) +
                "</CountedQty><CountQty>" + XmlValue(PICountEntity.CountQty) +
                "</CountQty><CountTotalCost>" + XmlValue(PICountEntity.CountTotalCost) +
                "</CountTotalCost><CpnyID>" + XmlValue(PICountEntity.CpnyID) +
                "</CpnyID><Descr>" + XmlValue(PICountEntity.Descr) +
                "</Descr><ExpireDate>" + XmlValue(PICountEntity.ExpireDate) +
                "</ExpireDate><InvtID>" + XmlValue(PICountEntity.InvtID) +
                "</InvtID><ItemNo>" + XmlValue(PICountEntity.ItemNo) +
                "</ItemNo><MaterialType>" + XmlValue(PICountEntity.MaterialType) +
                "</MaterialType><MaterialTypeName>" + XmlValue(PICountEntity.MaterialTypeName) +
                "</MaterialTypeName><PICountItemID>" + XmlValue(PICountEntity.PICountItemID) +
                "</PICountItemID><PICountNo>" + XmlValue(PICountEntity.PICountNo) +
                "</PICountNo><PIItemNo>" + XmlValue(PICountEntity.PIItemNo) +
                "</PIItemNo><QtyPerUnit>" + XmlValue(PICountEntity.QtyPerUnit) +
                "</QtyPerUnit><ReasonTypeDescr>" + XmlValue(PICountEntity.ReasonTypeDescr) +
                "</ReasonTypeDescr><ReasonTypeID>" + XmlValue(PICountEntity.ReasonTypeID) +
                "</ReasonTypeID><RowStatus>" + XmlValue(PICountEntity.RowStatus) +
                "</RowStatus><Status>" + XmlValue(PICountEntity.Status) +
                "</Status><UnitID>" + XmlValue(PICountEntity.UnitID) +
                "</UnitID><UnitQty>" + XmlValue(PICountEntity.UnitQty) +
                "</UnitQty><VarianceQty>" + XmlValue(PICountEntity.VarianceQty) +
                "</VarianceQty><VarianceTotalCost>" + XmlValue(PICountEntity.VarianceTotalCost) +
                "</VarianceTotalCost></BusinessObject></DataSet>";

                // Opens only after parsing and XML building succeed, so a failure there leaves
                // isConnected unset and skips cleanup.
                connection.Open();
                isConnected = true;

                command = new SqlCommand("USE [InfinityERP] EXEC uspin_SEL_inPICount_Service_Update @pXml,0,''", connection);
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                // No adapter here: the command executes directly and Load reads its first result
                // set into the table.
                _table.Load(command.ExecuteReader());
                _table.TableName = "CountEntity";

                // When the procedure returns rows, the body is a fixed template with RowStatus
                // empty rather than the returned rows. An empty RowStatus is what separates it
                // from the LoginFailed body written on failure.
                if (_table.Rows.Count != 0)
                {
                    foreach (DataRow dr in _table.Rows)
                    {
                        if (dr["UnitQty"].ToString() == "")
                        {
                            dr["UnitQty"] = 0;
                        }
                    }
                    Context.Response.Write("{  \"CountEntity\":[  {  \"RowStatus\":\"\",\"PICountItemID\":\"\",\"PICountNo\":\"\",\"CpnyID\":\"\",\"BatchNo\":\"\",\"PIItemNo\":\"\",\"ItemNo\":\"\",\"InvtID\":\"\",\"BinCode\":\"\",\"BarCode\":\"\",\"Descr\":\"\",\"CountQty\":\"0\",\"AvgCost\":\"0\",\"CountTotalCost\":\"0\",\"UnitQty\":\"0\",\"UnitID\":\"\",\"QtyPerUnit\":\"0\",\"CountedQty\":\"0\",\"VarianceQty\":\"0\",\"VarianceTotalCost\":\"\",\"Status\":\"\",\"ReasonTypeID\":\"\",\"ReasonTypeDescr\":\"\",\"BaseUnitID\":\"\",\"Cost\":\"0\",\"ExpireDate\":\"\",\"AvgTotalCost\":\"\",\"MaterialType\":\"\",\"MaterialTypeName\":\"\",\"HStatus\":\"0\",\"StandardPrice\":\"10\"}]}");
                }
                else
                {
                    // No rows yields a different shape: resultJson serializes an object holding
                    // aaData with code "200" and a fixed message.
                    string strDesc = " Мэдээлэл олдсонгүй! ";
                    var obj = new { code = "200", msg = strDesc };
                    Context.Response.Write(resultJson.Serialize(
                                     new
                                     {
                                         aaData = obj
                                     }));
                }
            }
            catch (Exception)
            {
                Context.Response.Write("{  \"CountEntity\":[  {  \"RowStatus\":\"LoginFailed\",\"PICountItemID\":\"\",\"PICountNo\":\"\",\"CpnyID\":\"\",\"BatchNo\":\"\",\"PIItemNo\":\"\",\"ItemNo\":\"\",\"InvtID\":\"\",\"BinCode\":\"\",\"BarCode\":\"\",\"Descr\":\"\",\"CountQty\":\"0\",\"AvgCost\":\"0\",\"CountTotalCost\":\"0\",\"UnitQty\":\"0\",\"UnitID\":\"\",\"QtyPerUnit\":\"0\",\"CountedQty\":\"0\",\"VarianceQty\":\"0\",\"VarianceTotalCost\":\"\",\"Status\":\"\",\"ReasonTypeID\":\"\",\"ReasonTypeDescr\":\"\",\"BaseUnitID\":\"\",\"Cost\":\"0\",\"ExpireDate\":\"\",\"AvgTotalCost\":\"\",\"MaterialType\":\"\",\"MaterialTypeName\":\"\",\"HStatus\":\"0\",\"StandardPrice\":\"10\"}]}");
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
        /// Looks up an item by barcode and returns one object with Inventory and InventoryDetail
        /// keys, built by splicing the two tables' JSON texts. A barcode with no item row yields
        /// {"CountEntity":[]}.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getInInventoryInfo(string pName, string pPassword, string pBarCode)
        {
            connection = new SqlConnection(connetionString1);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                string strXMLPara = "<DataSet><BusinessObject><FieldName>BarCode</FieldName><Value>" + XmlValue(pBarCode) + "</Value></BusinessObject></DataSet>";

                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                command.CommandText = "USE [InfinityERP] EXEC uspin_SEL_inInvetory_Service @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                sda.Fill(db);

                db.Tables[0].TableName = "Inventory";
                db.Tables[1].TableName = "InventoryDetail";

                if (db.Tables[0].Rows.Count != 0) 
                {
                    // Dropping the last character removes the closing brace, so the second table
                    // can be spliced inside the same object.
                    string strResult = GetJSONString(db.Tables[0]);
                    strResult = strResult.Substring(0, strResult.Length - 1);
                    string strResultDetail = "";
                    // With detail rows, Substring(1, Length - 1) drops only the leading brace, and
                    // the trim after the if drops the closing one, leaving "InventoryDetail" :
                    // [...]. GetJSONString runs twice on the same table in either branch.
                    if(db.Tables[1].Rows.Count>0)
                        strResultDetail = GetJSONString(db.Tables[1]).Substring(1, GetJSONString(db.Tables[1]).Length - 1);
                    else
                        strResultDetail = GetJSONString(db.Tables[1]).Substring(1, GetJSONString(db.Tables[1]).Length - 3) + "[]]";
                    // For an empty detail table, the else branch dropped the first and last two
                    // characters and appended "[]]". This trim removes the final bracket, so the
                    // spliced text ends in an empty array "[]".
                    strResultDetail = strResultDetail.Substring(0, strResultDetail.Length - 1);

                    // Example: {"Inventory" : [{...}] plus "," plus "InventoryDetail" : [...] plus
                    // } gives one object with both keys.
                    Context.Response.Write(strResult + "," + strResultDetail + "}");
                }
                else Context.Response.Write("{\"CountEntity\":[]}");

            }
            catch (Exception)
            {
                // Placeholder with InvtID LoginFailed and a sample detail row, written for any
                // exception.
                Context.Response.Write("{   \"Inventory\":[   {   \"InvtID\":\"LoginFailed\", \"BarCode\":\"\", \"Descr\":\"\", \"BaseUnitID\":\"\", \"PrimaryBinCode\":\"\", \"VendID\":\"\", \"MaterialType\":\"\", \"VendName\":\"\", \"MaterialName\":\"\", \"POPrice\":\"0\",\"HandTotalQty\":\"0\"}   ], \"InventoryDetail\":[   {  \"SiteID\":\"00\",\"StandardPrice\":\"17500\",\"HandQty\":\"0\",\"SpecialPrice\":\"0\", \"SiteName\":\"Center\",\"ZoneID\":\"\"}]}");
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
        /// Lists the insurance contracts pName may see for the current year. It uses the other
        /// connection string and a different database from the count methods, and splices
        /// InsuranceEntity and ContractStatus the same way as getInInventoryInfo.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void getInInsuranceInfo(string pName, string pPassword)
        {
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                // Only the dates and the permission block vary: BeginDate is the current year
                // followed by .01.01, and EndDate is today in yyyy.MM.dd from the server clock.
                // The permission uses pName as UserID and CpnyID from the first row of _ERPConfig
                // table 0; if that row is missing, the indexer throws into the catch.
                string strXMLPara = @"<NewDataSet>
                                      <BusinessObject>
                                        <FieldName>isShowChangedContract</FieldName>
                                        <Value>N</Value>
                                      </BusinessObject>
                                      <BusinessObject>
                                        <FieldName>IsShowVoidContract</FieldName>
                                        <Value>N</Value>
                                      </BusinessObject>
                                      <BusinessObject>
                                        <FieldName>StatusPermission</FieldName>
                                        <Value>Y</Value>
                                      </BusinessObject>
                                      <BusinessObject>
                                        <FieldName>AgentPayType</FieldName>
                                        <Value>--Бүгд--</Value>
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
                                    <Permission><ScreenID>IS00026</ScreenID><UserID>" + XmlValue(pName) + "</UserID><CpnyID>" + XmlValue(_ERPConfig.Tables[0].Rows[0]["CpnyID"]) + "</CpnyID></Permission></NewDataSet>";

                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC uspis_BRWS_isContractBase_SERVICE @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                sda.Fill(db);

                db.Tables[0].TableName = "InsuranceEntity";
                db.Tables[1].TableName = "ContractStatus";

                // As in getInInventoryInfo, the first table's closing brace is dropped and the
                // second table's key and array are spliced in before a final }.
                if (db.Tables[0].Rows.Count != 0)
                {
                    string strResult = GetJSONString(db.Tables[0]);
                    strResult = strResult.Substring(0, strResult.Length - 1);
                    string strResultDetail = "";
                    if (db.Tables[1].Rows.Count > 0)
                        strResultDetail = GetJSONString(db.Tables[1]).Substring(1, GetJSONString(db.Tables[1]).Length - 1);
                    else
                        strResultDetail = GetJSONString(db.Tables[1]).Substring(1, GetJSONString(db.Tables[1]).Length - 3) + "[]]";
                    strResultDetail = strResultDetail.Substring(0, strResultDetail.Length - 1);

                    Context.Response.Write(strResult + "," + strResultDetail + "}");
                }
                else Context.Response.Write("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}");

            }
            catch (Exception)
            {
                // Fixed sample contract with ContractNo LoginFailed, written for any exception.
                Context.Response.Write("{\"InsuranceEntity\" : [{\"ActualAmt\" : \"10500000000\",\"PremiumAmt\" : \"4458300.00\",\"PaidAmt\" : \"4458300.0000\",\"DiffAmt\" : \"0.00\",\"ContractNo\" : \"LoginFailed\",\"ContractDate\" : \"2018.05.25\",\"SiteID\" : \"14\",\"AgentName\" : \"Тест агент\",\"StatusName\" : \"Хуульч хүлээлт\",\"CustName\" : \"ТЕСТ ХАРИЛЦАГЧ ХК\",\"ContractAmt\" : \"4458300.00\",\"ProductName\" : \"Жишээ эрүүл мэндийн даатгал\",\"ItemCount\" : \"1\",\"ProductID\" : \"2002\"}],\"ContractStatus\" : [{\"Status\" : \"H\",\"StatusName\" : \"Гэрээлж байна\"}]}");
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
        /// Sets the status of one contract by number. Any row in the first result set returns a
        /// fixed template with ContractNo Success; otherwise both arrays come back empty.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(UseHttpGet = true, ResponseFormat = ResponseFormat.Json)]
        public void Update_InsuranceStatus(string pName, string pPassword, string pContractNo, string pStatus)
        {
            connection = new SqlConnection(connetionString);
            try
            {
                Context.Response.Clear();
                Context.Response.ContentType = "application/json";
                if (!CheckLogin(pName, pPassword)) throw new UnauthorizedAccessException();
                connection.Open();
                isConnected = true;

                // Uses FieldName/Value pairs like the count readers, with both values escaped.
                string strXMLPara = @"<NewDataSet>
                                      <BusinessObject>
                                        <FieldName>ContractNo</FieldName><Value>" + XmlValue(pContractNo) + @"</Value> </BusinessObject>
                                        <BusinessObject>
                                        <FieldName>Status</FieldName><Value>" + XmlValue(pStatus) + @"</Value> </BusinessObject>
                                  </NewDataSet>";

                SqlDataAdapter sda = new SqlDataAdapter();

                command = connection.CreateCommand();
                command.CommandText = "USE [InfinitySystem] EXEC uspis_BRWS_isContractBase_SERVICE_Update @pXml,0,''";
                command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = strXMLPara;
                sda.SelectCommand = command;

                DataSet db = new DataSet();
                // Fill runs the update procedure and keeps its first result set, which is only
                // checked for rows.
                sda.Fill(db);

                if (db.Tables[0].Rows.Count != 0)
                {
                    Context.Response.Write("{\"InsuranceEntity\" : [{\"ActualAmt\" : \"10500000000\",\"PremiumAmt\" : \"4458300.00\",\"PaidAmt\" : \"4458300.0000\",\"DiffAmt\" : \"0.00\",\"ContractNo\" : \"Success\",\"ContractDate\" : \"2018.05.25\",\"SiteID\" : \"14\",\"AgentName\" : \"Тест агент\",\"StatusName\" : \"Хуульч хүлээлт\",\"CustName\" : \"ТЕСТ ХАРИЛЦАГЧ ХК\",\"ContractAmt\" : \"4458300.00\",\"ProductName\" : \"Жишээ эрүүл мэндийн даатгал\",\"ItemCount\" : \"1\",\"ProductID\" : \"2002\"}],\"ContractStatus\" : [{\"Status\" : \"H\",\"StatusName\" : \"Гэрээлж байна\"}]}");
                }
                else Context.Response.Write("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}");
                

            }
            catch (Exception)
            {
                // Identical to the success template except that ContractNo reads LoginFailed.
                Context.Response.Write("{\"InsuranceEntity\" : [{\"ActualAmt\" : \"10500000000\",\"PremiumAmt\" : \"4458300.00\",\"PaidAmt\" : \"4458300.0000\",\"DiffAmt\" : \"0.00\",\"ContractNo\" : \"LoginFailed\",\"ContractDate\" : \"2018.05.25\",\"SiteID\" : \"14\",\"AgentName\" : \"Тест агент\",\"StatusName\" : \"Хуульч хүлээлт\",\"CustName\" : \"ТЕСТ ХАРИЛЦАГЧ ХК\",\"ContractAmt\" : \"4458300.00\",\"ProductName\" : \"Жишээ эрүүл мэндийн даатгал\",\"ItemCount\" : \"1\",\"ProductID\" : \"2002\"}],\"ContractStatus\" : [{\"Status\" : \"H\",\"StatusName\" : \"Гэрээлж байна\"}]}");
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
    }
}
