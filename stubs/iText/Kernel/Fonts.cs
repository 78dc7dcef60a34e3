// Stand-in for the iText API: the standard Type 1 fonts (widths from the Adobe metrics that PdfPig
// ships) and embedded TrueType fonts with Identity-H encoding (read by PdfPig's parser).
using System.Text;
using iText.Kernel.Pdf;
using WinAnsiEncoding = UglyToad.PdfPig.Fonts.Encodings.WinAnsiEncoding;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;

namespace iText.Kernel.Font;

public abstract class PdfFont
{
    private PdfDictionary? _dictionary;

    /// <summary>Width of the text in points at the given size.</summary>
    public abstract float GetWidth(string text, float fontSize);

    /// <summary>The operand of Tj for the text: a literal or hex string in the font's encoding.</summary>
    internal abstract string EncodeForShow(string text);

    protected abstract PdfDictionary CreateFontDictionary(PdfDocument document);

    internal PdfDictionary GetFontDictionary(PdfDocument document) =>
        _dictionary ??= CreateFontDictionary(document).MakeIndirect<PdfDictionary>(document);
}

public static class PdfFontFactory
{
    public enum EmbeddingStrategy
    {
        FORCE_EMBEDDED
    }

    public static PdfFont CreateFont(string standardFontName) => new StandardFont(standardFontName);

    public static PdfFont CreateFont(string path, string encoding, EmbeddingStrategy embeddingStrategy)
    {
        // Only Identity-H is accepted, and the embedding strategy is never read. iText also takes
        // other encodings such as Cp1252.
        if (encoding != "Identity-H") throw new NotSupportedException($"Encoding {encoding} is not supported.");
        return new TrueTypeIdentityFont(File.ReadAllBytes(path));
    }
}

/// <summary>A standard 14 font with WinAnsiEncoding; characters outside it show as '?'.</summary>
internal class StandardFont : PdfFont
{
    private static readonly Encoding WinAnsi;
    private readonly string _name;
    private readonly UglyToad.PdfPig.Fonts.AdobeFontMetrics.AdobeFontMetrics _metrics;

    static StandardFont()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        WinAnsi = Encoding.GetEncoding(1252);
    }

    public StandardFont(string name)
    {
        _name = name;
        _metrics = Standard14.GetAdobeFontMetrics(name) ?? throw new ArgumentException($"{name} is not a standard font.");
    }

    public override float GetWidth(string text, float fontSize) =>
        WinAnsi.GetBytes(text).Sum(code =>
            _metrics.CharacterMetrics.TryGetValue(WinAnsiEncoding.Instance.GetName(code), out var metric)
                ? (float)metric.Width.X : 0f) * fontSize / 1000f;

    internal override string EncodeForShow(string text)
    {
        var literal = new StringBuilder("(");
        foreach (var b in WinAnsi.GetBytes(text))
            literal.Append(b is (byte)'(' or (byte)')' or (byte)'\\' ? "\\" + (char)b : b < 32 || b > 126 ? $"\\{Convert.ToString(b, 8).PadLeft(3, '0')}" : ((char)b).ToString());
        return literal.Append(')').ToString();
    }

    protected override PdfDictionary CreateFontDictionary(PdfDocument document) =>
        new PdfDictionary().Put("Type", new PdfName("Font")).Put("Subtype", new PdfName("Type1"))
            .Put("BaseFont", new PdfName(_name)).Put("Encoding", new PdfName("WinAnsiEncoding"));
}

/// <summary>
/// A TrueType font embedded whole as a CID font: glyph ids are written as two-byte codes, with
/// /W and /ToUnicode kept up to date with the glyphs shown.
/// </summary>
internal class TrueTypeIdentityFont : PdfFont
{
    private readonly byte[] _file;
    private readonly TrueTypeFont _font;
    private readonly SortedDictionary<int, string> _used = new();
    private readonly PdfArray _widths = new();
    private readonly PdfStream _toUnicode = new(Array.Empty<byte>());

    public TrueTypeIdentityFont(byte[] file)
    {
        _file = file;
        _font = TrueTypeFontParser.Parse(new TrueTypeDataBytes(file));
    }

    private int Glyph(int codePoint) =>
        _font.TableRegister.CMapTable != null && _font.TableRegister.CMapTable.TryGetGlyphIndex(codePoint, out var glyph) ? glyph : 0;

