/*
 * Holds the current database server, database and login values and replaces them in text with
 * neutral labels. Set swaps the whole term array in one volatile write, so Clean always iterates a
 * complete list.
 */
namespace Valralin.TallySync.Service;

public static class Redactor
{
    private static volatile (string Value, string Replacement)[] _terms = [];

    public static void Set(string? server, string? database, string? user)
    {
        var terms = new List<(string Value, string Replacement)>();
        // Values under three characters are skipped, and longer values come first: a server
        // "acct-srv" is replaced before a database "acct" can split it.
        foreach (var (value, label) in new (string? Value, string Replacement)[]
        {
            (server, "the database server"),
            (database, "the database"),
            (user, "the database login")
        }.Where(t => !string.IsNullOrWhiteSpace(t.Value) && t.Value!.Trim().Length >= 3)
         .OrderByDescending(t => t.Value!.Length))
        {
            terms.Add((value!.Trim(), label));
        }

        _terms = terms.ToArray();
    }

    public static string Clean(string? message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return message ?? string.Empty;
        }

        var text = message;
        foreach (var (value, label) in _terms)
        {
            // Quoted forms go first so the quotes vanish with the value; all matching ignores
            // case.
            text = text
                .Replace($"\"{value}\"", label, StringComparison.OrdinalIgnoreCase)
                .Replace($"'{value}'", label, StringComparison.OrdinalIgnoreCase)
                .Replace(value, label, StringComparison.OrdinalIgnoreCase);
        }

        return text;
    }
}
