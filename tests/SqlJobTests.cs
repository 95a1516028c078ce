using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;
using static Host;

/// <summary>The jobs that read and write the database directly, through the SQL Server stand-in.</summary>
public class SqlJobTests
{
    static string[] Names(JsonElement array, string property) => array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    [Fact]
    public void GetMainMenu_returns_the_menu_rows_as_a_json_string()
    {
        Write("InfinityERP", "uspin_SEL_MainMenu", Table("Menu", "MenuID,Name", Row("1", "Stock"), Row("2", "Sales")));
        string json = XElement.Parse(Get("getMainMenu")).Value;
        Assert.Equal(new[] { "Stock", "Sales" }, Names(Json(json), "Name"));
    }

    [Fact]
    public void GetDashboard_returns_four_tables_for_the_vendor_and_dates()
    {
        Write("InfinityERP", "uspws_SEL_Dashboard_WebService",
            Table("a", "Amt", Row("10"), Row("20")), Table("b", "Qty", Row("3")), Table("c", "X", Row("x")), Table("d", "Y", Row("y")));
        var json = Json(Get("getDashboard", ("pName", "u1"), ("pVendID", "V9"), ("pBDate", "2024.01.01"), ("pEDate", "2024.01.31")));
        Assert.Equal(new[] { "10", "20" }, Names(json.GetProperty("table1"), "Amt"));
        Assert.Equal("y", json.GetProperty("table4")[0].GetProperty("Y").GetString());
        Assert.Contains("@smallTD=<NewDataSet><BusinessObject><UserID>u1</UserID><VendID>V9</VendID><BeginDate>2024.01.01</BeginDate><EndDate>2024.01.31</EndDate>", LastCall("uspws_SEL_Dashboard_WebService"));
    }

    [Fact]
    public void GetWsPurchaseReturn_returns_the_return_lines()
    {
        Write("InfinityERP", "uspws_SEL_wsPurchaseReturn_WebService", Table("r", "InvtID,Qty", Row("I1", "2"), Row("I2", "5")));
        var json = Json(Get("getWsPurchaseReturn", ("pName", "u1"), ("pPReturnNo", "PR-7")));
        Assert.Equal(new[] { "I1", "I2" }, Names(json.GetProperty("table1"), "InvtID"));
        Assert.Contains("<PReturnNo>PR-7</PReturnNo>", LastCall("uspws_SEL_wsPurchaseReturn_WebService"));
    }

    [Fact]
    public void Tariff_payments_and_their_items()
    {
        Write("TERMINALERP", "uspws_SEL_wsPurchaseReturn_WebService",
            Table("a", "PayNo", Row("T1"), Row("T2")), Table("b", "S", Row("s")), Table("c", "S"), Table("d", "S"));
        var payments = Json(Get("getTarifPayment", ("pName", "u1"), ("pVendID", "V1"), ("pBDate", "2024.03.01"), ("pEDate", "2024.03.31")));
        Assert.Equal(new[] { "T1", "T2" }, Names(payments.GetProperty("table1"), "PayNo"));
        Assert.Equal(0, payments.GetProperty("table3").GetArrayLength());
        Assert.StartsWith("TERMINALERP\t", LastCall("uspws_SEL_wsPurchaseReturn_WebService"));

        Write("InfinityERP", "uspws_SEL_cmTarifPaymentItem_WebService", Table("i", "ItemNo", Row("1"), Row("2")));
        var items = Json(Get("getCmTarifPaymentItem", ("pName", "u1"), ("pTarifPaymentNo", "T1")));
        Assert.Equal(new[] { "1", "2" }, Names(items.GetProperty("table1"), "ItemNo"));
        Assert.Contains("<TarifPaymentNo>T1</TarifPaymentNo>", LastCall("uspws_SEL_cmTarifPaymentItem_WebService"));
    }

