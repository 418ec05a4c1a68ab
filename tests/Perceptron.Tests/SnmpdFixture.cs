using System.Diagnostics;

namespace Perceptron.Tests;

/// <summary>
/// Debian's snmpd on udp 127.0.0.1:161 (the port the program queries), with its own config in a temporary folder:
/// the system group, a community seeing only the Ruckus tree, a v3 user (SHA/AES) and a pass script serving a Ruckus Unleashed system and AP table and a
/// switch's BRIDGE-MIB FDB with its ifNames. Stopped when the test class is done.
/// </summary>
public sealed class SnmpdFixture : IDisposable
{
    // "OID type value" in OID order; the pass script answers GET with the same OID and GETNEXT with the first one after it.
    private const string Data = """
        .1.3.6.1.2.1.17.1.4.1.2.7 integer 10107
        .1.3.6.1.2.1.17.1.4.1.2.24 integer 10124
        .1.3.6.1.2.1.17.4.3.1.2.2.94.0.0.4.7 integer 7
        .1.3.6.1.2.1.17.4.3.1.2.2.94.0.0.4.99 integer 24
        .1.3.6.1.2.1.31.1.1.1.1.10107 string Gi1/0/7
        .1.3.6.1.2.1.31.1.1.1.1.10124 string Gi1/0/24
        .1.3.6.1.4.1.25053.1.15.1.1.1.1.1.0 string Lab Unleashed
        .1.3.6.1.4.1.25053.1.15.1.1.1.1.3.0 octet 00 03 7f f0 0d 26
        .1.3.6.1.4.1.25053.1.15.1.1.1.1.9.0 string R750
        .1.3.6.1.4.1.25053.1.15.1.1.1.1.15.0 string 921900000001
        .1.3.6.1.4.1.25053.1.15.1.1.1.1.18.0 string 200.15.6.12
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.2.6.0.3.127.240.13.38 string Office AP
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.2.6.0.3.127.240.13.39 string Hall AP
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.3.6.0.3.127.240.13.38 integer 1
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.3.6.0.3.127.240.13.39 integer 1
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.4.6.0.3.127.240.13.38 string R750
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.4.6.0.3.127.240.13.39 string R650
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.6.6.0.3.127.240.13.39 timeticks 9000000
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.9.6.0.3.127.240.13.38 integer 1
        .1.3.6.1.4.1.25053.1.15.2.1.1.2.1.1.9.6.0.3.127.240.13.39 integer 0

        """;

    private readonly string _dir = Directory.CreateTempSubdirectory("perceptron-snmpd-").FullName;
    private readonly Process _snmpd;

    public SnmpdFixture()
    {
        string At(string name) => Path.Combine(_dir, name);
        File.WriteAllText(At("data"), Data);
        File.WriteAllText(At("pass.sh"), $$"""
            awk -v op="$1" -v req="$2" '
            function cmp(a, b,   x, y, n, m, i) { n = split(a, x, "."); m = split(b, y, "."); for (i = 2; i <= n && i <= m; i++) if (x[i] != y[i]) return x[i] - y[i]; return n - m }
            (op == "-g" && $1 == req) || (op == "-n" && cmp($1, req) > 0) { print $1; print $2; $1 = $2 = ""; sub(/^ +/, ""); print; exit }' {{At("data")}}
            """);
        File.WriteAllText(At("snmpd.conf"), $"""
            agentAddress udp:127.0.0.1:161
            view all included .1
            rocommunity public 127.0.0.1 -V all
            view ruckus included .1.3.6.1.4.1.25053
            rocommunity ruckus 127.0.0.1 -V ruckus
            sysDescr Ruckus Unleashed test agent
            sysObjectID .1.3.6.1.4.1.25053.3.1.4.1
            sysName test-ap
            sysLocation Lab
            createUser v3user SHA authpass123 AES privpass123
            rouser v3user priv
            pass .1.3.6.1.2.1.17 /bin/sh {At("pass.sh")}
            pass .1.3.6.1.2.1.31.1.1.1.1 /bin/sh {At("pass.sh")}
            pass .1.3.6.1.4.1.25053 /bin/sh {At("pass.sh")}
            """);

        var start = new ProcessStartInfo("snmpd", ["-f", "-C", "-c", At("snmpd.conf"), "-m", "", "-Lf", At("log"), "-p", At("pid")]);
        start.Environment["SNMP_PERSISTENT_DIR"] = At("persist");
        _snmpd = Process.Start(start)!;

        // Ready once it logs its version line; it exits instead if it can't bind the port.
        for (var waited = 0; !(File.Exists(At("log")) && File.ReadAllText(At("log")).Contains("NET-SNMP version")); waited += 100)
        {
            if (_snmpd.HasExited || waited > 10_000)
                throw new InvalidOperationException("snmpd did not start: " + (File.Exists(At("log")) ? File.ReadAllText(At("log")) : ""));
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        _snmpd.Kill();
        _snmpd.WaitForExit();
        Directory.Delete(_dir, true);
    }
}
