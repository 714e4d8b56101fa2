/*
 * These tests run the built VpnHelper executable as a child process against the stub programs in
 * stubs/bin. They check its exit code and its printed lines for argument errors, for connect with
 * and without the EAP blob, and for status and disconnect. Each test gets a fresh home folder. Its
 * phonebook is seeded with one entry, Office, and an accounts file that the stubs check
 * credentials against. Run points PATH, LD_LIBRARY_PATH and HOME at the stubs and that folder, so
 * no test sees another's connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Starts the built VpnHelper as the Elleza VPN client does, against the
/// stand-in for Windows Remote Access in stubs/bin, each test in a home folder
/// of its own: its phonebook has the entry Office, and the VPN server accepts
/// alice with the password secret.
/// </summary>
public class VpnHelperTests : IDisposable
{
    /// <summary>
    /// Walks up from the test build output folder, one parent at a time, until a folder containing
    /// stubs/bin is found.
    /// </summary>
    private static readonly string Stubs = FindStubs(new DirectoryInfo(AppContext.BaseDirectory));
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own temporary folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("vpnhelper").FullName;
    private readonly string _pbk;

    public VpnHelperTests()
    {
        _pbk = Path.Combine(_home, ".config", "Microsoft", "Network", "Connections", "Pbk");
        Directory.CreateDirectory(_pbk);
        File.WriteAllText(Path.Combine(_pbk, "rasphone.pbk"), "[Office]\n");
        File.WriteAllText(Path.Combine(_pbk, "accounts.txt"), "alice secret\n");
    }

    public void Dispose()
    {
        Directory.Delete(_home, true);
    }

    // stubs/bin of the checkout that the tests were built in.
    private static string FindStubs(DirectoryInfo dir)
    {
        string bin = Path.Combine(dir.FullName, "stubs", "bin");
        return Directory.Exists(bin) ? bin : FindStubs(dir.Parent);
    }

    // Starts VpnHelper with these arguments: its exit code and the lines it printed.
    private (int, string) Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VpnHelper"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.RedirectStandardOutput = true;
        // The ':' separator assumes a Unix host; putting the stubs first makes their programs win
        // over any of the same name later on PATH.
        psi.Environment["PATH"] = Stubs + ":" + psi.Environment["PATH"];
        psi.Environment["LD_LIBRARY_PATH"] = Stubs;
        psi.Environment["HOME"] = _home;
        // Removed so that the config folder is taken from HOME/.config, which puts the helper's
        // phonebook in _home rather than anywhere the test runner's environment points.
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using (var p = Process.Start(psi))
        {
            // Stdout is read to the end before WaitForExit, so a full pipe buffer can't block the
            // child while the test waits on it.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // Only the final newlines are trimmed, so expected outputs are written without a
            // trailing newline; stderr isn't captured.
            return (p.ExitCode, output.TrimEnd('\n'));
        }
    }

    [Fact]
    public void ArgumentChecksPrintWhatIsWrongAndExit1()
    {
        // The --no-eap-blob flag is dropped before the count check, leaving only one argument, so
        // the usage line is printed.
        Assert.Equal((1, "Usage: VpnHelper <connect|disconnect|status> <entry> [server] [user] [pass] [--no-eap-blob]"),
                     Run("status", "--no-eap-blob"));
        Assert.Equal((1, "connect requires: entry server user pass"), Run("connect", "Office", "vpn", "alice"));
        // The action is matched without regard to case, so "Dial" is reported as "dial".
        Assert.Equal((1, "Unknown action: dial"), Run("Dial", "Office"));
    }

    [Fact]
    public void ConnectStoresTheEapBlobAndDialsThroughRasdial()
    {
        Assert.Equal((1, "EAP_STORE:0\nCRED_STORE:0\nDIALING...\nDIAL_ERR:691"),
                     Run("connect", "Office", "vpn", "alice", "wrong"));
        Assert.Equal((0, "EAP_STORE:0\nCRED_STORE:0\nDIALING...\nCONNECTED"),
                     Run("connect", "Office", "vpn", "alice", "secret"));
    }

    [Fact]
    public void ConnectWithAPasswordOver256BytesDialsWithRasDialW()
    {
        // Each é is 2 bytes in UTF-8, so 129 of them make 258 bytes, just over 256.
        string pass = new string('é', 129);
        File.AppendAllText(Path.Combine(_pbk, "accounts.txt"), "alice " + pass + "\n");
        var (code, output) = Run("connect", "Office", "vpn", "alice", pass);
        string[] lines = output.Split('\n');
        Assert.Equal(0, code);
        // The EAP store fails here, yet the helper still dials. The STATE lines show the path that
        // reports each dial state.
        Assert.Equal(new[] { "EAP_STORE:87", "CRED_STORE:0", "DIALING...", "STATE:0 ERR:0" }, lines.Take(4));
        Assert.Equal("CONNECTED", lines.Last());
    }

    [Fact]
    public void ConnectWithoutEapBlobReportsEachStateOfRasDialW()
    {
        var (code, output) = Run("--no-eap-blob", "connect", "Office", "vpn", "alice", "secret");
        string[] lines = output.Split('\n');
        Assert.Equal(0, code);
        Assert.Equal(new[] { "EAP_STORE:SKIPPED(PEAP)", "CRED_STORE:0", "DIALING..." }, lines.Take(3));
        Assert.All(lines.Skip(3).SkipLast(1), l => Assert.Matches(@"^STATE:\d+ ERR:0$", l));
        Assert.Equal(new[] { "STATE:8192 ERR:0", "CONNECTED" }, lines.TakeLast(2));

        (code, output) = Run("connect", "--no-eap-blob", "Office", "vpn", "alice", "wrong");
        Assert.Equal((1, "DIAL_ERR:691"), (code, output.Split('\n').Last()));

        // Home isn't in the phonebook, so the credential store fails, and both dial errors report
        // that same code.
        Assert.Equal((1, "EAP_STORE:SKIPPED(PEAP)\nCRED_STORE:623\nDIALING...\nDIAL_INIT_ERR:623\nDIAL_ERR:623"),
                     Run("connect", "Home", "vpn", "alice", "secret", "--no-eap-blob"));
    }

    [Fact]
    public void StatusTellsTheStateOfTheEntrysConnection()
    {
        Assert.Equal((0, "DISCONNECTED"), Run("status", "Office"));
        Run("connect", "Office", "vpn", "alice", "secret");
        Assert.Equal((0, "CONNECTED"), Run("STATUS", "Office"));
        // An entry with no connection, even one missing from the phonebook, reads as DISCONNECTED
        // rather than an error.
        Assert.Equal((0, "DISCONNECTED"), Run("status", "Home"));

        // A connection still authenticating (RASCS_Authenticate), as the stand-in keeps it.
        File.WriteAllText(Path.Combine(_pbk, "connections"), "7 5 Office\n");
        Assert.Equal((0, "STATE:5"), Run("status", "Office"));
    }

    [Fact]
    public void DisconnectHangsTheEntryUp()
    {
        Assert.Equal((0, "NOT_CONNECTED"), Run("disconnect", "Office"));
        Run("connect", "Office", "vpn", "alice", "secret");
        Assert.Equal((0, "DISCONNECTED"), Run("disconnect", "Office"));
        Assert.Equal((0, "DISCONNECTED"), Run("status", "Office"));

        // Connections that can't be listed: rasdial.exe /disconnect instead.
        string connections = Path.Combine(_pbk, "connections");
        File.Delete(connections);
        Directory.CreateDirectory(connections);
        var (code, output) = Run("disconnect", "Office");
        string[] lines = output.Split('\n');
        // A directory where the connections file should be makes listing fail, yet the helper
        // falls back and still exits 0.
        Assert.Equal((0, "ENUM_ERR:711", "DISCONNECTED"), (code, lines.First(), lines.Last()));
    }
}