    private float GlyphWidth(int glyph) =>
        (float)(_font.TableRegister.HorizontalMetricsTable.GetAdvanceWidth(glyph) * 1000.0 / _font.GetUnitsPerEm());

    public override float GetWidth(string text, float fontSize) =>
        text.EnumerateRunes().Sum(r => GlyphWidth(Glyph(r.Value))) * fontSize / 1000f;

    internal override string EncodeForShow(string text)
    {
        var hex = new StringBuilder("<");
        foreach (var rune in text.EnumerateRunes())
        {
            var glyph = Glyph(rune.Value);
            _used.TryAdd(glyph, rune.ToString());
            hex.Append(glyph.ToString("X4"));
        }
        UpdateWidthsAndToUnicode();
        return hex.Append('>').ToString();
    }

    private void UpdateWidthsAndToUnicode()
    {
        _widths.Items.Clear();
        var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap\n" +
            "/CIDSystemInfo <</Registry (Adobe) /Ordering (UCS) /Supplement 0>> def\n/CMapName /Adobe-Identity-UCS def\n" +
            "1 begincodespacerange <0000> <FFFF> endcodespacerange\n" + $"{_used.Count} beginbfchar\n");
        foreach (var (glyph, text) in _used)
        {
            _widths.Add(new PdfNumber(glyph));
            _widths.Add(new PdfArray(new PdfObject[] { new PdfNumber(GlyphWidth(glyph)) }));
            cmap.Append($"<{glyph:X4}> <{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text))}>\n");
        }
        cmap.Append("endbfchar\nendcmap CMapName currentdict /CMap defineresource pop end end\n");
        _toUnicode.SetData(Encoding.ASCII.GetBytes(cmap.ToString()));
    }

    protected override PdfDictionary CreateFontDictionary(PdfDocument document)
    {
        var header = _font.TableRegister.HeaderTable;
        var hhea = _font.TableRegister.HorizontalHeaderTable;
        var scale = 1000.0 / _font.GetUnitsPerEm();
        var baseName = new PdfName((_font.Name ?? "EmbeddedFont").Replace(" ", ""));
        var fontFile = new PdfStream(Array.Empty<byte>()).Put("Length1", new PdfNumber(_file.Length));
        ((PdfStream)fontFile).SetData(_file);
        // Flags and ItalicAngle are fixed values here, and CapHeight copies the ascent. iText
        // takes these descriptor values from the font's own tables.
        var descriptor = new PdfDictionary().Put("Type", new PdfName("FontDescriptor")).Put("FontName", baseName)
            .Put("Flags", new PdfNumber(32)).Put("ItalicAngle", new PdfNumber(0)).Put("StemV", new PdfNumber(80))
            .Put("FontBBox", new PdfArray(new PdfObject[]
            {
                new PdfNumber(header.Bounds.Left * scale), new PdfNumber(header.Bounds.Bottom * scale),
                new PdfNumber(header.Bounds.Right * scale), new PdfNumber(header.Bounds.Top * scale)
            }))
            .Put("Ascent", new PdfNumber(hhea.Ascent * scale)).Put("Descent", new PdfNumber(hhea.Descent * scale))
            .Put("CapHeight", new PdfNumber(hhea.Ascent * scale))
            .Put("FontFile2", fontFile.MakeIndirect<PdfStream>(document));
        var cidFont = new PdfDictionary().Put("Type", new PdfName("Font")).Put("Subtype", new PdfName("CIDFontType2"))
            .Put("BaseFont", baseName)
            .Put("CIDSystemInfo", new PdfDictionary().Put("Registry", new PdfString("Adobe"))
                .Put("Ordering", new PdfString("Identity")).Put("Supplement", new PdfNumber(0)))
            .Put("FontDescriptor", descriptor.MakeIndirect<PdfDictionary>(document))
            .Put("CIDToGIDMap", new PdfName("Identity")).Put("DW", new PdfNumber(1000)).Put("W", _widths);
        return new PdfDictionary().Put("Type", new PdfName("Font")).Put("Subtype", new PdfName("Type0"))
            .Put("BaseFont", baseName).Put("Encoding", new PdfName("Identity-H"))
            .Put("DescendantFonts", new PdfArray(new PdfObject[] { cidFont.MakeIndirect<PdfDictionary>(document) }))
            .Put("ToUnicode", _toUnicode.MakeIndirect<PdfStream>(document));
    }
}
