// Stand-in for the ERP client's globals (Infinity.Shared.C.Globals) and its link to the application
// server. The application server is not rebuilt: each call it would serve is run here as SQL against
// the database at Remote.IP,Remote.Port with Initial Catalog AppName.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using Shared.Library;
using Infinity.Shared.C.Security;

namespace Infinity.Shared.C.Globals
{
    public class CGlobalsERP
    {
        public EnumConnectionMode ConnectionMode { get; set; }
        public CRemoteClient Remote { get; set; }
        public string AppName { get; set; }
        public string ProgID { get; set; }
        public string VersionID { get; set; }
        public string CompanyID { get; set; }
        public string UserID { get; set; }
        public DateTime SystemDate { get; set; } = DateTime.Today;
        public CLoggedTerminal LoggedTerminal { get; set; }
        public Infinity.SM.Entity.CSysUser LoggedSysuser { get; set; }

        public void Init(bool isLocal)
        {
            Remote = new CRemoteClient(this);
        }
    }

    public class CLoggedTerminal
    {
        public string SiteID { get; set; }
        public string TerminalNo { get; set; }
        public string SiteNameMon { get; set; }
        public string SiteNameEng { get; set; }
        public bool IsLocked { get; set; }
        public string CurrentDate { get; set; }
        public string LastDate { get; set; }
    }

    public class CRemoteClient
    {
        private readonly CGlobalsERP _globals;

        public string IP { get; set; }
        public int Port { get; set; }
        public int TimeOutSeconds { get; set; }
        public string Key { get; set; }
        public bool IsLogged { get; set; }

        public CRemoteClient(CGlobalsERP globals)
        {
            _globals = globals;
        }

        private SqlConnection Open()
        {
            var connection = new SqlConnection("Data Source=" + IP + "," + Port + ";Initial Catalog=" + _globals.AppName + ";User ID=" + _globals.ProgID + ";Password=" + Key + ";Enlist=false");
            connection.Open();
            return connection;
        }

        /// <summary>Answers "" when the server can be reached, else the error's message.</summary>
        public string Connect(string ip, int port)
        {
            IP = ip;
            Port = port;
            try
            {
                using (Open()) { }
                return "";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void Disconnect()
        {
            IsLogged = false;
        }

        internal DataSet Fill(string sql, string xml)
        {
            using (var connection = Open())
            using (var command = new SqlCommand(sql, connection))
            {
                if (xml != null) command.Parameters.Add("@pXml", SqlDbType.NVarChar, -1).Value = xml;
                var ds = new DataSet();
                new SqlDataAdapter(command).Fill(ds);
                return ds;
            }
        }

        internal DataTable Select(string table)
        {
            return Fill("SELECT * FROM " + table, null).Tables[0];
        }

        private DataSet ExecProc(object name, object xml)
        {
            return Fill("EXEC [" + Convert.ToString(name).Replace("]", "]]") + "] @pXml", Convert.ToString(xml));
        }

        public CResult Execute(string assemblyName, string className, string methodName, string functionName, int code, object[] args, EnumConnectionMode mode = EnumConnectionMode.REMOTE)
        {
            try
            {
                switch (className + "." + methodName)
                {
                    case "MobileServer.ExecuteQuery":
                        return new CResult(0, "", ExecProc(args[0], args[2]));
                    case "MobileServer.ExecuteStoredProcedure":
                        return new CResult(0, "", ExecProc(args[0], args[1]));
                    case "MobileServer.GetReportStream":
                        DataRow report = Select("smReport").Select().FirstOrDefault(r => r["ReportID"].ToStr() == args[0].ToStr());
                        if (report == null) return new CResult(1, "Report not found: " + args[0]);
                        return new CResult(0, "") { retParams = new object[] { Encoding.UTF8.GetBytes(report["Layout"].ToStr()) } };
                    case "CGlobals.GetListConstants":
                        return new CResult(0, "", Fill("SELECT * FROM smConstants", null));
                    case "CUserPermission.CheckPermissions":
                        var permissions = (CPermissions)args[0];
                        DataRow[] rows = Select("smUserPermission").Select();
                        foreach (CPermission permission in permissions)
                        {
                            DataRow row = rows.FirstOrDefault(r => r["UserID"].ToStr() == permission.UserID && r["FormName"].ToStr() == permission.FormName);
                            if (row == null) continue;
                            permission.ReadPermission = row["ReadPermission"].ToBool();
                            permission.InsertPermission = row["InsertPermission"].ToBool();
                            permission.ModifyPermission = row["ModifyPermission"].ToBool();
                            permission.DeletePermission = row["DeletePermission"].ToBool();
                            permission.ExecutePermission = row["ExecutePermission"].ToBool();
                        }
                        return new CResult(0, "", permissions);
                    case "ComClass.FileProc":
                        if (args[0].ToStr() != "Download") return new CResult(1, "Unknown file operation: " + args[0]);
                        return new CResult(0, "", File.ReadAllBytes(((object[])args[1])[0].ToStr()));
                    default:
                        return new CResult(1, "Unknown call: " + className + "." + methodName);
                }
            }
            catch (Exception ex)
            {
                return new CResult(1, ex.Message);
            }
        }
    }
}
