// Stand-in for the iText API: the interactive form (AcroForm) fields and their widget
// annotations, as far as signature fields need them.
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Annot;

namespace iText.Forms
{
    public class PdfAcroForm
    {
        private readonly PdfDictionary _form;
        private readonly PdfDocument _document;

        private PdfAcroForm(PdfDictionary form, PdfDocument document)
        {
            _form = form;
            _document = document;
        }

        /// <summary>Null when the catalog has no /AcroForm; creating one is not offered.</summary>
        public static PdfAcroForm? GetAcroForm(PdfDocument document, bool createIfNotExist)
        {
            var form = document.GetCatalog().GetPdfObject().GetAsDictionary(new PdfName("AcroForm"));
            return form == null ? null : new PdfAcroForm(form, document);
        }

        /// <summary>Terminal fields keyed by their full names ("parent.child").</summary>
        public IDictionary<string, PdfFormField> GetFormFields()
        {
            var fields = new Dictionary<string, PdfFormField>();
            var visited = new HashSet<PdfDictionary>();
            void Walk(PdfArray? kids, string prefix)
            {
                for (var i = 0; i < (kids?.Size() ?? 0); i++)
                {
                    if (kids!.Get(i) is not PdfDictionary field || !visited.Add(field)) continue;
                    var partial = field.GetAsString(new PdfName("T"))?.GetText();
                    if (partial == null) continue; // a widget without a name of its own
                    var name = prefix.Length == 0 ? partial : prefix + "." + partial;
                    var children = field.GetAsArray(new PdfName("Kids"));
                    var namedChildren = children?.Items.Select(PdfArray.Direct).OfType<PdfDictionary>()
                        .Any(k => k.Get(new PdfName("T")) != null) == true;
                    if (namedChildren) Walk(children, name);
                    else fields[name] = new PdfFormField(field, _document);
                }
            }
            Walk(_form.GetAsArray(new PdfName("Fields")), "");
            return fields;
        }
    }

    public class PdfFormField : PdfObjectWrapper<PdfDictionary>
    {
        private readonly PdfDocument _document;

        internal PdfFormField(PdfDictionary field, PdfDocument document) : base(field) => _document = document;

        /// <summary>The field itself when it is merged with its widget, else its widget kids.</summary>
        public IList<PdfWidgetAnnotation> GetWidgets()
        {
            var field = GetPdfObject();
            if (IsWidget(field)) return new List<PdfWidgetAnnotation> { new(field, _document) };
            var kids = field.GetAsArray(new PdfName("Kids"));
            return kids == null
                ? new List<PdfWidgetAnnotation>()
                : kids.Items.Select(PdfArray.Direct).OfType<PdfDictionary>().Where(IsWidget)
                    .Select(k => new PdfWidgetAnnotation(k, _document)).ToList();
        }

        private static bool IsWidget(PdfDictionary dictionary) =>
            dictionary.GetAsName(new PdfName("Subtype"))?.GetValue() == "Widget";
    }
}

namespace iText.Kernel.Pdf.Annot
{
    public class PdfAnnotation : PdfObjectWrapper<PdfDictionary>
    {
        private readonly PdfDocument _document;

        internal PdfAnnotation(PdfDictionary annotation, PdfDocument document) : base(annotation) => _document = document;

        public PdfArray? GetRectangle() => GetPdfObject().GetAsArray(new PdfName("Rect"));

        /// <summary>The page named by /P, else the page whose /Annots holds this annotation.</summary>
        public PdfPage? GetPage()
        {
            if (GetPdfObject().GetAsDictionary(new PdfName("P")) is { } page) return new PdfPage(page);
            for (var i = 1; i <= _document.GetNumberOfPages(); i++)
            {
                var candidate = _document.GetPage(i);
                var annots = candidate.GetPdfObject().GetAsArray(new PdfName("Annots"));
                if (annots != null && annots.Items.Any(a => ReferenceEquals(PdfArray.Direct(a), GetPdfObject())))
                    return candidate;
            }
            return null;
        }
    }

    public class PdfWidgetAnnotation : PdfAnnotation
    {
        internal PdfWidgetAnnotation(PdfDictionary widget, PdfDocument document) : base(widget, document) { }
    }
}
