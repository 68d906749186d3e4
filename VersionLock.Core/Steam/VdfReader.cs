/*
 * Reads Steam's VDF text format (libraryfolders.vdf, appmanifest_*.acf): quoted or bare strings,
 * braces for nested blocks and // comments. Tokens splits the text into VdfTokenType tokens, and
 * Parse turns them into nested VdfObjects whose keys ignore case, as Steam's do. Anything that
 * doesn't fit the format is a FormatException.
 */
using System.Text;

namespace VersionLock.Core.Steam;

/// <summary>One block of key/value pairs; a value is a string or a nested VdfObject.</summary>
internal sealed class VdfObject : Dictionary<string, object>
{
    public VdfObject() : base(StringComparer.OrdinalIgnoreCase) { }

    public string? Text(string key) => TryGetValue(key, out var v) ? v as string : null;
    public VdfObject? Block(string key) => TryGetValue(key, out var v) ? v as VdfObject : null;
}

internal static class VdfReader
{
    public static VdfObject Parse(string text)
    {
        var root = new VdfObject();
        var stack = new Stack<VdfObject>();
        var current = root;
        string? key = null;
        foreach (var (type, value) in Tokens(text))
        {
            switch (type)
            {
                case VdfTokenType.String when key is null:
                    key = value;
                    break;
                case VdfTokenType.String:
                    current[key] = value;
                    key = null;
                    break;
                case VdfTokenType.Open when key is not null:
                    var child = new VdfObject();
                    current[key] = child;
                    stack.Push(current);
                    current = child;
                    key = null;
                    break;
                case VdfTokenType.Close when key is null && stack.Count > 0:
                    current = stack.Pop();
                    break;
                default:
                    throw new FormatException($"Unexpected '{value}' in VDF text.");
            }
        }
        if (key is not null || stack.Count > 0)
            throw new FormatException("VDF text ends inside a block.");
        return root;
    }

    private static IEnumerable<(VdfTokenType Type, string Value)> Tokens(string text)
    {
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '{') { i++; yield return (VdfTokenType.Open, "{"); continue; }
            if (c == '}') { i++; yield return (VdfTokenType.Close, "}"); continue; }

            var sb = new StringBuilder();
            if (c == '"')
            {
                // Backslash escapes: \\ \" \n \t; a path such as C:\\Games keeps one backslash.
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new FormatException("VDF text ends inside a quoted string.");
                    if (text[i] == '"') { i++; break; }
                    if (text[i] == '\\' && i + 1 < text.Length)
                    {
                        i++;
                        sb.Append(text[i] switch { 'n' => '\n', 't' => '\t', var e => e });
                    }
                    else sb.Append(text[i]);
                }
            }
            else
            {
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('{' or '}' or '"'))
                    sb.Append(text[i++]);
            }
            yield return (VdfTokenType.String, sb.ToString());
        }
    }
}
