using SQLParity.Core.Config;
using SqlServerStandIn;
using SqlServerStandIn.Tds;

namespace SQLParity.Tests;

/// <summary>
/// Three stand-in SQL Servers on free ports, started from copies of the example state files, with
/// SQLParity's settings and stored passwords pointing a group "Production" at them; the files live
/// in a temporary root of their own.
/// </summary>
sealed class StandIns : IDisposable
{
    public const string Group = "Production";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "sqlparity-test-" + Guid.NewGuid().ToString("N"));
    public readonly List<InstanceState> States = new();
    public readonly List<string> Names = new();
    private readonly List<TdsServer> _servers = new();

    public StandIns()
    {
        Directory.CreateDirectory(Root);
        Paths.RootOverride = Root;
        foreach (var n in new[] { "sql01", "sql02", "sql03" })
        {
            var file = Path.Combine(Root, n + ".json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example", n + ".json"), file);
            var state = InstanceState.Load(file);
            var server = new TdsServer(new StandInEngine(state, file), 0);
            server.Start();
            States.Add(state);
            _servers.Add(server);
            Names.Add("127.0.0.1," + server.Port);
        }
        Save(Settings());
    }

    /// <summary>The example settings, with these servers' ports.</summary>
    public SQLParitySettings Settings()
    {
        var s = SettingsLoader.Load(Path.Combine(AppContext.BaseDirectory, "example", "settings.json"));
        for (var i = 0; i < 3; i++)
        {
            s.Servers[i].Name = Names[i];
            s.Groups[0].Members[i] = Names[i];
        }
        s.Groups[0].Reference = Names[0];
        return s;
    }

    /// <summary>Saves the settings with the stand-ins' password for every SQL sign-in, and loads them back.</summary>
    public SQLParitySettings Save(SQLParitySettings s, string password = "Parity#2026")
    {
        var changes = new CredentialChanges();
        foreach (var server in s.Servers) changes.Set[server.Name] = password;
        Xunit.Assert.Empty(ConfigInstaller.Install(s, changes));
        return SettingsLoader.Load();
    }

    public void Dispose()
    {
        foreach (var s in _servers) s.Dispose();
        Paths.RootOverride = null;
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
