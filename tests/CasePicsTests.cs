/*
 * Runs the case-picture methods against a fresh folder. Each test first clears the casepics
 * directory under DataDir and points IS_135's CasePicsPath at it. It then adds pictures posted as
 * JSON with base64 data URLs, lists and deletes them, and checks the refusals for too many files,
 * names that climb out of the folder, and duplicates. A separate test checks that four lookup
 * methods reject empty key fields without adding any line to calls.log.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Host;

/// <summary>Case pictures in the folder that IS_135 names, and the empty-field checks that must stop a method.</summary>
public class CasePicsTests
{
    /// <summary>
    /// Goes through Session.Token, so only the first test that reads it logs in.
    /// </summary>
    static string Token => Session.Token;

    /// <summary>
    /// Deletes any casepics folder left by an earlier test, so the file-existence asserts see only
    /// this test's writes. It then writes the path as the single CasePicsPath row of IS_135 and
    /// returns it.
    /// </summary>
    static string Folder()
    {
        string folder = Path.Combine(DataDir, "casepics");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Write("InfinityERP", "IS_135", Table("t", "CasePicsPath", Row(folder)));
        return folder;
    }

    /// <summary>
    /// Every entry gets the same data URL, and names are pasted in unescaped, so "../out.jpg"
    /// reaches the service as written. Example: Pictures("a.jpg") gives
    /// {"CaseNo":"CASE1","isCasePics":[{"name":"a.jpg","url":"data:image/jpeg;base64,AAEC"}]}.
    /// </summary>
    static string Pictures(params string[] names) =>
        "{\"CaseNo\":\"CASE1\",\"isCasePics\":[" + string.Join(",", names.Select(n => "{\"name\":\"" + n + "\",\"url\":\"data:image/jpeg;base64,AAEC\"}")) + "]}";

    [Fact]
    public void Case_pictures_add_list_and_delete()
    {
        string folder = Folder();
        Assert.Equal(0, Json(Post("CasePics_Add", ("token", Token), ("json", Pictures("a.jpg", "b.jpg")))).GetProperty("retType").GetInt32());
        // The asserted bytes 0, 1, 2 are what the AAEC payload must land as, in a CASE1 subfolder
        // named after CaseNo.
        Assert.Equal(new byte[] { 0, 1, 2 }, File.ReadAllBytes(Path.Combine(folder, "CASE1", "a.jpg")));

        var list = Data(Get("CasePics_List", ("token", Token), ("CaseNo", "CASE1"))).GetProperty("fileList");
        // Names are sorted before the comparison, so the test does not depend on the order in
        // which the list comes back.
        Assert.Equal(new[] { "a.jpg", "b.jpg" }, list.EnumerateArray().Select(f => f.GetProperty("name").GetString()).Order());
        // Every picture was sent with the same content, so checking the first entry's url is
        // enough.
        Assert.Equal("data:image/jpeg;base64,AAEC", list[0].GetProperty("url").GetString());

        Assert.Equal(0, Json(Get("CasePics_Delete", ("token", Token), ("CaseNo", "CASE1"), ("file", "a.jpg"))).GetProperty("retType").GetInt32());
        Assert.Equal(new[] { "b.jpg" }, Directory.GetFiles(Path.Combine(folder, "CASE1")).Select(Path.GetFileName));
    }

    [Fact]
    public void Case_pictures_refuse_more_than_ten_files_names_outside_the_folder_and_duplicates()
    {
        string folder = Folder();
        // Eleven names, 1.jpg to 11.jpg, one more than the limit the message states.
        Assert.Equal("10-аас олон файл хадгалах боломжгүй.", Error(Post("CasePics_Add", ("token", Token), ("json", Pictures(Enumerable.Range(1, 11).Select(i => i + ".jpg").ToArray())))));
        // A batch mixing a good name with a traversal name is refused as a whole, as the next two
        // asserts show.
        Assert.Equal("Хүсэлт алдаатай байна.", Error(Post("CasePics_Add", ("token", Token), ("json", Pictures("ok.jpg", "../out.jpg")))));
        Assert.False(File.Exists(Path.Combine(folder, "CASE1", "ok.jpg")));
        // "../out.jpg" relative to folder/CASE1 would resolve to folder/out.jpg, so that is where
        // an escaped write would appear.
        Assert.False(File.Exists(Path.Combine(folder, "out.jpg")));

        // The first add of a.jpg must succeed, so the next add of the same name meets an existing
        // file.
        Data(Post("CasePics_Add", ("token", Token), ("json", Pictures("a.jpg"))));
        Assert.Equal("< a.jpg > нэртэй файл давхардаж байна.", Error(Post("CasePics_Add", ("token", Token), ("json", Pictures("a.jpg")))));
        // The delete path is checked too: two levels up from CASE1 would reach DataDir's IS_135
        // file.
        Assert.Equal("Хүсэлт алдаатай байна.", Error(Get("CasePics_Delete", ("token", Token), ("CaseNo", "CASE1"), ("file", "../../IS_135.xml"))));
    }

    [Fact]
    public void Empty_fields_are_reported_and_nothing_is_asked()
    {
        Assert.NotEmpty(Token);
        // Line count of calls.log before the bad requests, compared at the end to prove no query
        // ran.
        int queries = File.ReadAllLines(Path.Combine(DataDir, "calls.log")).Length;
        // CustID is a single space, so whitespace-only counts as empty here.
        Assert.Equal("Даатгуулагчийн код эсвэл нэрийн аль нэгийг оруулна уу.", Error(Get("ContractSheet_GetCustomer", ("token", Token), ("CustID", " "), ("Name", ""))));
        Assert.Equal("Даатгуулагчийн дугаарыг оруулна уу.", Error(Get("ContractSheet_GetRelatedCustomer", ("token", Token), ("CustID", ""))));
        Assert.Equal("Тээврийн хэрэгслийн дугаарыг оруулна уу.", Error(Get("ContractSheet_GetRelatedVehicle", ("token", Token), ("VehicleID", ""))));
        Assert.Equal("Бүтээгдэхүүн оруулна уу.", Error(Get("Contract_GetProductProperty", ("token", Token), ("ProductID", ""))));
        Assert.Equal(queries, File.ReadAllLines(Path.Combine(DataDir, "calls.log")).Length);
    }
}
