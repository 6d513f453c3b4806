/*
 * Tests SQLParitySettings validation, server and group lookup, expected-absence exceptions, and
 * saving and loading of the settings file. They also cover how ConfigInstaller and CredentialStore
 * write, merge, rename and clear stored passwords. The Install tests run in sequence against the
 * same config directory, so each step depends on what the one before it stored.
 */
using SQLParity.Core.Config;
using Xunit;

namespace SQLParity.Tests;

public class SettingsTests : TempRoot
{
    /// <summary>
    /// The member "SQL02" differs in case from the server "sql02", so a valid group already depends
    /// on case-insensitive matching.
    /// </summary>
    static SQLParitySettings Valid() => new()
    {
        Servers = { new() { Name = "sql01" }, new() { Name = "sql02", Authentication = AuthMode.Sql, SqlUser = "u", SqlPasswordSet = true } },
        Groups = { new() { Name = "G", Members = { "sql01", "SQL02" } } },
    };

    /// <summary>A change to the valid settings; whether only a check minds it; the one problem it gives.</summary>
    static readonly Dictionary<string, (Action<SQLParitySettings> Change, bool ChecksOnly, string? Problem)> Cases = new()
    {
        ["none"] = (_ => { }, false, null),
        ["server name"] = (s => s.Servers.Add(new() { Name = " " }), false, "A server has no name."),
        ["server twice"] = (s => s.Servers.AddRange([new() { Name = "SQL01.corp.example" }, new() { Name = "tcp:sql01,1433" }]), false, "The server 'sql01' is listed more than once."),
        ["sql user"] = (s => s.Servers[1].SqlUser = "", false, "Server 'sql02' signs in with a SQL login but no user name is set."),
        ["password"] = (s => s.Servers[1].SqlPasswordSet = false, true, "no password is saved"),
        ["group name"] = (s => s.Groups.Add(new() { Name = "" }), false, "A group has no name."),
        ["group twice"] = (s => s.Groups.Add(new() { Name = " g ", Members = { "sql01", "sql02" } }), false, "The group 'G' is listed more than once."),
        ["member"] = (s => s.Groups[0].Members.Add("sql09"), false, "lists 'sql09', which is not one of the servers."),
        ["compare-only"] = (s => s.Groups[0].CompareOnly.Add("sql09"), false, "has 'sql09' as compare-only, but it is not a member."),
        ["reference"] = (s => s.Groups[0].Reference = "sql09", false, "has 'sql09' as its reference server, but it is not a member."),
        ["one member"] = (s => s.Groups[0].Members.RemoveAt(1), true, "fewer than two servers"),
        ["timeout"] = (s => s.ConnectTimeoutSeconds = 0, false, "The timeouts must be at least one second."),
        ["interval"] = (s => s.CheckIntervalMinutes = 0, false, "The checker must run at least every so many minutes"),
        ["no servers"] = (s => { s.Servers.Clear(); s.Groups.Clear(); }, true, "No servers are set up yet"),
        ["no groups"] = (s => s.Groups.Clear(), true, "No group is set up yet"),
    };

    /// <summary>
    /// Exposes the case keys as theory rows, so each change runs as its own test.
    /// </summary>
    public static TheoryData<string> CaseNames => new(Cases.Keys);

    /// <summary>
    /// Validate(true) lists every problem. Validate() leaves out the ones that only stop checks, so
    /// it is empty for those cases and equal to the full list otherwise. Each case yields exactly
    /// one problem, matched as a substring of the first.
    /// </summary>
    [Theory]
    [MemberData(nameof(CaseNames))]
    public void ValidateRefusesValuesAndNamesWhatStopsChecks(string name)
    {
        var (change, checksOnly, problem) = Cases[name];
        var s = Valid();
        change(s);
        var ready = s.Validate(true);
        Assert.Equal(checksOnly ? [] : ready, s.Validate());
        Assert.Equal(problem is null ? 0 : 1, ready.Count);
        if (problem != null) Assert.Contains(problem, ready[0]);
    }

