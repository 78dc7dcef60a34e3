// Stand-in for the iText API: geometry, colours, graphics states, form XObjects, images, fonts
// and the content-stream canvas that the signature appearance is drawn with.
using System.Text;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Extgstate;
using iText.Kernel.Pdf.Xobject;

namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        private readonly float _x, _y, _width, _height;

        public Rectangle(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public float GetX() => _x;
        public float GetY() => _y;
        public float GetWidth() => _width;
        public float GetHeight() => _height;
    }
}

namespace iText.Kernel.Colors
{
    public abstract class Color
    {
        internal abstract string FillOperator();
    }

    public class DeviceRgb : Color
    {
        private readonly float _r, _g, _b;

        public DeviceRgb(int r, int g, int b)
        {
            _r = r / 255f;
            _g = g / 255f;
            _b = b / 255f;
        }

        internal override string FillOperator() =>
            $"{PdfNumber.Format(_r)} {PdfNumber.Format(_g)} {PdfNumber.Format(_b)} rg";
    }

    public static class ColorConstants
    {
        public static readonly Color WHITE = new DeviceRgb(255, 255, 255);
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
    }
}

namespace iText.Kernel.Pdf.Extgstate
{
    public class PdfExtGState
    {
        internal PdfDictionary Dictionary { get; } = new PdfDictionary().Put("Type", new PdfName("ExtGState"));

        public PdfExtGState SetFillOpacity(float opacity)
        {
            Dictionary.Put("ca", new PdfNumber(opacity));
            return this;
        }
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    /// <summary>A form XObject: a content stream with its bounding box and resources.</summary>
    public class PdfFormXObject
    {
        internal PdfFormXObject(float width, float height)
        {
            Stream = new PdfStream(Array.Empty<byte>());
            Stream.Put("Type", new PdfName("XObject")).Put("Subtype", new PdfName("Form"))
                .Put("BBox", new PdfArray(new PdfObject[] { new PdfNumber(0), new PdfNumber(0), new PdfNumber(width), new PdfNumber(height) }))
                .Put("Resources", Resources);
        }

        internal PdfStream Stream { get; }
        internal PdfDictionary Resources { get; } = new();
        internal StringBuilder Content { get; } = new();

        /// <summary>Adds a resource under a fresh name (F1, Gs1, Im1 …) and returns that name.</summary>
        internal string AddResource(string kind, string prefix, PdfObject resource)
        {
            var group = Resources.GetAsDictionary(new PdfName(kind));
            if (group == null) Resources.Put(kind, group = new PdfDictionary());
            var existing = group.Entries.FirstOrDefault(e => ReferenceEquals(e.Value, resource)).Key;
            if (existing != null) return existing.GetValue();
            var name = prefix + (group.Entries.Count + 1);
            group.Put(name, resource);
            return name;
        }

        /// <summary>Writes the content into the stream and makes it an indirect object.</summary>
        internal PdfStream Complete(PdfDocument document)
        {
            Stream.SetData(Encoding.Latin1.GetBytes(Content.ToString()));
            return Stream.MakeIndirect<PdfStream>(document);
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    /// <summary>Writes content-stream operators into a form XObject.</summary>
    public class PdfCanvas
    {
        private readonly PdfFormXObject _xObject;
        private readonly PdfDocument _document;
        private PdfFont? _font;

        public PdfCanvas(PdfFormXObject xObject, PdfDocument document)
        {
            _xObject = xObject;
            _document = document;
        }

        private PdfCanvas Op(string text)
        {
            _xObject.Content.Append(text).Append('\n');
            return this;
        }

        private static string N(double value) => PdfNumber.Format(value);

        public PdfCanvas SaveState() => Op("q");
        public PdfCanvas RestoreState() => Op("Q");

        public PdfCanvas SetExtGState(PdfExtGState state) =>
            Op($"/{_xObject.AddResource("ExtGState", "Gs", state.Dictionary)} gs");

        public PdfCanvas SetFillColor(Color color) => Op(color.FillOperator());
        public PdfCanvas Rectangle(double x, double y, double width, double height) => Op($"{N(x)} {N(y)} {N(width)} {N(height)} re");
        public PdfCanvas Fill() => Op("f");
        public PdfCanvas BeginText() => Op("BT");
        public PdfCanvas EndText() => Op("ET");

        public PdfCanvas SetFontAndSize(PdfFont font, float size)
        {
            _font = font;
            return Op($"/{_xObject.AddResource("Font", "F", font.GetFontDictionary(_document))} {N(size)} Tf");
        }

        public PdfCanvas MoveText(double x, double y) => Op($"{N(x)} {N(y)} Td");

        public PdfCanvas ShowText(string text) =>
            Op((_font ?? throw new InvalidOperationException("No font set.")).EncodeForShow(text) + " Tj");

        public PdfCanvas AddImageWithTransformationMatrix(ImageData image, float a, float b, float c, float d, float e, float f)
        {
            var name = _xObject.AddResource("XObject", "Im", image.GetXObject(_document));
            return Op($"q {N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm /{name} Do Q");
        }
    }
}

namespace iText.IO.Image
{
    /// <summary>A decoded raster image: 8-bit colour or grey samples, with alpha kept apart.</summary>
    public class ImageData
    {
        private readonly int _width, _height;
        private readonly bool _gray;
        private readonly byte[] _samples;
        private readonly byte[]? _alpha;
        private PdfStream? _xObject;

