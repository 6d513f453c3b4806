using SQLParity.Core.Engine;

namespace SQLParity.Core.Models;

/// <summary>
/// A linked server — the second instance-scoped (server-level) object type, and the first
/// that occasionally carries SECRETS. Definition and options compare as named fields;
/// login mappings nest as children (their own drill-down rows). Apply scripts every remote
/// login mapping, but BINDS only the self-credential ones automatically — mappings with
/// stored passwords require the user's explicit opt-in and are logged either way.
/// </summary>
public sealed class LinkedServerInfo
{
    public string Name { get; set; } = "";
    public string? Product { get; set; }
    public string? Provider { get; set; }
    public string? DataSource { get; set; }
    public string? Location { get; set; }
    public string? ProviderString { get; set; }
    public string? Catalog { get; set; }
    public int ConnectTimeout { get; set; }
    public int QueryTimeout { get; set; }
    public bool DataAccess { get; set; }
    public bool Rpc { get; set; }
    public bool RpcOut { get; set; }
    public bool CollationCompatible { get; set; }
    public bool UseRemoteCollation { get; set; }
    public string? CollationName { get; set; }
    public bool LazySchemaValidation { get; set; }
    public List<LinkedLoginMapping> Mappings { get; set; } = new();

    /// <summary>
    /// Name is not a field here, and options and mappings are kept in separate sets.
    /// </summary>
    public SortedDictionary<string, string> DefinitionFields() => new(StringComparer.Ordinal)
    {
        ["product"] = FieldText.Str(Product), ["provider"] = FieldText.Str(Provider), ["dataSource"] = FieldText.Str(DataSource),
        ["location"] = FieldText.Str(Location), ["providerString"] = FieldText.Str(ProviderString), ["catalog"] = FieldText.Str(Catalog),
    };

    /// <summary>
    /// The "option:" prefix keeps these keys apart from the definition keys and groups them
    /// together under ordinal sorting.
    /// </summary>
    public SortedDictionary<string, string> OptionFields() => new(StringComparer.Ordinal)
    {
        ["option:connect timeout"] = FieldText.Num(ConnectTimeout), ["option:query timeout"] = FieldText.Num(QueryTimeout),
        ["option:data access"] = FieldText.Bit(DataAccess), ["option:rpc"] = FieldText.Bit(Rpc), ["option:rpc out"] = FieldText.Bit(RpcOut),
        ["option:collation compatible"] = FieldText.Bit(CollationCompatible),
        ["option:use remote collation"] = FieldText.Bit(UseRemoteCollation),
        ["option:collation name"] = FieldText.Str(CollationName),
        ["option:lazy schema validation"] = FieldText.Bit(LazySchemaValidation),
    };

    public SortedDictionary<string, string> MappingFields()
    {
        var f = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var m in Mappings)
            f["mapping:" + (m.LocalLogin ?? "(all other logins)")] = m.Describe();
        return f;
    }
}

public sealed class LinkedLoginMapping
{
    /// <summary>Null = the catch-all ("other logins") mapping.</summary>
    public string? LocalLogin { get; set; }
    public bool UsesSelfCredential { get; set; }
    /// <summary>Present only with uses_self_credential = 0. A password is never read, stored
    /// or scripted automatically.</summary>
    public string? RemoteName { get; set; }
    /// <summary>
    /// This is true only for a mapping to a named remote user without self-credential, which is the
    /// case that needs a stored password.
    /// </summary>
    public bool NeedsSecret => !UsesSelfCredential && !string.IsNullOrEmpty(RemoteName);

    /// <summary>
    /// Self-credential is checked first, so RemoteName is ignored when UsesSelfCredential is true.
    /// </summary>
    public string Describe() => UsesSelfCredential ? "self"
        : string.IsNullOrEmpty(RemoteName) ? "no security context" : "remote user: " + RemoteName;
}
