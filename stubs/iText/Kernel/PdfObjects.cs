// Stand-in for the iText API: the PDF object model (names, numbers, strings, arrays,
// dictionaries, streams, indirect references) that the program reads and the signer writes.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace iText.Kernel.Pdf;

public abstract class PdfObject
{
    /// <summary>Set once the object is an indirect object of a document.</summary>
    internal PdfIndirectReference? Reference;

    internal abstract void WriteDirect(PdfOutput output);

    /// <summary>Indirect objects are written as references wherever they are used.</summary>
    internal void WriteTo(PdfOutput output)
    {
        if (Reference != null) output.Write($"{Reference.Number} {Reference.Generation} R");
        else WriteDirect(output);
    }

    internal T MakeIndirect<T>(PdfDocument document) where T : PdfObject
    {
        document.AddIndirect(this);
        return (T)this;
    }

    /// <summary>Marks an indirect object so that the next incremental update writes it again.</summary>
    internal void SetModified() => Reference?.Document.MarkModified(this);
}

public class PdfName : PdfObject, IEquatable<PdfName>
{
    public static readonly PdfName DSS = new("DSS");
    public static readonly PdfName SubFilter = new("SubFilter");
    public static readonly PdfName ByteRange = new("ByteRange");
    public static readonly PdfName CRLs = new("CRLs");
    public static readonly PdfName OCSPs = new("OCSPs");
    public static readonly PdfName Certs = new("Certs");

    private readonly string _value;

    public PdfName(string value) => _value = value;

    public string GetValue() => _value;

    public bool Equals(PdfName? other) => other is not null && other._value == _value;
    public override bool Equals(object? obj) => Equals(obj as PdfName);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => "/" + _value;

    internal override void WriteDirect(PdfOutput output)
    {
        var sb = new StringBuilder("/");
        foreach (var b in Encoding.UTF8.GetBytes(_value))
        {
            // Delimiters, '#' and bytes outside the printable range are written as #xx.
            sb.Append(b < 0x21 || b > 0x7E || "#()<>[]{}/%".IndexOf((char)b) >= 0 ? $"#{b:X2}" : ((char)b).ToString());
        }
        output.Write(sb.ToString());
    }
}

public class PdfNumber : PdfObject
{
    private readonly double _value;

    public PdfNumber(double value) => _value = value;

    public float FloatValue() => (float)_value;
    public long LongValue() => (long)_value;

    internal override void WriteDirect(PdfOutput output) => output.Write(Format(_value));

    internal static string Format(double value) =>
        Math.Abs(value - Math.Round(value)) < 1e-9
            ? ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture)
            : value.ToString("0.####", CultureInfo.InvariantCulture);
}

public class PdfString : PdfObject
{
    private readonly byte[] _bytes;
    private readonly bool _hex;

    internal PdfString(byte[] bytes, bool hex = false)
    {
        _bytes = bytes;
        _hex = hex;
    }

    /// <summary>A text string: PDFDocEncoding where Latin-1 holds it, else UTF-16BE with BOM.</summary>
    internal PdfString(string text) : this(text.All(c => c < 256)
        ? Encoding.Latin1.GetBytes(text)
        : new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray())
    {
    }

    public byte[] GetValueBytes() => _bytes;

    internal string GetText() =>
        _bytes.Length >= 2 && _bytes[0] == 0xFE && _bytes[1] == 0xFF
            ? Encoding.BigEndianUnicode.GetString(_bytes, 2, _bytes.Length - 2)
            : Encoding.Latin1.GetString(_bytes);

    internal override void WriteDirect(PdfOutput output)
    {
        if (_hex)
        {
            output.Write("<" + Convert.ToHexString(_bytes) + ">");
            return;
        }
        var sb = new StringBuilder("(");
        foreach (var b in _bytes)
        {
            switch (b)
            {
                case (byte)'(': case (byte)')': case (byte)'\\': sb.Append('\\').Append((char)b); break;
                case (byte)'\r': sb.Append("\\r"); break;
                case (byte)'\n': sb.Append("\\n"); break;
                default: sb.Append((char)b); break;
            }
        }
        output.Write(sb.Append(')').ToString());
    }
}

internal class PdfBoolean : PdfObject
{
    private readonly bool _value;
    public PdfBoolean(bool value) => _value = value;
    internal override void WriteDirect(PdfOutput output) => output.Write(_value ? "true" : "false");
}

internal class PdfNull : PdfObject
{
    internal override void WriteDirect(PdfOutput output) => output.Write("null");
}

