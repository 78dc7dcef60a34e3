// Stand-in for the iText API: reading a PDF (handed to PdfPig) and writing incremental updates
// (append mode), which keep every byte of the earlier revisions and so their signatures.
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace iText.Kernel.Pdf;

public class PdfReader
{
    public PdfReader(string path) => Bytes = File.ReadAllBytes(path);

    internal byte[] Bytes { get; }
}

public class PdfWriter
{
    internal Stream Stream { get; }

    public PdfWriter(string path) => Stream = new FileStream(path, FileMode.Create, FileAccess.Write);
}

public class StampingProperties
{
    internal bool AppendMode { get; private set; }

    public StampingProperties UseAppendMode()
    {
        AppendMode = true;
        return this;
    }
}

public class PdfObjectWrapper<T> where T : PdfObject
{
    private readonly T _object;

    protected PdfObjectWrapper(T pdfObject) => _object = pdfObject;

    public T GetPdfObject() => _object;
}

public class PdfCatalog : PdfObjectWrapper<PdfDictionary>
{
    internal PdfCatalog(PdfDictionary catalog) : base(catalog) { }
}

public class PdfPage : PdfObjectWrapper<PdfDictionary>
{
    internal PdfPage(PdfDictionary page) : base(page) { }
}

public class PdfDocument : IDisposable
{
    private readonly PigDocument _pig;
    private readonly Dictionary<int, PdfIndirectReference> _references = new();
    private readonly Dictionary<int, PdfObject?> _resolved = new();
    private readonly List<PdfObject> _changed = new();
    private readonly PdfWriter? _writer;
    private int _nextNumber;
    private List<PdfDictionary>? _pages;
    private bool _closed;

    public PdfDocument(PdfReader reader) : this(reader, null, null) { }

    /// <summary>
    /// With a writer the document is opened for stamping; only append mode is offered, and
    /// Close writes the changes as one incremental update.
    /// </summary>
    public PdfDocument(PdfReader reader, PdfWriter? writer, StampingProperties? properties)
    {
        // A writer is only accepted in append mode. iText can also stamp without append mode,
        // rewriting the whole file.
        if (writer != null && properties?.AppendMode != true)
            throw new NotSupportedException("Only append mode is supported.");
        Reader = reader;
        _writer = writer;
        _pig = PigDocument.Open(reader.Bytes);
        var highest = _pig.Structure.CrossReferenceTable.ObjectOffsets.Keys
            .Select(k => (int)k.ObjectNumber).DefaultIfEmpty(0).Max();
        _nextNumber = Math.Max(_pig.Structure.Trailer.Size, highest + 1);
    }

    internal PdfReader Reader { get; }

    public PdfCatalog GetCatalog()
    {
        var root = _pig.Structure.Trailer.Root;
        return new PdfCatalog((PdfDictionary)GetReference((int)root.ObjectNumber, root.Generation).GetRefersTo()!);
    }

    public int GetNumberOfPages() => Pages().Count;

    public PdfPage GetPage(int pageNumber) => new(Pages()[pageNumber - 1]);

    /// <summary>1-based page number, or 0 when the page is not in this document's page tree.</summary>
    public int GetPageNumber(PdfPage page) =>
        Pages().FindIndex(p => ReferenceEquals(p, page.GetPdfObject())) + 1;

    private List<PdfDictionary> Pages()
    {
        if (_pages != null) return _pages;
        _pages = new List<PdfDictionary>();
        var visited = new HashSet<PdfDictionary>();
        void Walk(PdfDictionary? node)
        {
            if (node == null || !visited.Add(node)) return;
            var kids = node.GetAsArray(new PdfName("Kids"));
            if (kids == null)
            {
                _pages.Add(node);
                return;
            }
            for (var i = 0; i < kids.Size(); i++) Walk(kids.Get(i) as PdfDictionary);
        }
        Walk(GetCatalog().GetPdfObject().GetAsDictionary(new PdfName("Pages")));
        return _pages;
    }

    internal PdfIndirectReference GetReference(int number, int generation)
    {
        if (!_references.TryGetValue(number, out var reference))
            _references[number] = reference = new PdfIndirectReference(this, number, generation);
        return reference;
    }

    internal PdfObject? Resolve(PdfIndirectReference reference)
    {
        if (_resolved.TryGetValue(reference.Number, out var known)) return known;
        PdfObject? result = null;
        try
        {
            var token = _pig.Structure.GetObject(new IndirectReference(reference.Number, reference.Generation));
            result = Convert(token.Data);
            result.Reference = reference;
        }
        catch
        {
            // A missing or unreadable object reads as null, as a free object would.
        }
        _resolved[reference.Number] = result;
        return result;
    }

