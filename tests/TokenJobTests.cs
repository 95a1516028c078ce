/*
 * Drives the host's token-based endpoints over HTTP and checks both what they answer and what they
 * pass on. Most tests first use Host.Write to put the XML answers for the procedures or queries an
 * endpoint reaches under DATA_DIR. They then call the endpoint with the token held by Session and
 * read retData with Data. Last, LastCall shows the XML parameters the host logged for that
 * procedure. Helpers such as WriteInitializeData and WriteContractSaveData rewrite shared files
 * that other tests overwrite, so each test writes what it needs just before its call. The data
 * folder, calls.log and the mail count are shared by all tests, and the assembly runs them one at
 * a time.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;
using static Host;

/// <summary>Sign-in and the jobs that go through the ERP application server with a token.</summary>
public class TokenJobTests
{
    /// <summary>
    /// Read from the static Session on every use, so every call in this class signs in with the
    /// same token.
    /// </summary>
    static string Token => Session.Token;
    /// <summary>
    /// Takes one property from each element of a JSON array as text. JsonElement.ToString gives the
    /// bare value for strings and the raw text for numbers, so both compare as plain strings. For
    /// example, [{"InvtID":"I1"},{"InvtID":"I2"}] gives ["I1","I2"]. It throws if an element lacks
    /// the property.
    /// </summary>
    static string[] Names(JsonElement array, string property) => array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    /// <summary>
    /// Writes the lookups that the Contract and Sheet Initialize screens read, plus one IS_149
    /// grant row for the given employee code. When a different code is passed, the signed-in
    /// employee has no grant row, and the second half of the Contract_Initialize test expects an
    /// empty status list then.
    /// </summary>
    internal static void WriteInitializeData(string grantedEmpCode)
    {
        Write("InfinityERP", "CM_002", Table("t", "CurrencyID", Row("MNT"), Row("USD")));
        Write("InfinityERP", "SM_049", Table("t", "SiteID,Name", Row("01", "Center")));
        Write("InfinityERP", "IS_020", Table("t", "ProductID,ProductName,NumberingType", Row("0106", "Vehicle", "1"), Row("0105", "Liability", "0")));
        Write("InfinityERP", "HR_001", Table("t", "EmpCode,EmpName", Row("E100", "Bat")));
        Write("InfinityERP", "IS_009", Table("t", "AgentID,AgentFName", Row("A1", "Agent")));
        // This procedure answers with two tables. The first holds the type settings, and the
        // second holds the setup row whose GZInsurance value Contract_Initialize returns as
        // isSetup.
        Write("InfinityERP", "uspis_SEL_isGZDType", Table("t", "CountryType,Period,Individual1,Family1,Individual2,Family2,Student,Limit", Row("1", "12", "1", "2", "3", "4", "5", "6")),
            Table("s", "GZInsurance", Row("0999")));
        Write("InfinityERP", "IS_173", Table("t", "SiteID,SiteName", Row("01", "Center")));
        Write("InfinityERP", "HR_103", Table("t", "RegistryNumber", Row("AA90051712")));
        // Each letter code becomes an Is column, so "H" becomes IsH and "F1" becomes IsF1, giving
        // 27 flag columns after EmpCode.
        string[] flags = "H,R,A,B,K,L,F,E,M,N,J,O,P,Q,W,T,V,D,C,G,S,X,Y,Z,F1,F2,I".Split(',');
        // The row is the employee code followed by one value per flag, in column order, because
        // Rows.Add maps values by position. Only H and C get "S" and every other flag gets "N", so
        // IsH and IsC are "S" while IsR is "N".
        var grants = Table("t", "EmpCode," + string.Join(",", flags.Select(f => "Is" + f)),
            new object[] { grantedEmpCode }.Concat(flags.Select(f => f == "H" || f == "C" ? "S" : "N")).ToArray());
        Write("InfinityERP", "IS_149", grants);
    }

    [Fact]
    public void Login_gives_a_token_menu_and_user_data_and_a_live_token_signs_in_again()
    {
        // The first sign-in uses a name and password with an empty token. The menu screens are
        // compared in order, and the company and site come from the signed-in user's record.
        var first = Data(Get("Login", ("token", ""), ("Name", Session.User), ("Password", Session.Password)));
        Assert.Equal(new[] { "HR001", "IS001" }, Names(first.GetProperty("mainmenu").GetProperty("Screen"), "ScreenID"));
        Assert.Equal("C1", first.GetProperty("mainmenu").GetProperty("Child")[0].GetProperty("ChildID").GetString());
        var user = first.GetProperty("logindata");
        Assert.Equal(Session.EmpCode, user.GetProperty("EmpCode").GetString());
        Assert.Equal("BODI", user.GetProperty("CompanyId").GetString());
        Assert.Equal("01", user.GetProperty("SiteId").GetString());
        string token = user.GetProperty("Token").GetString();
        // The menu procedure must receive the signed-in user's ID inside its XML parameters.
        Assert.Contains("<UserID>demo</UserID>", LastCall("uspsm_SEL_smMaiMenu_Web"));

        // Signing in with only the token from the first call must succeed with a blank name and
        // password, and must hand back the same token.
        var again = Data(Get("Login", ("token", token), ("Name", ""), ("Password", "")));
        Assert.Equal(token, again.GetProperty("logindata").GetProperty("Token").GetString());

        // A wrong password is not an HTTP error: the body carries retType 101 and a fixed message,
        // so Json is used here instead of Data.
        var wrong = Json(Get("Login", ("token", ""), ("Name", Session.User), ("Password", "nope")));
        Assert.Equal(101, wrong.GetProperty("retType").GetInt32());
        Assert.Equal("Нэвтрэх нэр эсвэл нууц үг буруу байна.", wrong.GetProperty("retDesc").GetString());

        // An unknown token on any endpoint also gives retType 101, but with a different message
        // from the wrong-password case.
        var unknown = Json(Get("getTsTimeFingerHistory", ("token", "no-such-token"), ("pName", "demo")));
        Assert.Equal(101, unknown.GetProperty("retType").GetInt32());
        Assert.Equal("Дахин нэвтэрнэ үү.", unknown.GetProperty("retDesc").GetString());
    }

    [Fact]
    public void GetInvtBalance_returns_five_tables()
    {
        // The five tables are answered by position as table1 to table5. Tables b, c and d are
        // empty with a single X column, and only fill positions so that the Total row lands in
        // table5.
        Write("InfinityERP", "uspws_SEL_InvtBalance_WebService", Table("a", "InvtID", Row("I1"), Row("I2")), Table("b", "X"), Table("c", "X"), Table("d", "X"), Table("e", "Total", Row("9")));
        var data = Data(Get("getInvtBalance", ("token", Token), ("pName", "demo"), ("pVendID", "V1"), ("pBDate", "2024.01.01"), ("pEDate", "2024.01.31")));
        Assert.Equal(new[] { "I1", "I2" }, Names(data.GetProperty("table1"), "InvtID"));
        Assert.Equal("9", data.GetProperty("table5")[0].GetProperty("Total").GetString());
        // LastCall drops the white space between tags, so this fragment matches however the host
        // indents its XML.
        Assert.Contains("<VendID>V1</VendID>", LastCall("uspws_SEL_InvtBalance_WebService"));
    }

    [Fact]
    public void Timesheet_month_summaries_send_the_month_range()
    {
        Write("InfinityERP", "uspts_GET_tsTimeSummaryMonth_MobileService", Table("t", "EmpCode,WorkDays", Row("E100", "20"), Row("E101", "18")));
        // With month 2 of 2023 and blank dates, the host must work out the range itself. The value
        // just before the BeginDate object must be 2023.02.28, because 2023 is not a leap year,
        // and BeginDate must be 2023.02.01. The fragment also fixes the order of these two fields.
        var month = Data(Get("getTsTimeSummaryMonth", ("token", Token), ("pName", "demo"), ("pPassword", ""), ("pMonth", "2"), ("pYear", "2023"), ("EndDate", ""), ("BeginDate", "")));
        Assert.Equal(new[] { "20", "18" }, Names(month.GetProperty("Table"), "WorkDays"));
        Assert.Contains("<Value>2023.02.28</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>2023.02.01</Value>", LastCall("uspts_GET_tsTimeSummaryMonth_MobileService"));

        Write("InfinityERP", "uspts_GET_tsTimeSummaryMonth_MobileService_RTM", Table("t", "EmpCode", Row("E100"), Row("E101")));
        // The RTM variant takes only month and year. For month 12 of 2024, the last day sent must
        // be 2024.12.31.
        var rtm = Data(Get("getTsTimeSummaryMonth_RTM", ("token", Token), ("pName", "demo"), ("pPassword", ""), ("pMonth", "12"), ("pYear", "2024")));
        Assert.Equal(2, rtm.GetProperty("Table").GetArrayLength());
        Assert.Contains("<Value>2024.12.31</Value>", LastCall("uspts_GET_tsTimeSummaryMonth_MobileService_RTM"));
    }

    [Fact]
    public void Finger_requests_file_with_notice_list_confirm_deny_and_history()
    {
        Write("InfinityERP", "usphr_Modify_hrEmpAcceptFinger_MobileService", Table("t", "Result", Row("OK")));
        // The message count is taken before the call, so Session.Mail.Last can pick out the notice
        // that this call sends.
        int mails = Session.Mail.Messages.Count;
        var filed = Data(Get("ModifyhrEmpAcceptFinger", ("token", Token), ("pName", "demo"), ("pPassword", ""), ("pDepartmentID", "D1"), ("pEmpCode", "E100"),
            ("pSheetDate", "2024.02.05"), ("pCheckIn", "09:00"), ("pCheckOut", "18:00"), ("pReason", "forgot card"), ("pReasonID", "1"), ("pOvertime", "0"),
            ("pIsfullday", "false"), ("pIswithwage", "true"), ("pIsExcused", "N"), ("pIsCheckIn", "true"), ("pIsCheckOut", "true"), ("pIsSendEmail", "true")));
        Assert.Equal("OK", filed.GetProperty("Table")[0].GetProperty("Result").GetString());
        Assert.Contains("<EmpCode>E100</EmpCode><SheetDate>2024.02.05</SheetDate>", LastCall("usphr_Modify_hrEmpAcceptFinger_MobileService"));
        string mail = Session.Mail.Last(mails);
        Assert.Contains("timesheet@insurer.example", mail);
        Assert.Contains("Timesheet Notification", mail);

        // With PRemail_EnableSSL set to Y the notice needs TLS, which the test server does not offer.
        string constants = Path.Combine(DataDir, "InfinitySystem", "smConstants.xml"), plain = File.ReadAllText(constants);
        // Singleline lets .*? cross lines, and the non-greedy match stops at the first ValueStr1
        // after the PRemail_EnableSSL key. Only an N right after that tag is turned into Y. The
        // original text is put back in finally, so later tests read the file unchanged even if an
        // assertion fails.
        File.WriteAllText(constants, System.Text.RegularExpressions.Regex.Replace(plain, "(PRemail_EnableSSL<.*?<ValueStr1>)N", "$1Y", System.Text.RegularExpressions.RegexOptions.Singleline));
        try
        {
            mails = Session.Mail.Messages.Count;
            // Data still asserts retType 0, so filing the request must succeed even when its
            // notice cannot be sent.
            Data(Get("ModifyhrEmpAcceptFinger", ("token", Token), ("pName", "demo"), ("pPassword", ""), ("pDepartmentID", "D1"), ("pEmpCode", "E100"),
                ("pSheetDate", "2024.02.06"), ("pCheckIn", "09:00"), ("pCheckOut", "18:00"), ("pReason", "forgot card"), ("pReasonID", "1"), ("pOvertime", "0"),
                ("pIsfullday", "false"), ("pIswithwage", "true"), ("pIsExcused", "N"), ("pIsCheckIn", "true"), ("pIsCheckOut", "true"), ("pIsSendEmail", "true")));
            // An unchanged count shows that no message reached the mail server.
            Assert.Equal(mails, Session.Mail.Messages.Count);
        }
        finally { File.WriteAllText(constants, plain); }

        Write("InfinityERP", "HR_AcceptFinger", Table("t", "EmpCode", Row("E100"), Row("E101")));
        var requests = Data(Get("getTsTimeFingerRequest", ("token", Token), ("pName", "demo"), ("sheetdate", "")));
        Assert.Equal(new[] { "E100", "E101" }, Names(requests.GetProperty("Table"), "EmpCode"));
        // The request list query is called with the fixed screen ID WEB.
        Assert.Contains("<ScreenID>WEB</ScreenID>", LastCall("HR_AcceptFinger"));

        // The stored request supplies the check-in and check-out flags and times. The confirm call
        // reads it before calling usphr_Modify_FingerAllow, and the deny call reads it too for
        // AcceptFingerNo AF1.
        Write("InfinityERP", "uspis_GET_hrEmpAcceptFinger", Table("t", "EmpCode,SheetDate,IsExcused,IsFullDay,IsWithWage,CheckIn,CheckOut,CheckInTime,CheckOutTime,ReasonDescr,RegUserID,RegDate,Overtime,IPAddress,MACAddress,AcceptFingerNo",
            Row("E100", "2024.02.05", "N", "N", "Y", "Y", "Y", "09:00", "18:00", "forgot card", "demo", "2024.02.05", "0", "", "", "AF1")));
        Write("InfinityERP", "usphr_Modify_FingerAllow", Table("t", "Result", Row("allowed")));
        var confirmed = Data(Get("getTsTimeFingerConfirm", ("token", Token), ("pName", "demo"), ("pEmpCode", "E100"), ("pSheetdate", "2024.02.05"), ("pLast", "2024.02.05")));
        Assert.Equal("allowed", confirmed.GetProperty("Table")[0].GetProperty("Result").GetString());
        // Each Y flag must go out as the fixed text shown, not as Y, and the stored times 09:00
        // and 18:00 must follow it.
        Assert.Contains("<CheckIn>Нөхүүлнэ</CheckIn><CheckOut>Нөхүүлнэ</CheckOut><CheckInTime>09:00</CheckInTime>", LastCall("usphr_Modify_FingerAllow"));

        Write("InfinityERP", "usphr_Modify_FingerDeny", Table("t", "Result", Row("denied")));
        var denied = Data(Get("getTsTimeFingerDeny", ("token", Token), ("pName", "demo"), ("pEmpCode", "E100"), ("pSheetdate", "2024.02.05"), ("pLast", "2024.02.05"), ("pReason", "no proof")));
        Assert.Equal("denied", denied.GetProperty("Table")[0].GetProperty("Result").GetString());
        // The deny reason arrives as BReason, and AF1 comes from the stored request, not from the
        // query string.
        Assert.Contains("<BReason>no proof</BReason><AcceptFingerNo>AF1</AcceptFingerNo>", LastCall("usphr_Modify_FingerDeny"));
        // The deny call also carries a Permission block with the signed-in user's ID.
        Assert.Contains("<Permission><UserID>demo</UserID>", LastCall("usphr_Modify_FingerDeny"));

        Write("InfinityERP", "HR_AcceptFinger_History", Table("t", "SheetDate", Row("2024.02.05"), Row("2024.02.06")));
        var history = Data(Get("getTsTimeFingerHistory", ("token", Token), ("pName", "demo")));
        Assert.Equal(2, history.GetProperty("Table").GetArrayLength());
        Assert.Contains("<UserID>demo</UserID>", LastCall("HR_AcceptFinger_History"));
    }

    [Fact]
    public void Customers_and_related_records()
    {
        Write("InfinityERP", "uspar_GET_ContractCustomer", Table("t", "CustID,Name", Row("C1", "Bold"), Row("C2", "Bolor")));
        // The partial name "Bol" is passed through unchanged as the Name filter, and both
        // customers come back.
        var customers = Data(Get("ContractSheet_GetCustomer", ("token", Token), ("CustID", ""), ("Name", "Bol")));
        Assert.Equal(new[] { "C1", "C2" }, Names(customers.GetProperty("Customer"), "CustID"));
        Assert.Contains("<FieldName>Name</FieldName><Value>Bol</Value>", LastCall("uspar_GET_ContractCustomer"));

        Write("InfinityERP", "uspis_UPDATE_arCustomerDLG", Table("t", "CustID", Row("C3")));
        var saved = Data(Post("ContractSheet_ModifyCustomer", ("token", Token), ("json", "{\"arCustomer\":{\"CustID\":\"C3\",\"Name\":\"Saran\"}}")));
        Assert.Equal("C3", saved.GetProperty("Table")[0].GetProperty("CustID").GetString());
        Assert.Contains("<RegNo>C3</RegNo><CpnyID>BODI</CpnyID><LastUserName>Demo User</LastUserName>", LastCall("uspis_UPDATE_arCustomerDLG"));

        Write("InfinityERP", "IS_160", Table("t", "CustID,RelatedID", Row("C1", "C7"), Row("C1", "C8")));
        var related = Data(Get("ContractSheet_GetRelatedCustomer", ("token", Token), ("CustID", "C1")));
        Assert.Equal(new[] { "C7", "C8" }, Names(related.GetProperty("isCustomer"), "RelatedID"));

        Write("InfinityERP", "IS_161", Table("t", "VehicleID,Mark", Row("1234UBA", "Prius"), Row("1234UBA", "Prius 2")));
        var vehicles = Data(Get("ContractSheet_GetRelatedVehicle", ("token", Token), ("VehicleID", "1234UBA")));
        Assert.Equal(2, vehicles.GetProperty("isVehicle").GetArrayLength());
        // The vehicle ID reaches the IS_161 query as a plain Value field.
        Assert.Contains("<Value>1234UBA</Value>", LastCall("IS_161"));
    }

    [Fact]
    public void Contract_initialize_offers_only_the_statuses_IS_149_grants_the_user()
    {
        // IS_149 grants the signed-in employee statuses H and C. The lists are sorted before
        // comparing, so the assertions do not depend on the order the host lists them in.
        WriteInitializeData(Session.EmpCode);
        var data = Data(Get("Contract_Initialize", ("token", Token)));
        Assert.Equal(new[] { "C", "H" }, Names(data.GetProperty("isContract_Status"), "ConstKey").Order());
        Assert.Equal(new[] { "C", "H", "V" }, Names(data.GetProperty("isContractSheet_Status"), "ConstKey").Order());
        Assert.Equal(new[] { "MNT", "USD" }, Names(data.GetProperty("Currency"), "CurrencyID"));
        Assert.Equal("0999", data.GetProperty("isSetup")[0].GetProperty("GZInsurance").GetString());
        Assert.Contains("<ScreenID>IS00013</ScreenID>", LastCall("HR_001"));

        WriteInitializeData("someone else");
        // With the grant row moved to another employee, no contract status is offered at all.
        Assert.Equal(0, Data(Get("Contract_Initialize", ("token", Token))).GetProperty("isContract_Status").GetArrayLength());
    }

    /// <summary>
    /// Writes two product properties. Only property 01 takes the given required flag, and property
    /// 02 is always N.
    /// </summary>
    internal static void WriteProductProperties(string required)
    {
        Write("InfinityERP", "IS_021", Table("t", "PropertyID,ColumnCaption,isRequired", Row("01", "Color", required), Row("02", "Engine", "N")));
    }

    [Fact]
    public void Contract_product_properties_read_and_new()
    {
        WriteProductProperties("Y");
        var props = Data(Get("Contract_GetProductProperty", ("token", Token), ("ProductID", "0106")));
        Assert.Equal(new[] { "Color", "Engine" }, Names(props.GetProperty("ProductProperty"), "ColumnCaption"));
        Assert.Contains("<ProductID>0106</ProductID><ShowType>C</ShowType>", LastCall("IS_021"));

        // IS_019 answers six tables: the contract first, four filler tables, then the co-managers
        // sixth, which come back as isContractCoManager. Items come from IS_024, and
        // ProductProperty comes from the IS_021 file written just above.
        Write("InfinityERP", "IS_019", Table("c", "ContractNo,isContract,ProductID", Row("K1", "Y", "0106")), Table("1", "X"), Table("2", "X"), Table("3", "X"), Table("4", "X"),
            Table("m", "CoManagerID,Percentage", Row("M1", "60"), Row("M2", "40")));
        Write("InfinityERP", "IS_024", Table("i", "ContractItemNo,ProductID", Row("1", "0106"), Row("2", "0106")));
        var contract = Data(Get("Contract_GetContract", ("token", Token), ("ContractNo", "K1")));
        Assert.Equal("K1", contract.GetProperty("isContract")[0].GetProperty("ContractNo").GetString());
        Assert.Equal(new[] { "60", "40" }, Names(contract.GetProperty("isContractCoManager"), "Percentage"));
        Assert.Equal(2, contract.GetProperty("isContractItem").GetArrayLength());
        Assert.Equal(2, contract.GetProperty("ProductProperty").GetArrayLength());
        // The item query is keyed by both the contract number and the product ID taken from the
        // contract row.
        Assert.Contains("<ContractNo>K1</ContractNo><ProductID>0106</ProductID>", LastCall("IS_024"));

        // Empty tables with their columns stand for a contract that is not found yet.
        Write("InfinityERP", "IS_019", Table("c", "ContractNo,isContract,ProductID"), Table("1", "X"), Table("2", "X"), Table("3", "X"), Table("4", "X"), Table("m", "CoManagerID,Percentage"));
        Write("InfinityERP", "IS_024", Table("i", "ContractItemNo,ProductID"));
        // With a blank ContractNo, the host queries with the fixed value ^_^. Even though both
        // tables are empty, it must still return exactly one row in isContract and one in
        // isContractItem.
        var fresh = Data(Get("Contract_GetContract", ("token", Token), ("ContractNo", "")));
        Assert.Equal(1, fresh.GetProperty("isContract").GetArrayLength());
        Assert.Equal(1, fresh.GetProperty("isContractItem").GetArrayLength());
        Assert.Contains("<ContractNo>^_^</ContractNo>", LastCall("IS_019"));
    }

    /// <summary>
    /// Builds a new-contract JSON. Each comma-separated percentage becomes a co-manager with
    /// RowStatus I, so "60,40" gives two entries. The premium goes into PremiumAmt and the color
    /// into n01. The master deliberately carries IP and MAC values of "x".
    /// </summary>
    internal static string ContractJson(string percentages, string premium, string color)
    {
        string managers = string.Join(",", percentages.Split(',').Select(p => "{\"RowStatus\":\"I\",\"Percentage\":\"" + p + "\"}"));
        return "{\"isContract\":{\"ContractNo\":\"\",\"CustID\":\"C1\",\"AgentID\":\"A1\",\"RowStatus\":\"I\",\"PerPost\":\"\",\"LastUserName\":\"\",\"IPAddress\":\"x\",\"MACAddress\":\"x\"}," +
            "\"isContractItem\":[{\"ContractNo\":null,\"RowStatus\":\"I\",\"ProductID\":\"0106\",\"BeginDate\":\"2024.01.01\",\"EndDate\":\"2024.12.31\",\"SheetDate\":\"2024.01.01\",\"SheetNo\":\"S1\"," +
            "\"PremiumAmt\":\"" + premium + "\",\"ActualAmt\":\"1000000\",\"n01\":\"" + color + "\"}],\"isContractCoManager\":[" + managers + "]}";
    }

    /// <summary>
    /// Writes every answer that a contract save reaches. GL_026 supplies posting period 202401,
    /// numbering type 0 comes from the product lookup, properties are written with required Y,
    /// IS_023 hands back the new number K900, and IS_022 takes the item.
    /// </summary>
    internal static void WriteContractSaveData()
    {
        Write("InfinityERP", "uspar_GET_ContractCustomer", Table("t", "CustID,Name", Row("C1", "Bold")));
        Write("InfinityERP", "IS_009", Table("t", "AgentID,AgentFName", Row("A1", "Agent")));
        Write("InfinityERP", "GL_026", Table("t", "PerPost", Row("202401")));
        Write("InfinityERP", "uspis_BRWS_isProductNumberingType1", Table("t", "NumberingType", Row("0")));
        WriteProductProperties("Y");
        Write("InfinityERP", "IS_023", Table("t", "ContractNo", Row("K900")));
        Write("InfinityERP", "IS_022", Table("t", "Result", Row("ok")));
    }

    [Fact]
    public void Contract_save_stamps_the_new_number_on_its_items()
    {
        WriteContractSaveData();
        var saved = Data(Post("Contract_ModifyContract", ("token", Token), ("json", ContractJson("60,40", "50000", "red"))));
        // The answer is the saved master rows, so retData is indexed directly.
        Assert.Equal("K900", saved[0].GetProperty("ContractNo").GetString());
        string master = LastCall("IS_023");
        // PerPost comes from GL_026 although the JSON left it blank, and LastUserName comes from
        // the session.
        Assert.Contains("<PerPost>202401</PerPost><LastUserName>Demo User</LastUserName>", master);
        // The "x" IP and MAC from the JSON must not reach the master call, which gets empty
        // values.
        Assert.Contains("<IPAddress></IPAddress><MACAddress></MACAddress>", master);
        // The item, sent with a null ContractNo, must be saved under the number that IS_023
        // returned.
        Assert.Contains("<ContractNo>K900</ContractNo>", LastCall("IS_022"));
    }

    /// <summary>
    /// Unlike ContractJson, isContractItem here is a single object rather than an array, and
    /// RowStatus is blank in both parts.
    /// </summary>
    internal static string SheetJson(string agent, string begin, string end)
    {
        return "{\"isContract\":{\"ContractNo\":\"\",\"AgentID\":\"" + agent + "\",\"ContractDate\":\"2024.01.15\",\"CustID\":\"C1\",\"BeginDate\":\"" + begin + "\",\"EndDate\":\"" + end + "\"," +
            "\"Status\":\"H\",\"Type\":\"1\",\"Duration\":\"\",\"RowStatus\":\"\",\"PerPost\":\"\",\"LastUserName\":\"\",\"IPAddress\":\"\",\"MACAddress\":\"\"}," +
            "\"isContractItem\":{\"ContractItemNo\":\"\",\"ProductID\":\"0106\",\"SheetNo\":\"S1\",\"ActualAmt\":\"1000000\",\"BasePremiumAmt\":\"40000\",\"PremiumAmt\":\"50000\"," +
            "\"CountryType\":\"\",\"InsType\":\"\",\"PackageType\":\"\",\"Limit\":\"\",\"Rate\":\"\",\"RowStatus\":\"\",\"LastUserName\":\"\",\"IPAddress\":\"\",\"MACAddress\":\"\"}}";
    }

    /// <summary>
    /// Reuses the contract save answers, then adds an empty type table with its setup row, and
    /// makes IS_025 return sheet contract K901.
    /// </summary>
    internal static void WriteSheetSaveData()
    {
        WriteContractSaveData();
        Write("InfinityERP", "uspis_SEL_isGZDType", Table("t", "CountryType"), Table("s", "GZInsurance", Row("0999")));
        Write("InfinityERP", "IS_025", Table("t", "ContractNo,SheetNo", Row("K901", "S1")));
    }

    [Fact]
    public void Sheet_screen_lookups_properties_read_save_delete_and_print()
    {
        WriteInitializeData(Session.EmpCode);
        Assert.Equal(2, Data(Get("Sheet_Initialize", ("token", Token))).GetProperty("isContract_Status").GetArrayLength());
        Assert.Contains("<ScreenID>IS00015</ScreenID>", LastCall("HR_001"));

        WriteProductProperties("N");
        Assert.Equal(2, Data(Get("Sheet_GetProductProperty", ("token", Token), ("ProductID", "0106"))).GetProperty("ProductProperty").GetArrayLength());
        Assert.Contains("<ShowType>S</ShowType>", LastCall("IS_021"));

        Write("InfinityERP", "IS_026", Table("c", "ContractNo,isContract", Row("K5", "N")), Table("i", "ContractItemNo,ProductID", Row("1", "0106")));
        var sheet = Data(Get("Sheet_GetContract", ("token", Token), ("ContractNo", "K5")));
        Assert.Equal("K5", sheet.GetProperty("isContract")[0].GetProperty("ContractNo").GetString());
        Assert.Equal(2, sheet.GetProperty("ProductProperty").GetArrayLength());

        WriteSheetSaveData();
        var saved = Data(Post("Sheet_ModifyContract", ("token", Token), ("json", SheetJson("A1", "2024.01.15", "2025.01.14"))));
        Assert.Equal("K901", saved[0].GetProperty("ContractNo").GetString());
        // A blank RowStatus must be sent to IS_025 as I, and PerPost must come from GL_026.
        Assert.Contains("<RowStatus>I</RowStatus><PerPost>202401</PerPost>", LastCall("IS_025"));

        Write("InfinityERP", "IS_045", Table("t", "Result", Row("deleted")));
        var deleted = Data(Post("Sheet_DeleteContract", ("token", Token), ("json", "{\"isContract\":{\"ContractNo\":\"K901\"}}")));
        Assert.Equal("deleted", deleted.GetProperty("Table")[0].GetProperty("Result").GetString());
        Assert.Contains("<ContractNo>K901</ContractNo>", LastCall("IS_045"));

        // SS_RPT_GetReport names the procedure (ObjName) that feeds the report. That procedure's
        // table is named Sheet to match ReportName, and smReport supplies the layout title.
        Write("InfinityERP", "SS_RPT_GetReport", Table("t", "ReportName,ObjName,ModuleName", Row("Sheet", "uspis_RPT_Sheet", "IS")));
        Write("InfinityERP", "uspis_RPT_Sheet", Table("Sheet", "ContractNo,CustName", Row("K1", "Bold Ltd")));
        Write("InfinityERP", "smReport", Table("t", "ReportID,Layout", Row("IS00132", "Vehicle liability certificate")));
        // Product 0106 with an empty InsType must pick report IS00132. The answer is only a key,
        // and the PDF is fetched afterwards through Get_Report.
        string key = Data(Get("Sheet_GenerateReport", ("token", Token), ("json", "{\"ProductID\":\"0106\",\"InsType\":\"\",\"ContractNo\":\"K1\",\"SheetNo\":\"S1\"}"))).GetString();
        Assert.Contains("<ReportID>IS00132</ReportID>", LastCall("SS_RPT_GetReport"));
        Assert.Contains("<FieldName>ContractNo</FieldName><Value>K1</Value>", LastCall("uspis_RPT_Sheet"));
        string pdf = Encoding.ASCII.GetString(Report(key));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("(Vehicle liability certificate) Tj", pdf);
        // Each data row is printed as its column values joined by " | ", so ContractNo K1 and
        // CustName "Bold Ltd" become one text line.
        Assert.Contains("(K1 | Bold Ltd) Tj", pdf);
    }

    [Fact]
    public void Sheet_list_search_form_and_search()
    {
        // VisibleIndex is an int column, so the sort is numeric. The indexes 2, 5 and 10 give
        // ContractNo, CustName, SheetNo, whereas as strings "10" would sort before "2".
        Write("InfinityERP", "SS_GET_QueryDetail", Table("t", "FieldName,VisibleIndex:int", Row("SheetNo", 10), Row("ContractNo", 2), Row("CustName", 5)));
        // Replaces the two-product IS_020 file with one product for this form.
        Write("InfinityERP", "IS_020", Table("t", "ProductID,ProductName,NumberingType", Row("0106", "Vehicle", "1")));
        var form = Data(Get("SheetList_Initialize", ("token", Token)));
        Assert.Equal(new[] { "ContractNo", "CustName", "SheetNo" }, Names(form.GetProperty("smQueryDetail"), "FieldName"));
        Assert.Equal(new[] { "C", "H", "V" }, Names(form.GetProperty("isContractSheet_Status"), "ConstKey").Order());
        Assert.Contains("<QueryID>IS_043</QueryID>", LastCall("SS_GET_QueryDetail"));

        Write("InfinityERP", "IS_043", Table("t", "SheetNo", Row("S1"), Row("S2")));
        // The search answer is the row array itself, not an object of named tables. The EndDate
        // filter value must reach the IS_043 query unchanged.
        var found = Data(Get("SheetList_Search", ("token", Token), ("json", "{\"BusinessObject\":[{\"FieldName\":\"BeginDate\",\"Value\":\"2024.01.31\"},{\"FieldName\":\"EndDate\",\"Value\":\"2024.04.01\"},{\"FieldName\":\"Status\",\"Value\":\"\"}]}")));
        Assert.Equal(new[] { "S1", "S2" }, Names(found, "SheetNo"));
        string call = LastCall("IS_043");
        Assert.Contains("<Value>2024.04.01</Value>", call);
        Assert.Contains("<ScreenID>IS00027</ScreenID>", call);
    }

    /// <summary>
    /// Writes one screen row under HR for each form name, plus permissions. The signed-in user has
    /// rows for frmEmployees and frmProfile, and frmSalary is granted only to another user.
    /// </summary>
    internal static void WriteScreens(params string[] forms)
    {
        Write("InfinityERP", "uspsm_SEL_smScreenByFormNames", Table("t", "NameSpace,FormName", forms.Select(f => Row("HR", f)).ToArray()));
        Write("InfinityERP", "smUserPermission", Table("t", "UserID,FormName,ReadPermission,InsertPermission,ModifyPermission,DeletePermission,ExecutePermission",
            Row("demo", "frmEmployees", "Y", "Y", "N", "N", "Y"), Row("demo", "frmProfile", "Y", "N", "N", "N", "N"), Row("other", "frmSalary", "Y", "Y", "Y", "Y", "Y")));
    }

    /// <summary>
    /// Like Host.Get, but it adds a "screen" request header when one is given. It reads the body
    /// without checking the status code. Unlike Get, a null argument value throws in
    /// Uri.EscapeDataString.
    /// </summary>
    internal static string WithScreen(string method, string screen, params (string, string)[] args)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Url + "get_inPICount.asmx/" + method + "?" + string.Join("&", args.Select(a => a.Item1 + "=" + System.Uri.EscapeDataString(a.Item2))));
        if (screen != null) request.Headers.Add("screen", screen);
        return Host.Send(request).Content.ReadAsStringAsync().Result;
    }

    [Fact]
    public void Employees_initialize_answers_the_screen_permissions_and_lookups()
    {
        WriteScreens("frmEmployees");
        Write("InfinityERP", "HR_027", Table("t", "DepartmentID,Descr", Row("D1", "Sales"), Row("D2", "IT")));
        Write("InfinityERP", "HR_002", Table("t", "PosTypeID,Descr", Row("P1", "Manager")));
        // The screen header makes the answer carry a property named after the form, holding its
        // permission row.
        var data = Data(WithScreen("Employees_Initialize", "frmEmployees", ("token", Token)));
        var permission = data.GetProperty("frmEmployees")[0];
        // The stored Y and N texts must come back as JSON booleans: Read is Y and Modify is N for
        // this user.
        Assert.True(permission.GetProperty("ReadPermission").GetBoolean());
        Assert.False(permission.GetProperty("ModifyPermission").GetBoolean());
        Assert.Equal(new[] { "D1", "D2" }, Names(data.GetProperty("Department"), "DepartmentID"));
        Assert.Equal("A", data.GetProperty("hrEmp_Status")[0].GetProperty("ConstKey").GetString());
        Assert.Contains("<FormNames>frmEmployees</FormNames>", LastCall("uspsm_SEL_smScreenByFormNames"));
    }

    internal static void WriteProfileLookups()
    {
        foreach (var (query, columns) in new[] { ("HR_027", "DepartmentID,Descr"), ("SM_001", "CpnyID,CpnyName"), ("HR_002", "PosTypeID,Descr"), ("HR_170", "NDSHTypeID,Descr"),
            ("HR_093", "DegreeID,Descr"), ("HR_010", "RelationID,Descr"), ("HR_076", "CountryID,CountryName"), ("HR_072", "AimagID,Descr"), ("HR_073", "SoumID,Descr"),
            ("HR_074", "NationalityID,Descr"), ("HR_029", "SkillTypeID,Descr"), ("HR_007", "ProfessionID,Descr"), ("HR_008", "LanguageID,Descr") })
            Write("InfinityERP", query, Table("t", columns, Row("1", query)));
    }

    /// <summary>
    /// Builds a profile JSON for employee E100. profile_image is a base64 JPEG data URL, and the
    /// save test expects its decoded bytes to be written to the avatar file.
    /// </summary>
    internal static string ProfileJson(string firstName, string birthDate) =>
        "{\"BusinessObject\":{\"ProfileType\":\"Profile\"},\"EmpDtl\":{\"EmpCode\":\"E100\",\"EmpLName\":\"Dorj\",\"EmpFName\":\"" + firstName + "\",\"LastName1\":\"Dorj\",\"FirstName1\":\"Bat\"," +
        "\"Phone\":\"99112233\",\"BirthDate\":\"" + birthDate + "\",\"Gender\":\"M\",\"Addr1\":\"UB\",\"HireDate\":\"2020-03-01\",\"profile_image\":\"data:image/jpeg;base64,/9j/AAEC\"}}";

    [Fact]
    public void Employee_profile_read_and_save_with_avatar()
    {
        WriteProfileLookups();
        // The six tables map by position onto the profile parts, so the second table, with two
        // rows, becomes FamilyMember.
        Write("InfinityERP", "Web_EmpProfile", Table("a", "EmpCode,EmpFName", Row("E100", "Bat")), Table("b", "FirstName", Row("Saran"), Row("Tuya")),
            Table("c", "SchoolName"), Table("d", "OrgName"), Table("e", "LanguageID"), Table("f", "SkillTypeID"));
        var profile = Data(Get("Profile_Get", ("token", Token), ("EmpCode", "E100")));
        Assert.Equal("Bat", profile.GetProperty("EmpDtl")[0].GetProperty("EmpFName").GetString());
        Assert.Equal(2, profile.GetProperty("FamilyMember").GetArrayLength());
        Assert.Equal("HR_008", profile.GetProperty("Language")[0].GetProperty("Descr").GetString());
        // The gender list is compared in its given order, M then F, without sorting.
        Assert.Equal(new[] { "M", "F" }, Names(profile.GetProperty("hrEmp_Gender"), "ConstKey"));
        Assert.Contains("<EmpCode>E100</EmpCode>", LastCall("Web_EmpProfile"));

        // The avatar is written under SITE_DIR as avatars/<EmpCode>.jpg. It is deleted in finally
        // so a leftover file cannot satisfy a later run.
        string avatar = Path.Combine(SiteDir, "avatars", "E100.jpg");
        Write("InfinityERP", "Web_EmpMod", Table("t", "EmpCode,EmpFName", Row("E100", "Bat")));
        try
        {
            var saved = Data(Post("Profile_Modify", ("token", Token), ("json", ProfileJson("Bat", "1990-05-17"))));
            Assert.Equal("E100", saved.GetProperty("EmpDtl")[0].GetProperty("EmpCode").GetString());
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0x00, 0x01, 0x02 }, File.ReadAllBytes(avatar));
            Assert.Contains("<LastUserName>Demo User</LastUserName>", LastCall("Web_EmpMod"));
        }
        finally
        {
            File.Delete(avatar);
        }
    }

    [Fact]
    public void Generic_data_access_query_columns_run_a_query_and_constants()
    {
        // VisibleIndex values 2 for B and 1 for A, so the sorted answer must list A before B.
        Write("InfinityERP", "SS_GET_QueryDetail", Table("t", "FieldName,VisibleIndex:int", Row("B", 2), Row("A", 1)));
        var columns = Data(Get("Get_QueryDetail", ("token", Token), ("QueryID", "HR_027")));
        Assert.Equal(new[] { "A", "B" }, Names(columns.GetProperty("smQueryDetail"), "FieldName"));
        Assert.Contains("<QueryID>HR_027</QueryID>", LastCall("SS_GET_QueryDetail"));

        Write("InfinityERP", "HR_050", Table("t", "EmpCode", Row("E1"), Row("E2")));
        // Each BusinessObject property becomes an XML element of the same name for the query named
        // by QueryID.
        var rows = Data(Get("Execute_Query", ("token", Token), ("json", "{\"QueryID\":\"HR_050\",\"ModuleID\":\"HR\",\"BusinessObject\":{\"DepartmentID\":\"D1\"}}")));
        Assert.Equal(new[] { "E1", "E2" }, Names(rows.GetProperty("Table"), "EmpCode"));
        Assert.Contains("<DepartmentID>D1</DepartmentID>", LastCall("HR_050"));

        // Nothing is written here, so the answer comes from constants the data folder already
        // holds, and the order Male then Female is checked.
        var genders = Data(Get("Get_Constants", ("token", Token), ("constType", "hrEmp_Gender")));
        Assert.Equal(new[] { "Male", "Female" }, Names(genders, "ValueStr1"));
    }

    [Fact]
    public void Report_is_built_as_pdf_then_downloaded_by_its_key()
    {
        Write("InfinityERP", "SS_RPT_GetReport", Table("t", "ReportName,ObjName,ModuleName", Row("Staff", "HR_RPT_Staff", "HR")));
        Write("InfinityERP", "HR_RPT_Staff", Table("Staff", "EmpCode,Name", Row("E100", "Bat"), Row("E101", "Saran")));
        Write("InfinityERP", "smReport", Table("t", "ReportID,Layout", Row("HR00001", "Staff list")));
        // The JSON's ReportID selects the report, and its other fields, such as DepartmentID, are
        // passed to the report procedure.
        string key = Data(Get("Generate_Report", ("token", Token), ("json", "{\"ReportID\":\"HR00001\",\"Suffix\":\"_2024\",\"DepartmentID\":\"D1\"}"))).GetString();
        Assert.Contains("<DepartmentID>D1</DepartmentID>", LastCall("HR_RPT_Staff"));

        string pdf = Encoding.ASCII.GetString(Report(key));
        // Here the full PDF 1.4 header is checked, not just the %PDF prefix.
        Assert.StartsWith("%PDF-1.4", pdf);
        Assert.Contains("(E100 | Bat) Tj", pdf);
        Assert.Contains("(E101 | Saran) Tj", pdf);
    }

    [Fact]
    public void Documents_are_fetched_then_downloaded_by_their_key()
    {
        // The document lives in DATA_DIR, and the procedure answers with its full path. The host
        // reads that file and serves its bytes under the returned key.
        string file = Path.Combine(DataDir, "contract-E100.txt");
        File.WriteAllText(file, "employment contract");
        Write("InfinityERP", "Web_employeeDoc", Table("t", "FilePath", Row(file)));
        string key = Data(Get("Get_EmpDocument", ("token", Token), ("empDocID", "7"), ("empCode", "E100"))).GetString();
        // The document ID must be sent before EmpCode, each as its own Value.
        Assert.Contains("<Value>7</Value><FieldName>EmpCode</FieldName><Value>E100</Value>", LastCall("Web_employeeDoc"));
        Assert.Equal("employment contract", Encoding.UTF8.GetString(Report(key)));

        // Get_DocumentFile follows the same path through HR_191, with the same file, so the same
        // content is expected.
        Write("InfinityERP", "HR_191", Table("t", "FilePath", Row(file)));
        key = Data(Get("Get_DocumentFile", ("token", Token), ("documentFileNo", "DF1"))).GetString();
        Assert.Equal("employment contract", Encoding.UTF8.GetString(Report(key)));
    }

    [Fact]
    public void Password_change_sends_the_hash_of_the_new_password()
    {
        Write("InfinityERP", "uspis_Update_LoginPass", Table("t", "Result", Row("1")));
        var changed = Data(Get("Get_PasswordChange", ("token", Token), ("loginPassNew", "n3w"), ("empCode", "E100")));
        Assert.Equal("1", changed.GetProperty("Table")[0].GetProperty("Result").GetString());
        // The host must send the lower-case hex SHA-256 of the UTF-8 new password, as Host.Hash
        // computes it, and never the plain text.
        Assert.Contains("<loginPassNew>" + Hash("n3w") + "</loginPassNew><EmpCode>E100</EmpCode>", LastCall("uspis_Update_LoginPass"));
    }

    [Fact]
    public void Send_Email_reaches_the_configured_smtp_server()
    {
        int mails = Session.Mail.Messages.Count;
        // Two recipients are given as one comma-separated value, and the body is HTML.
        var answer = Json(Get("Send_Email", ("token", Token), ("recipient", "a@example.test,b@example.test"), ("subject", "Payslip"), ("body", "<p>Leave of <b>3 days</b> approved.</p>")));
        Assert.Equal(0, answer.GetProperty("retType").GetInt32());
        Assert.Equal("Success", answer.GetProperty("retDesc").GetString());
        string mail = Session.Mail.Last(mails);
        Assert.Contains("Subject: Payslip", mail);
        Assert.Contains("b@example.test", mail);
        // The HTML body must arrive verbatim, with a text/html content type, and the second
        // recipient must appear in the message.
        Assert.Contains("text/html", mail);
        Assert.Contains("<p>Leave of <b>3 days</b> approved.</p>", mail);
    }
}