/// <summary>Text written as it stands, for placeholders that are patched after writing.</summary>
internal class PdfLiteral : PdfObject
{
    private readonly string _text;
    public PdfLiteral(string text) => _text = text;
    internal override void WriteDirect(PdfOutput output) => output.Write(_text);
}

public class PdfIndirectReference : PdfObject
{
    internal PdfIndirectReference(PdfDocument document, int number, int generation)
    {
        Document = document;
        Number = number;
        Generation = generation;
    }

    internal PdfDocument Document { get; }
    internal int Number { get; }
    internal int Generation { get; }

    internal PdfObject? GetRefersTo() => Document.Resolve(this);

    internal override void WriteDirect(PdfOutput output) => output.Write($"{Number} {Generation} R");
}

public class PdfArray : PdfObject
{
    internal readonly List<PdfObject> Items = new();

    internal PdfArray(IEnumerable<PdfObject>? items = null)
    {
        if (items != null) Items.AddRange(items);
    }

    public int Size() => Items.Count;

    /// <summary>
    /// An index outside the array gives null in this stub. iText throws instead.
    /// </summary>
    internal PdfObject? Get(int index) =>
        index < 0 || index >= Items.Count ? null : Direct(Items[index]);

    public PdfNumber? GetAsNumber(int index) => Get(index) as PdfNumber;
    public PdfStream? GetAsStream(int index) => Get(index) as PdfStream;

    internal void Add(PdfObject item) => Items.Add(item);

    internal static PdfObject? Direct(PdfObject? obj) =>
        obj is PdfIndirectReference r ? r.GetRefersTo() : obj;

    internal override void WriteDirect(PdfOutput output)
    {
        output.Write("[");
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0) output.Write(" ");
            Items[i].WriteTo(output);
        }
        output.Write("]");
    }
}

public class PdfDictionary : PdfObject
{
    internal readonly Dictionary<PdfName, PdfObject> Entries = new();

    public PdfObject? Get(PdfName key, bool asDirect = true) =>
        Entries.TryGetValue(key, out var value) ? (asDirect ? PdfArray.Direct(value) : value) : null;

    public PdfDictionary? GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;
    public PdfArray? GetAsArray(PdfName key) => Get(key) as PdfArray;
    public PdfName? GetAsName(PdfName key) => Get(key) as PdfName;
    internal PdfString? GetAsString(PdfName key) => Get(key) as PdfString;

    internal PdfDictionary Put(string key, PdfObject value)
    {
        Entries[new PdfName(key)] = value;
        return this;
    }

    internal override void WriteDirect(PdfOutput output)
    {
        output.Write("<<");
        foreach (var (key, value) in Entries)
        {
            key.WriteDirect(output);
            output.Write(" ");
            value.WriteTo(output);
        }
        output.Write(">>");
    }
}

public class PdfStream : PdfDictionary
{
    private byte[] _rawBytes;
    private byte[]? _data;
    private readonly PdfDocument? _source;
    internal object? SourceToken;

    /// <summary>A stream read from a file keeps its encoded bytes and decodes them on request.</summary>
    internal PdfStream(byte[] rawBytes, PdfDocument? source = null)
    {
        _rawBytes = rawBytes;
        _source = source;
    }

    /// <summary>Returns the decoded bytes.</summary>
    public byte[] GetBytes() => _data ??= _source != null ? _source.DecodeStream(this, _rawBytes) : _rawBytes;

    /// <summary>New streams are written Flate-compressed.</summary>
    internal void SetData(byte[] data)
    {
        _data = data;
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal)) z.Write(data);
        _rawBytes = ms.ToArray();
        Put("Filter", new PdfName("FlateDecode"));
    }

    internal override void WriteDirect(PdfOutput output)
    {
        Put("Length", new PdfNumber(_rawBytes.Length));
        base.WriteDirect(output);
        output.Write("\nstream\n");
        output.Write(_rawBytes);
        output.Write("\nendstream");
    }
}

/// <summary>Byte sink that the writer and the content operators share.</summary>
internal class PdfOutput
{
    private readonly MemoryStream _stream = new();

    public long Position => _stream.Position;

    public PdfOutput Write(string text)
    {
        _stream.Write(Encoding.Latin1.GetBytes(text));
        return this;
    }

    public PdfOutput Write(byte[] bytes)
    {
        _stream.Write(bytes);
        return this;
    }

    public byte[] ToArray() => _stream.ToArray();
}
