/*
 * Wraps the account server's JSON-over-HTTP API. Each call builds an anonymous body, and Post
 * serializes it, sends it to the configured server with an optional bearer token, and reads the
 * reply into a type derived from ApiReply. An error status comes back as a reply carrying
 * HttpStatus and Message, while a failed connection throws. An AccountClient instance keeps the
 * session token in a session.txt file in its profile folder, and ReadToken or SaveToken must run
 * before Checkout and BetaPass, which send the token held in memory. The password reset calls are
 * static and send either no token or a recovery token.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// A server reply. An error status gives a reply with HttpStatus and Message set instead of an
/// exception.
/// </summary>
internal class ApiReply { public string error_code { get; set; } public string Message { get; set; } public int HttpStatus { get; set; } }
/// <summary>
/// Reply of VerifyPasswordReset; the tests pass its access_token to UpdateRecoveredPassword as the
/// recovery token.
/// </summary>
internal sealed class AuthReply : ApiReply { public sealed class User { public string email { get; set; } } public string access_token { get; set; } public User user { get; set; } }
internal sealed class AccountReply : ApiReply
{
    public string token { get; set; } public string error { get; set; } public string email { get; set; } public string kind { get; set; }
    public bool allowed { get; set; } public long expires { get; set; }
    /// <summary>
    /// Set by Send after the reply is read, so any value of that name in the body is overwritten.
    /// </summary>
    public bool InvalidSession { get; set; }
}
internal sealed class CheckoutReply : ApiReply { public string id { get; set; } public string invoice_url { get; set; } public string status { get; set; } public string error { get; set; } }
internal sealed class AccountClient
{
    /// <summary>
    /// Post appends paths such as account/signin directly to this value, so the setting must end
    /// with a slash.
    /// </summary>
    private static readonly string Server = ConfigurationManager.AppSettings["AccountServer"];
    private readonly string tokenFile;
    // The token last read or saved; Checkout and BetaPass send it.
    private string token;
    internal AccountClient(string profile) { tokenFile = Path.Combine(profile, "session.txt"); }
    internal string ReadToken()
    {
        // Trimming keeps a trailing newline in the file out of the Authorization header.
        token = File.Exists(tokenFile) ? File.ReadAllText(tokenFile).Trim() : "";
        // An empty or whitespace-only file counts as no session, so null is the only "no token"
        // value.
        if (token.Length == 0) token = null;
        return token;
    }
    internal void SaveToken(string value)
    {
        token = value;
        // Null means signed out: the file is deleted, so the next ReadToken also gives null.
        if (value == null) { if (File.Exists(tokenFile)) File.Delete(tokenFile); return; }
        // Creating the folder first lets the first save succeed in a profile that does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(tokenFile)); File.WriteAllText(tokenFile, value);
    }
    internal async Task<AccountReply> Send(string operation, string email, string password, string sessionToken)
    {
        AccountReply reply = await Post<AccountReply>("account/" + operation, new { email = email, password = password }, sessionToken);
        // 401 answers a token the server no longer knows; any other error status carries its text.
        reply.InvalidSession = reply.HttpStatus == 401 && sessionToken != null;
        // For example, a 400 whose body has an error keeps that text, while a 500 with an empty
        // body gets the status description that Post put in Message. A 401 to a request without a
        // token, such as sign-in, also gets its text here.
        if (reply.HttpStatus >= 400 && !reply.InvalidSession && string.IsNullOrEmpty(reply.error)) reply.error = reply.Message;
        return reply;
    }
    internal Task<CheckoutReply> Checkout(string operation, string plan, string order)
    {
        // Uses the token from the last ReadToken or SaveToken; if that is null, no Authorization
        // header is sent.
        return Post<CheckoutReply>("checkout/" + operation, new { plan = plan, order = order }, token);
    }
    internal Task<CheckoutReply> BetaPass(bool activate)
    {
        return Post<CheckoutReply>("testpass", new { activate = activate }, token);
    }
    internal static Task<ApiReply> RequestPasswordReset(string email)
    {
        return Post<ApiReply>("recover", new { email = email }, null);
    }
    internal static Task<AuthReply> VerifyPasswordReset(string email, string linkOrCode)
    {
        // A pasted link carries the code in its query; anything else is the code itself.
        Match link = Regex.Match(linkOrCode, @"[?&]code=([^&#\s]+)");
        // For example, a pasted "...reset?email=x&code=123456" gives "123456", because the match
        // stops at &, # or whitespace. A bare " 123456 " gives the trimmed "123456".
        string code = link.Success ? Uri.UnescapeDataString(link.Groups[1].Value) : linkOrCode.Trim();
        return Post<AuthReply>("verify", new { email = email, code = code }, null);
    }
    internal static Task<ApiReply> UpdateRecoveredPassword(string password, string recoveryToken)
    {
        return Post<ApiReply>("password", new { password = password }, recoveryToken);
    }
    /// <summary>
    /// The new() constraint lets an empty body still yield a reply object, so callers never receive
    /// null.
    /// </summary>
    private static async Task<T> Post<T>(string path, object body, string bearer) where T : ApiReply, new()
    {
        HttpWebRequest request = WebRequest.CreateHttp(Server + path);
        request.Method = "POST"; request.ContentType = "application/json";
        if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        JavaScriptSerializer json = new JavaScriptSerializer();
        byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
        // The request body must be written and its stream closed before the response is requested.
        using (Stream stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(data, 0, data.Length);
        HttpWebResponse response;
        // A failed connection has no response and is thrown; an error status is a reply.
        try { response = (HttpWebResponse)await request.GetResponseAsync(); }
        catch (WebException ex) { if (ex.Response == null) throw; response = (HttpWebResponse)ex.Response; }
        using (response)
        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            string text = await reader.ReadToEndAsync();
            // An empty or whitespace body gives a fresh T, as does a body of JSON null. A body
            // that is not JSON makes Deserialize throw.
            T reply = (text.Trim().Length > 0 ? json.Deserialize<T>(text) : null) ?? new T();
            // Set after deserializing, so the real status always wins over any value in the body.
            reply.HttpStatus = (int)response.StatusCode;
            // A Message from the body is kept; the status description only fills an empty one.
            if (reply.HttpStatus >= 400 && string.IsNullOrEmpty(reply.Message)) reply.Message = response.StatusDescription;
            return reply;
        }
    }
}
