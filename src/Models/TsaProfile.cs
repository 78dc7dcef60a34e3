using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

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
    /// <summary>Not written as it stands: the settings file holds <see cref="StoredPassword"/>.</summary>
    [JsonIgnore]
    public string? Password { get; set; }

    /// <summary>
    /// The password as the settings file holds it under "Password": protected with DPAPI for the
    /// current Windows user. A value that does not unprotect, as one written in plain text before,
    /// is read as it stands. Only Windows has DPAPI; elsewhere the value is kept as given.
    /// </summary>
    [JsonPropertyName(nameof(Password))]
    public string? StoredPassword
    {
        get => Password == null || !OperatingSystem.IsWindows() ? Password
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
        set
        {
            Password = value;
            if (value == null || !OperatingSystem.IsWindows()) return;
            try { Password = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { }
        }
    }

    /// <summary>True za ugrađeni profil.</summary>
    public bool IsBuiltIn { get; set; }
}