    /// <summary>
    /// "TCP:SQL01.corp.example,1433" finds sql01, because the prefix, domain, default port and case
    /// are ignored. " g " finds G. ScopeFor returns a group's own scope, or the settings-wide Scope
    /// for a group without one and for an unknown name.
    /// </summary>
    [Fact]
    public void FindersMatchServerSpellingsAndGroupNames()
    {
        var s = Valid();
        var own = new SyncScope { Jobs = false };
        s.Groups.Add(new() { Name = "H", Scope = own });
        Assert.Same(s.Servers[0], s.FindServer("TCP:SQL01.corp.example,1433"));
        Assert.Same(s.Groups[0], s.FindGroup(" g "));
        Assert.Same(own, s.ScopeFor("h"));
        Assert.Same(s.Scope, s.ScopeFor("G"));
        Assert.Same(s.Scope, s.ScopeFor("nope"));
    }

    /// <summary>
    /// An exception with an empty group covers every group. Type, name and server match regardless
    /// of spelling and case. The first row is expected absent but is not an exact exception, while
    /// "g" for group G still counts as exact.
    /// </summary>
    [Theory]
    [InlineData("login", "X", "SQL01.corp.example", "H", true, false)]
    [InlineData("Login", "x", "sql01", null, true, true)]
    [InlineData("Job", "j", "sql01", "g", true, true)]
    [InlineData("Job", "j", "sql01", null, true, false)]
    [InlineData("Job", "j", "sql01", "H", false, false)]
    [InlineData("Job", "j", "sql02", "G", false, false)]
    [InlineData("Operator", "j", "sql01", "G", false, false)]
    public void ExpectedAbsenceHoldsForItsServerAndGroup(string type, string name, string server, string? group, bool absent, bool exact)
    {
        var s = new SQLParitySettings { Exceptions = { new() { ObjectType = "Login", Name = "x", Server = "sql01", Group = "" }, new() { ObjectType = "Job", Name = "j", Server = "sql01", Group = "G" } } };
        Assert.Equal(absent, s.IsExpectedAbsent(type, name, server, group));
        Assert.Equal(exact, s.HasException(new() { ObjectType = type, Name = name, Server = server, Group = group }));
    }

    /// <summary>
    /// Enums are saved by name under camelCase keys, and loading and serializing again gives back
    /// the identical text.
    /// </summary>
    [Fact]
    public void SettingsRoundTripWithEnumNames()
    {
        var s = Valid();
        s.ApplyMode = ApplyMode.Manual;
        s.Groups[0].Scope = new() { JobEnabledPolicy = JobEnabledPolicy.PrimaryOnly, ExcludeJobs = { "tmp*" } };
        SettingsLoader.Save(s, Paths.ConfigFile);
        var text = File.ReadAllText(Paths.ConfigFile);
        Assert.Contains("\"applyMode\": \"Manual\"", text);
        Assert.Contains("\"jobEnabledPolicy\": \"PrimaryOnly\"", text);
        Assert.Equal(text, SettingsLoader.Serialize(SettingsLoader.Load()));
    }

