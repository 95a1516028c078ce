using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Calls the running host as the front ends do, and writes the data folder that the SQL Server stand-in serves.</summary>
public static class Host
{
    public static readonly string DataDir = Environment.GetEnvironmentVariable("DATA_DIR") ?? throw new InvalidOperationException("DATA_DIR is not set; run the tests with: bash run.sh test");
    public static readonly string SiteDir = Environment.GetEnvironmentVariable("SITE_DIR");
    public const string Url = "http://127.0.0.1:8080/";
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    public static string Get(string method, params (string, string)[] args)
    {
        string query = string.Join("&", args.Select(a => a.Item1 + "=" + Uri.EscapeDataString(a.Item2 ?? "")));
        return Http.GetStringAsync(Url + "get_inPICount.asmx/" + method + "?" + query).Result;
    }

    public static string Post(string method, params (string, string)[] args)
    {
        var form = new FormUrlEncodedContent(args.Select(a => new KeyValuePair<string, string>(a.Item1, a.Item2)));
        return Http.PostAsync(Url + "get_inPICount.asmx/" + method, form).Result.Content.ReadAsStringAsync().Result;
    }

    /// <summary>What Get_Report gives for a key that Generate_Report, Get_EmpDocument or Get_DocumentFile answered.</summary>
    public static byte[] Report(string key) => Http.GetByteArrayAsync(Url + "get_inPICount.asmx/Get_Report?key=" + key).Result;

    public static HttpResponseMessage Send(HttpRequestMessage request) => Http.SendAsync(request).Result;

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>A table with string columns (or "Name:int"); each row gives a value per column.</summary>
    public static DataTable Table(string name, string columns, params object[][] rows)
    {
        var table = new DataTable(name);
        foreach (string column in columns.Split(','))
            table.Columns.Add(column.Split(':')[0].Trim(), column.EndsWith(":int") ? typeof(int) : typeof(string));
        foreach (object[] row in rows)
            table.Rows.Add(row);
        return table;
    }

    public static object[] Row(params object[] values) => values;

    /// <summary>Writes DATA_DIR/db/name.xml as a DataSet with its schema, the tables in order.</summary>
    public static void Write(string db, string name, params DataTable[] tables)
    {
        var ds = new DataSet("NewDataSet");
        foreach (DataTable table in tables)
            ds.Tables.Add(table.TableName == "" || ds.Tables.Contains(table.TableName) ? Rename(table, "Table" + ds.Tables.Count) : table);
        Directory.CreateDirectory(Path.Combine(DataDir, db));
        ds.WriteXml(Path.Combine(DataDir, db, name + ".xml"), XmlWriteMode.WriteSchema);
    }

    static DataTable Rename(DataTable table, string name) { table.TableName = name; return table; }

    /// <summary>The calls.log lines that name this procedure or table, the last one last.</summary>
    public static string[] Calls(string name)
    {
        string log = Path.Combine(DataDir, "calls.log");
        return File.Exists(log) ? File.ReadAllLines(log).Where(l => l.Split('\t').ElementAtOrDefault(1) == name).ToArray() : new string[0];
    }

    /// <summary>The last call of this name, with the white space between XML tags taken out.</summary>
    public static string LastCall(string name) => System.Text.RegularExpressions.Regex.Replace(Calls(name).LastOrDefault() ?? "", @">\s+<", "><");

    /// <summary>The retData of an answer that succeeded.</summary>
    public static JsonElement Data(string answer)
    {
        var json = Json(answer);
        Assert.True(json.GetProperty("retType").GetInt32() == 0, answer);
        return json.GetProperty("retData");
    }

    /// <summary>The retDesc of an answer that failed.</summary>
    public static string Error(string answer)
    {
        var json = Json(answer);
        Assert.True(json.GetProperty("retType").GetInt32() != 0, answer);
        return json.GetProperty("retDesc").GetString();
    }

    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();
}
