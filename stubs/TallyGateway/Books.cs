// Stand-in for TallyPrime's XML gateway, for development and tests only: one company's books,
// read from a folder of plain TSV files on every request.
namespace TallyGateway;

/// <summary>
/// One object of the books: a row of a TSV file. A file named after a collection type
/// (<c>Ledger.tsv</c>) holds that type's objects; a file named with a dotted path
/// (<c>Voucher.AllLedgerEntries.tsv</c>) holds the sub-objects of the level above, each row naming
/// its owner in a <c>#Parent</c> column. An object's id is its <c>#Id</c> column, else (top level)
/// its Guid or Name, else (sub-object) the owner's id, a slash and its position under the owner
/// (<c>V-0001/2</c> is the second ledger entry of voucher V-0001).
/// </summary>
public sealed class Obj(Books books, string path, Dictionary<string, string> columns, Obj? parent)
{
    public Books Books { get; } = books;
    public string Path { get; } = path;
    public Obj? Parent { get; } = parent;
    public Dictionary<string, string> Columns { get; } = columns;
    public string Id { get; set; } = string.Empty;
    public Dictionary<string, List<Obj>> Children { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The collection type at the top of the path: Voucher for Voucher.AllLedgerEntries.</summary>
    public string Type => Path.Split('.')[0];

    public string this[string column] => Columns.TryGetValue(column, out var v) ? v : string.Empty;

    public IReadOnlyList<Obj> Kids(string collection) =>
        Children.TryGetValue(collection, out var list) ? list : [];
}

/// <summary>A company's books: its folder's TSV files, loaded whole.</summary>
public sealed class Books
{
    private readonly Dictionary<string, Dictionary<string, Obj>> _byId = new(StringComparer.OrdinalIgnoreCase);

    private Books(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>Top-level objects by collection type (Group, Ledger, Voucher, ...).</summary>
    public Dictionary<string, List<Obj>> Roots { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The company's own row, from Company.tsv.</summary>
    public Obj? Company => Roots.TryGetValue("Company", out var rows) ? rows.FirstOrDefault() : null;

    public string Name => Company?["Name"] ?? System.IO.Path.GetFileName(Folder);

    public IReadOnlyList<Obj> All(string type) => Roots.TryGetValue(type, out var rows) ? rows : [];

    /// <summary>The master of a type by name, ignoring case as Tally does for names.</summary>
    public Obj? Master(string type, string name) =>
        All(type).FirstOrDefault(o => string.Equals(o["Name"], name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads every TSV file of the folder. Top-level files first, then each level of sub-objects,
    /// so an owner is always loaded before what it holds; a row whose owner is missing is ignored.
    /// </summary>
    public static Books Load(string folder)
    {
        var books = new Books(folder);
        var files = Directory.GetFiles(folder, "*.tsv")
            .OrderBy(f => System.IO.Path.GetFileNameWithoutExtension(f).Count(c => c == '.'))
            .ThenBy(f => f, StringComparer.Ordinal);
        foreach (var file in files)
        {
            var path = System.IO.Path.GetFileNameWithoutExtension(file);
            var ids = new Dictionary<string, Obj>(StringComparer.OrdinalIgnoreCase);
            books._byId[path] = ids;
            var cut = path.LastIndexOf('.');
            foreach (var columns in ReadTsv(file))
            {
                Obj obj;
                if (cut < 0)
                {
                    obj = new Obj(books, path, columns, null);
                    obj.Id = First(columns, "#Id", "Guid", "Name");
                    if (!books.Roots.TryGetValue(path, out var roots)) books.Roots[path] = roots = [];
                    roots.Add(obj);
                }
                else
                {
                    if (!books._byId.TryGetValue(path[..cut], out var owners)
                        || !owners.TryGetValue(columns.GetValueOrDefault("#Parent", string.Empty), out var owner))
                        continue;
                    var name = path[(cut + 1)..];
                    if (!owner.Children.TryGetValue(name, out var kids)) owner.Children[name] = kids = [];
                    obj = new Obj(books, path, columns, owner);
                    kids.Add(obj);
                    obj.Id = First(columns, "#Id") is { Length: > 0 } id ? id : $"{owner.Id}/{kids.Count}";
                }
                ids[obj.Id] = obj;
            }
        }
        return books;
    }

    private static string First(Dictionary<string, string> columns, params string[] names) =>
        names.Select(n => columns.GetValueOrDefault(n, string.Empty)).FirstOrDefault(v => v.Length > 0) ?? string.Empty;

    /// <summary>Header row of column names, then one row per object; blank lines are skipped.</summary>
    private static IEnumerable<Dictionary<string, string>> ReadTsv(string file)
    {
        var lines = File.ReadAllLines(file);
        if (lines.Length == 0) yield break;
        var headers = lines[0].Split('\t').Select(h => h.Trim()).ToArray();
        foreach (var line in lines.Skip(1))
        {
            if (line.Trim().Length == 0) continue;
            var cells = line.Split('\t');
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Length; i++)
                row[headers[i]] = i < cells.Length ? cells[i].Trim() : string.Empty;
            yield return row;
        }
    }
}
