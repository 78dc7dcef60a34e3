/*
 * Draws the visible face of a PDF signature on the appearance's second layer: a half-transparent
 * white backdrop, a PNG icon fitted into the left quarter, and four text lines to its right. The
 * entry method derives every position and size from the rectangle's width and height. It picks
 * Arial from the system font folder when both font files exist, or standard Helvetica otherwise.
 * It splits the date string on spaces and shrinks each line's font with FitFontSize until it fits
 * the text column. Lines are then drawn top-down from a start height that centers the block
 * vertically.
 */
using System;
using System.IO;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Extgstate;
using iText.Signatures;

namespace PdfSigner.Services;

/// <summary>
/// Draws a custom signature appearance on the PDF signature widget.
/// Layout:
///   [signature icon] | [signer name bold]
///                    | Elektronski potpis
///                    | Datum: dd.MM.yyyy
///                    | Vrijeme: HH:mm:ss
/// </summary>
internal static class SignatureAppearanceRenderer
{
    internal static void DrawCustomSignatureAppearance(
        PdfSignatureAppearance appearance,
        Rectangle rect,
        byte[] iconPng,
        string signerName,
        string dateStr,
        PdfDocument pdfDoc)
    {
        float w = rect.GetWidth();
        float h = rect.GetHeight();

        // Layout constants
        float borderWidth = Math.Max(3f, h * 0.07f);
        float iconSectionWidth = w * 0.25f;
        float textStartX = iconSectionWidth + borderWidth;
        // Example with w=200, h=50: borderWidth is max(3, 3.5)=3.5, iconSectionWidth is 50,
        // textStartX is 53.5 and textAreaWidth is 143.
        float textAreaWidth = w - textStartX - borderWidth;

        // Draw on Layer2 (graphics layer above Layer0 = standard background)
        var canvas = new PdfCanvas(appearance.GetLayer2(), pdfDoc);

        // ── Semi-transparent white background ─────────────────────────────────
        var halfOpacity = new PdfExtGState().SetFillOpacity(0.5f);
        // Save and restore keep the 0.5 fill opacity from carrying over to the icon and text drawn
        // afterwards.
        canvas
            .SaveState()
            .SetExtGState(halfOpacity)
            .SetFillColor(ColorConstants.WHITE)
            .Rectangle(0, 0, w, h)
            .Fill()
            .RestoreState();

        // ── Signature icon (vertically/horizontally centered, no distortion) ─
        ImageData iconImage = ImageDataFactory.Create(iconPng);
        float  iconAR       = iconImage.GetWidth() / iconImage.GetHeight(); // aspect ratio
        float  maxIconW     = iconSectionWidth;
        float  maxIconH     = h - borderWidth * 2f;
        // The height is limited by whichever bound binds first. For a 100x50 image (ratio 2) in
        // the example, maxIconH is 43 and 50/2 is 25, so the icon is 50x25 at x=0, y=12.5.
        float  iconH        = Math.Min(maxIconH, maxIconW / iconAR);
        float  iconW        = iconH * iconAR;
        float  iconX        = (iconSectionWidth - iconW) / 2f;
        float  iconY        = (h - iconH) / 2f;
        // The matrix scales the unit image square to iconW by iconH and moves it to (iconX,
        // iconY).
        canvas.AddImageWithTransformationMatrix(iconImage, iconW, 0f, 0f, iconH, iconX, iconY);

        // ── Font loading (Windows system fonts → standard fonts fallback) ────
        PdfFont fontNormal, fontBold;
        {
            string fontDir      = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string arialPath    = System.IO.Path.Combine(fontDir, "arial.ttf");
            string arialBoldPath= System.IO.Path.Combine(fontDir, "arialbd.ttf");
            // Both files are required so the bold and regular lines always come from the same
            // family.
            if (File.Exists(arialPath) && File.Exists(arialBoldPath))
            {
                fontNormal = PdfFontFactory.CreateFont(arialPath,     "Identity-H", PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
                fontBold   = PdfFontFactory.CreateFont(arialBoldPath, "Identity-H", PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            }
            else
            {
                // Standard PDF fonts — no file reading, no potential corruption
                fontNormal = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA);
                fontBold   = PdfFontFactory.CreateFont(iText.IO.Font.Constants.StandardFonts.HELVETICA_BOLD);
            }
        }

        // Split dateStr ("dd.MM.yyyy HH:mm:ss") into date and time lines
        string[] parts = dateStr.Split(' ');
        string dateLine  = "Datum: " + (parts.Length > 0 ? parts[0] : dateStr);
        // With three or more space-separated tokens, the second and third are joined on the time
        // line. With a single token, the time line is only its label.
        string timeLine  = "Vrijeme: " + (parts.Length > 2 ? parts[1] + " " + parts[2] : parts.Length > 1 ? parts[1] : "");

        // Auto-fit font sizes to available width
        float fntBold   = FitFontSize(signerName,       fontBold,   h * 0.22f, 6f, textAreaWidth);
        float fntNormal = FitFontSize("Elektronski potpis", fontNormal, h * 0.17f, 5f, textAreaWidth);
        // Whichever of the date and time lines has more characters sets one shared size for both.
        float fntSmall  = FitFontSize(dateLine.Length >= timeLine.Length ? dateLine : timeLine, fontNormal, h * 0.15f, 5f, textAreaWidth);

        // Vertically center the 4-line text block
        float gapSmall   = Math.Max(2f, h * 0.04f);
        float gapTiny    = Math.Max(1f, h * 0.02f);
        float totalH     = fntBold + gapSmall + fntNormal + gapSmall + fntSmall + gapTiny + fntSmall;
        // PDF coordinates grow upward, so startY is the top of the block. With h=50, sizes 11, 8.5
        // and 7.5 and gaps of 2 and 1, totalH is 39.5 and startY is 44.75. Each baseline is then
        // startY minus the sizes and gaps above it.
        float startY     = (h + totalH) / 2f;

        // Line 1: signer name
        canvas
            .SetFillColor(ColorConstants.BLACK)
            .BeginText()
            .SetFontAndSize(fontBold, fntBold)
            .MoveText(textStartX, startY - fntBold)
            .ShowText(signerName)
            .EndText();

        // Line 2: "elektronski potpis" (greyish-blue)
        canvas
            .SetFillColor(new DeviceRgb(93, 109, 126))   // #5D6D7E
            .BeginText()
            .SetFontAndSize(fontNormal, fntNormal)
            .MoveText(textStartX, startY - fntBold - gapSmall - fntNormal)
            .ShowText("Elektronski potpis")
            .EndText();

        // Line 3: date
        canvas
            .SetFillColor(new DeviceRgb(127, 140, 141))  // #7F8C8D
            .BeginText()
            .SetFontAndSize(fontNormal, fntSmall)
            .MoveText(textStartX, startY - fntBold - gapSmall - fntNormal - gapSmall - fntSmall)
            .ShowText(dateLine)
            .EndText();

        // Line 4: time
        canvas
            .SetFillColor(new DeviceRgb(127, 140, 141))
            .BeginText()
            .SetFontAndSize(fontNormal, fntSmall)
            .MoveText(textStartX, startY - fntBold - gapSmall - fntNormal - gapSmall - fntSmall - gapTiny - fntSmall)
            .ShowText(timeLine)
            .EndText();
    }

    /// <summary>
    /// Steps the size down by 0.5 points while the text is wider than maxWidth, stopping at
    /// minSize. Text still too wide at minSize is returned at minSize.
    /// </summary>
    private static float FitFontSize(string text, PdfFont font, float startSize, float minSize, float maxWidth)
    {
        float size = startSize;
        // Width grows linearly with size: text 160 wide at 11 against maxWidth 143 fits below
        // 9.83, so the loop ends at 9.5.
        while (size > minSize && font.GetWidth(text, size) > maxWidth)
            size -= 0.5f;
        // This matters when startSize is already below minSize. For example, h=20 gives a bold
        // start of 4.4, the loop never runs, and 6 is returned.
        return Math.Max(size, minSize);
    }
}
