// STAND-IN for SQL Server (see README): splits T-SQL text into tokens.
using System.Text;

namespace SqlServerStandIn.Sql;

public enum TokenKind { Word, Quoted, String, Number, Hex, Variable, Symbol, End }

/// <summary>One token. Words and [quoted] names carry their text without brackets.</summary>
public sealed record Token(TokenKind Kind, string Text)
{
    public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsSymbol(string s) => Kind == TokenKind.Symbol && Text == s;
    public bool IsName => Kind is TokenKind.Word or TokenKind.Quoted;
    public override string ToString() => Text;
}

public static class Lexer
{
    public static List<Token> Tokenize(string sql)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && At(sql, i + 1) == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
            // Block comments end at the first closing mark here, so a nested comment ends early;
            // SQL Server nests block comments and needs one closing mark for each opening one.
            if (c == '/' && At(sql, i + 1) == '*') { var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = end < 0 ? sql.Length : end + 2; continue; }
            if (c == '[')
            {
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length && !(sql[i] == ']' && At(sql, i + 1) != ']')) { if (sql[i] == ']') i++; sb.Append(sql[i]); i++; }
                i++;
                tokens.Add(new Token(TokenKind.Quoted, sb.ToString()));
                continue;
            }
            if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'') { if (At(sql, i + 1) == '\'') { sb.Append('\''); i += 2; continue; } break; }
                    sb.Append(sql[i++]);
                }
                if (i >= sql.Length) throw new StandInSqlException(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
                i++;
                tokens.Add(new Token(TokenKind.String, sb.ToString()));
                continue;
            }
            if (c == '0' && (At(sql, i + 1) is 'x' or 'X'))
            {
                var start = i;
                i += 2;
                while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                tokens.Add(new Token(TokenKind.Hex, sql.Substring(start, i - start)));
                continue;
            }
            if (char.IsDigit(c))
            {
                var start = i;
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                var start = i;
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                var text = sql.Substring(start, i - start);
                tokens.Add(new Token(c == '@' ? TokenKind.Variable : TokenKind.Word, text));
                continue;
            }
            if (c == ':' && At(sql, i + 1) == ':') { tokens.Add(new Token(TokenKind.Symbol, "::")); i += 2; continue; }
            // Only these symbols are tokens, so a slash that does not open a comment, percent
            // signs and double-quoted names all raise error 102 here, while SQL Server accepts
            // division, modulo and, under QUOTED_IDENTIFIER, double-quoted names.
            if ("(),;=.*-<>!+".IndexOf(c) >= 0)
            {
                var two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (two is "<>" or "!=" or ">=" or "<=") { tokens.Add(new Token(TokenKind.Symbol, two)); i += 2; continue; }
                tokens.Add(new Token(TokenKind.Symbol, c.ToString()));
                i++;
                continue;
            }
            throw new StandInSqlException(102, $"Incorrect syntax near '{c}'.", 15);
        }
        tokens.Add(new Token(TokenKind.End, ""));
        return tokens;
    }

    private static char At(string s, int i) => i < s.Length ? s[i] : '\0';
}
