namespace PdfSigner.Models;

/// <summary>
/// Konfiguracijski profil za Timestamp Authority (TSA) server.
/// Username/Password su opcionalni.
/// </summary>
public class TsaProfile
{
    /// <summary>
    /// Name and Url default to empty strings, never null. Credentials stay null when unused.
    /// </summary>
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }

    /// <summary>True za ugrađeni profil.</summary>
    public bool IsBuiltIn { get; set; }
}
