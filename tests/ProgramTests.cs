/*
 * The tests run the built SCOMCert.exe under mono and check its exit code, its stdout and the
 * certificate folders of mono's stores. Each test instance gets a fresh temp folder prepared by
 * stubs/setup. Run points XDG_CONFIG_HOME into that folder and puts stubs first on PATH.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Runs the built SCOMCert.exe under mono as a user does: in a folder made ready by stubs/setup DFW,
// with its own user stores, and its own domain (unshare --uts) so that each run's CN is its own.
public class ProgramTests
{
    /// <summary>
    /// Climbs four folders from the test output folder; the stubs and the built exe are found from
    /// here.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own folder.
    /// </summary>
    readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    public ProgramTests()
    {
        // Waits for setup so the prepared files exist before any Run.
        Process.Start(new ProcessStartInfo(Root + "/stubs/setup", "DFW") { WorkingDirectory = Dir })!.WaitForExit();
    }

    (int, string) Run(string domain, string args, string before = "")
    {
        var psi = new ProcessStartInfo("unshare") { WorkingDirectory = Dir, RedirectStandardOutput = true };
        // Inside sh, $0 is the exe path and $1 the domain. The `before` text runs in the new mount
        // namespace first, so its mounts stay inside this run. exec makes mono's exit code the
        // process's.
        foreach (var a in new[] { "-m", "-u", "sh", "-c", before + "domainname $1; exec mono $0 " + args, Root + "/src/bin/Debug/net48/SCOMCert.exe", domain })
            psi.ArgumentList.Add(a);
        psi.Environment["XDG_CONFIG_HOME"] = Dir + "/cfg";
        psi.Environment["PATH"] = Root + "/stubs:" + psi.Environment["PATH"];
        var p = Process.Start(psi)!;
        // Reading all output before WaitForExit keeps a full pipe from blocking the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>
    /// A missing folder counts as holding nothing, and every file in it is loaded as a certificate.
    /// </summary>
    static bool StoreHolds(string folder, Func<X509Certificate2, bool> match) =>
        Directory.Exists(folder) && Directory.GetFiles(folder).Any(f => match(X509CertificateLoader.LoadCertificateFromFile(f)));

    [Fact]
    public void WholeRunInstallsCaMovesCertAndHandsPfxToScom()
    {
        // The domain is "t" plus 8 hex digits, so the expected CN is the host name plus "." plus
        // that domain.
        string domain = "t" + Guid.NewGuid().ToString("N")[..8], fqdn = Dns.GetHostName() + "." + domain;
        var (code, output) = Run(domain, "DFW /v");
        Assert.Equal(0, code);
        Assert.Contains("subject=CN = " + fqdn + "\nissuer=CN = DFWRack-SubCA\nprivate key: yes", output);
        var ca = File.ReadAllBytes(Dir + "/caDFW.p7b");
        Assert.True(StoreHolds("/usr/share/.mono/certs/Trust", c => c.RawData.SequenceEqual(ca)));
        // After the move the user's My folder holds no certificate, while the machine's My folder
        // holds the new one.
        Assert.False(StoreHolds(Dir + "/cfg/.mono/certs/My", c => true));
        Assert.True(StoreHolds("/usr/share/.mono/certs/My", c => c.Subject == "CN=" + fqdn));
        Assert.False(File.Exists(Dir + "/c:\\scom.pfx"));
    }

    [Fact]
    public void HkgRunsAsDfw()
    {
        // An HKG run is expected to report DFW's certificate file and URL.
        var (code, output) = Run("hkg", "HKG /v");
        Assert.Equal(0, code);
        Assert.Contains("strCertFile=caDFW.p7b", output);
        Assert.Contains("https://DFWrackca.gallerel.com/certsrv/", output);
    }

    [Fact]
    public void WithoutVerboseNoLogLineIsPrinted()
    {
        var (code, output) = Run("quiet", "DFW");
        Assert.Equal(0, code);
        Assert.DoesNotMatch("ParseArguments|Install|MoveCert|ExportCert|ImportCertIntoSCOM", output);
    }

    [Theory]
    [InlineData("FW", "*** 'FW' is not a valid DC.")]
    [InlineData("", "*** '' is not a valid DC.")]
    [InlineData("DFW /v x", "*** Wrong number or arguments ***")]
    [InlineData("IAD", "*** Certificate File caIAD.p7b does not exist ***")]
    [InlineData("DFW", "*** This utility should not be run", "DFW.Intensive.int")]
    public void RefusalsShowUsageAndExitOne(string args, string message, string domain = "x")
    {
        var (code, output) = Run(domain, args);
        Assert.Equal(1, code);
        Assert.StartsWith(message, output);
        Assert.Contains("usage: SCOMCert <datacenter> [/v]", output);
    }

    [Theory]
    [InlineData("mount -t tmpfs none '/Program Files'; ", "*** Unable to start web browser", "MoveCert")]
    [InlineData("mount -t tmpfs none '/Program Files'; mkdir -p '/Program Files/Internet Explorer' $XDG_CONFIG_HOME/.mono/certs/My; ln -s /bin/true '/Program Files/Internet Explorer/iexplore.exe'; ",
        "*** No certificate CN=", "ImportCertIntoSCOM")]
    [InlineData("PATH=/usr/bin:/bin; ", "*** Unable to start MOMCertImport.exe", "subject=")]
    public void FailedStepIsReportedAndLaterStepsSkipped(string before, string message, string skipped)
    {
        var (code, output) = Run("failed", "DFW /v", before);
        // A failed step still exits 0; only the message and the absence of a later step's output
        // show it.
        Assert.Equal(0, code);
        Assert.Contains(message, output);
        Assert.DoesNotContain(skipped, output);
    }
}
