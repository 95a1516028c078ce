/*
 * Checks the methods that run database procedures directly. Each test writes the tables a
 * procedure will return, calls the method with either a token or pName and pPassword, and asserts
 * the JSON built from those tables and the XML parameter that LastCall recorded. Token methods
 * answer an unknown token with the re-login message. Credential methods answer a wrong password
 * with LoginFailed in the first row and leave the update procedure uncalled, which Calls counts
 * prove. Several tests also write empty tables to show that missing rows give empty arrays.
 */
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;
using static Host;

/// <summary>The jobs that read and write the database directly, through the SQL Server stand-in.</summary>
public class SqlJobTests
{
    /// <summary>
    /// Uses ToString on each property, so strings and numbers both come back as plain text. For
    /// example, [{"Amt":"10"}] gives "10".
    /// </summary>
    static string[] Names(JsonElement array, string property) => array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();
    const string User = Session.User, Password = Session.Password;
    static string Token => Session.Token;

    // The SQL methods check pName and pPassword against the users that Session writes.
    static SqlJobTests() => _ = Session.Token;

    [Fact]
    public void GetMainMenu_returns_the_menu_rows_as_a_json_string()
    {
        Write("InfinityERP", "uspin_SEL_MainMenu", Table("Menu", "MenuID,Name", Row("1", "Stock"), Row("2", "Sales")));
        // getMainMenu answers with XML whose text content is the JSON; Value strips the wrapper.
        // Rows keep their seeded order.
        string json = XElement.Parse(Get("getMainMenu")).Value;
        Assert.Equal(new[] { "Stock", "Sales" }, Names(Json(json), "Name"));
    }

    [Fact]
    public void GetDashboard_returns_four_tables_for_the_vendor_and_dates()
    {
        Write("InfinityERP", "uspws_SEL_Dashboard_WebService",
            Table("a", "Amt", Row("10"), Row("20")), Table("b", "Qty", Row("3")), Table("c", "X", Row("x")), Table("d", "Y", Row("y")));
        var json = Json(Get("getDashboard", ("token", Token), ("pName", "u1"), ("pVendID", "V9"), ("pBDate", "2024.01.01"), ("pEDate", "2024.01.31")));
        Assert.Equal(new[] { "10", "20" }, Names(json.GetProperty("table1"), "Amt"));
        Assert.Equal("y", json.GetProperty("table4")[0].GetProperty("Y").GetString());
        // pName, pVendID, pBDate and pEDate appear as UserID, VendID, BeginDate and EndDate in the
        // XML passed as @pXml.
        Assert.Contains("@pXml=<NewDataSet><BusinessObject><UserID>u1</UserID><VendID>V9</VendID><BeginDate>2024.01.01</BeginDate><EndDate>2024.01.31</EndDate>", LastCall("uspws_SEL_Dashboard_WebService"));
        // An unknown token gets the re-login message instead of data.
        Assert.Equal("Дахин нэвтэрнэ үү.", Error(Get("getDashboard", ("token", "no-such-token"), ("pName", "u1"), ("pVendID", "V9"), ("pBDate", "2024.01.01"), ("pEDate", "2024.01.31"))));
    }

    [Fact]
    public void GetWsPurchaseReturn_returns_the_return_lines()
    {
        Write("InfinityERP", "uspws_SEL_wsPurchaseReturn_WebService", Table("r", "InvtID,Qty", Row("I1", "2"), Row("I2", "5")));
        var json = Json(Get("getWsPurchaseReturn", ("token", Token), ("pName", "u1"), ("pPReturnNo", "PR-7")));
        Assert.Equal(new[] { "I1", "I2" }, Names(json.GetProperty("table1"), "InvtID"));
        Assert.Contains("<PReturnNo>PR-7</PReturnNo>", LastCall("uspws_SEL_wsPurchaseReturn_WebService"));
        Assert.Equal("Дахин нэвтэрнэ үү.", Error(Get("getWsPurchaseReturn", ("token", "no-such-token"), ("pName", "u1"), ("pPReturnNo", "PR-7"))));
    }

