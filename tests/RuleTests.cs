/*
 * Checks validation rules that must reject a request before anything is saved. Each test records
 * how many calls a procedure has seen, sends bad input, and asserts the count is unchanged. Where
 * relevant it then sends one valid request and inspects the XML passed to the procedure. Covered
 * are contract and sheet saves, the three-month limit on sheet searches, profile parts and their
 * date format, per-form permission flags, and system constant lookups. The contract and sheet
 * fixtures come from TokenJobTests through the static import.
 */
using System.Linq;
using Xunit;
using static Host;
using static TokenJobTests;

/// <summary>The rules that the token jobs rest on: validations, ranges, permissions and constants.</summary>
public class RuleTests
{
    static string Token => Session.Token;

    [Fact]
    public void Contract_validate_rejects_bad_coinsurance_premium_and_missing_required_property()
    {
        WriteContractSaveData();
        // IS_023 call count before the three bad posts. Unchanged at the end means validation
        // stopped each one before saving.
        int saves = Calls("IS_023").Length;
        // "60,30" totals 90, so the coinsurance shares fall short of 100.
        Assert.Equal("Хамтран даатгагчийн нийт хувь нь 100% байх ёстой.", Error(Post("Contract_ModifyContract", ("token", Token), ("json", ContractJson("60,30", "50000", "red")))));
        // Only the second argument changes from the accepted 50000 to 1000000, which trips the
        // premium rule.
        Assert.Equal("Зүйлийн нийт хураамж нь үнэлгээнээс их байж болохгүй.", Error(Post("Contract_ModifyContract", ("token", Token), ("json", ContractJson("100", "1000000", "red")))));
        // An empty third argument leaves a required property blank.
        Assert.Equal("Color баганад мэдээлэл оруулна уу!", Error(Post("Contract_ModifyContract", ("token", Token), ("json", ContractJson("100", "50000", "")))));
        Assert.Equal(saves, Calls("IS_023").Length);
    }

    [Fact]
    public void Sheet_validate_rejects_missing_fields_and_reversed_dates_and_writes_the_duration()
    {
        WriteSheetSaveData();
        int saves = Calls("IS_025").Length;
        // An empty first argument leaves the agent out; the dates are in order, so only that rule
        // can fire.
        Assert.Equal("Төлөөлөгчийн мэдээллийг оруулаагүй байна.", Error(Post("Sheet_ModifyContract", ("token", Token), ("json", SheetJson("", "2024.01.15", "2025.01.14")))));
        // The begin date is a year after the end date.
        Assert.Equal("Эхлэх огноо дуусах огнооноос их байж болохгүй.", Error(Post("Sheet_ModifyContract", ("token", Token), ("json", SheetJson("A1", "2025.01.15", "2024.01.14")))));
        Assert.Equal(saves, Calls("IS_025").Length);

        // 15 January to 14 July is saved with Duration 6 in the XML sent to IS_025.
        Data(Post("Sheet_ModifyContract", ("token", Token), ("json", SheetJson("A1", "2024.01.15", "2024.07.14"))));
        Assert.Contains("<Duration>6</Duration>", LastCall("IS_025"));
    }

    [Fact]
    public void SheetList_search_allows_at_most_three_months()
    {
        Write("InfinityERP", "IS_043", Table("t", "SheetNo", Row("S1")));
        string search(string begin, string end) => Get("SheetList_Search", ("token", Token),
            ("json", "{\"BusinessObject\":[{\"FieldName\":\"BeginDate\",\"Value\":\"" + begin + "\"},{\"FieldName\":\"EndDate\",\"Value\":\"" + end + "\"}]}"));
        // 1 January to 1 May spans four months, over the limit.
        Assert.Equal("3 сараас урт хугацаагаар харах боломжгүй.", Error(search("2024.01.01", "2024.05.01")));
        // The same dates reversed are refused with the same message, not accepted as a backwards
        // range.
        Assert.Equal("3 сараас урт хугацаагаар харах боломжгүй.", Error(search("2024.05.01", "2024.01.01")));
        Assert.Equal("Дуусах огноо оруулаагүй байна.", Error(search("2024.01.01", "")));
        // 31 January to 1 April is within the limit and returns the single seeded S1 row.
        Assert.Equal(1, Data(search("2024.01.31", "2024.04.01")).GetArrayLength());
    }

