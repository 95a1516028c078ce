/*
 * Serves JSON web methods for editing insurance sheets (contracts with one item), searching sheet
 * lists, storing case pictures on a network share, and loading lookup tables for an employee form.
 * Each method writes its reply through SendData, SendError or SendResult instead of returning a
 * value, so every early return must first send a response. Data flows as JSON turned into XML, is
 * passed with a query code to ExecuteQuery, and the resulting DataSet tables are renamed before
 * being sent back. Sheet_ModifyContract runs Sheet_Validate before saving. The three picture
 * methods all go through CasePicsAction, which finds the configured share, connects, makes the
 * case folder and then runs their callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Xml.Linq;

using Newtonsoft.Json;
using Shared.Entity;
using Shared.Library;
using Infinity.Shared.C.Globals;

namespace inPICountService
{
    public partial class get_inPICount : System.Web.Services.WebService
    {
        #region Sheet

        /// <summary>
        /// Loads one sheet for editing, or builds an empty template when no contract number is
        /// given; the reply holds isContract, isContractItem and, when an item exists, a product
        /// property table.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Sheet_GetContract(string token, string ContractNo)
        {
            try
            {
                DataSet xData = new DataSet();
                DataTable dt;

                // An empty number stands for a new sheet; the placeholder is sent in its place so
                // the query still gets a ContractNo value, and isNew still drives the branches
                // below.
                bool isNew = string.IsNullOrEmpty(ContractNo);
                if (isNew) ContractNo = "^_^";

                // SecurityElement.Escape turns characters such as < and & into XML entities, so
                // the number cannot break the hand-built XML.
                CResult res = ExecuteQuery(token, "IS_026", "SM", string.Format("<NewDataSet><isContract><ContractNo>{0}</ContractNo></isContract></NewDataSet>", System.Security.SecurityElement.Escape(ContractNo)), "IS00015");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }

                // ToTable copies the view into a new, renamed table; the copy is needed because a
                // DataTable can belong to only one DataSet, and the name becomes the key the
                // client reads.
                dt = (res.retData as DataSet).Tables[0].DefaultView.ToTable("isContract");
                if (!isNew)
                {
                    if (dt.Rows.Count == 0)
                    {
                        SendError(int.MaxValue, string.Format("< {0} > дугаартай гэрээ олдсонгүй.", ContractNo));
                        return;
                    }

                    // Rows flagged isContract = "Y" are rejected here, so this method only opens
                    // sheets whose flag is anything else.
                    if (dt.Rows[0]["isContract"].Equals("Y"))
                    {
                        SendError(int.MaxValue, "Гэрээ тул засах боломжгүй.");
                        return;
                    }
                }
                xData.Tables.Add(dt);

                // Table 1 of the same result holds the item rows; only the first item's ProductID
                // is used below.
                dt = (res.retData as DataSet).Tables[1].DefaultView.ToTable("isContractItem");
                xData.Tables.Add(dt);

                // Product properties are fetched only when an item row exists, so a new sheet
                // normally gets no property table. A null result means GetProductProperty has
                // already sent its own response.
                if (dt.Rows.Count > 0)
                {
                    dt = GetProductProperty(token, dt.Rows[0]["ProductID"], "S");
                    if (dt == null) return;
                    xData.Tables.Add(dt);
                }

                // For a new sheet each table gets one row of default values, giving the client a
                // blank record to fill in.
                if (isNew)
                {
                    // Rows.Add with no arguments adds a row whose columns all hold their defaults.
                    foreach (DataTable tmp in xData.Tables) tmp.Rows.Add();
                }

                SendData(xData);
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Saves a sheet from JSON holding isContract and isContractItem elements, then sends back
        /// the saved isContract row; the login is checked first and a failed check is answered with
        /// code 101.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Sheet_ModifyContract(string token, string json)
        {
            try
            {
                CGlobalsERP G;
                if (CheckLogin(token, out G))
                {
                    // DeserializeXNode wraps the JSON in a NewDataSet root, so the element names
                    // match the table names the query expects.
                    XDocument xData = JsonConvert.DeserializeXNode(json, "NewDataSet");
                    var xContract = xData.Root.Element("isContract");
                    var xContractItem = xData.Root.Element("isContractItem");

                    // Sheet_Validate sends its own error and may write the Duration element, so it
                    // must run before the row status and user fields are set.
                    if (!Sheet_Validate(token, xContract, xContractItem)) return;

                    // An empty ContractItemNo means the item has not been saved yet, so both rows
                    // are marked for insert; otherwise both are marked for update.
                    string RowStatus = xContractItem.Element("ContractItemNo").Value;
                    if (RowStatus == "")
                    {
                        xContract.Element("RowStatus").Value = "I";
                        // PerPost keeps the first six characters of ContractDate once its dots are
                        // removed; a value in yyyy.MM.dd form gives yyyyMM.
                        xContract.Element("PerPost").Value = string.Concat(xContract.Element("ContractDate").Value.Replace(".", "").Take(6));
                        xContractItem.Element("RowStatus").Value = "I";
                    }
                    else
                    {
                        xContract.Element("RowStatus").Value = "U";
                        xContractItem.Element("RowStatus").Value = "U";
                    }

                    // The server sets the user name on both rows, replacing whatever the client
                    // sent.
                    xContract.Element("LastUserName").Value = G.LoggedSysuser.UserName;
                    xContract.Element("IPAddress").Value = "";
                    xContract.Element("MACAddress").Value = "";
                    xContractItem.Element("LastUserName").Value = G.LoggedSysuser.UserName;
                    xContractItem.Element("IPAddress").Value = "";
                    xContractItem.Element("MACAddress").Value = "";

                    // Elements with no content at all (self-closing) are dropped before the XML is
                    // sent to the query.
                    xData.Descendants().Where(e => e.IsEmpty).Remove();

                    var res = ExecuteQuery(token, "IS_025", "SM", xData.ToString(), "");
                    if (res.retType != EReturnType.Success)
                    {
                        SendResult(res); return;
                    }

                    SendData((res.retData as DataSet).Tables[0].DefaultView.ToTable("isContract"));
                }
                else SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Deletes contracts described by the JSON through query IS_045; the client's elements pass
        /// through as they are, except that empty ones are removed.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Sheet_DeleteContract(string token, string json)
        {
            try
            {
                XDocument xData = JsonConvert.DeserializeXNode(json, "NewDataSet");
                xData.Descendants().Where(e => e.IsEmpty).Remove();

                var res = ExecuteQuery(token, "IS_045", "SM", xData.ToString(), "");
                // A failure and a successful delete are both sent back as the query's result.
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                SendResult(res);
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Picks a report by company, product and, for some products, insurance type, builds its
        /// XML parameter, and calls GenerateReport; the JSON root is BusinessObject and must hold
        /// ProductID, InsType, ContractNo and SheetNo.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Sheet_GenerateReport(string token, string json)
        {
            try
            {
                CGlobalsERP G;
                if (CheckLogin(token, out G))
                {
                    CResult res = null;
                    XDocument xDataRoot = JsonConvert.DeserializeXNode(json, "BusinessObject");
                    string productID = xDataRoot.Root.Element("ProductID").Value;
                    string insType = xDataRoot.Root.Element("InsType").Value;
                    string contractNo = xDataRoot.Root.Element("ContractNo").Value;
                    string SheetNo = xDataRoot.Root.Element("SheetNo").Value;
                    string reportName = "";
                    string xmlParam = "";
                    string dispType = "";
                    // Only PRACTICAL and BODI are handled; for any other company reportName stays
                    // empty and GenerateReport is not called.
                    switch (G.CompanyID)
                    {
                        case "PRACTICAL":
                            // PRACTICAL reports take the sheet number as their parameter, while
                            // BODI reports take a FieldName/Value pair for ContractNo.
                            xmlParam = string.Format("<NewDataSet><BusinessObject><SheetNo>{0}</SheetNo></BusinessObject></NewDataSet>", System.Security.SecurityElement.Escape(SheetNo));
                            switch (productID)
                            {
                                case "10115":
                                    reportName = "IS00157";
                                    break;
                                default:
                                    // For other PRACTICAL products the category is read from the
                                    // contract's first product row. Every category uses IS00122
                                    // and differs only in dispType. If the query fails, its error
                                    // is sent and reportName stays empty.
                                    res = ExecuteStoredProc(token, "uspis_SEL_ProductsByContractNo", "SM", string.Format("<NewDataSet><BusinessObject><FieldName>ContractNo</FieldName><Value>{0}</Value></BusinessObject></NewDataSet>", System.Security.SecurityElement.Escape(contractNo)), "");
                                    if (res.retType == EReturnType.Success)
                                    {
                                        // Only the first row of the product list is read, so a
                                        // contract with several products is reported by its first
                                        // product's category.
                                        switch ((res.retData as DataSet).Tables[0].Rows[0]["ProductCategoryID"].ToString())
                                        {
                                            case "01": // Ашигт малтмал
                                                reportName = "IS00122";
                                                dispType = "01";
                                                break;
                                            case "02": // Үйлдвэрлэл
                                                reportName = "IS00122";
                                                dispType = "02";
                                                break;
                                            case "03":
                                                reportName = "IS00122";
                                                dispType = "03";
                                                break;
                                            case "10":
                                                reportName = "IS00122";
                                                dispType = "10";
                                                break;
                                            default:
                                                reportName = "IS00122";
                                                break;
                                        }
                                    }
                                    else SendResult(res);
                                    break;
                            }
                            break;
                        case "BODI":
                            xmlParam = string.Format("<NewDataSet><BusinessObject><FieldName>ContractNo</FieldName><Value>{0}</Value></BusinessObject></NewDataSet>", System.Security.SecurityElement.Escape(contractNo));
                            switch (productID)
                            {
                                case "0105": // Даатгуулагчийн хариуцлагын даатгал
                                    // For product 0105 the report depends on InsType; any value
                                    // other than INS1 or INS2 leaves reportName empty.
                                    switch (insType)
                                    {
                                        case "INS1": // 45 дугаар тогтоол
                                            reportName = "IS00158";
                                            break;
                                        case "INS2": // Хууль ёсны дагуу
                                            reportName = "IS00134";
                                            break;
                                    }
                                    break;
                                case "0106": // Гэрээт тээврийн хэрэгслийн хариуцлагын даатгал
                                    reportName = "IS00132";
                                    break;
                                case "0307":
                                    reportName = "IS00122";
                                    break;
                                case "0113": // Тээвэрчлэн зуучлах үйл ажиллагаа эрхлэгчдийн хариуцлагын даатгал
                                    reportName = "IS00155";
                                    break;
                                case "0308":
                                    reportName = "IS00156";
                                    break;
                                default:
                                    // Every other BODI product shares IS00160 and passes its own
                                    // ProductID as dispType, so one report serves many products.
                                    reportName = "IS00160";
                                    dispType = productID;
                                    break;
                            }
                            break;
                    }
                    // dispType stays empty except where a case above set it.
                    if (reportName != "") GenerateReport(token, reportName, dispType, xmlParam);
                }
                else SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }
        #endregion

        #region SheetList
        /// <summary>
        /// Loads what the sheet list screen needs: grid column details for IS_043, a product list
        /// and the allowed sheet statuses, sent as three named tables.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void SheetList_Initialize(string token)
        {
            try
            {
                DataSet xData = new DataSet();
                DataTable dt;

                CResult res = GetQueryDetail(token, "IS_043");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                dt = (res.retData as DataSet).Tables[0];
                // Sorting the default view by VisibleIndex before ToTable makes the copied table
                // hold the columns in display order.
                dt.DefaultView.Sort = "VisibleIndex ASC";
                xData.Tables.Add(dt.DefaultView.ToTable("smQueryDetail"));

                res = ExecuteQuery(token, "IS_020", "SM", "<NewDataSet/>", "");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                // ToTable with a column list keeps only ProductID and ProductName; passing false
                // keeps duplicate rows.
                dt = (res.retData as DataSet).Tables[0].DefaultView.ToTable("Product", false, new string[] { "ProductID", "ProductName" });
                xData.Tables.Add(dt);

                res = GetSystemConstants(token, "isContract_Status");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                // Only the H, C and V status constants are offered; if none of them exists,
                // CopyToDataTable throws and the catch sends the message.
                dt = (res.retData as DataTable).Select("ConstKey IN ('H','C','V')").CopyToDataTable().DefaultView.ToTable("isContractSheet_Status", false, new string[] { "ConstKey", "ValueStr1" });

                xData.Tables.Add(dt);

                SendData(xData);
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Runs the sheet list query IS_043 with the client's filter, which arrives as
        /// BusinessObject elements, each a FieldName and Value pair.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void SheetList_Search(string token, string json)
        {
            try
            {
                XDocument xData = JsonConvert.DeserializeXNode(json, "NewDataSet");
                var xBusinessObject = xData.Root.Elements("BusinessObject");

                // BeginDate and EndDate filters are required; a missing pair and an empty value
                // get the same message.
                var xBeginDate = xBusinessObject.FirstOrDefault(el => el.Element("FieldName").Value == "BeginDate");
                if (xBeginDate == null || xBeginDate.Element("Value").Value == "")
                {
                    SendError(int.MaxValue, "Эхлэх огноо оруулаагүй байна.");
                    return;
                }

                // DateTime.Parse follows the server culture, and text it cannot read throws into
                // the catch below.
                DateTime beginDate = DateTime.Parse(xBeginDate.Element("Value").Value);

                var xEndDate = xBusinessObject.FirstOrDefault(el => el.Element("FieldName").Value == "EndDate");
                if (xEndDate == null || xEndDate.Element("Value").Value == "")
                {
                    SendError(int.MaxValue, "Дуусах огноо оруулаагүй байна.");
                    return;
                }

                DateTime endDate = DateTime.Parse(xEndDate.Element("Value").Value);

                // The span is counted in whole months with days ignored, in either direction:
                // begin month 1 and end month 5 of one year give |0 + 1 − 5| = 4 and are rejected,
                // while begin day 1 of month 1 and end day 31 of month 4 give 3 and pass.
                if (Math.Abs(12 * (beginDate.Year - endDate.Year) + beginDate.Month - endDate.Month) > 3)
                {
                    SendError(int.MaxValue, "3 сараас урт хугацаагаар харах боломжгүй.");
                    return;
                }

                // Empty elements are removed only after the dates are read, so the date checks see
                // the client's fields unchanged.
                xData.Descendants().Where(e => e.IsEmpty).Remove();

                var res = ExecuteQuery(token, "IS_043", "SM", xData.ToString(), "IS00027");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }

                SendData((res.retData as DataSet).Tables[0].DefaultView.ToTable("isContract"));
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Checks a sheet's required fields, amounts and dates in a fixed order, sends the message
        /// of the first rule broken and returns false, or returns true; it also writes the Duration
        /// element into xContract, which the caller then saves.
        /// </summary>
        private bool Sheet_Validate(string token, XElement xContract, XElement xContractItem)
        {
            try
            {
                CResult res = null;
                DataTable dt = null;

                if (xContract.Element("AgentID").Value == "")
                {
                    SendError(int.MaxValue, "Төлөөлөгчийн мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContract.Element("ContractDate").Value == "")
                {
                    SendError(int.MaxValue, "Баталгааны огноо мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContractItem.Element("ProductID").Value == "")
                {
                    SendError(int.MaxValue, "Бүтээгдэхүүн мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContract.Element("CustID").Value == "")
                {
                    SendError(int.MaxValue, "Даатгуулагч мэдээллийг оруулаагүй байна.");
                    return false;
                }
                // CheckCustExists and the other Check helpers below just return false here, and
                // this method adds no message of its own.
                if (!CheckCustExists(token, xContract.Element("CustID").Value)) return false;

                if (xContract.Element("BeginDate").Value == "")
                {
                    SendError(int.MaxValue, "Эхлэх огноо мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContract.Element("EndDate").Value == "")
                {
                    SendError(int.MaxValue, "Дуусах огноо мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContract.Element("Status").Value == "")
                {
                    SendError(int.MaxValue, "Төлөв мэдээллийг оруулаагүй байна.");
                    return false;
                }

                if (xContract.Element("Type").Value == "")
                {
                    SendError(int.MaxValue, "Төрөл мэдээллийг оруулаагүй байна.");
                    return false;
                }

                // ActualAmt, BasePremiumAmt and PremiumAmt must each be above zero, so zero, a
                // negative value or any text that CShared.ToDecimal turns into zero is refused.
                if (CShared.ToDecimal(xContractItem.Element("ActualAmt").Value) <= 0)
                {
                    SendError(int.MaxValue, "Үнэлгээ мэдээлэл буруу байна.");
                    return false;
                }
                if (CShared.ToDecimal(xContractItem.Element("BasePremiumAmt").Value) <= 0)
                {
                    SendError(int.MaxValue, "Төлөх эцсийн хураамж буруу байна.");
                    return false;
                }
                if (CShared.ToDecimal(xContractItem.Element("PremiumAmt").Value) <= 0)
                {
                    SendError(int.MaxValue, "Төлөх эцсийн хураамж буруу байна.");
                    return false;
                }

                DateTime dtBeginDate = CShared.ToDate(xContract.Element("BeginDate").Value);
                DateTime dtEndDate = CShared.ToDate(xContract.Element("EndDate").Value);
                if (dtBeginDate > dtEndDate)
                {
                    SendError(int.MaxValue, "Эхлэх огноо дуусах огнооноос их байж болохгүй.");
                    return false;
                }
                // Duration is the whole-month gap with days ignored: begin month 1 and end month 4
                // of one year give |0 + 1 − 4| = 3.
                xContract.Element("Duration").Value = Math.Abs(12 * (dtBeginDate.Year - dtEndDate.Year) + dtBeginDate.Month - dtEndDate.Month).ToString();
                // The premium must stay below the valuation: ActualAmt 1000 with PremiumAmt 1000
                // is refused, with 999 it passes.
                if (CShared.ToDecimal(xContractItem.Element("PremiumAmt").Value) >= CShared.ToDecimal(xContractItem.Element("ActualAmt").Value))
                {
                    SendError(int.MaxValue, "Нийт хураамж үнэлгээтэй тэнцүү эсвэл их байж болохгүй.");
                    return false;
                }

                if (!CheckAgentExists(token, xContract.Element("AgentID").Value)) return false;

                if (!CheckAutoSheetNo(token, new[] { xContractItem })) return false;

                // Table 1 of this result is the setup row whose GZInsurance column names the
                // product that needs the extra fields checked below.
                res = ExecuteQuery(token, "uspis_SEL_isGZDType", "SM", "<NewDataSet/>", "");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return false;
                }

                dt = (res.retData as DataSet).Tables[1].DefaultView.ToTable("isSetup", false, new string[] { "GZInsurance" });
                // These extra checks apply only when a setup row exists and the item's ProductID
                // matches it exactly as text.
                if (dt.Rows.Count > 0 && xContractItem.Element("ProductID").Value == dt.Rows[0]["GZInsurance"].ToString())
                {
                    if (xContractItem.Element("CountryType").Value == "")
                    {
                        SendError(int.MaxValue, "Улс бүсийн мэдээллийг сонгоно уу.");
                        return false;
                    }
                    if (xContractItem.Element("InsType").Value == "")
                    {
                        SendError(int.MaxValue, "Даатгалын төрөл мэдээллийг сонгоно уу.");
                        return false;
                    }
                    if (xContractItem.Element("PackageType").Value == "")
                    {
                        SendError(int.MaxValue, "Даатгуулах бүлэг мэдээллийг сонгоно уу.");
                        return false;
                    }
                    if (CShared.ToDecimal(xContractItem.Element("Limit").Value) <= 0)
                    {
                        SendError(int.MaxValue, "Сонгосон дүн (Limit) мэдээллийг оруулана уу.");
                        return false;
                    }
                    if (CShared.ToDecimal(xContractItem.Element("Rate").Value) <= 0)
                    {
                        SendError(int.MaxValue, "Ханш мэдээллийг оруулана уу.");
                        return false;
                    }
                }

                return true;

            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }

            // Reached only after the catch has sent the exception message.
            return false;
        }
        #endregion

        #region Case_Picture

        /// <summary>
        /// Saves uploaded pictures for one case into its folder on the share; the JSON holds CaseNo
        /// and one or more isCasePics elements, each with a name and a data URL.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void CasePics_Add(string token, string json)
        {
            try
            {
                CGlobalsERP G;
                if (CheckLogin(token, out G))
                {
                    XDocument xData = JsonConvert.DeserializeXNode(json, "NewDataSet");
                    var xCaseNo = xData.Root.Element("CaseNo");
                    var xCasePics = xData.Root.Elements("isCasePics");

                    if (xCaseNo == null || xCasePics == null)
                    {
                        SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                        return;
                    }

                    // An empty case number or a request with no pictures is refused before the
                    // share is touched.
                    if (xCaseNo.Value == "" || !xCasePics.Any())
                    {
                        SendError(int.MaxValue, "Хадгалах мэдээлэл байхгүй байна.");
                        return;
                    }

                    // The callback runs while the share is connected, and a return inside it
                    // leaves only the callback, after which CasePicsAction disconnects.
                    CasePicsAction(token, xCaseNo.Value, (CasePicsPath) =>
                    {
                        List<XElement> xNames = xCasePics.ToList();

                        string[] files = Directory.GetFiles(CasePicsPath);
                        // At most ten files may be in a case folder: with 8 already stored,
                        // uploading 3 is refused as a whole.
                        if (files.Length + xNames.Count > 10)
                        {
                            SendError(int.MaxValue, "10-аас олон файл хадгалах боломжгүй.");
                            return;
                        }

                        // Every name is checked before any file is written, so one bad or
                        // duplicate name stops the whole upload with nothing saved.
                        foreach (var xName in xNames)
                        {
                            string fileName = xName.Element("name").Value;
                            // Path.Combine returns the second part alone when it is rooted, and
                            // GetFullPath resolves .. segments, so the containment check below is
                            // what keeps names such as ..\x.jpg or a full path out.
                            string filePath = Path.Combine(CasePicsPath, fileName);
                            if (!IsInsideFolder(CasePicsPath, filePath))
                            {
                                SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                                return;
                            }
                            if (File.Exists(filePath))
                            {
                                SendError(int.MaxValue, string.Format("< {0} > нэртэй файл давхардаж байна.", fileName));
                                return;
                            }
                        }

                        foreach (var xName in xNames)
                        {
                            string fileName = xName.Element("name").Value;
                            string filePath = Path.Combine(CasePicsPath, fileName);
                            // The url is split at its first comma only, so for
                            // "data:image/png;base64,AAAA" part 1 is the Base64 payload and any
                            // later commas stay in it.
                            string[] xUrl = xName.Element("url").Value.Split(new[] { ',' }, 2);
                            File.WriteAllBytes(filePath, Convert.FromBase64String(xUrl[1]));
                        }

                        SendData(null);
                    });
                }
                else SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Lists every file in a case folder with its whole content embedded as a data URL, so the
        /// reply grows with the total size of the pictures.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void CasePics_List(string token, string CaseNo)
        {
            try
            {
                CGlobalsERP G;
                if (CheckLogin(token, out G))
                {
                    if (string.IsNullOrEmpty(CaseNo))
                    {
                        SendError(int.MaxValue, "Дуудлагын дугаар хоосон байна.");
                        return;
                    }

                    CasePicsAction(token, CaseNo, (CasePicsPath) =>
                    {
                        DataTable dt = new DataTable("fileList");
                        dt.Columns.Add("name");
                        dt.Columns.Add("uid");
                        dt.Columns.Add("url");

                        string[] files = Directory.GetFiles(CasePicsPath);
                        for (int i = 0; i < files.Length; i++)
                            dt.Rows.Add(Path.GetFileName(files[i]), i, "data:image/jpeg;base64," + Convert.ToBase64String(File.ReadAllBytes(files[i])));

                        DataSet xData = new DataSet();
                        xData.Tables.Add(dt);

                        SendData(xData);
                    });
                }
                else SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Deletes one named file from a case folder; a name that is not there is not an error and
        /// still gets an empty success reply.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void CasePics_Delete(string token, string CaseNo, string file)
        {
            try
            {
                CGlobalsERP G;
                if (CheckLogin(token, out G))
                {
                    if (string.IsNullOrEmpty(CaseNo))
                    {
                        SendError(int.MaxValue, "Дугаар хоосон байна.");
                        return;
                    }

                    if (string.IsNullOrEmpty(file))
                    {
                        SendError(int.MaxValue, "Файлын нэр хоосон байна.");
                        return;
                    }

                    CasePicsAction(token, CaseNo, (CasePicsPath) =>
                    {
                        string filePath = Path.Combine(CasePicsPath, file);
                        // The same containment check as the upload keeps the combined path inside
                        // the case folder.
                        if (!IsInsideFolder(CasePicsPath, filePath))
                        {
                            SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                            return;
                        }
                        if (File.Exists(filePath)) File.Delete(filePath);

                        SendData(null);
                    });
                }
                else SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }

        /// <summary>
        /// Finds the configured picture folder, makes sure it and the case's subfolder exist on the
        /// share, and runs action with the case folder path while connected; every failure before
        /// action sends its own error, and exceptions from action pass up to the caller's catch
        /// after the disconnect.
        /// </summary>
        private void CasePicsAction(string token, string CaseNo, Action<string> action)
        {
            // GetCasePicsPath has already sent a reply when it returns an empty string.
            string CasePicsPath = GetCasePicsPath(token);
            if (CasePicsPath == "") return;
            // For a UNC path GetPathRoot gives the \\server\share part, so the first connection
            // reaches the share to create the configured base folder if needed.
            string drive = Path.GetPathRoot(CasePicsPath);

            if (ConnectSharedFolder(drive))
            {
                try
                {
                    if (!Directory.Exists(CasePicsPath)) Directory.CreateDirectory(CasePicsPath);
                }
                finally
                {
                    DisconnectSharedFolder(drive);
                }
            }
            else
            {
                SendError(int.MaxValue, "Файл хадгалах серверт хандаж чадсангүй.");
                return;
            }

            string basePath = CasePicsPath;
            // A second connection is made to the base folder itself, separate from the share-root
            // one, for the case folder work and the callback.
            if (ConnectSharedFolder(CasePicsPath))
            {
                try
                {
                    CasePicsPath = Path.Combine(CasePicsPath, CaseNo);
                    // CaseNo comes from the client, so the case path is checked to stay under the
                    // base folder before anything is created.
                    if (!IsInsideFolder(basePath, CasePicsPath))
                    {
                        SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                        return;
                    }
                    if (!Directory.Exists(CasePicsPath)) Directory.CreateDirectory(CasePicsPath);

                    action(CasePicsPath);
                }
                finally
                {
                    // The base path is the one connected; CasePicsPath now names the case folder.
                    DisconnectSharedFolder(basePath);
                }
            }
            else
            {
                SendError(int.MaxValue, "Файл хадгалах зам руу хандаж чадсангүй.");
                return;
            }
        }

        /// <summary>
        /// Reads the picture folder from the CasePicsPath column of the first row of query IS_135,
        /// returning an empty string after sending an error when the query fails, no table or row
        /// exists, or the value is empty.
        /// </summary>
        private string GetCasePicsPath(string token)
        {
            CResult res = ExecuteQuery(token, "IS_135", "IN", "<NewDataSet/>", "");
            if (res.retType != EReturnType.Success)
            {
                SendResult(res);
                return "";
            }

            DataSet xData = res.retData as DataSet;
            if (xData == null || xData.Tables.Count == 0)
            {
                SendError(int.MaxValue, "Тохиргооны мэдээлэл олдсонгүй.");
                return "";
            }

            string CasePicsPath = xData.Tables[0].Rows.Count >= 1 ? xData.Tables[0].Rows[0]["CasePicsPath"] as string : null;
            if (string.IsNullOrEmpty(CasePicsPath))
            {
                SendError(int.MaxValue, "Тохиргоо хийгдээгүй байна.");
                return "";
            }

            return CasePicsPath;
        }

        /// <summary>
        /// Opens a network connection to path and reports whether it worked; any exception,
        /// including a failed ping, gives false.
        /// </summary>
        private bool ConnectSharedFolder(string path)
        {
            try
            {
                // When the host is a literal IP address it is pinged first, so an unreachable
                // server fails fast. A host name, or a path that is no URI, skips the ping.
                using (Ping pingSender = new Ping())
                {
                    if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri) && IPAddress.TryParse(uri.Host, out IPAddress ip))
                    {
                        PingReply reply = pingSender.Send(ip);
                        if (reply.Status != IPStatus.Success)
                            return false;
                    }
                }

                // Any earlier connection to the same path is dropped first, so the connect starts
                // fresh; a null from connectToRemote means success.
                PinvokeWindowsNetworking.disconnectRemote(path);
                if (PinvokeWindowsNetworking.connectToRemote(path) == null)
                    return true;
            }
            catch { }

            return false;
        }

        private void DisconnectSharedFolder(string path)
        {
            PinvokeWindowsNetworking.disconnectRemote(path);
        }

        /// <summary>
        /// Tells whether path, once made full, lies strictly below folder, ignoring case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            // A separator is added to the root so a sibling whose name starts the same is not
            // matched: with folder \\srv\pics, \\srv\pics2\a.jpg fails while \\srv\pics\a.jpg
            // passes, and the folder itself fails too.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Cases

        /// <summary>
        /// Loads the employee screen's lookups: the permission tables from CheckPermissions,
        /// departments, position types and employee status constants, stopping at the first failed
        /// call.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Employees_Initialize(string token)
        {
            try
            {
                DataSet xData = new DataSet();
                DataTable dt;

                CResult res = CheckPermissions(token);
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                // CheckPermissions returns an array of tables here, and all of them are added as
                // they are.
                xData.Tables.AddRange(res.retData as DataTable[]);

                res = ExecuteQuery(token, "HR_027", "SM", "<NewDataSet/>", "WEB");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                // Only the ID and description columns are kept for the department and position
                // type lookups.
                dt = (res.retData as DataSet).Tables[0].DefaultView.ToTable("Department", false, new string[] { "DepartmentID", "Descr" });
                xData.Tables.Add(dt);

                res = ExecuteQuery(token, "HR_002", "SM", "<NewDataSet/>", "WEB");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                dt = (res.retData as DataSet).Tables[0].DefaultView.ToTable("PosType", false, new string[] { "PosTypeID", "Descr" });
                xData.Tables.Add(dt);

                res = GetSystemConstants(token, "hrEmp_Status");
                if (res.retType != EReturnType.Success)
                {
                    SendResult(res); return;
                }
                // The status constants table is added as returned, without being renamed or
                // trimmed to certain columns.
                xData.Tables.Add(res.retData as DataTable);

                SendData(xData);
            }
            catch (Exception ex) { SendError(int.MaxValue, ex.Message); }
        }
        #endregion

    }
}