    [Fact]
    public void GetInvtBalanceByInvt_returns_both_tables()
    {
        Write("InfinityERP", "uspws_SEL_InvtBalance_WebServiceByInvt", Table("a", "SiteID,Qty", Row("01", "4"), Row("02", "6")), Table("b", "Total", Row("10")));
        var json = Json(Get("getInvtBalanceByInvt", ("pName", "u1"), ("pInvtID", "INV1"), ("pVendID", "V1"), ("pBDate", "2024.01.01"), ("pEDate", "2024.02.01")));
        Assert.Equal(new[] { "01", "02" }, Names(json.GetProperty("table1"), "SiteID"));
        Assert.Equal("10", json.GetProperty("table2")[0].GetProperty("Total").GetString());
        Assert.Contains("<InvtID>INV1</InvtID>", LastCall("uspws_SEL_InvtBalance_WebServiceByInvt"));
    }

    [Fact]
    public void Stock_count_header_items_barcode_and_counted_quantity()
    {
        Write("InfinityERP", "uspin_SEL_inPICount_List_Header", Table("h", "PICountNo,SiteID", Row("C1", "01")));
        var header = Json(Get("getPICountHeader", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1")));
        Assert.Equal("01", header.GetProperty("SiteID").GetString());
        Assert.Contains("<Value>C1</Value>", LastCall("uspin_SEL_inPICount_List_Header"));

        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo", Row("C1")),
            Table("i", "InvtID,UnitQty", Row("A", "3"), Row("B", "")));
        var items = Json(Get("getPICount", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1"))).GetProperty("CountEntity");
        Assert.Equal(new[] { "3", "0" }, Names(items, "UnitQty"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service", Table("inv", "InvtID", Row("A")), Table("i", "InvtID,UnitQty", Row("A", "")));
        var byBarcode = Json(Get("getPICountItemBarCode", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1"), ("pBarcode", "865001")));
        Assert.Equal("0", byBarcode.GetProperty("CountEntity")[0].GetProperty("UnitQty").GetString());
        Assert.Contains("<FieldName>BarCode</FieldName><Value>865001</Value>", LastCall("uspin_SEL_inPICount_Service"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service_Update", Table("u", "InvtID,UnitQty", Row("A", "")));
        var saved = Json(Get("setPICountItemQty", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1"),
            ("pJsonData", "{\"PICountNo\":\"C1\",\"InvtID\":\"A\",\"CountedQty\":7,\"UnitQty\":\"1\"}")));
        Assert.Equal("", saved.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
        Assert.Contains("<CountedQty>7</CountedQty><CountQty></CountQty>", LastCall("uspin_SEL_inPICount_Service_Update"));

        Write("InfinityERP", "uspin_SEL_inPICount_Service_Update", Table("u", "InvtID,UnitQty"));
        var none = Json(Get("setPICountItemQty", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1"), ("pJsonData", "{\"InvtID\":\"A\"}")));
        Assert.Equal("200", none.GetProperty("aaData").GetProperty("code").GetString());

        var empty = Json(Get("setPICountItemQty", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1"), ("pJsonData", "")));
        Assert.Equal("LoginFailed", empty.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
    }

    [Fact]
    public void GetPICount_falls_back_when_the_procedure_fails_and_is_empty_without_rows()
    {
        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo"), Table("i", "InvtID,UnitQty"));
        Assert.Equal("{\"CountEntity\":[]}", Get("getPICount", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C0")));

        Write("InfinityERP", "uspin_SEL_inPICount_List_Service", Table("h", "PICountNo", Row("C1")), Table("i", "InvtID,UnitQty"));
        Assert.Equal("{\"CountEntity\":[]}", Get("getPICount", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1")));

        System.IO.File.Delete(System.IO.Path.Combine(DataDir, "InfinityERP", "uspin_SEL_inPICount_List_Service.xml"));
        var failed = Json(Get("getPICount", ("pName", "u1"), ("pPassword", "p"), ("pCountNo", "C1")));
        Assert.Equal("LoginFailed", failed.GetProperty("CountEntity")[0].GetProperty("RowStatus").GetString());
    }

    [Fact]
    public void GetInInventoryInfo_returns_the_item_and_its_stock_per_site()
    {
        Write("InfinityERP", "uspin_SEL_inInvetory_Service", Table("i", "InvtID,Descr", Row("A", "Milk")),
            Table("d", "SiteID,HandQty", Row("01", "5"), Row("02", "7")));
        var json = Json(Get("getInInventoryInfo", ("pName", "u1"), ("pPassword", "p"), ("pBarCode", "865001")));
        Assert.Equal("Milk", json.GetProperty("Inventory")[0].GetProperty("Descr").GetString());
        Assert.Equal(new[] { "5", "7" }, Names(json.GetProperty("InventoryDetail"), "HandQty"));
        Assert.Contains("<Value>865001</Value>", LastCall("uspin_SEL_inInvetory_Service"));

        Write("InfinityERP", "uspin_SEL_inInvetory_Service", Table("i", "InvtID,Descr", Row("A", "Milk")), Table("d", "SiteID,HandQty"));
        json = Json(Get("getInInventoryInfo", ("pName", "u1"), ("pPassword", "p"), ("pBarCode", "865001")));
        Assert.Equal(0, json.GetProperty("InventoryDetail").GetArrayLength());
    }

    [Fact]
    public void Insurance_contracts_sheets_and_status_change()
    {
        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE", Table("c", "ContractNo", Row("K1"), Row("K2")), Table("s", "Status", Row("H")));
        var contracts = Json(Get("getInInsuranceInfo", ("pName", "agent1"), ("pPassword", "p")));
        Assert.Equal(new[] { "K1", "K2" }, Names(contracts.GetProperty("InsuranceEntity"), "ContractNo"));
        Assert.Equal("H", contracts.GetProperty("ContractStatus")[0].GetProperty("Status").GetString());
        Assert.Contains("<UserID>agent1</UserID>", LastCall("uspis_BRWS_isContractBase_SERVICE"));

        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE", Table("c", "ContractNo"), Table("s", "Status"));
        Assert.Equal("{\"InsuranceEntity\" : [],\"ContractStatus\" : []}", Get("getInInsuranceInfo", ("pName", "agent1"), ("pPassword", "p")));

        Write("InfinitySystem", "uspis_BRWS_isContractSheet_Service", Table("c", "SheetNo", Row("S1"), Row("S2")), Table("s", "Status"));
        var sheets = Json(Get("getIsContractSheetInfo", ("pName", "agent1"), ("pPassword", "p")));
        Assert.Equal(new[] { "S1", "S2" }, Names(sheets.GetProperty("InsuranceEntity"), "SheetNo"));
        Assert.Equal(0, sheets.GetProperty("ContractStatus").GetArrayLength());
        Assert.Contains("@pWhere=", LastCall("uspis_BRWS_isContractSheet_Service"));

        Write("InfinitySystem", "uspis_BRWS_isContractBase_SERVICE_Update", Table("r", "Result", Row("1")));
        var updated = Json(Get("Update_InsuranceStatus", ("pName", "agent1"), ("pPassword", "p"), ("pContractNo", "K1"), ("pStatus", "C")));
        Assert.Equal("Success", updated.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        Assert.Matches("<Value>K1</Value>.*<Value>C</Value>", LastCall("uspis_BRWS_isContractBase_SERVICE_Update"));
    }

    [Fact]
    public void Indemnities_list_history_and_status_change()
    {
        Write("InfinityERP", "uspis_SEL_isIndemnityList_Service", Table("i", "IndemnityNo", Row("N1"), Row("N2")), Table("s", "Status", Row("A")), Table("v", "Reason"));
        var list = Json(Get("getIsIndemnityInfo", ("pName", "agent1"), ("pPassword", "p")));
        Assert.Equal(new[] { "N1", "N2" }, Names(list.GetProperty("IndemnityEntity"), "IndemnityNo"));
        Assert.Equal(0, list.GetProperty("IndVoidReason").GetArrayLength());

        Write("InfinitySystem", "uspis_GET_isContractBase_Service", Table("h", "ContractAmt,PaidAmt", Row("1000", "400")));
        var history = Json(Get("getIsIndemnityHistory", ("pName", "agent1"), ("pPassword", "p"), ("pContractNo", "K1"), ("pSheetNo", "S1"), ("pIndemnityNo", "N1")));
        Assert.Equal("400", history.GetProperty("PaidAmt").GetString());
        Assert.Contains("<ContractNo>K1</ContractNo><SheetNo>S1</SheetNo><IndemnityNo>N1</IndemnityNo>", LastCall("uspis_GET_isContractBase_Service"));

        Write("InfinityERP", "uspis_isIndemnity_SERVICE_Update", Table("r", "Result", Row("1")));
        var updated = Json(Get("Update_IndemnityStatus", ("pName", "agent1"), ("pPassword", "p"), ("pIndemnityNo", "N1"), ("pStatus", "V"), ("pReason", "dup")));
        Assert.Equal("Success", updated.GetProperty("InsuranceEntity")[0].GetProperty("ContractNo").GetString());
        Assert.Matches("<Value>N1</Value>.*<Value>V</Value>.*<Value>dup</Value>", LastCall("uspis_isIndemnity_SERVICE_Update"));
    }

    [Fact]
    public void GetTsTimeSummaryWorkDay_sends_the_first_and_last_day_of_the_month()
    {
        Write("InfinitySystem", "uspts_SELECT_tsTimeSummaryWorkDay_MobileService", Table("s", "EmpCode", Row("E1")),
            Table("d", "SheetDate,CheckIn", Row("2024.02.01", "09:00"), Row("2024.02.02", "09:10")));
        var days = Json(Get("getTsTimeSummaryWorkDay", ("pName", "u1"), ("pPassword", "p"), ("pMonth", "Feb"), ("pYear", "2024")));
        Assert.Equal(new[] { "09:00", "09:10" }, Names(days, "CheckIn"));
        Assert.Contains("<FieldName>EndDate</FieldName><Value>2024.02.29</Value></BusinessObject><BusinessObject><FieldName>BeginDate</FieldName><Value>2024.02.01</Value>",
            LastCall("uspts_SELECT_tsTimeSummaryWorkDay_MobileService"));
    }

    [Fact]
    public void CheckOutInFinger_returns_the_day_times()
    {
        Write("InfinitySystem", "usphr_AcceptFinger_CheckInOut_MobileService", Table("t", "SheetDate,CheckIn,CheckOut", Row("2024.02.01", "09:00", "18:00")));
        var times = Json(Get("CheckOutInFinger", ("pName", "u1"), ("pPassword", "p"), ("pEmpCode", "E7")));
        Assert.Equal("18:00", times.GetProperty("CheckOut").GetString());
        Assert.Contains("<EmpCode>E7</EmpCode>", LastCall("usphr_AcceptFinger_CheckInOut_MobileService"));
    }

    [Fact]
    public void GetPrCalcList_lists_each_payroll_field_with_its_value_for_the_month()
    {
        Write("InfinitySystem", "PR_GET_CalcList_MobileService", Table("p", "Days,Salary", Row("21", "1500000")),
            Table("d", "FieldName,Descr,ViewOrder,FormulaDisplay", Row("Days", "Worked days", "1", ""), Row("Salary", "Salary", "2", "x")));
        var payroll = Json(Get("getPrCalcList", ("pDepartmentID", "D1"), ("pPropertyID", "P"), ("pEmpCode", "E7"), ("pMonth", "Mar"), ("pYear", "2024"))).GetProperty("Payroll");
        Assert.Equal(new[] { "21", "1500000" }, Names(payroll, "CurValue"));
        Assert.Contains("<EmpCode>E7</EmpCode><SheetYear>2024</SheetYear><SheetMonth>03</SheetMonth>", LastCall("PR_GET_CalcList_MobileService"));
    }
}