    private PdfObject Convert(IToken token)
    {
        switch (token)
        {
            case NameToken name: return new PdfName(name.Data);
            case NumericToken number: return new PdfNumber(number.Double);
            case HexToken hex: return new PdfString(hex.Bytes.ToArray(), hex: true);
            case StringToken str: return new PdfString(str.GetBytes());
            case BooleanToken boolean: return new PdfBoolean(boolean.Data);
            case IndirectReferenceToken r: return GetReference((int)r.Data.ObjectNumber, r.Data.Generation);
            case ArrayToken array: return new PdfArray(array.Data.Select(Convert));
            case StreamToken stream:
                var pdfStream = new PdfStream(stream.Data.ToArray(), this) { SourceToken = stream };
                CopyEntries(stream.StreamDictionary, pdfStream);
                return pdfStream;
            case DictionaryToken dictionary:
                var pdfDictionary = new PdfDictionary();
                CopyEntries(dictionary, pdfDictionary);
                return pdfDictionary;
            default: return new PdfNull();
        }
    }

    private void CopyEntries(DictionaryToken source, PdfDictionary target)
    {
        foreach (var (key, value) in source.Data) target.Put(key, Convert(value));
    }

    internal byte[] DecodeStream(PdfStream stream, byte[] rawBytes) =>
        stream.SourceToken is StreamToken token
            ? token.Decode(_pig.Structure.FilterProvider, _pig.Structure.TokenScanner).ToArray()
            : rawBytes;

    internal void AddIndirect(PdfObject obj)
    {
        if (obj.Reference != null) return;
        obj.Reference = GetReference(_nextNumber++, 0);
        _resolved[obj.Reference.Number] = obj;
        _changed.Add(obj);
    }

    internal void MarkModified(PdfObject obj)
    {
        if (!_changed.Contains(obj)) _changed.Add(obj);
    }

    /// <summary>
    /// The original bytes followed by every changed or new indirect object, a cross-reference
    /// section for them and a trailer whose /Prev points at the previous cross-reference.
    /// </summary>
    internal PdfOutput WriteIncrementalUpdate()
    {
        var output = new PdfOutput().Write(Reader.Bytes);
        if (Reader.Bytes.Length > 0 && Reader.Bytes[^1] != '\n') output.Write("\n");
        var offsets = new SortedDictionary<int, (long Offset, int Generation)>();
        foreach (var obj in _changed)
        {
            var r = obj.Reference!;
            offsets[r.Number] = (output.Position, r.Generation);
            output.Write($"{r.Number} {r.Generation} obj\n");
            obj.WriteDirect(output);
            output.Write("\nendobj\n");
        }

        var xref = output.Position;
        var table = new StringBuilder("xref\n");
        foreach (var (number, (offset, generation)) in offsets)
            table.Append($"{number} 1\n{offset:D10} {generation:D5} n \n");
        output.Write(table.ToString());

        var trailer = _pig.Structure.Trailer;
        var newTrailer = new PdfDictionary()
            .Put("Size", new PdfNumber(_nextNumber))
            .Put("Root", GetReference((int)trailer.Root.ObjectNumber, trailer.Root.Generation))
            .Put("Prev", new PdfNumber(LastStartXref()));
        if (trailer.Info != null) newTrailer.Put("Info", Convert(trailer.Info));
        if (trailer.Identifier is { Count: > 0 } id)
            newTrailer.Put("ID", new PdfArray(id.Select(Convert)));
        output.Write("trailer\n");
        newTrailer.WriteDirect(output);
        output.Write($"\nstartxref\n{xref}\n%%EOF\n");
        return output;
    }

    /// <summary>The offset that the file's last startxref names: the newest cross-reference section.</summary>
    private long LastStartXref()
    {
        var bytes = Reader.Bytes;
        var at = bytes.AsSpan().LastIndexOf("startxref"u8);
        if (at < 0) return _pig.Structure.XrefOffset;
        var digits = Encoding.ASCII.GetString(bytes, at + 9, Math.Min(32, bytes.Length - at - 9)).Trim().Split('\n', '\r')[0].Trim();
        return long.TryParse(digits, out var offset) ? offset : _pig.Structure.XrefOffset;
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        if (_writer != null)
        {
            _writer.Stream.Write(WriteIncrementalUpdate().ToArray());
            _writer.Stream.Dispose();
        }
        _pig.Dispose();
    }

    public void Dispose() => Close();
}