    /// <summary>
    /// A missing file and the JSON literal null are refused. Null lists and a null scope load as
    /// empty or default values, and a trailing comma is accepted.
    /// </summary>
    [Fact]
    public void LoadRefusesMissingAndEmptySettings()
    {
        var path = Path.Combine(Root, "s.json");
        Assert.Throws<FileNotFoundException>(() => SettingsLoader.Load(path));
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => SettingsLoader.Load(path));
        File.WriteAllText(path, """{ "servers": null, "groups": [ { "name": "G", "members": null } ], "scope": null, }""");
        var s = SettingsLoader.Load(path);
        Assert.Empty(s.Servers);
        Assert.Empty(s.Groups[0].Members);
        Assert.True(s.Scope.Logins);
    }

    /// <summary>
    /// Invalid settings return problems before anything is written, so the config directory is
    /// never created.
    /// </summary>
    [Fact]
    public void InstallRefusesInvalidSettingsAndWritesNothing()
    {
        var s = Valid();
        s.Groups[0].Members.Add("sql09");
        Assert.NotEmpty(ConfigInstaller.Install(s, new() { Set = { ["sql02"] = "pw" } }));
        Assert.False(Directory.Exists(Paths.ConfigDir));
    }

    /// <summary>
    /// Reads back the saved flag for the single server that signs in with SQL authentication.
    /// </summary>
    static bool PasswordSet() => SettingsLoader.Load().Servers.Single(x => x.Authentication == AuthMode.Sql).SqlPasswordSet;

    /// <summary>
    /// A replacing install keeps passwords only for configured servers, matched without case, so
    /// "old" is dropped. It marks sql02 as set even though the caller cleared the flag, and it
    /// never stores the plaintext. The Windows-auth server sql01 keeps its entry but not the flag.
    /// </summary>
    [Fact]
    public void InstallMergesOrReplacesStoredPasswords()
    {
        var s = Valid();
        s.Servers[1].SqlPasswordSet = false;
        Assert.Empty(ConfigInstaller.Install(s, new() { Set = { ["SQL02"] = "Secret-123", ["sql01"] = "w", ["old"] = "x" } }));
        Assert.True(PasswordSet());
        Assert.Equal(new[] { "sql01", "SQL02" }, CredentialStore.Load().Keys.OrderBy(k => k));
        Assert.DoesNotContain("Secret-123", File.ReadAllText(Paths.CredentialFile));
        Assert.False(SettingsLoader.Load().Servers[0].SqlPasswordSet);

        // Merging with no changes keeps the stored passwords, and the lookup ignores case.
        Assert.Empty(ConfigInstaller.Install(s, new(), merge: true));
        Assert.Equal("Secret-123", CredentialStore.TryGet("sql02", out _));

        s.Servers[1].Name = "sql03";
        s.Groups[0].Members[1] = "sql03";
        // RenamedFrom moves the password from sql02 to sql03 instead of losing it.
        Assert.Empty(ConfigInstaller.Install(s, new() { RenamedFrom = { ["sql03"] = "sql02" } }, merge: true));
        Assert.Equal("Secret-123", CredentialStore.TryGet("sql03", out _));
        Assert.Null(CredentialStore.TryGet("sql02", out _));
        Assert.True(PasswordSet());

        // A replacing install with no changes clears every stored password and the saved flag.
        Assert.Empty(ConfigInstaller.Install(s, new()));
        Assert.Empty(CredentialStore.Load());
        Assert.False(PasswordSet());
    }

    [Fact]
    public void InstallFromReadsTheFilesAndKeepsStoredPasswords()
    {
        var settings = Path.Combine(Root, "in.json");
        var credentials = Path.Combine(Root, "pw.json");
        SettingsLoader.Save(Valid(), settings);
        // The credentials file has the same "Set" shape as CredentialChanges.
        File.WriteAllText(credentials, """{"Set":{"sql02":"pw"}}""");
        Assert.Empty(ConfigInstaller.InstallFrom(settings, credentials));
        Assert.Equal("pw", CredentialStore.TryGet("sql02", out _));
        // With no credentials file, the stored passwords are kept rather than cleared.
        Assert.Empty(ConfigInstaller.InstallFrom(settings, null));
        Assert.Equal("pw", CredentialStore.TryGet("sql02", out _));
        Assert.True(PasswordSet());
    }

    /// <summary>
    /// A null result comes with a reason: no file means no password was saved, unreadable JSON
    /// means the file could not be read, and an entry that cannot be decrypted here was saved under
    /// another account.
    /// </summary>
    [Theory]
    [InlineData(null, "No password is saved for server 'sql02'. Enter it on the Servers tab.")]
    [InlineData("{ not json", "The saved passwords could not be read (")]
    [InlineData("""{"SQL02":"%%%"}""", "The saved password for server 'sql02' could not be read here (it was saved under another account).")]
    public void TryGetExplainsWhyThereIsNoPassword(string? file, string error)
    {
        // The config directory has to exist before the credential file can be written.
        if (file != null) { Directory.CreateDirectory(Paths.ConfigDir); File.WriteAllText(Paths.CredentialFile, file); }
        Assert.Null(CredentialStore.TryGet("sql02", out var why));
        Assert.StartsWith(error, why);
    }
}
