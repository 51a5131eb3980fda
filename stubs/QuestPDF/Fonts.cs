// Local stand-in for QuestPDF, which the package registry does not serve, implemented over PDFsharp.
// PDFsharp font resolver: finds a family in the system's font folders by the names inside the .ttf files
// and falls back to DejaVu Sans (Linux) or Segoe UI / Arial (Windows).
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Infrastructure;

/// <summary>
/// ResolveTypeface looks up the lowercased family and boldness in an index that is built once, on
/// first use, from the name tables of each .ttf file in the system and user font folders. Files are
/// read in ordinal path order, and the first one wins. A family ending in " semibold" is retried
/// with that suffix removed and bold set. A bold request for a family that only has a regular face
/// gets that face with simulated bold. Otherwise the platform fallback files are used, then any
/// indexed file, and it throws only when both are missing. Face names are file paths, which GetFont
/// reads whole.
/// </summary>
internal sealed class SystemFontResolver : IFontResolver
{
    private static readonly object Gate = new();
    private static bool installed;
    private readonly Lazy<Dictionary<(string Family, bool Bold), string>> index = new(BuildIndex);

    /// <summary>Sets the resolver once per process, unless the host application already set its own.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (installed) return;
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
            installed = true;
        }
    }

    /// <summary>The face name handed to PDFsharp is the font file's path.</summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var family = familyName.Trim().ToLowerInvariant();
        if (index.Value.TryGetValue((family, bold), out var exact)) return new FontResolverInfo(exact, false, italic);
        if (family.EndsWith(" semibold", StringComparison.Ordinal)) return ResolveTypeface(familyName.Trim()[..^9], true, italic);
        if (bold && index.Value.TryGetValue((family, false), out var regular)) return new FontResolverInfo(regular, true, italic);
        var fallback = Fallback(bold) ?? Fallback(false) ?? index.Value.Values.FirstOrDefault()
            ?? throw new InvalidOperationException($"No TrueType font found for '{familyName}' and no fallback font (install fonts-dejavu-core).");
        return new FontResolverInfo(fallback, bold && Fallback(true) is null, italic);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);

    private string? Fallback(bool bold)
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [Path.Combine(WindowsFonts, bold ? "segoeuib.ttf" : "segoeui.ttf"), Path.Combine(WindowsFonts, bold ? "arialbd.ttf" : "arial.ttf")]
            : [bold ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"];
        return candidates.FirstOrDefault(File.Exists) ?? index.Value.GetValueOrDefault(("dejavu sans", bold));
    }

    private static string WindowsFonts => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

    private static Dictionary<(string Family, bool Bold), string> BuildIndex()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders = OperatingSystem.IsWindows()
            ? [WindowsFonts, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts")]
            : ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".local/share/fonts"), Path.Combine(home, ".fonts"), "/Library/Fonts", "/System/Library/Fonts"];
        var result = new Dictionary<(string, bool), string>();
        var files = folders.Where(Directory.Exists)
            .SelectMany(f => Directory.EnumerateFiles(f, "*.ttf", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }))
            .Order(StringComparer.Ordinal);
        foreach (var file in files)
        {
            try
            {
                foreach (var (family, style) in ReadNames(file))
                {
                    var key = style.Replace(" ", "").ToLowerInvariant() switch
                    {
                        "regular" or "book" or "normal" or "roman" => (family, false),
                        "bold" => (family, true),
                        "semibold" or "demibold" => (family + " semibold", false),
                        _ => default((string, bool)?),
                    };
                    if (key is { } k) result.TryAdd((k.Item1.ToLowerInvariant(), k.Item2), file);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or EndOfStreamException or ArgumentException) { }
        }
        return result;
    }

    /// <summary>(family, subfamily) pairs from the 'name' table: the legacy IDs 1/2 and the typographic IDs 16/17.</summary>
    private static IEnumerable<(string Family, string Style)> ReadNames(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        ushort U16() => (ushort)(reader.ReadByte() << 8 | reader.ReadByte());
        uint U32() => (uint)U16() << 16 | U16();
        reader.BaseStream.Position = 4;
        var tableCount = U16();
        reader.BaseStream.Position = 12;
        long nameTable = -1;
        for (var i = 0; i < tableCount; i++)
        {
            var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
            U32();
            var offset = U32();
            U32();
            if (tag == "name") nameTable = offset;
        }
        if (nameTable < 0) return [];
        reader.BaseStream.Position = nameTable + 2;
        var count = U16();
        var strings = nameTable + U16();
        var names = new Dictionary<int, (int Rank, string Value)>();
        for (var i = 0; i < count; i++)
        {
            int platform = U16(), encoding = U16(), language = U16(), id = U16(), length = U16(), offset = U16();
            if (id is not (1 or 2 or 16 or 17)) continue;
            var rank = platform == 3 && language == 0x409 ? 0 : platform == 3 ? 1 : platform == 1 && encoding == 0 ? 2 : -1;
            if (rank < 0 || (names.TryGetValue(id, out var known) && known.Rank <= rank)) continue;
            var back = reader.BaseStream.Position;
            reader.BaseStream.Position = strings + offset;
            var bytes = reader.ReadBytes(length);
            reader.BaseStream.Position = back;
            names[id] = (rank, platform == 3 ? Encoding.BigEndianUnicode.GetString(bytes) : Encoding.Latin1.GetString(bytes));
        }
        var pairs = new List<(string, string)>();
        if (names.TryGetValue(1, out var f1) && names.TryGetValue(2, out var s1)) pairs.Add((f1.Value, s1.Value));
        if (names.TryGetValue(16, out var f16)) pairs.Add((f16.Value, names.TryGetValue(17, out var s17) ? s17.Value : names.GetValueOrDefault(2).Value ?? "Regular"));
        return pairs;
    }
}