    [Fact]
    public void Tariff_payments_and_their_items()
    {
        Write("TERMINALERP", "uspws_SEL_cmTarifPayment_WebService",
            Table("a", "PayNo", Row("T1"), Row("T2")), Table("b", "S", Row("s")), Table("c", "S"), Table("d", "S"));
        var payments = Json(Get("getTarifPayment", ("token", Token), ("pName", "u1"), ("pVendID", "V1"), ("pBDate", "2024.03.01"), ("pEDate", "2024.03.31")));
        Assert.Equal(new[] { "T1", "T2" }, Names(payments.GetProperty("table1"), "PayNo"));
        Assert.Equal(0, payments.GetProperty("table3").GetArrayLength());
        // The recorded call starts with the database name and a tab, so this method queries
        // TERMINALERP, not InfinityERP.
        Assert.StartsWith("TERMINALERP\t", LastCall("uspws_SEL_cmTarifPayment_WebService"));
        Assert.Equal("Дахин нэвтэрнэ үү.", Error(Get("getTarifPayment", ("token", "no-such-token"), ("pName", "u1"), ("pVendID", "V1"), ("pBDate", "2024.03.01"), ("pEDate", "2024.03.31"))));

        // The item list comes from InfinityERP even though the payments came from TERMINALERP.
        Write("InfinityERP", "uspws_SEL_cmTarifPaymentItem_WebService", Table("i", "ItemNo", Row("1"), Row("2")));
        var items = Json(Get("getCmTarifPaymentItem", ("token", Token), ("pName", "u1"), ("pTarifPaymentNo", "T1")));
        Assert.Equal(new[] { "1", "2" }, Names(items.GetProperty("table1"), "ItemNo"));
        Assert.Contains("<TarifPaymentNo>T1</TarifPaymentNo>", LastCall("uspws_SEL_cmTarifPaymentItem_WebService"));
    }

    [Fact]
    public void GetInvtBalanceByInvt_returns_both_tables()
    {
        Write("InfinityERP", "uspws_SEL_InvtBalance_WebServiceByInvt", Table("a", "SiteID,Qty", Row("01", "4"), Row("02", "6")), Table("b", "Total", Row("10")));
        // Both result tables come back, as table1 and table2, with the inventory ID carried as
        // InvtID.
        var json = Json(Get("getInvtBalanceByInvt", ("token", Token), ("pName", "u1"), ("pInvtID", "INV1"), ("pVendID", "V1"), ("pBDate", "2024.01.01"), ("pEDate", "2024.02.01")));
        Assert.Equal(new[] { "01", "02" }, Names(json.GetProperty("table1"), "SiteID"));
        Assert.Equal("10", json.GetProperty("table2")[0].GetProperty("Total").GetString());
        Assert.Contains("<InvtID>INV1</InvtID>", LastCall("uspws_SEL_InvtBalance_WebServiceByInvt"));
        Assert.Equal("Дахин нэвтэрнэ үү.", Error(Get("getInvtBalanceByInvt", ("token", "no-such-token"), ("pName", "u1"), ("pInvtID", "INV1"), ("pVendID", "V1"), ("pBDate", "2024.01.01"), ("pEDate", "2024.02.01"))));
    }