        internal ImageData(int width, int height, bool gray, byte[] samples, byte[]? alpha)
        {
            _width = width;
            _height = height;
            _gray = gray;
            _samples = samples;
            _alpha = alpha;
        }

        public float GetWidth() => _width;
        public float GetHeight() => _height;

        /// <summary>The image XObject, with the alpha channel as its soft mask.</summary>
        internal PdfStream GetXObject(PdfDocument document)
        {
            if (_xObject != null) return _xObject;
            _xObject = Image(_samples, _gray ? "DeviceGray" : "DeviceRGB");
            if (_alpha != null) _xObject.Put("SMask", Image(_alpha, "DeviceGray").MakeIndirect<PdfStream>(document));
            return _xObject.MakeIndirect<PdfStream>(document);
        }

        private PdfStream Image(byte[] samples, string colorSpace)
        {
            var image = new PdfStream(Array.Empty<byte>());
            image.Put("Type", new PdfName("XObject")).Put("Subtype", new PdfName("Image"))
                .Put("Width", new PdfNumber(_width)).Put("Height", new PdfNumber(_height))
                .Put("ColorSpace", new PdfName(colorSpace)).Put("BitsPerComponent", new PdfNumber(8));
            image.SetData(samples);
            return image;
        }
    }

    public static class ImageDataFactory
    {
        /// <summary>Decodes a non-interlaced PNG of any colour type.</summary>
        public static ImageData Create(byte[] bytes)
        {
            // Only PNG is read here, unlike iText, whose ImageDataFactory.Create also recognises
            // JPEG, GIF, BMP and other formats. An interlaced PNG throws here, while iText decodes
            // it.
            int width = 0, height = 0, depth = 8, colorType = 0;
            byte[] palette = Array.Empty<byte>(), transparency = Array.Empty<byte>();
            using var idat = new MemoryStream();
            for (var pos = 8; pos + 8 <= bytes.Length;)
            {
                var length = (bytes[pos] << 24) | (bytes[pos + 1] << 16) | (bytes[pos + 2] << 8) | bytes[pos + 3];
                var type = Encoding.ASCII.GetString(bytes, pos + 4, 4);
                var data = bytes.AsSpan(pos + 8, length);
                switch (type)
                {
                    case "IHDR":
                        width = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                        height = (data[4] << 24) | (data[5] << 16) | (data[6] << 8) | data[7];
                        depth = data[8];
                        colorType = data[9];
                        if (data[12] != 0) throw new NotSupportedException("Interlaced PNG images are not supported.");
                        break;
                    case "PLTE": palette = data.ToArray(); break;
                    case "tRNS": transparency = data.ToArray(); break;
                    case "IDAT": idat.Write(data); break;
                }
                pos += 12 + length;
            }
            if (width <= 0 || height <= 0) throw new ArgumentException("Not a PNG image.");

            var channels = colorType switch { 2 => 3, 4 => 2, 6 => 4, _ => 1 };
            var bitsPerPixel = channels * depth;
            var stride = (width * bitsPerPixel + 7) / 8;
            var bpp = Math.Max(1, bitsPerPixel / 8);
            idat.Position = 0;
            using var inflated = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(inflated);
            var raw = inflated.ToArray();
            var rows = new byte[height * stride];
            for (var y = 0; y < height; y++)
            {
                var filter = raw[y * (stride + 1)];
                for (var i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? rows[y * stride + i - bpp] : 0;
                    int b = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int c = i >= bpp && y > 0 ? rows[(y - 1) * stride + i - bpp] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int predictor = filter switch
                    {
                        1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c,
                        _ => 0
                    };
                    rows[y * stride + i] = (byte)(raw[y * (stride + 1) + 1 + i] + predictor);
                }
            }

            // One sample of channel ch of pixel x in row y, scaled to 8 bits (16-bit keeps the high byte).
            int Sample(int y, int x, int ch)
            {
                if (depth >= 8) return rows[y * stride + (x * channels + ch) * (depth / 8)];
                var bit = x * depth;
                var value = (rows[y * stride + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                return colorType == 3 ? value : value * 255 / ((1 << depth) - 1);
            }

            var gray = colorType is 0 or 4;
            var samples = new byte[width * height * (gray ? 1 : 3)];
            var alpha = colorType is 4 or 6 || (colorType == 3 && transparency.Length > 0) ? new byte[width * height] : null;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    if (colorType == 3)
                    {
                        var index = Sample(y, x, 0);
                        // Palette images are expanded to DeviceRGB samples here, whereas iText
                        // keeps them in an Indexed colour space.
                        for (var ch = 0; ch < 3; ch++) samples[i * 3 + ch] = palette[index * 3 + ch];
                        if (alpha != null) alpha[i] = index < transparency.Length ? transparency[index] : (byte)255;
                        continue;
                    }
                    for (var ch = 0; ch < (gray ? 1 : 3); ch++) samples[i * (gray ? 1 : 3) + ch] = (byte)Sample(y, x, ch);
                    if (alpha != null) alpha[i] = colorType is 4 or 6 ? (byte)Sample(y, x, channels - 1) : (byte)255;
                }
            }
            return new ImageData(width, height, gray, samples, alpha);
        }
    }
}

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
        public const string HELVETICA_BOLD = "Helvetica-Bold";
    }
}
