// Stand-in for the members API that the installer posts to (InstallerCore.Base). It answers only
// installer/send-code and install/<slug>, for the members in stubs/members.json, and "mails" each code
// by appending the address and the code to stubs/outbox.txt. Run from the repository's root:
// mono MembersApi.exe http://127.0.0.1:PORT/api/members/ (it listens on that address only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public static class MembersApi
{
    public sealed class Member { public string email { get; set; } public bool disabled { get; set; } }
    public sealed class Body { public string email { get; set; } public string slug { get; set; } public string version { get; set; } public string code { get; set; } }
    sealed class Code { public string Number; public DateTime Expires; public bool Used; }
    sealed class Refusal : Exception { public int Status; public Refusal(int status, string code) : base(code) { Status = status; } }
    // The current release of each slug: its version and its payload.
    static readonly Dictionary<string, string[]> Releases = new Dictionary<string, string[]> {
        { "kvm-win-x64", new[] { "1.0.0", "stubs/kvm-win-x64.kvmpayload" } }
    };
    // Codes last 10 minutes and serve once; an address gets at most 3 codes in 5 minutes.
    static readonly Dictionary<string, Code> Codes = new Dictionary<string, Code>();
    static readonly Dictionary<string, List<DateTime>> Sent = new Dictionary<string, List<DateTime>>();
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public static void Main(string[] args)
    {
        var listener = new HttpListener(); listener.Prefixes.Add(args[0]); listener.Start();
        var root = new Uri(args[0]).AbsolutePath;
        while (true)
        {
            var context = listener.GetContext();
            int status = 200; byte[] reply;
            try
            {
                Body body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = Json.Deserialize<Body>(reader.ReadToEnd());
                reply = Answer(context.Request.Url.AbsolutePath.Substring(root.Length), body);
            }
            catch (Refusal refusal) { status = refusal.Status; reply = Encoding.UTF8.GetBytes(Json.Serialize(new { error = refusal.Message })); }
            catch (Exception) { status = 400; reply = Encoding.UTF8.GetBytes(Json.Serialize(new { error = "bad_request" })); }
            context.Response.StatusCode = status; context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length); context.Response.Close();
        }
    }
    static byte[] Answer(string action, Body body)
    {
        var email = (body.email ?? "").Trim().ToLowerInvariant();
        var member = Json.Deserialize<List<Member>>(File.ReadAllText("stubs/members.json"))
            .FirstOrDefault(m => m.email.ToLowerInvariant() == email);
        if (member == null) throw new Refusal(403, "registration_required");
        if (member.disabled) throw new Refusal(403, "disabled");
        var sending = action == "installer/send-code";
        string[] release;
        if (!Releases.TryGetValue(sending ? body.slug ?? "" : action.StartsWith("install/") ? action.Substring(8) : "", out release))
            throw new Refusal(404, "not_found");
        if (body.version != release[0]) throw new Refusal(409, "version_changed");
        var now = DateTime.UtcNow;
        if (sending)
        {
            List<DateTime> sent;
            if (!Sent.TryGetValue(email, out sent)) Sent[email] = sent = new List<DateTime>();
            sent.RemoveAll(time => time < now.AddMinutes(-5));
            if (sent.Count >= 3) throw new Refusal(429, "rate");
            var random = new byte[4];
            using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            var number = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");
            sent.Add(now); Codes[email] = new Code { Number = number, Expires = now.AddMinutes(10) };
            File.AppendAllText("stubs/outbox.txt", email + " " + number + "\n");
            return Encoding.UTF8.GetBytes(Json.Serialize(new { sent = true }));
        }
        Code code;
        if (!Codes.TryGetValue(email, out code) || code.Used || code.Expires < now || code.Number != body.code)
            throw new Refusal(400, "code");
        code.Used = true;
        return File.ReadAllBytes(release[1]);
    }
}
