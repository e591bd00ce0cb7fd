using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// CallerFilePath is filled in by the compiler with this source file's path, so Root is the
    /// folder above tests whatever the working directory is.
    /// </summary>
    internal static string Root([CallerFilePath] string file = "") { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..")); }
    static readonly string Payload = Path.Combine(Root(), "stubs", "kvm-win-x64.kvmpayload");

    /// <summary>
    /// Both Out and Error go into one writer, and the console is restored in finally, so a throwing
    /// Setup.Main still leaves the console as it was.
    /// </summary>
    static int Main(out string output, params string[] args)
    {
        var writer = new StringWriter();
        var (outWas, errorWas) = (Console.Out, Console.Error);
        Console.SetOut(writer); Console.SetError(writer);
        try { return Setup.Main(args); }
        finally { Console.SetOut(outWas); Console.SetError(errorWas); output = writer.ToString(); }
    }

    [Fact]
    public void InspectPrintsTheEmbeddedManifest()
    {
        Assert.Equal(0, Main(out var output, "--inspect"));
        var bytes = File.ReadAllBytes(Payload);
        Assert.Contains("\"slug\":\"kvm-win-x64\",\"version\":\"1.0.0\"", output);
        Assert.Contains("\"sha256\":\"" + Hash(bytes) + "\",\"bytes\":" + bytes.Length, output);
    }

    [Fact]
    public void ValidatePayloadPassesTheShippedPayloadAndFailsAChangedCopy()
    {
        Assert.Equal(0, Main(out var output, "--validate-payload", Payload));
        Assert.Contains("Payload integrity and entry validation PASS", output);
        var copy = Path.GetTempFileName();
        // Flipping one bit in the middle keeps the file's length, so a length check alone cannot
        // fail this copy.
        var bytes = File.ReadAllBytes(Payload); bytes[bytes.Length / 2] ^= 1; File.WriteAllBytes(copy, bytes);
        try { Assert.Equal(1, Main(out output, "--validate-payload", copy)); }
        finally { File.Delete(copy); }
        Assert.DoesNotContain("PASS", output);
    }

    // Runs on the drive that stubs/start --tests prepares, as root and with a display, as the window's elevated step.
    [Fact]
    public void ApplyInstallsThePayloadAndItsUninstallEntry()
    {
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZenmevexKVM";
        // With throwOnMissingSubKey false, a missing key is not an error, and a key left by an
        // earlier run cannot satisfy the asserts below.
        Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        var drive = Path.Combine(Root(), "tests", "bin", "drive");
        var start = new ProcessStartInfo("mono", "\"" + typeof(Setup).Assembly.Location + "\" --apply \"" + Payload + "\" S-1-5-21-1-2-3-1001 auto")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = drive };
        string output;
        using (var process = Process.Start(start))
        {
            // Reading standard output to the end before WaitForExit keeps a full pipe from
            // blocking the child.
            output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
        Assert.Contains("authorized S-1-5-21-1-2-3-1001", output);
        var destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zenmevex", "KVM");
        foreach (var file in InstallerCore.Files.Concat(new[] { "Uninstall.exe" }))
            Assert.True(File.Exists(Path.Combine(drive, destination, file)), file);
        using (var key = Registry.LocalMachine.OpenSubKey(UninstallKey))
        {
            Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
            Assert.Equal("\"" + Path.Combine(destination, "Uninstall.exe") + "\" --uninstall", key.GetValue("UninstallString"));
        }
    }

    static string Hash(byte[] bytes)
    {
        // This gives lowercase hex without dashes, for example bytes AB 01 give "ab01". The case
        // matters, since a digest of 'A's is refused below.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    // A zip of the listed names in order; "-NAME" leaves one out, "+NAME" adds one, "@NAME" makes one a symbolic link.
    static byte[] Zip(params string[] changes)
    {
        // Except also drops duplicate names. Added names come after the listed ones.
        var names = InstallerCore.Files.Except(changes.Where(c => c[0] == '-').Select(c => c.Substring(1)))
            .Concat(changes.Where(c => c[0] == '+').Select(c => c.Substring(1)));
        using (var memory = new MemoryStream())
        {
            // leaveOpen keeps the memory stream alive, and disposing the archive first writes its
            // central directory, so ToArray must come after this block.
            using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var name in names)
                {
                    var entry = archive.CreateEntry(name);
                    // The high 16 bits hold the Unix mode, and 0xa1ff is 0xa000 (symbolic link)
                    // plus 0x1ff (0777).
                    if (changes.Contains("@" + name)) entry.ExternalAttributes = 0xa1ff << 16;
                    using (var stream = entry.Open()) stream.WriteByte(1);
                }
            return memory.ToArray();
        }
    }

    static PayloadManifest ManifestOf(byte[] bytes)
    {
        // The hash and length match the given bytes, so any refusal comes from the entries
        // themselves.
        return new PayloadManifest { slug = "kvm-win-x64", version = "1.0.0", sha256 = Hash(bytes), bytes = bytes.Length };
    }

    static string Refusal(byte[] bytes, PayloadManifest manifest)
    {
        return Assert.Throws<InvalidDataException>(() => InstallerCore.VerifyStream(new MemoryStream(bytes), manifest, null)).Message;
    }

    [Theory]
    [InlineData("-ZenmevexKVM.exe", "+sub/ZenmevexKVM.exe")]
    [InlineData("+ZenmevexKVM.exe")]
    [InlineData("+zenmevexkvm.exe")]
    [InlineData("@MonitorAgent.exe")]
    public void VerifyStreamRefusesEntriesOutsideTheList(params string[] changes)
    {
        var bytes = Zip(changes);
        // The rows move a name into a folder, add a listed name again, add a case variant and mark
        // an entry as a symbolic link. All must give the same message.
        Assert.Equal("설치 파일 구성이 올바르지 않습니다.", Refusal(bytes, ManifestOf(bytes)));
    }

    [Fact]
    public void VerifyStreamRefusesAMissingEntryAndAHashOrLengthMismatch()
    {
        var bytes = Zip("-Uninstall-Monitor.ps1");
        Assert.Equal("필요한 설치 파일이 없습니다.", Refusal(bytes, ManifestOf(bytes)));
        bytes = Zip();
        var manifest = ManifestOf(bytes);
        // The hash is right and the length is off by one.
        manifest.bytes++;
        Assert.Equal("파일 검증에 실패했습니다. 설치하지 않았습니다.", Refusal(bytes, manifest));
        manifest = ManifestOf(Zip("@MonitorAgent.exe"));
        // The length is right and the hash belongs to other bytes.
        manifest.bytes = bytes.Length;
        Assert.Equal("파일 검증에 실패했습니다. 설치하지 않았습니다.", Refusal(bytes, manifest));
        // The unchanged zip passes with its own manifest, so the refusals above come from the
        // changes.
        InstallerCore.VerifyStream(new MemoryStream(bytes), ManifestOf(bytes), null);
    }

    [Theory]
    [InlineData("kvm-mac", "1.0.0", 'a', 1)]
    [InlineData("kvm-win-x64", "1.0.0\n", 'a', 1)]
    [InlineData("kvm-win-x64", "1.0", 'a', 1)]
    [InlineData("kvm-win-x64", "1.0.0", 'A', 1)]
    [InlineData("kvm-win-x64", "1.0.0", 'a', 0)]
    [InlineData("kvm-win-x64", "1.0.0", 'a', InstallerCore.Limit + 1)]
    public void ValidateRefusesABadManifest(string slug, string version, char digit, int bytes)
    {
        var manifest = new PayloadManifest { slug = slug, version = version, sha256 = new string(digit, 64), bytes = bytes };
        Assert.Throws<InvalidDataException>(() => InstallerCore.Validate(manifest));
    }
}
