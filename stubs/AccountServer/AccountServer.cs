// Stand-in for the FUTDetect account service: sign-in, sessions, the licence and trial decision,
// the payment provider's invoices and the mail that carries confirmation and reset codes. It keeps
// everything in memory and prints mails on its console. Its licence decision always refuses.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AccountServer
{
    private static readonly string[] Plans = { "week", "month", "year" };
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly Random random = new Random();
    private readonly object gate = new object();
    private readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Each of these maps a token, code or order id to its account's email.
    private readonly Dictionary<string, string> sessions = new Dictionary<string, string>(), resetCodes = new Dictionary<string, string>(), recoveries = new Dictionary<string, string>(), orders = new Dictionary<string, string>();
    private readonly HashSet<string> paid = new HashSet<string>(), testPasses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly string prefix;
    public AccountServer(string prefix) { this.prefix = prefix; listener.Prefixes.Add(prefix); }
    private static void Main()
    {
        AccountServer server = new AccountServer(ConfigurationManager.AppSettings["AccountServer"]);
        server.Start();
        Console.WriteLine("Account stand-in listening on " + server.prefix);
        Thread.Sleep(Timeout.Infinite);
    }
    public void Start()
    {
        listener.Start();
        new Thread(delegate()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                Answer(context);
            }
        }) { IsBackground = true }.Start();
    }
    public void Stop() { listener.Close(); }
    /// <summary>A test's own call: the payment provider reports the order paid. No route leads here.</summary>
    public void MarkPaid(string order) { lock (gate) paid.Add(order); }
    /// <summary>A test's own call: the account gets a test pass to activate. No route leads here.</summary>
    public void OfferTestPass(string email) { lock (gate) testPasses.Add(email); }
    private void Answer(HttpListenerContext context)
    {
        int status = 200; Dictionary<string, object> reply;
        try
        {
            Dictionary<string, object> body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            string bearer = context.Request.Headers["Authorization"];
            bearer = bearer != null && bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer.Substring(7) : null;
            lock (gate) reply = Route(context.Request.Url.AbsolutePath.Trim('/'), body, bearer, ref status);
        }
        catch (ArgumentException) { status = 400; reply = Error("Malformed request."); }
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(reply));
        context.Response.StatusCode = status; context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
    }
    private Dictionary<string, object> Route(string path, Dictionary<string, object> body, string bearer, ref int status)
    {
        string email = Text(body, "email"), password = Text(body, "password"), account;
        string session = bearer != null && sessions.TryGetValue(bearer, out account) ? account : null;
        switch (path)
        {
            case "account/signup":
                if (passwords.ContainsKey(email)) { status = 409; return Error("An account already exists for this email. Sign in instead."); }
                passwords[email] = password;
                Mail(email, "Confirm your FUTDetect account", "Your account is ready. Sign in to start your trial.");
                return Error("Check your email to confirm your account.");
            case "account/signin":
                if (!passwords.ContainsKey(email) || passwords[email] != password) { status = 400; return Error("Incorrect email or password."); }
                string token = NewToken(); sessions[token] = email;
                return Grant(token, email);
            case "account/session":
                if (session == null) { status = 401; return Error("Your session has ended."); }
                return Grant(bearer, session);
            case "account/signout":
                if (bearer != null) sessions.Remove(bearer);
                return new Dictionary<string, object>();
            case "checkout/create":
                if (session == null) { status = 401; return Error("Sign in again to buy a plan."); }
                if (Array.IndexOf(Plans, Text(body, "plan")) < 0) { status = 400; return Error("Unknown plan."); }
                string id = random.Next(100000000, 1000000000).ToString();
                orders[id] = session;
                return Reply("id", id, "invoice_url", "https://nowpayments.io/payment/?iid=" + id, "status", "waiting");
            case "checkout/status":
                string order = Text(body, "order");
                if (session == null || !orders.ContainsKey(order) || orders[order] != session) { status = 404; return Error("Unknown order."); }
                return Reply("id", order, "status", paid.Contains(order) ? "paid" : "waiting");
            case "testpass":
                bool activate = true.Equals(Value(body, "activate")), offered = session != null && testPasses.Contains(session);
                if (!activate) return Reply("status", offered ? "available" : "unavailable");
                if (!offered) { status = 403; return Error("No test pass is available for this account."); }
                testPasses.Remove(session);
                return Reply("status", "activated");
            case "recover":
                if (passwords.ContainsKey(email))
                {
                    string code = random.Next(100000, 1000000).ToString(); resetCodes[code] = email;
                    Mail(email, "Reset your FUTDetect password", "Your code is " + code + ". Reset link: " + prefix + "reset?email=" + Uri.EscapeDataString(email) + "&code=" + code);
                }
                return new Dictionary<string, object>();
            case "verify":
                string owner;
                if (!resetCodes.TryGetValue(Text(body, "code"), out owner) || !string.Equals(owner, email, StringComparison.OrdinalIgnoreCase)) { status = 403; return Reply("error_code", "otp_expired", "message", "The reset code is invalid or has expired."); }
                resetCodes.Remove(Text(body, "code"));
                string recovery = NewToken(); recoveries[recovery] = owner;
                return Reply("access_token", recovery, "user", Reply("email", owner));
            case "password":
                string recovered;
                if (bearer == null || !recoveries.TryGetValue(bearer, out recovered)) { status = 401; return Reply("message", "The reset has expired. Request a new reset email."); }
                if (password.Length == 0) { status = 422; return Reply("message", "Enter a new password."); }
                recoveries.Remove(bearer); passwords[recovered] = password;
                return new Dictionary<string, object>();
        }
        status = 404; return Error("Not found.");
    }
    /// <summary>The licence decision: it always refuses, with a trial that has already ended.</summary>
    private static Dictionary<string, object> Grant(string token, string email)
    {
        return Reply("token", token, "email", email, "kind", "trial", "allowed", false, "expires", DateTimeOffset.UtcNow.AddHours(-1).ToUnixTimeSeconds());
    }
    private static void Mail(string to, string subject, string text) { Console.WriteLine("Mail to " + to + ": " + subject + "\n" + text); }
    private static string NewToken() { return Guid.NewGuid().ToString("N"); }
    private static object Value(Dictionary<string, object> body, string name) { object value; return body.TryGetValue(name, out value) ? value : null; }
    private static string Text(Dictionary<string, object> body, string name) { return Convert.ToString(Value(body, name)); }
    private static Dictionary<string, object> Error(string text) { return Reply("error", text); }
    private static Dictionary<string, object> Reply(params object[] pairs)
    {
        Dictionary<string, object> reply = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) reply[(string)pairs[i]] = pairs[i + 1];
        return reply;
    }
}
