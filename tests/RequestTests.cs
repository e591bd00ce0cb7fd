using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// Runs against the members API stand-in that MEMBERS_API points at (stubs/start --tests).
public class RequestTests
{
    const string Member = "member@example.com";

    static string MailedCode()
    {
        // Every code is appended to the outbox, so the newest code for this address is its last
        // line.
        return File.ReadLines(Path.Combine(InstallerTests.Root(), "stubs", "outbox.txt")).Last(line => line.StartsWith(Member + " ")).Split(' ')[1];
    }

    static void SendCode(string email, string version)
    {
        InstallerCore.Request("installer/send-code", new { email, slug = "kvm-win-x64", version }, null);
    }

    static string Download(string code)
    {
        var payload = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".kvmpayload");
        // The version must equal the current release, or the request is refused as
        // version_changed.
        InstallerCore.Request("install/kvm-win-x64", new { email = Member, code, version = "1.0.0" }, payload);
        return payload;
    }

    static string Refusal(Action request) { return Assert.Throws<IOException>(request).Message; }

    [Fact]
    public void AMemberGetsACodeAndDownloadsTheManifestsPayloadWithIt()
    {
        SendCode(Member, "1.0.0");
        var payload = Download(MailedCode());
        var manifest = new JavaScriptSerializer().Deserialize<PayloadManifest>(File.ReadAllText(Path.Combine(InstallerTests.Root(), "src", "installer-manifest.json")));
        try { InstallerCore.Extract(payload, manifest, null); }
        finally { File.Delete(payload); }
    }

    [Fact]
    public void RefusalsReachTheUserAsTheirMessages()
    {
        Assert.Equal(InstallerCore.ErrorMessage("registration_required"), Refusal(() => SendCode("stranger@example.com", "1.0.0")));
        // Both refusals come before the send is counted, so only successful sends use up the three
        // allowed per five minutes.
        Assert.Equal(InstallerCore.ErrorMessage("version_changed"), Refusal(() => SendCode(Member, "0.9.0")));
        SendCode(Member, "1.0.0");
        var code = MailedCode();
        // This picks a six-digit code that surely differs from the mailed one.
        Assert.Equal(InstallerCore.ErrorMessage("code"), Refusal(() => Download(code == "000000" ? "000001" : "000000")));
        File.Delete(Download(code));
        // A code serves once, so reusing it after the download is refused.
        Assert.Equal(InstallerCore.ErrorMessage("code"), Refusal(() => Download(code)));
    }
}