    [Fact]
    public void Profile_modify_requires_each_part_field_and_rewrites_dates()
    {
        Write("InfinityERP", "Web_EmpMod", Table("t", "EmpCode", Row("E100")));
        int saves = Calls("Web_EmpMod").Length;
        // Each bad post breaks one field, with the rest valid, so each message names exactly that
        // field.
        Assert.Equal("Нэр оруулаагүй байна.", Error(Post("Profile_Modify", ("token", Token), ("json", ProfileJson("", "1990-05-17")))));
        Assert.Equal("Төрсөн огноо оруулаагүй эсвэл буруу оруулсан байна.", Error(Post("Profile_Modify", ("token", Token), ("json", ProfileJson("Bat", "someday")))));
        // An Education part whose only blank field is CertificateNo.
        Assert.Equal("Дипломын дугаар оруулаагүй байна.", Error(Post("Profile_Modify", ("token", Token), ("json",
            "{\"BusinessObject\":{\"ProfileType\":\"Education\"},\"Education\":[{\"FromYear\":\"2008-09-01\",\"ToYear\":\"2012-06-01\",\"DegreeID\":\"1\",\"ProfessionID\":\"1\",\"CertificateNo\":\"\",\"SchoolName\":\"NUM\"}]}"))));
        // None of the three refused posts reached Web_EmpMod.
        Assert.Equal(saves, Calls("Web_EmpMod").Length);

        var saved = Data(Post("Profile_Modify", ("token", Token), ("json",
            "{\"BusinessObject\":{\"ProfileType\":\"ExperienceHistory\"},\"ExperienceHistory\":[{\"OrgName\":\"Bank\",\"PositionDesc\":\"Clerk\",\"DateFrom\":\"2015-01-05\",\"DateTo\":\"2019-12-31\"}]}")));
        Assert.True(saved.TryGetProperty("ExperienceHistory", out _));
        // Dash dates in the request are stored with dots: 2015-01-05 becomes 2015.01.05.
        Assert.Contains("<DateFrom>2015.01.05</DateFrom><DateTo>2019.12.31</DateTo>", LastCall("Web_EmpMod"));
    }

    [Fact]
    public void Check_permissions_gives_each_form_the_users_flags()
    {
        WriteScreens("frmEmployees", "frmProfile", "frmSalary");
        Write("InfinityERP", "HR_027", Table("t", "DepartmentID,Descr", Row("D1", "Sales")));
        Write("InfinityERP", "HR_002", Table("t", "PosTypeID,Descr", Row("P1", "Manager")));
        var data = Data(WithScreen("Employees_Initialize", "frmEmployees,frmProfile,frmSalary", ("token", Token)));
        // Reads the five flags of a form's first row in this fixed order, so each expected array
        // lists Read, Insert, Modify, Delete, Execute.
        bool[] flags(string form) => new[] { "ReadPermission", "InsertPermission", "ModifyPermission", "DeletePermission", "ExecutePermission" }
            .Select(f => data.GetProperty(form)[0].GetProperty(f).GetBoolean()).ToArray();
        // frmEmployees may read, insert and execute; frmSalary gets no flags at all.
        Assert.Equal(new[] { true, true, false, false, true }, flags("frmEmployees"));
        Assert.Equal(new[] { true, false, false, false, false }, flags("frmProfile"));
        Assert.Equal(new[] { false, false, false, false, false }, flags("frmSalary"));

        // Without a screen list the response carries no per-form entries.
        var without = Data(WithScreen("Employees_Initialize", null, ("token", Token)));
        Assert.False(without.TryGetProperty("frmEmployees", out _));
    }

    [Fact]
    public void System_constants_of_a_type_without_rows_give_an_empty_table()
    {
        // An unknown type is not an error; it yields an empty array. An empty type is rejected.
        Assert.Equal(0, Data(Get("Get_Constants", ("token", Token), ("constType", "no_such_type"))).GetArrayLength());
        Assert.Equal("Хүсэлт алдаатай байна.", Error(Get("Get_Constants", ("token", Token), ("constType", ""))));
    }
}
