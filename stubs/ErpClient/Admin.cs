// Stand-in for the ERP's user administration and security classes (Infinity.SM.*,
// Infinity.Shared.C.Security): users are the rows of smUser, read through CGlobalsERP.Remote.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Shared.Entity;
using Shared.Library;
using Infinity.Shared.C.Globals;

namespace Infinity.SM.Entity
{
    public class CSysUser
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string EmpCode { get; set; }
        public string EmpFName { get; set; }
        public string EmpLName { get; set; }
        public string EmpFLName { get; set; }
    }
}

namespace Infinity.SM.S.Admin
{
    public class CSysUserDC
    {
        /// <summary>The stand-in's own one-way hash of a password: SHA-256 of its UTF-8 bytes, in hex.</summary>
        public CResult EncryptPass(CConnInfo conn, object[] args)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(args[0].ToStr()));
                return new CResult(0, "", string.Concat(hash.Select(b => b.ToString("x2"))));
            }
        }
    }
}

namespace Infinity.SM.C.Admin
{
    public class CSysUserCont
    {
        private readonly CGlobalsERP _globals;

        public CSysUserCont(CGlobalsERP globals)
        {
            _globals = globals;
        }

        internal static DataRow FindUser(CGlobalsERP globals, string userID)
        {
            return globals.Remote.Select("smUser").Select().FirstOrDefault(r => r["UserID"].ToStr().Trim() == userID);
        }

        public CResult GetEntity(string userID)
        {
            try
            {
                DataRow row = FindUser(_globals, userID);
                if (row == null) return new CResult(1, "Хэрэглэгч олдсонгүй.");
                return new CResult(0, "", new Infinity.SM.Entity.CSysUser
                {
                    UserID = row["UserID"].ToStr().Trim(),
                    UserName = row["UserName"].ToStr(),
                    EmpCode = row["EmpCode"].ToStr(),
                    EmpFName = row["EmpFName"].ToStr(),
                    EmpLName = row["EmpLName"].ToStr(),
                    EmpFLName = row["EmpFLName"].ToStr()
                });
            }
            catch (Exception ex)
            {
                return new CResult(1, ex.Message);
            }
        }
    }
}

namespace Infinity.Shared.C.Security
{
    public class CUserAccess
    {
        private readonly CGlobalsERP _globals;

        public CUserAccess(CGlobalsERP globals)
        {
            _globals = globals;
        }

        /// <summary>Accepts the smUser row whose UserID is the name and whose Password is EncryptPass of the
        /// password; retParams: site name (Mongolian, English), locked, current date, last date.</summary>
        public CResult Login(string progID, string cpnyID, string siteID, string terminalNo, DateTime systemDate, string userName, string password, EnumConnectionMode mode)
        {
            try
            {
                DataRow row = Infinity.SM.C.Admin.CSysUserCont.FindUser(_globals, userName);
                string hash = new Infinity.SM.S.Admin.CSysUserDC().EncryptPass(new CConnInfo(), new object[] { password }).retData.ToStr();
                if (row == null || row["Password"].ToStr() != hash)
                    return new CResult(1, "Нэвтрэх нэр эсвэл нууц үг буруу байна.");

                _globals.UserID = row["UserID"].ToStr();
                string date = systemDate.ToString("yyyy.MM.dd");
                return new CResult(0, "") { retParams = new object[] { siteID, siteID, false, date, date } };
            }
            catch (Exception ex)
            {
                return new CResult(1, ex.Message);
            }
        }
    }

    public class CPermission
    {
        public string UserID { get; set; }
        public string NameSpace { get; set; }
        public string FormName { get; set; }
        public bool ReadPermission { get; set; }
        public bool InsertPermission { get; set; }
        public bool ModifyPermission { get; set; }
        public bool DeletePermission { get; set; }
        public bool ExecutePermission { get; set; }
        public bool IsObjectValid { get; set; }
        public string ObjectName { get; set; }
        public string ObjectValue { get; set; }
    }

    public class CPermissions : List<CPermission>
    {
    }
}