    [Fact]
    public void Stock_count_header_items_barcode_and_counted_quantity()
    {
        Write("InfinityERP", "uspin_SEL_inPICount_List_Header", Table("h", "PICountNo,SiteID", Row("C1", "01")));
        var header = Json(Get("getPICountHeader", ("pName", User), ("pPassword", Password), ("pCountNo", "C1")));
        // The header comes back as a single object, not an array, so SiteID is read straight off
        // the root.
        Assert.Equal("01", header.GetProperty("SiteID").GetString());
        Assert.Contains("<Value>C1</Value>", LastCall("uspin_SEL_inPICount_List_Header"));

        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo", Row("C1")),
            Table("i", "InvtID,UnitQty", Row("A", "3"), Row("B", "")));
        var items = Json(Get("getPICount", ("pName", User), ("pPassword", Password), ("pCountNo", "C1"))).GetProperty("CountEntity");
        // Item B's empty UnitQty comes back as "0".
        Assert.Equal(new[] { "3", "0" }, Names(items, "UnitQty"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service", Table("inv", "InvtID", Row("A")), Table("i", "InvtID,UnitQty", Row("A", "")));
        var byBarcode = Json(Get("getPICountItemBarCode", ("pName", User), ("pPassword", Password), ("pCountNo", "C1"), ("pBarcode", "865001")));
        Assert.Equal("0", byBarcode.GetProperty("CountEntity")[0].GetProperty("UnitQty").GetString());
        // The barcode goes in as a FieldName/Value pair named BarCode.
        Assert.Contains("<FieldName>BarCode</FieldName><Value>865001</Value>", LastCall("uspin_SEL_inPICount_Service"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service_Update", Table("u", "InvtID,UnitQty", Row("A", "")));
        var saved = Json(Get("setPICountItemQty", ("pName", User), ("pPassword", Password), ("pCountNo", "C1"),
            ("pJsonData", "{\"PICountNo\":\"C1\",\"InvtID\":\"A\",\"CountedQty\":7,\"UnitQty\":\"1\"}")));
        Assert.Equal("", saved.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
        // CountedQty 7 from pJsonData is passed through while CountQty goes empty. The answer row
        // has an empty RowStatus.
        Assert.Contains("<CountedQty>7</CountedQty><CountQty></CountQty>", LastCall("uspin_SEL_inPICount_Service_Update"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service_Update", Table("u", "InvtID,UnitQty"));
        var none = Json(Get("setPICountItemQty", ("pName", User), ("pPassword", Password), ("pCountNo", "C1"), ("pJsonData", "{\"InvtID\":\"A\"}")));
        // When the update returns no rows, the answer is an aaData object with code "200" instead
        // of CountEntity.
        Assert.Equal("200", none.GetProperty("aaData").GetProperty("code").GetString());

        var empty = Json(Get("setPICountItemQty", ("pName", User), ("pPassword", Password), ("pCountNo", "C1"), ("pJsonData", "")));
        // Empty pJsonData gives the LoginFailed row even though the credentials are right.
        Assert.Equal("LoginFailed", empty.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());

        // Update call count before the wrong-password request, compared afterwards to show it
        // never reached the procedure.
        int saves = Calls("uspin_SEL_inPICount_Service_Update").Length;
        var refused = Json(Get("setPICountItemQty", ("pName", User), ("pPassword", "wrong"), ("pCountNo", "C1"), ("pJsonData", "{\"InvtID\":\"A\"}")));
        Assert.Equal("LoginFailed", refused.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
        Assert.Equal(saves, Calls("uspin_SEL_inPICount_Service_Update").Length);
    }

    [Fact]
    public void GetPICount_falls_back_when_the_procedure_fails_and_is_empty_without_rows()
    {
        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo"), Table("i", "InvtID,UnitQty"));
        // No header row gives exactly {"CountEntity":[]}.
        Assert.Equal("{\"CountEntity\":[]}", Get("getPICount", ("pName", User), ("pPassword", Password), ("pCountNo", "C0")));

        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo", Row("C1")), Table("i", "InvtID,UnitQty"));
        // A header with no item rows gives the same empty answer.
        Assert.Equal("{\"CountEntity\":[]}", Get("getPICount", ("pName", User), ("pPassword", Password), ("pCountNo", "C1")));

        // Removing the procedure's data file makes the call fail, and the method answers with a
        // LoginFailed row.
        System.IO.File.Delete(System.IO.Path.Combine(DataDir, "InfinityERP", "uspin_SEL_inPICount_List_Service.xml"));
        var failed = Json(Get("getPICount", ("pName", User), ("pPassword", Password), ("pCountNo", "C1")));
        Assert.Equal("LoginFailed", failed.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
    }

    [Fact]
    public void GetInInventoryInfo_returns_the_item_and_its_stock_per_site()
    {
        Write("InfinityERP", "uspin_SEL_inInvetory_Service", Table("i", "InvtID,Descr", Row("A", "Milk")),
            Table("d", "SiteID,HandQty", Row("01", "5"), Row("02", "7")));
        var json = Json(Get("getInInventoryInfo", ("pName", User), ("pPassword", Password), ("pBarCode", "865001")));
        // Inventory is an array of the item rows; InventoryDetail holds one entry per site row.
        Assert.Equal("Milk", json.GetProperty("Inventory")[0].GetProperty("Descr").GetString());
        Assert.Equal(new[] { "5", "7" }, Names(json.GetProperty("InventoryDetail"), "HandQty"));
        Assert.Contains("<Value>865001</Value>", LastCall("uspin_SEL_inInvetory_Service"));

        Write("InfinityERP", "uspin_SEL_inInvetory_Service", Table("i", "InvtID,Descr", Row("A", "Milk")), Table("d", "SiteID,HandQty"));
        json = Json(Get("getInInventoryInfo", ("pName", User), ("pPassword", Password), ("pBarCode", "865001")));
        // An item without site rows still answers, with an empty InventoryDetail.
        Assert.Equal(0, json.GetProperty("InventoryDetail").GetArrayLength());
    }

    [Fact]
    public void Insurance_contracts_sheets_and_status_change()
    {
        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE", Table("c", "ContractNo", Row("K1"), Row("K2")), Table("s", "Status", Row("H")));
        var contracts = Json(Get("getInInsuranceInfo", ("pName", User), ("pPassword", Password)));
        Assert.Equal(new[] { "K1", "K2" }, Names(contracts.GetProperty("InsuranceEntity"), "ContractNo"));
        Assert.Equal("H", contracts.GetProperty("ContractStatus")[0].GetProperty("Status").GetString());
        Assert.Contains("<UserID>demo</UserID>", LastCall("uspis_BRWS_isContractBase_SERVICE"));
        // The expected range runs from 1 January of the current year to today, both formatted
        // yyyy.MM.dd.
        string today = System.DateTime.Now.ToString("yyyy.MM.dd"), yearStart = System.DateTime.Now.ToString("yyyy") + ".01.01";
        // EndDate comes before BeginDate in the XML.
        Assert.Contains("<FieldName>EndDate</FieldName><Value>" + today + "</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>" + yearStart + "</Value>", LastCall("uspis_BRWS_isContractBase_SERVICE"));
        var anotherUser = Json(Get("getInInsuranceInfo", ("pName", User), ("pPassword", "")));
        // An empty password is refused, with LoginFailed placed in the ContractNo field of the
        // first entry.
        Assert.Equal("LoginFailed", anotherUser.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());

        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE", Table("c", "ContractNo"), Table("s", "Status"));
        // Both tables empty gives this exact text, including the spaces around the colons.
        Assert.Equal("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}", Get("getInInsuranceInfo", ("pName", User), ("pPassword", Password)));

        Write("InfinitySystem", "uspis_BRWS_isContractSheet_Service", Table("c", "SheetNo", Row("S1"), Row("S2")), Table("s", "Status"));
        var sheets = Json(Get("getIsContractSheetInfo", ("pName", User), ("pPassword", Password)));
        Assert.Equal(new[] { "S1", "S2" }, Names(sheets.GetProperty("InsuranceEntity"), "SheetNo"));
        // The sheet method reuses the contract answer's keys, InsuranceEntity and ContractStatus.
        Assert.Equal(0, sheets.GetProperty("ContractStatus").GetArrayLength());
        Assert.Contains("<Value>" + today + "</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>" + yearStart + "</Value>", LastCall("uspis_BRWS_isContractSheet_Service"));
        var refusedSheets = Json(Get("getIsContractSheetInfo", ("pName", User), ("pPassword", "wrong")));
        Assert.Equal("LoginFailed", refusedSheets.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());

        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE_Update", Table("r", "Result", Row("1")));
        var updated = Json(Get("Update_InsuranceStatus", ("pName", User), ("pPassword", Password), ("pContractNo", "K1"), ("pStatus", "C")));
        // Success is reported in the ContractNo field of the first InsuranceEntity row.
        Assert.Equal("Success", updated.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        // The contract number must come before the status in the XML.
        Assert.Matches("<Value>K1</Value>.*<Value>C</Value>", LastCall("uspis_BRWS_isContractBase_SERVICE_Update"));
        int updates = Calls("uspis_BRWS_isContractBase_SERVICE_Update").Length;
        var refused = Json(Get("Update_InsuranceStatus", ("pName", User), ("pPassword", "wrong"), ("pContractNo", "K1"), ("pStatus", "V")));
        Assert.Equal("LoginFailed", refused.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        // The refused update left the procedure's call count unchanged.
        Assert.Equal(updates, Calls("uspis_BRWS_isContractBase_SERVICE_Update").Length);
    }

    [Fact]
    public void Indemnities_list_history_and_status_change()
    {
        Write("InfinityERP", "uspis_SEL_isIndemnityList_Service", Table("i", "IndemnityNo", Row("N1"), Row("N2")), Table("s", "Status", Row("A")), Table("v", "Reason"));
        var list = Json(Get("getIsIndemnityInfo", ("pName", User), ("pPassword", Password)));
        Assert.Equal(new[] { "N1", "N2" }, Names(list.GetProperty("IndemnityEntity"), "IndemnityNo"));
        // The third table has no rows, so IndVoidReason is an empty array.
        Assert.Equal(0, list.GetProperty("IndVoidReason").GetArrayLength());

        Write("InfinitySystem", "uspis_GET_isContractBase_Service", Table("h", "ContractAmt,PaidAmt", Row("1000", "400")));
        var history = Json(Get("getIsIndemnityHistory", ("pName", User), ("pPassword", Password), ("pContractNo", "K1"), ("pSheetNo", "S1"), ("pIndemnityNo", "N1")));
        // History comes back as a single object, read from InfinitySystem.
        Assert.Equal("400", history.GetProperty("PaidAmt").GetString());
        Assert.Contains("<ContractNo>K1</ContractNo><SheetNo>S1</SheetNo><IndemnityNo>N1</IndemnityNo>", LastCall("uspis_GET_isContractBase_Service"));

        Write("InfinityERP", "uspis_isIndemnity_SERVICE_Update", Table("r", "Result", Row("1")));
        var updated = Json(Get("Update_IndemnityStatus", ("pName", User), ("pPassword", Password), ("pIndemnityNo", "N1"), ("pStatus", "V"), ("pReason", "lost & found")));
        Assert.Equal("Success", updated.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        // The reason's "&" reaches the procedure escaped as "&amp;", and the XML keeps the order
        // number, status, reason.
        Assert.Matches("<Value>N1</Value>.*<Value>V</Value>.*<Value>lost &amp; found</Value>", LastCall("uspis_isIndemnity_SERVICE_Update"));
        int updates = Calls("uspis_isIndemnity_SERVICE_Update").Length;
        var refused = Json(Get("Update_IndemnityStatus", ("pName", User), ("pPassword", "wrong"), ("pIndemnityNo", "N1"), ("pStatus", "V"), ("pReason", "dup")));
        Assert.Equal("LoginFailed", refused.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        Assert.Equal(updates, Calls("uspis_isIndemnity_SERVICE_Update").Length);
    }

    [Fact]
    public void GetTsTimeSummaryWorkDay_sends_the_first_and_last_day_of_the_month_and_returns_summary_and_days()
    {
        Write("InfinitySystem", "uspts_SELECT_tsTimeSummaryWorkDay_MobileService", Table("s", "EmpCode", Row("E1")),
            Table("d", "SheetDate,CheckIn", Row("2024.02.01", "09:00"), Row("2024.02.02", "09:10")));
        // "Feb" of 2024 becomes 2024.02.01 to 2024.02.29, the last day of a leap-year February.
        var days = Json(Get("getTsTimeSummaryWorkDay", ("pName", User), ("pPassword", Password), ("pMonth", "Feb"), ("pYear", "2024")));
        Assert.Equal("E1", days.GetProperty("TimeSheetSummary1")[0].GetProperty("EmpCode").GetString());
        Assert.Equal(new[] { "09:00", "09:10" }, Names(days.GetProperty("TimeSheetDtl1"), "CheckIn"));
        Assert.Contains("<FieldName>EndDate</FieldName><Value>2024.02.29</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>2024.02.01</Value>",
            LastCall("uspts_SELECT_tsTimeSummaryWorkDay_MobileService"));

        Write("InfinitySystem", "uspts_SELECT_tsTimeSummaryWorkDay_MobileService", Table("s", "EmpCode", Row("E1")), Table("d", "SheetDate,CheckIn"));
        days = Json(Get("getTsTimeSummaryWorkDay", ("pName", User), ("pPassword", Password), ("pMonth", "Feb"), ("pYear", "2024")));
        // A summary without day rows still answers, with an empty TimeSheetDtl1.
        Assert.Equal(0, days.GetProperty("TimeSheetDtl1").GetArrayLength());
    }

    [Fact]
    public void CheckOutInFinger_returns_the_day_times()
    {
        Write("InfinitySystem", "usphr_AcceptFinger_CheckInOut_MobileService", Table("t", "SheetDate,CheckIn,CheckOut", Row("2024.02.01", "09:00", "18:00")));
        var times = Json(Get("CheckOutInFinger", ("pName", User), ("pPassword", Password), ("pEmpCode", "E7")));
        // The answer is a single object holding the day's times.
        Assert.Equal("18:00", times.GetProperty("CheckOut").GetString());
        // pEmpCode goes into the XML as EmpCode.
        Assert.Contains("<EmpCode>E7</EmpCode>", LastCall("usphr_AcceptFinger_CheckInOut_MobileService"));
    }

    [Fact]
    public void GetPrCalcList_lists_each_payroll_field_with_its_value_for_the_month()
    {
        // Table p holds one value row; table d names each payroll field and its label.
        Write("InfinitySystem", "PR_GET_CalcList_MobileService", Table("p", "Days,Salary", Row("21", "1500000")),
            Table("d", "FieldName,Descr,ViewOrder,FormulaDisplay", Row("Days", "Worked days", "1", ""), Row("Salary", "Salary", "2", "x")));
        var payroll = Json(Get("getPrCalcList", ("token", Token), ("pDepartmentID", "D1"), ("pPropertyID", "P"), ("pEmpCode", "E7"), ("pMonth", "Mar"), ("pYear", "2024"))).GetProperty("Payroll");
        // Payroll has one entry per row of table d. Its CurValue is read from table p's column
        // named by FieldName: Days gives 21 and Salary gives 1500000.
        Assert.Equal(new[] { "21", "1500000" }, Names(payroll, "CurValue"));
        // "Mar" is sent as SheetMonth 03. UserID is demo, the token's user, since no pName is
        // passed.
        Assert.Contains("<EmpCode>E7</EmpCode><SheetYear>2024</SheetYear><SheetMonth>03</SheetMonth></BusinessObject><Permission><UserID>demo</UserID>", LastCall("PR_GET_CalcList_MobileService"));
        // The payroll method also answers an unknown token with the re-login message.
        Assert.Equal("Дахин нэвтэрнэ үү.", Error(Get("getPrCalcList", ("token", "no-such-token"), ("pDepartmentID", "D1"), ("pPropertyID", "P"), ("pEmpCode", "E7"), ("pMonth", "Mar"), ("pYear", "2024"))));
    }
}
