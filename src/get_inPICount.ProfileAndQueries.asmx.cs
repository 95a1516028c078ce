/*
 * Exposes profile, query, report, constant, email and document-file endpoints of the get_inPICount
 * web service as script methods callable by HTTP GET with session state. Each returns void and
 * writes its reply through the SendData, SendResult and SendError helpers. Most take a token plus
 * plain strings or a JSON string. The JSON is turned into an XML document rooted at NewDataSet,
 * elements with no content are stripped, and the XML goes to ExecuteQuery or GenerateReport. Each
 * backend call returns a CResult, and the first one whose retType is not Success is forwarded and
 * ends the request. Every method except Get_Report catches exceptions and reports them with the
 * int.MaxValue code.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Net.Mail;
using System.Security;
using DevExpress.XtraReports.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Library;
using Infinity.Shared.C.Security;
using Infinity.Shared.C.Globals;
using Infinity.SM.S.Admin;
using Shared.Entity;

namespace inPICountService
{
    public partial class get_inPICount : System.Web.Services.WebService
    {
        #region Profile Management
        /// <summary>
        /// Builds one DataSet for an employee profile: permission tables first, then six profile
        /// sections from Web_EmpProfile, then lookup lists from fixed query IDs, then two constant
        /// lists, and sends it as a whole. The steps run strictly in order, and the first failed
        /// CResult is sent back and ends the call. The client therefore receives either the full
        /// set or a single error, never a partial set.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Profile_Get(string token, string EmpCode)
        {
            try
            {
                // retDs collects tables in the order they are added; the client sees them in that
                // order and under the names given below.
                DataSet retDs = new DataSet();

                // The permission check runs before any query, and a failure stops the call before
                // any profile data is read.
                CResult ret = CheckPermissions(token);
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                // The permission result's retData is expected to be an array of DataTable; those
                // tables lead the response, ahead of the profile sections.
                retDs.Tables.AddRange(ret.retData as DataTable[]);

                // SecurityElement.Escape replaces the XML special characters in EmpCode, so a
                // value such as A&B becomes A&amp;B and cannot change the structure of the request
                // document.
                ret = ExecuteQuery(token, "Web_EmpProfile", "SM", "<NewDataSet><BusinessObject><EmpCode>" + SecurityElement.Escape(EmpCode) + "</EmpCode></BusinessObject></NewDataSet>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                DataSet ds = ret.retData as DataSet;
                // The sections below are read by position, so at least six result tables are
                // required; fewer are reported as a load error instead of failing on an index.
                if (ds == null || ds.Tables.Count < 6)
                {
                    SendError(int.MaxValue, "Мэдээллийг татахад алдаа гарлаа.");
                    return;
                }

                // ToTable(name) copies every column of the default view into a new table with the
                // given name. Each section therefore gets a fixed name the client can look up,
                // instead of the positional name the query returned.
                retDs.Tables.Add(ds.Tables[0].DefaultView.ToTable("EmpDtl"));
                retDs.Tables.Add(ds.Tables[1].DefaultView.ToTable("FamilyMember"));
                retDs.Tables.Add(ds.Tables[2].DefaultView.ToTable("Education"));
                retDs.Tables.Add(ds.Tables[3].DefaultView.ToTable("ExperienceHistory"));
                retDs.Tables.Add(ds.Tables[4].DefaultView.ToTable("LanguageSkill"));
                retDs.Tables.Add(ds.Tables[5].DefaultView.ToTable("Skill"));

                // Each lookup query takes an empty NewDataSet request and returns its list in the
                // first table.
                ret = ExecuteQuery(token, "HR_027", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                // ToTable with distinct set to false keeps every row but only the listed ID and
                // description columns. If the query's table lacks either column, the call throws
                // and the catch block reports the exception message.
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Department", false, "DepartmentID", "Descr"));

                ret = ExecuteQuery(token, "SM_001", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Company", false, "CpnyID", "CpnyName"));

                ret = ExecuteQuery(token, "HR_002", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("PosType", false, "PosTypeID", "Descr"));

                ret = ExecuteQuery(token, "HR_170", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("NDSHType", false, "NDSHTypeID", "Descr"));

                ret = ExecuteQuery(token, "HR_093", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Degree", false, "DegreeID", "Descr"));

                ret = ExecuteQuery(token, "HR_010", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Relation", false, "RelationID", "Descr"));

                ret = ExecuteQuery(token, "HR_076", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Country", false, "CountryID", "CountryName"));

                ret = ExecuteQuery(token, "HR_072", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                // The city list is keyed by the AimagID column, and the soum list below keeps the
                // same two-column shape.
                DataTable cityDt = (ret.retData as DataSet).Tables[0].DefaultView.ToTable("City", false, "AimagID", "Descr");
                retDs.Tables.Add(cityDt);

                ret = ExecuteQuery(token, "HR_073", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                DataTable soumDt = (ret.retData as DataSet).Tables[0].DefaultView.ToTable("Soum", false, "SoumID", "Descr");
                retDs.Tables.Add(soumDt);

                ret = ExecuteQuery(token, "HR_074", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Nationality", false, "NationalityID", "Descr"));

                ret = ExecuteQuery(token, "HR_029", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("SkillType", false, "SkillTypeID", "Descr"));

                ret = ExecuteQuery(token, "HR_007", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Profession", false, "ProfessionID", "Descr"));

                ret = ExecuteQuery(token, "HR_008", "SM", "<NewDataSet/>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add((ret.retData as DataSet).Tables[0].DefaultView.ToTable("Language", false, "LanguageID", "Descr"));

                // Constants are fetched by type name and arrive as a single DataTable, which is
                // added as returned, without renaming.
                ret = GetSystemConstants(token, "hrEmp_Gender");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add(ret.retData as DataTable);

                ret = GetSystemConstants(token, "hrLanguage_Skill");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }
                retDs.Tables.Add(ret.retData as DataTable);

                // Reached only when every step above succeeded, so one response carries all
                // tables.
                SendData(retDs);
            }
            catch (Exception e)
            {
                // Any exception, such as a missing column or a result that is not a DataSet, ends
                // in a single error with the int.MaxValue code and the exception message.
                SendError(int.MaxValue, e.Message);
            }
        }

        /// <summary>
        /// Saves one section of an employee profile sent as JSON. The JSON becomes an XML
        /// NewDataSet, and the ProfileType field picks which element name holds the rows. Each row
        /// is checked for required fields and has its dates rewritten to yyyy.MM.dd, then the
        /// document goes to Web_EmpMod. For the Profile section an avatar image is written to disk
        /// after a successful save. The first returned table is sent back under the section's
        /// element name.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Profile_Modify(string token, string json)
        {
            try
            {
                CGlobalsERP glbERP;

                // Token хүчинтэй эсэхийг шалгана.
                if (CheckLogin(token, out glbERP))
                {
                    // DeserializeXNode wraps the JSON object under a NewDataSet root. Each
                    // top-level property becomes a child element, and an array property becomes
                    // repeated elements of the same name, which is how several rows of one section
                    // arrive. For example, {"BusinessObject":{...},"Education":[{...},{...}]}
                    // yields one BusinessObject element and two Education elements.
                    XDocument doc = JsonConvert.DeserializeXNode(json, "NewDataSet");
                    XElement bo = doc.Root.Element("BusinessObject");

                    // BusinessObject must be present because it carries ProfileType and later
                    // receives LastUserName.
                    if (bo == null)
                    {
                        SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                        return;
                    }

                    XElement pType = bo.Element("ProfileType");
                    // ProfileType must be present and non-empty because it selects both the
                    // element name and the set of field checks.
                    if (pType == null || pType.Value == "")
                    {
                        SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                        return;
                    }

                    // Four section types share the EmpDtl element; every other type uses its own
                    // value as the element name, so Education rows must arrive under Education.
                    string tableName = "";
                    switch (pType.Value)
                    {
                        case "Profile":
                        case "Registry":
                        case "Account":
                        case "EmergencyContact":
                            tableName = "EmpDtl";
                            break;
                        default:
                            tableName = pType.Value;
                            break;
                    }

                    // Elements(tableName) yields nothing when no such element exists, so a request
                    // without rows skips validation and still goes to the save query.
                    foreach (XElement t in doc.Root.Elements(tableName))
                    {
                        // Each check reads t.Element(...).Value, so a field that is missing
                        // altogether, not just empty, throws and is reported by the outer catch.
                        // The first failing field stops the whole request before anything is
                        // saved.
                        switch (pType.Value)
                        {
                            case "Profile":
                                if (t.Element("EmpLName").Value == "")
                                {
                                    SendError(int.MaxValue, "Овог оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("EmpFName").Value == "")
                                {
                                    SendError(int.MaxValue, "Нэр оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("LastName1").Value == "")
                                {
                                    SendError(int.MaxValue, "Last Name оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("FirstName1").Value == "")
                                {
                                    SendError(int.MaxValue, "First Name оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Phone").Value == "")
                                {
                                    SendError(int.MaxValue, "Утасны дугаар оруулаагүй байна.");
                                    return;
                                }

                                // TryParse uses the server's current culture, and the parsed date
                                // is written back as yyyy.MM.dd. For example, 2001-03-05 becomes
                                // 2001.03.05 whatever format the client sent.
                                DateTime bd;
                                if (!DateTime.TryParse(t.Element("BirthDate").Value, out bd))
                                {
                                    SendError(int.MaxValue, "Төрсөн огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("BirthDate").Value = bd.ToString("yyyy.MM.dd");

                                if (t.Element("Gender").Value == "")
                                {
                                    SendError(int.MaxValue, "Хүйс оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Addr1").Value == "")
                                {
                                    SendError(int.MaxValue, "Хаяг оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("EmpCode").Value == "")
                                {
                                    SendError(int.MaxValue, "Ажилтны код оруулаагүй байна.");
                                    return;
                                }

                                // HireDate is optional: it is reformatted only when it parses, and
                                // an unparsable value is left as sent.
                                DateTime hd;
                                if (DateTime.TryParse(t.Element("HireDate").Value, out hd))
                                    t.Element("HireDate").Value = hd.ToString("yyyy.MM.dd");
                                break;
                            // Registry, Account and EmergencyContact rows live in the same EmpDtl
                            // element as Profile but are checked only for their own fields.
                            case "Registry":
                                if (t.Element("RegistryNumber").Value == "")
                                {
                                    SendError(int.MaxValue, "Регистрийн дугаар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("CountryID").Value == "")
                                {
                                    SendError(int.MaxValue, "Иргэний харъяалал оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("BirthAimagID").Value == "")
                                {
                                    SendError(int.MaxValue, "Төрсөн аймаг оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("BirthSoumID").Value == "")
                                {
                                    SendError(int.MaxValue, "Төрсөн сум оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("BirthPlace").Value == "")
                                {
                                    SendError(int.MaxValue, "Төрсөн газар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("NationalityID").Value == "")
                                {
                                    SendError(int.MaxValue, "Яс үндэс оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("IsMarried").Value == "")
                                {
                                    SendError(int.MaxValue, "Гэрлэлтийн байдал оруулаагүй байна.");
                                    return;
                                }
                                break;
                            case "Account":
                                if (t.Element("BankName").Value == "")
                                {
                                    SendError(int.MaxValue, "Банкны нэр оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("CardNumber").Value == "")
                                {
                                    SendError(int.MaxValue, "Дансны дугаар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("NDSHTypeID").Value == "")
                                {
                                    SendError(int.MaxValue, "Даатгуулагчийн төрөл оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("NDDNumber").Value == "")
                                {
                                    SendError(int.MaxValue, "НД дэвтрийн дугаар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("EMDNumber").Value == "")
                                {
                                    SendError(int.MaxValue, "ЭМД дэвтрийн дугаар оруулаагүй байна.");
                                    return;
                                }
                                break;
                            case "EmergencyContact":
                                if (t.Element("EmergencyContact").Value == "")
                                {
                                    SendError(int.MaxValue, "Холбогдох хүний мэдээлэл оруулаагүй байна.");
                                    return;
                                }
                                break;
                            // Both education dates are required and go through the same
                            // parse-and-rewrite rule as BirthDate.
                            case "Education":
                                DateTime fyr;
                                if (!DateTime.TryParse(t.Element("FromYear").Value, out fyr))
                                {
                                    SendError(int.MaxValue, "Элссэн огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("FromYear").Value = fyr.ToString("yyyy.MM.dd");

                                DateTime toyr;
                                if (!DateTime.TryParse(t.Element("ToYear").Value, out toyr))
                                {
                                    SendError(int.MaxValue, "Төгссөн огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("ToYear").Value = toyr.ToString("yyyy.MM.dd");

                                if (t.Element("DegreeID").Value == "")
                                {
                                    SendError(int.MaxValue, "Боловсролын зэрэг оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("ProfessionID").Value == "")
                                {
                                    SendError(int.MaxValue, "Эзэмшсэн мэргэжил оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("CertificateNo").Value == "")
                                {
                                    SendError(int.MaxValue, "Дипломын дугаар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("SchoolName").Value == "")
                                {
                                    SendError(int.MaxValue, "Сургуулийн нэр оруулаагүй байна.");
                                    return;
                                }
                                break;
                            // Work history needs both organisation and position text, and both
                            // dates must parse before being rewritten.
                            case "ExperienceHistory":
                                if (t.Element("OrgName").Value == "")
                                {
                                    SendError(int.MaxValue, "Байгууллагын нэр оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("PositionDesc").Value == "")
                                {
                                    SendError(int.MaxValue, "Албан тушаалын нэр оруулаагүй байна.");
                                    return;
                                }

                                DateTime edf;
                                if (!DateTime.TryParse(t.Element("DateFrom").Value, out edf))
                                {
                                    SendError(int.MaxValue, "Ажилд орсон огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("DateFrom").Value = edf.ToString("yyyy.MM.dd");

                                DateTime edt;
                                if (!DateTime.TryParse(t.Element("DateTo").Value, out edt))
                                {
                                    SendError(int.MaxValue, "Ажлаас гарсан огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("DateTo").Value = edt.ToString("yyyy.MM.dd");
                                break;
                            case "FamilyMember":
                                if (t.Element("RelationID").Value == "")
                                {
                                    SendError(int.MaxValue, "Хэн болохыг оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("FirstName").Value == "")
                                {
                                    SendError(int.MaxValue, "Нэр оруулаагүй байна.");
                                    return;
                                }

                                // Family member birth dates follow the same parse-and-rewrite rule
                                // as the Profile section.
                                DateTime bd1;
                                if (!DateTime.TryParse(t.Element("BirthDate").Value, out bd1))
                                {
                                    SendError(int.MaxValue, "Төрсөн огноо оруулаагүй эсвэл буруу оруулсан байна.");
                                    return;
                                }
                                t.Element("BirthDate").Value = bd1.ToString("yyyy.MM.dd");

                                if (t.Element("Gender").Value == "")
                                {
                                    SendError(int.MaxValue, "Хүйс оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("PhoneNumber").Value == "")
                                {
                                    SendError(int.MaxValue, "Утасны дугаар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("CurrentJob").Value == "")
                                {
                                    SendError(int.MaxValue, "Ажил эрхлэлт оруулаагүй байна.");
                                    return;
                                }
                                break;
                            // The four language levels are only checked for presence; their values
                            // are not compared with the hrLanguage_Skill constants here.
                            case "LanguageSkill":
                                if (t.Element("LanguageID").Value == "")
                                {
                                    SendError(int.MaxValue, "Эзэмшсэн хэл оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Listening").Value == "")
                                {
                                    SendError(int.MaxValue, "Сонсох чадвар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Speaking").Value == "")
                                {
                                    SendError(int.MaxValue, "Сонсох чадвар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Reading").Value == "")
                                {
                                    SendError(int.MaxValue, "Унших чадвар оруулаагүй байна.");
                                    return;
                                }

                                if (t.Element("Writing").Value == "")
                                {
                                    SendError(int.MaxValue, "Бичих чадвар оруулаагүй байна.");
                                    return;
                                }
                                break;
                            case "Skill":
                                if (t.Element("SkillTypeID").Value == "")
                                {
                                    SendError(int.MaxValue, "Ур чадвар оруулаагүй байна.");
                                    return;
                                }
                                if (t.Element("LevelValue").Value == "")
                                {
                                    SendError(int.MaxValue, "Түвшин оруулаагүй байна.");
                                    return;
                                }
                                if (t.Element("Note").Value == "")
                                {
                                    SendError(int.MaxValue, "Ур чадварын тухай мэдээлэл оруулаагүй байна.");
                                    return;
                                }
                                break;
                            // Section names without a case of their own pass through with no field
                            // checks.
                            default:
                                break;
                        }
                    }

                    // The user name comes from the session found by CheckLogin, not from the JSON.
                    // It is added after validation, so it never goes through the field checks.
                    bo.Add(new XElement("LastUserName", glbERP.LoggedSysuser.UserName));

                    // Every element whose IsEmpty is true is removed before the save, so such
                    // fields are left out of the request. Remove works on a snapshot of the query,
                    // so deleting while enumerating Descendants is allowed. BusinessObject keeps
                    // its non-empty children and stays.
                    doc.Descendants().Where(e => e.IsEmpty).Remove();

                    // Web_EmpMod receives the whole document, including ProfileType. On failure
                    // its result goes straight to the client and no image is written.
                    CResult ret = ExecuteQuery(token, "Web_EmpMod", "SM", doc.ToString());
                    if (ret.retType != EReturnType.Success)
                    {
                        SendResult(ret);
                        return;
                    }

                    // The avatar is written only for the Profile section and only after the save
                    // succeeded.
                    if (pType.Value == "Profile")
                    {
                        // The empty catch absorbs any failure of the image step, such as a missing
                        // profile_image element, a value without a comma, bad Base64 or an I/O
                        // error, so the saved data is still returned.
                        try
                        {
                            // Element returns the first EmpDtl row only, so with several rows only
                            // the first row's image and EmpCode are used.
                            XElement profile = doc.Root.Element(tableName);
                            XElement avat = profile.Element("profile_image");
                            // The split happens at the first comma only, so a data URL such as
                            // data:image/jpeg;base64,AAAA leaves the payload AAAA in avts[1].
                            string[] avts = avat.Value.Split(new Char[] { ',' }, 2);
                            // The avatars folder is resolved to a full path ending in exactly one
                            // separator. The prefix check below therefore matches only paths
                            // inside it, not a sibling folder whose name starts the same way.
                            string avatarDir = Path.GetFullPath(Server.MapPath("~/avatars")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            // The file is named after EmpCode with a .jpg extension whatever image
                            // type the data URL names; GetFullPath resolves any .. segments before
                            // the check.
                            string fileName = Path.GetFullPath(Path.Combine(avatarDir, profile.Element("EmpCode").Value + ".jpg"));
                            // When EmpCode resolves outside the avatars folder, for example ../x,
                            // the write is skipped and no error is reported.
                            if (fileName.StartsWith(avatarDir, StringComparison.OrdinalIgnoreCase))
                                File.WriteAllBytes(fileName, Convert.FromBase64String(avts[1]));
                        }
                        catch { }
                    }

                    DataSet ds = ret.retData as DataSet;
                    // The save query is expected to return the stored rows; without at least one
                    // table, the call reports a reload error even though the save itself
                    // succeeded.
                    if (ds == null || ds.Tables.Count == 0)
                    {
                        SendError(int.MaxValue, "Хадгалсан мэдээллийг дуудахад алдаа гарлаа.");
                        return;
                    }
                    // The first table is renamed to the section's element name, such as EmpDtl for
                    // Registry, so the response uses the same name as the request rows.
                    ds.Tables[0].TableName = tableName;

                    SendData(ds);
                }
                else
                    SendError(101, "Дахин нэвтэрнэ үү.");
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Returns the first table from GetQueryDetail for the given QueryID, sorted ascending by
        /// VisibleIndex and renamed smQueryDetail.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_QueryDetail(string token, string QueryID)
        {
            try
            {
                DataSet retDs = new DataSet();

                CResult ret = GetQueryDetail(token, QueryID);
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                // The result is expected to be a DataSet with at least one table; anything else
                // throws, and the catch reports the error.
                DataTable dt = (ret.retData as DataSet).Tables[0];
                // Setting the sort on DefaultView leaves the source table's row order unchanged;
                // ToTable below copies the rows in the view's sorted order. The sort throws if
                // VisibleIndex is missing.
                dt.DefaultView.Sort = "VisibleIndex ASC";

                retDs.Tables.Add(dt.DefaultView.ToTable("smQueryDetail"));
                SendData(retDs);
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }

        /// <summary>
        /// Writes the bytes stored in the application cache under key directly to the response. It
        /// takes no token and has no try/catch. The key must match an entry placed in
        /// HttpRuntime.Cache elsewhere, and a missing or expired entry gives a not-found error.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_Report(string key)
        {
            // A key with no entry returns null from the cache and leads to the not-found branch.
            byte[] data = (byte[])HttpRuntime.Cache[key];
            if (data == null)
            {
                SendError(int.MaxValue, "Мэдээлэл олдсонгүй.");
                return;
            }

            // Clear discards anything already buffered so that only the report bytes are sent; no
            // content type or header is set here.
            Context.Response.Clear();
            Context.Response.BinaryWrite(data);
        }

        /// <summary>
        /// Runs the query named in the JSON. QueryID and the optional ModuleID are read from the
        /// root level, not from BusinessObject, and the module defaults to SM. The whole converted
        /// document, including those two elements, goes to ExecuteQuery with the extra WEB
        /// argument, and the result data is sent as returned.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Execute_Query(string token, string json)
        {
            try
            {
                // Top-level JSON properties become direct children of NewDataSet, so
                // {"QueryID":"Q1","BusinessObject":{...}} puts QueryID beside BusinessObject.
                XDocument doc = JsonConvert.DeserializeXNode(json, "NewDataSet");
                XElement queryIDEl = doc.Root.Element("QueryID");
                XElement moduleEl = doc.Root.Element("ModuleID");

                // A missing or empty QueryID is rejected before any query runs.
                if (queryIDEl == null || queryIDEl.Value == "")
                {
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                    return;
                }

                string module = "SM";
                // A ModuleID that is present but empty replaces the SM default with an empty
                // string.
                if (moduleEl != null) module = moduleEl.Value;

                // As in Profile_Modify, every element whose IsEmpty is true is removed before the
                // query, so those parameters are omitted from the request.
                doc.Descendants().Where(e => e.IsEmpty).Remove();
                CResult ret = ExecuteQuery(token, queryIDEl.Value, module, doc.ToString(), "WEB");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                SendData(ret.retData);
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }

        /// <summary>
        /// Converts the JSON as Execute_Query does and hands ReportID, the optional Suffix and the
        /// document to GenerateReport. This method sends nothing itself on success; here it reports
        /// only a missing ReportID and exceptions.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Generate_Report(string token, string json)
        {
            try
            {
                XDocument doc = JsonConvert.DeserializeXNode(json, "NewDataSet");
                XElement reportIDEl = doc.Root.Element("ReportID");
                XElement suffixEl = doc.Root.Element("Suffix");

                if (reportIDEl == null || reportIDEl.Value == "")
                {
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                    return;
                }

                doc.Descendants().Where(e => e.IsEmpty).Remove();
                // An absent Suffix element becomes an empty string; a present one is passed as is,
                // even when empty.
                GenerateReport(token, reportIDEl.Value, suffixEl == null ? "" : suffixEl.Value, doc.ToString());
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }

        /// <summary>
        /// Returns one constant list by type name. Unlike the other methods, it passes the CResult
        /// to SendResult whether or not it succeeded.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_Constants(string token, string constType)
        {
            try
            {
                // Only a null or empty type is rejected here; the token is passed on to
                // GetSystemConstants unchecked.
                if (string.IsNullOrEmpty(constType))
                {
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                    return;
                }

                SendResult(GetSystemConstants(token, constType));
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }

        /// <summary>
        /// Sends an HTML email using SMTP settings stored as system constants. Seven constants are
        /// read in turn, each from the ValueStr1 column of the first row, and the first failed
        /// lookup ends the call. The recipient argument is a comma-separated list. Success is
        /// reported through SendError with EReturnType.Success, and exceptions with their message
        /// and stack trace.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Send_Email(string token, string recipient, string subject, string body)
        {
            try
            {
                // Recipient, subject and body must all be non-empty; otherwise the else branch
                // returns a request error without reading any settings.
                if (!string.IsNullOrEmpty(recipient) && !string.IsNullOrEmpty(subject) && !string.IsNullOrEmpty(body))
                {
                    CResult systemConstants = GetSystemConstants(token, "PRemail_from");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    // Rows[0] needs the constant to have at least one row; an empty table throws
                    // IndexOutOfRangeException, which the catch reports.
                    string from = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString();

                    systemConstants = GetSystemConstants(token, "PRemail_password");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    string password = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString();

                    systemConstants = GetSystemConstants(token, "PRemail_SMTPHost");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    string SMTPHost = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString();

                    systemConstants = GetSystemConstants(token, "PRemail_Port");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    // Port and TimeOut stay strings here. Convert.ToInt32 converts them when the
                    // client is built, so a non-numeric value throws FormatException before Send.
                    string Port = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString();

                    systemConstants = GetSystemConstants(token, "PRemail_TimeOut");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    string TimeOut = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString();

                    systemConstants = GetSystemConstants(token, "PRemail_EnableSSL");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    // Only the exact string Y enables SSL; y, Yes or an empty value all give
                    // false. The same rule applies to PRemail_UseDefCred below.
                    bool EnableSSL = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString() == "Y";

                    systemConstants = GetSystemConstants(token, "PRemail_UseDefCred");
                    if (systemConstants.retType != EReturnType.Success)
                    {
                        SendResult(systemConstants);
                        return;
                    }
                    bool UseDefCred = (systemConstants.retData as DataTable).Rows[0]["ValueStr1"].ToString() == "Y";

                    using (var mailMessage = new MailMessage())
                    {
                        mailMessage.From = new MailAddress(from);
                        mailMessage.Subject = subject;
                        mailMessage.Body = body;
                        mailMessage.IsBodyHtml = true;

                        char[] separators = new char[] { ',' };
                        // RemoveEmptyEntries drops empty items, so a,,b gives two recipients.
                        // MailAddressCollection.Add parses each item and throws on an invalid
                        // address, which ends the call before sending.
                        string[] list = recipient.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var item in list)
                            mailMessage.To.Add(item);

                        // The using blocks dispose both the SmtpClient and the MailMessage whether
                        // or not Send throws.
                        using (var smtp = new SmtpClient(SMTPHost, Convert.ToInt32(Port)))
                        {
                            smtp.UseDefaultCredentials = UseDefCred;
                            smtp.Credentials = new System.Net.NetworkCredential(from, password);
                            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                            smtp.EnableSsl = EnableSSL;
                            // SmtpClient.Timeout is in milliseconds, so a stored value of 100000
                            // means 100 seconds.
                            smtp.Timeout = Convert.ToInt32(TimeOut);
                            smtp.Send(mailMessage);
                        }
                    }

                    // Reached only after Send returned without an exception; success goes through
                    // the SendError helper with EReturnType.Success as the code.
                    SendError(EReturnType.Success, "Success");
                }
                else
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
            }
            catch (Exception e)
            {
                // Unlike the other methods, this error reply appends the stack trace to the
                // message.
                SendError(int.MaxValue, e.Message + Environment.NewLine + e.StackTrace);
            }
        }
        /// <summary>
        /// Looks up a document record through HR_191 by DocumentFileNo and passes the FilePath of
        /// its first row to GenerateFile. This method sends nothing itself on success.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json, UseHttpGet = true)]
        public void Get_DocumentFile(string token, string documentFileNo)
        {
            try
            {
                if (string.IsNullOrEmpty(documentFileNo))
                {
                    SendError(int.MaxValue, "Хүсэлт алдаатай байна.");
                    return;
                }

                // The request names the field and the value separately, and SecurityElement.Escape
                // keeps the number from changing the XML structure.
                CResult ret = ExecuteQuery(token, "HR_191", "SM", "<NewDataSet><BusinessObject><FieldName>DocumentFileNo</FieldName><Value>" + SecurityElement.Escape(documentFileNo) + "</Value></BusinessObject></NewDataSet>");
                if (ret.retType != EReturnType.Success)
                {
                    SendResult(ret);
                    return;
                }

                DataSet ds = ret.retData as DataSet;
                // Null data, no tables and no rows all give the same not-found error; when several
                // rows match, only the first is used.
                if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                {
                    SendError(int.MaxValue, "Мэдээлэл олдсонгүй.");
                    return;
                }

                // ToString turns a DBNull FilePath into an empty string, which is passed on as is.
                GenerateFile(token, ds.Tables[0].Rows[0]["FilePath"].ToString());
            }
            catch (Exception e)
            {
                SendError(int.MaxValue, e.Message);
            }
        }
    }
}
