namespace PdfSigner.Models;

/// <summary>
/// Defines a PDF location for the visible signature area.
/// </summary>
public record VisibleSignatureOptions(
    int Page, 
    double X, 
    double Y, 
    double Width, 
    double Height, 
    string SignerName, 
    byte[]? IconPng = null,
    byte[]? AppearancePng = null
);

/// <summary>
/// The target Long-Term Validation (LTV) level for a PAdES signature.
/// </summary>
public enum SignatureLevel
{
    /// <summary>PAdES Baseline-B.</summary>
    PadesBaselineB,
    /// <summary>PAdES Baseline-B with a trusted timestamp.</summary>
    PadesBaselineBT,
    /// <summary>PAdES Baseline-LT.</summary>
    PadesBaselineLT,
    /// <summary>PAdES Baseline-LTA.</summary>
    PadesBaselineLTA
}
