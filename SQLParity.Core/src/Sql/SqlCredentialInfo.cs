namespace SQLParity.Core.Sql;

/// <summary>A SQL login and its password, for one connection.</summary>
public sealed record SqlCredentialInfo(string User, string Password)
{
    /// <summary>Never prints the password.</summary>
    public override string ToString() => User;
}
