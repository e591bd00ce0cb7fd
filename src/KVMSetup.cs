using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public sealed class PayloadManifest
{
    public string slug { get; set; }
    public string version { get; set; }
    public string sha256 { get; set; }
    public int bytes { get; set; }
}

public static class InstallerCore
{
    // Size in bytes (16,777,216).
    public const int Limit = 16 * 1024 * 1024;
    public static readonly string Base = Environment.GetEnvironmentVariable("MEMBERS_API") ?? "https://zenmevex.com/api/members/";
    public static readonly string[] Files = new[] {
        "ZenmevexKVM.exe",
        "ZenmevexKVM.MCP.exe",
        "ZenmevexKVMAccess.exe",
        "ZenmevexKVMWorker.exe",
        "Install-Access.ps1",
        "Uninstall-Access.ps1",
        "MonitorControl.exe",
        "MonitorAgent.exe",
        "Install-Monitor.ps1",
        "Uninstall-Monitor.ps1"
    };
    public static void Validate(PayloadManifest manifest)
    {
        // \A and \z anchor the whole string, so a trailing newline can't pass as "$" would let it.
        // bytes must be 1 to Limit (16,777,216).
        if (manifest == null ||
            manifest.slug != "kvm-win-x64" ||
            !Regex.IsMatch(manifest.version ?? string.Empty, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Regex.IsMatch(manifest.sha256 ?? string.Empty, @"\A[0-9a-f]{64}\z") ||
            manifest.bytes < 1 || manifest.bytes > Limit)
            throw new InvalidDataException("설치 프로그램 정보가 올바르지 않습니다. 홈페이지에서 다시 받아 주세요.");
    }
    public static string ErrorMessage(string code)
    {
        switch (code)
        {
            case "registration_required": return "먼저 Zenmevex 홈페이지에서 회원가입을 해 주세요.";
            case "code": return "인증번호가 틀렸거나 만료·사용되었습니다. 새 인증번호를 받아 주세요.";
            case "rate": return "요청이 많습니다. 잠시 기다린 뒤 다시 시도해 주세요.";
            case "version_changed": return "새 설치 프로그램이 나왔습니다. 홈페이지에서 다시 받아 주세요.";
            case "disabled": return "사용할 수 없는 회원 계정입니다.";
            case "not_found": return "이 설치본은 아직 배포 준비 중입니다.";
            default: return "설치 서버에 연결하지 못했습니다. 네트워크 상태를 확인하고 다시 시도해 주세요.";
        }
    }
    public static void Request(string action, object body, string destination)
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Base + action);
        request.Method = "POST"; request.ContentType = "application/json";
        request.Headers["Origin"] = "https://zenmevex.com";
        request.UserAgent = "Zenmevex-KVM-Installer/0.5.2";
        request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        // Decompressed bytes are what the size limits below count.
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
        request.ContentLength = bytes.Length;
        try
        {
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // With redirects off, only 200 counts as success. A null code maps to the default
                // message.
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException(ErrorMessage(null));
                using (var input = response.GetResponseStream())
                    if (destination == null)
                    {
                        // One byte more than the 4096 allowed: if all 4097 fill, the reply was
                        // over 4096 bytes and is refused.
                        var buffer = new byte[4097]; int used = 0, read;
                        while ((read = input.Read(buffer, used, buffer.Length - used)) > 0)
                        {
                            used += read; if (used == buffer.Length) throw new IOException(ErrorMessage(null));
                        }
                    }
                    else using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[64 * 1024]; int read, total = 0;
                        // An overall limit on the whole download. ReadWriteTimeout alone only
                        // limits each single read.
                        var deadline = DateTime.UtcNow.AddSeconds(120);
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Counts bytes as they arrive, so the cap holds even when the server
                            // sends no length.
                            total += read; if (total > Limit || DateTime.UtcNow > deadline) throw new IOException("다운로드 크기 또는 대기 시간을 초과했습니다.");
                            output.Write(buffer, 0, read);
                        }
                    }
            }
        }
        catch (WebException exception)
        {
            string code = null;
            // Only the first 4096 bytes of an error body are read, in one call. A body that isn't
            // JSON, or has no "error" key, leaves code null and falls to the default message.
            if (exception.Response != null) using (var response = exception.Response)
            using (var input = response.GetResponseStream())
            {
                var buffer = new byte[4096]; var read = input.Read(buffer, 0, buffer.Length);
                try
                {
                    var error = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(buffer, 0, read));
                    if (error.ContainsKey("error")) code = error["error"] as string;
                }
                catch { }
            }
            throw new IOException(ErrorMessage(code));
        }
    }
    public static void Extract(string path, PayloadManifest manifest, string destination)
    {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            VerifyStream(stream, manifest, destination);
    }
    public static void VerifyStream(Stream stream, PayloadManifest manifest, string destination)
    {
        Validate(manifest);
        // Hashing and then reopening the same bytes as an archive needs a stream that can rewind.
        if (!stream.CanSeek || !stream.CanRead) throw new InvalidDataException("검증 가능한 설치 파일이 아닙니다.");
        stream.Position = 0;
        string hash;
        using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        // Both the length and the lowercase hex digest must match the manifest. Validate only
        // admits lowercase digits, so the comparison is ordinal.
        if (stream.Length != manifest.bytes || hash != manifest.sha256)
            throw new InvalidDataException("파일 검증에 실패했습니다. 설치하지 않았습니다.");
        // Hashing reads the stream to its end, so it is rewound before the archive reads it again.
        stream.Position = 0;
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
        {
            var expected = new HashSet<string>(Files, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long size = 0;
            foreach (var entry in archive.Entries)
            {
                size += entry.Length;
                // The high 16 bits of the external attributes carry the Unix file mode, and 0xa000
                // in its type bits marks a symbolic link, so link entries are refused even when
                // the name matches.
                int type = (entry.ExternalAttributes >> 16) & 0xf000;
                // Names must match the list exactly, ordinally, so no entry can hold a folder part
                // or "..". Duplicates are caught case-insensitively. The running total also caps
                // the combined uncompressed size at Limit, not just each entry.
                if (!expected.Contains(entry.FullName) || !seen.Add(entry.FullName) ||
                    entry.Length > Limit || size > Limit || type == 0xa000)
                    throw new InvalidDataException("설치 파일 구성이 올바르지 않습니다.");
            }
            // Every listed file must be present. With ten names, nine valid entries still fail
            // here.
            if (seen.Count != expected.Count) throw new InvalidDataException("필요한 설치 파일이 없습니다.");
            // A null destination means verify only. The archive was already fully checked above.
            if (destination == null) return;
            // CreateNew makes extraction fail rather than overwrite a file already in the
            // destination.
            foreach (var entry in archive.Entries)
            using (var input = entry.Open())
            using (var output = new FileStream(Path.Combine(destination, entry.FullName), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                input.CopyTo(output);
        }
    }
}

public sealed class Setup : Form
{
    /// <summary>
    /// Set in Main before either the form or the apply step reads it.
    /// </summary>
    static PayloadManifest Manifest;
    bool busy;
    TextBox email = new TextBox(), code = new TextBox();
    Button send = new Button(), install = new Button();
    CheckBox autostart = new CheckBox();
    Label status = new Label();
    const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZenmevexKVM";
    public Setup()
    {
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); }
        catch { }
        Text = "Zenmevex KVM · Windows 11 클라이언트 설치";
        ClientSize = new Size(510, 475); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10f); BackColor = Color.FromArgb(246, 244, 238);
        var title = new Label { Text = "Zenmevex KVM", Font = new Font("Segoe UI", 22f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 20) };
        Controls.Add(title);
        AddLabel("Windows 11 입력 수신 앱과 잠금 화면 입력 서비스를 설치합니다.", 75);
        AddLabel("Zenmevex 가입 이메일", 119);
        email.SetBounds(26, 146, 455, 28); Controls.Add(email);
        send.Text = "인증번호 받기"; send.SetBounds(26, 183, 150, 32); send.Click += async (_, __) => await Send();
        Controls.Add(send);
        var signup = new LinkLabel { Text = "회원가입 / 홈페이지", Location = new Point(195, 190), AutoSize = true };
        signup.LinkClicked += (_, __) => Process.Start("https://zenmevex.com/presets/account.html?mode=signup");
        Controls.Add(signup);
        AddLabel("이메일로 받은 6자리 인증번호", 232);
        code.SetBounds(26, 258, 165, 28); code.UseSystemPasswordChar = true; Controls.Add(code);
        autostart.Text = "로그인 시 클라이언트 창 자동 실행"; autostart.Checked = true;
        autostart.SetBounds(26, 301, 450, 28); Controls.Add(autostart);
        status.SetBounds(26, 336, 455, 58);
        status.Text = "설치 후 실행·제거에는 회원 인증이 없습니다.\n연결 준비: 같은 LAN · SSH 키 인증 · Mac에서 컴퓨터 등록";
        Controls.Add(status);
        install.Text = "인증하고 설치"; install.SetBounds(26, 406, 455, 42);
        install.Click += async (_, __) => await Install(); Controls.Add(install);
        // Keeps the window open while a request or install is in progress.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }
    static string Destination { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zenmevex", "KVM"); } }
    static bool Administrator { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }
    static string Quote(string value)
    {
        // A quote or line break would split the command line built from this value.
        if (value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) throw new IOException("Invalid path");
        return "\"" + value + "\"";
    }
    static void SecureDirectory(string path)
    {
        var directory = new DirectoryInfo(path);
        // Walks up to the drive root ("C:\" has length 3) and refuses any existing folder on the
        // path that is a junction or link.
        for (var ancestor = directory; ancestor != null && ancestor.FullName.Length > 3; ancestor = ancestor.Parent)
            if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("연결된 설치 폴더는 사용할 수 없습니다.");
        // Drops inherited entries so only Administrators and SYSTEM, with Administrators as owner,
        // can change what is staged here.
        var security = new DirectorySecurity(); security.SetAccessRuleProtection(true, false);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetOwner(administrators);
        foreach (var sid in new[] { administrators, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        // An existing folder gets the same protected ACL instead of keeping its old one.
        if (!directory.Exists) directory.Create(security); else directory.SetAccessControl(security);
    }
    static int PowerShell(string file, string arguments)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(file) + " " + arguments);
        start.UseShellExecute = false; start.CreateNoWindow = true;
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
    static void EnsureWindows11()
    {
        int build;
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
        {
            // Requires 64-bit client Windows on native AMD64 with build 22000 or later. An ARM64
            // system reports a different PROCESSOR_ARCHITECTURE and is refused.
            if (!Environment.Is64BitOperatingSystem || key == null ||
                Convert.ToString(key.GetValue("InstallationType")) != "Client" ||
                !string.Equals(Convert.ToString(Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager\Environment",
                    "PROCESSOR_ARCHITECTURE", string.Empty)), "AMD64", StringComparison.OrdinalIgnoreCase) ||
                !int.TryParse(Convert.ToString(key.GetValue("CurrentBuildNumber")), out build) || build < 22000)
                throw new IOException("Windows 11 x64에서 실행하는 설치 프로그램입니다.");
        }
    }
    /// <summary>
    /// Starts this same executable through UAC and returns its exit code. Callers wait on it
    /// synchronously.
    /// </summary>
    static int Elevate(string arguments)
    {
        var start = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, arguments);
        start.UseShellExecute = true; start.Verb = "runas";
        using (var process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }
    static void Apply(string payload, string sid, bool auto)
    {
        // Only accepts account SIDs of the form S-1-5-21 plus four subauthorities. The value comes
        // from the command line.
        if (!Regex.IsMatch(sid, @"\AS-1-5-21-(?:[0-9]+-){3}[0-9]+\z")) throw new IOException("설치 사용자 계정을 확인하지 못했습니다.");
        if (Process.GetProcessesByName("ZenmevexKVM").Length > 0) throw new IOException("실행 중인 Zenmevex KVM을 종료한 뒤 다시 설치하세요.");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenmevex", "KVMInstaller");
        SecureDirectory(root);
        // A fresh staging folder per run under the protected root. The finally below removes it
        // whether or not the install succeeds.
        var staging = Path.Combine(root, "apply-" + Guid.NewGuid().ToString("N"));
        SecureDirectory(staging);
        try
        {
            // Verifies again in the elevated process, from the downloaded path, before any script
            // runs.
            InstallerCore.Extract(payload, Manifest, staging);
            var code = PowerShell(Path.Combine(staging, "Install-Access.ps1"), "-AuthorizedUserSid " + sid + (auto ? "" : " -NoAutoStart"));
            if (code != 0) throw new IOException("설치를 마치지 못했습니다. 실행 중인 KVM을 종료하고 다시 시도하세요.");
            var uninstaller = Path.Combine(Destination, "Uninstall.exe");
            // Copies this executable so the uninstall entry can run it later with "--uninstall".
            // Any earlier copy is overwritten.
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "Zenmevex KVM Client (Windows 11)");
                key.SetValue("DisplayVersion", Manifest.version);
                key.SetValue("Publisher", "Zenmevex");
                key.SetValue("InstallLocation", Destination);
                key.SetValue("DisplayIcon", Path.Combine(Destination, "ZenmevexKVM.exe"));
                key.SetValue("UninstallString", Quote(uninstaller) + " --uninstall");
                // Stored as DWORD values, which hide the modify and repair actions for this entry.
                key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
        }
        finally { try { Directory.Delete(staging, true); } catch { } }
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool MoveFileEx(string oldName, string newName, int flags);
    static int Uninstall(bool confirmed = false)
    {
        // The elevated child is started with "--uninstall-confirmed", so the question is asked
        // once.
        if (!confirmed && MessageBox.Show("클라이언트와 입력 서비스를 제거할까요? 사용자 설정은 보존합니다.\n인터넷이나 회원 인증은 필요하지 않습니다.",
                "Zenmevex KVM 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // Checked before elevation so a running client stops the removal without a UAC prompt.
        if (Process.GetProcessesByName("ZenmevexKVM").Length > 0)
            throw new IOException("실행 중인 Zenmevex KVM을 종료한 뒤 다시 제거하세요.");
        if (!Administrator) return Elevate("--uninstall-confirmed");
        if (PowerShell(Path.Combine(Destination, "Uninstall-Access.ps1"), "") != 0)
            throw new IOException("제거하지 못했습니다. 앱을 닫고 다시 시도하세요.");
        // false: a missing key is not an error, so repeat uninstalls still finish.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        var uninstaller = Path.Combine(Destination, "Uninstall.exe"); bool scheduled = false;
        if (File.Exists(uninstaller))
            try {
                var aside = Path.Combine(Destination, ".uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                // A running executable can't be deleted. It is renamed aside, then flag 4
                // (MOVEFILE_DELAY_UNTIL_REBOOT) with a null target deletes it at the next restart.
                File.Move(uninstaller, aside); scheduled = MoveFileEx(aside, null, 4);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        MessageBox.Show("클라이언트를 제거했습니다. 사용자 설정은 보존했습니다." +
            (scheduled ? "\n제거 도구 파일은 다음 재부팅 때 정리됩니다." : ""), "제거 완료");
        return 0;
    }
    [STAThread]
    public static int Main(string[] args)
    {
        // Diagnostic modes print to the console instead of showing dialogs.
        bool diagnostic = args.Length > 0 && (args[0] == "--inspect" || args[0] == "--validate-payload");
        if (!diagnostic) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
        try
        {
            // Uninstall runs before the manifest and Windows checks, so removal never depends on
            // them.
            if (args.Length == 1 && (args[0] == "--uninstall" || args[0] == "--uninstall-confirmed")) return Uninstall(args[0] == "--uninstall-confirmed");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("installer-manifest.json"))
            using (var reader = new StreamReader(stream))
                Manifest = new JavaScriptSerializer().Deserialize<PayloadManifest>(reader.ReadToEnd());
            InstallerCore.Validate(Manifest);
            if (args.Length == 1 && args[0] == "--inspect")
            {
                Console.WriteLine(new JavaScriptSerializer().Serialize(Manifest)); return 0;
            }
            if (args.Length == 2 && args[0] == "--validate-payload")
            {
                InstallerCore.Extract(args[1], Manifest, null);
                Console.WriteLine("Payload integrity and entry validation PASS"); return 0;
            }
            EnsureWindows11();
            // Internal elevated step: payload path, account SID, then "auto" or "manual". It is
            // only accepted with exactly these four arguments.
            if (args.Length == 4 && args[0] == "--apply" && (args[3] == "auto" || args[3] == "manual"))
            {
                if (!Administrator) throw new IOException("관리자 권한이 필요합니다."); Apply(args[1], args[2], args[3] == "auto"); return 0;
            }
            // Exit codes: 0 success, 1 error, 2 unknown arguments.
            if (args.Length != 0) return 2;
            Application.Run(new Setup()); return 0;
        }
        catch (Exception exception)
        {
            // Only IOException messages are written for the user. Any other failure gets a fixed
            // general message.
            var text = exception is IOException ? exception.Message : "설치 프로그램을 확인하지 못했습니다. 홈페이지에서 다시 받아 주세요.";
            if (diagnostic) Console.Error.WriteLine(text); else MessageBox.Show(text, "Zenmevex KVM", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    void AddLabel(string text, int y)
    {
        Controls.Add(new Label { Text = text, Location = new Point(26, y), Width = 460, Height = 26 });
    }
    string Address()
    {
        // Trimmed and lowercased before sending. 254 is the longest address accepted.
        var address = email.Text.Trim().ToLowerInvariant();
        if (address.Length > 254 || !Regex.IsMatch(address, @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z"))
            throw new IOException("가입 이메일을 입력하세요.");
        return address;
    }
    void Busy(bool value)
    {
        busy = value; send.Enabled = email.Enabled = code.Enabled = autostart.Enabled = install.Enabled = !value;
    }
    async Task Send()
    {
        Busy(true);
        try
        {
            var address = Address();
            await Task.Run(() => InstallerCore.Request("installer/send-code", new { email = address, slug = Manifest.slug, version = Manifest.version }, null));
            MessageBox.Show("인증번호를 보냈습니다. 메일함과 스팸함을 확인해 주세요.", "인증번호 전송", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { Busy(false); }
    }
    async Task Install()
    {
        Busy(true);
        string payload = null;
        try
        {
            var address = Address();
            var number = code.Text.Trim();
            if (!Regex.IsMatch(number, "\\A[0-9]{6}\\z")) throw new IOException("인증번호 6자리를 입력하세요.");
            payload = Path.Combine(Path.GetTempPath(), "zenmevex-kvm-" + Guid.NewGuid().ToString("N") + ".kvmpayload");
            // Read before elevation, because the elevated process may run under a different
            // account. The script then authorizes the signed-in user.
            var sid = WindowsIdentity.GetCurrent().User.Value;
            var auto = autostart.Checked;
            await Task.Run(() => InstallerCore.Request("install/" + Manifest.slug, new { email = address, code = number, version = Manifest.version }, payload));
            int result = await Task.Run(() =>
            {
                // Checks the package before the UAC prompt, so a bad download never asks for
                // rights.
                InstallerCore.Extract(payload, Manifest, null);
                return Elevate("--apply " + Quote(payload) + " " + sid + (auto ? " auto" : " manual"));
            });
            if (result != 0) throw new IOException("설치 또는 권한 동의를 완료하지 못했습니다.");
            // Runs in this non-elevated process, so it acts as the signed-in user after the
            // elevated install.
            result = await Task.Run(() =>
                PowerShell(Path.Combine(Destination, "Install-Monitor.ps1"),
                    "-AgentPath " + Quote(Path.Combine(Destination, "MonitorAgent.exe"))));
            if (result != 0) throw new IOException("컴퓨터 제어를 켜지 못했습니다.");
            MessageBox.Show("설치를 완료했습니다. 잠긴 PC는 PIN을 입력한 뒤 잠금 화면에서도 입력할 수 있습니다.",
                "설치 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "설치 실패", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            // The temporary package is removed whatever the result, also after a failed download,
            // a refused package or a cancelled prompt.
            try { File.Delete(payload); } catch { }
            Busy(false);
        }
    }
}
