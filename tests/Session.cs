using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static Host;

/// <summary>A signed-in user, the system constants and a small SMTP server on 127.0.0.1:2525 that the constants name.</summary>
public static class Session
{
    /// <summary>
    /// These match the smUser row below; SqlJobTests reuses User and Password as pName and
    /// pPassword.
    /// </summary>
    public const string User = "demo", Password = "secret", EmpCode = "E100";
    /// <summary>
    /// A static field initializer, so the listener is bound as soon as Session is first touched,
    /// before any mail can be sent.
    /// </summary>
    public static readonly Smtp Mail = new Smtp(2525);
    /// <summary>
    /// Null until Token is first read, then reused for the rest of the run.
    /// </summary>
    static string _token;

    static Session()
    {
        // The stored password goes through Hash, while Login is later called with the plain
        // Password.
        Write("InfinityERP", "smUser", Table("smUser", "UserID,Password,UserName,EmpCode,EmpFName,EmpLName,EmpFLName",
            Row(User, Hash(Password), "Demo User", EmpCode, "Bat", "Dorj", "D.Bat")));
        Write("InfinityERP", "uspsm_SEL_smMaiMenu_Web", Table("a", "ScreenID", Row("HR001"), Row("IS001")), Table("b", "GrandParentID", Row("G1")),
            Table("c", "ParentID", Row("P1")), Table("d", "ChildID", Row("C1")), Table("e", "SiteID,Gender", Row("01", "M")));
        var constants = Table("smConstants", "ConstType,ConstKey,ValueNum,ValueStr1,ValueStr2",
            Row("isContract_Status", "H", "0", "Drafting", ""), Row("isContract_Status", "C", "0", "Confirmed", ""),
            Row("isContract_Status", "V", "0", "Void", ""), Row("isContract_Status", "R", "0", "Returned", ""),
            Row("isContract_Type", "1", "0", "Contract", ""), Row("isContract_PaymentType", "1", "0", "Cash", ""),
            Row("isContract_InsType", "INS1", "0", "Resolution", ""), Row("isGZDType_CountryType", "1", "0", "Asia", ""),
            Row("arCustomer_AgentType", "1", "0", "Agent", ""), Row("isCustomer_CountryType", "1", "0", "Local", ""),
            Row("hrEmp_Gender", "M", "0", "Male", ""), Row("hrEmp_Gender", "F", "0", "Female", ""),
            Row("hrEmp_Status", "A", "0", "Active", ""), Row("hrLanguage_Skill", "1", "0", "Good", ""),
            Row("PRemail_from", "", "0", "notify@example.test", ""), Row("PRemail_password", "", "0", "pw", ""),
            Row("PRemail_SMTPHost", "", "0", "127.0.0.1", ""), Row("PRemail_Port", "", "0", "2525", ""),
            Row("PRemail_TimeOut", "", "0", "20000", ""), Row("PRemail_EnableSSL", "", "0", "N", ""), Row("PRemail_UseDefCred", "", "0", "N", ""));
        Write("InfinityERP", "smConstants", constants);
        Write("InfinitySystem", "smConstants", constants.Copy());
    }

    /// <summary>The token of the signed-in user (Login with name and password, once).</summary>
    public static string Token => _token ??= Data(Get("Login", ("token", ""), ("Name", User), ("Password", Password))).GetProperty("logindata").GetProperty("Token").GetString();
}

/// <summary>Just enough of an SMTP server to receive the service's mail.</summary>
public class Smtp
{
    /// <summary>
    /// Appended by the server thread under a lock on the list and read by Last.
    /// </summary>
    public readonly List<string> Messages = new List<string>();

    public Smtp(int port)
    {
        // Bound to loopback only, on the port passed in.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // A client that hangs up mid-session (as after a refused STARTTLS) ends only its own session.
        new Thread(() => { while (true) try { Serve(listener.AcceptTcpClient()); } catch (IOException) { } }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Runs on the accept thread, so a second client waits until the current session ends.
    /// </summary>
    void Serve(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
        using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
        {
            writer.WriteLine("220 test SMTP");
            string line;
            var message = new StringBuilder();
            while ((line = reader.ReadLine()) != null)
            {
                // Commands are matched on their first four characters, upper-cased. "data" becomes
                // DATA and STARTTLS becomes STAR. Shorter lines, such as an empty one, fall
                // through to "250 ok".
                string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                if (command == "DATA")
                {
                    writer.WriteLine("354 go on");
                    while ((line = reader.ReadLine()) != null && line != ".") message.AppendLine(line);
                    lock (Messages) Messages.Add(message.ToString());
                    writer.WriteLine("250 queued");
                }
                else if (command == "QUIT") { writer.WriteLine("221 bye"); return; }
                else if (command == "STAR") writer.WriteLine("454 TLS not available");
                else writer.WriteLine("250 ok");
            }
        }
    }

    /// <summary>The last message received, waiting a little for it.</summary>
    public string Last(int countBefore)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, until the count passes countBefore.
        // Example: with countBefore 3, the fourth message ends the wait and Messages[3] is
        // returned. If none arrives, "" is returned.
        for (int i = 0; i < 100 && Messages.Count <= countBefore; i++) Thread.Sleep(100);
        lock (Messages) return Messages.Count > countBefore ? Messages[Messages.Count - 1] : "";
    }
}
