/*
 * Aggregates the per-signature results of one document into an overall status. When Signatures is
 * initialized, it subscribes to each signature's PropertyChanged. A later revocation result on any
 * signature then re-raises the aggregate properties, so a bound summary badge updates along with
 * the signature cards. SignatureCount is set separately from the list, and only the count decides
 * the no-signatures case.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PdfSigner.Models;

public class PdfValidationResultItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    public bool IsAllSignaturesValid { get; init; }
    public int SignatureCount { get; init; }
    public string? Error { get; init; }

    private IReadOnlyList<PdfSignatureValidationDetail> _signatures = Array.Empty<PdfSignatureValidationDetail>();
    public IReadOnlyList<PdfSignatureValidationDetail> Signatures
    {
        get => _signatures;
        // Subscription happens only here, at initialization, and handlers are never removed, so
        // the signatures keep references to this object.
        init
        {
            _signatures = value;
            // Pretplatiti se na promjene svakog potpisa da agregat ostane ažuran.
            foreach (var sig in _signatures)
                sig.PropertyChanged += OnSignatureChanged;
        }
    }

    private void OnSignatureChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two names trigger a refresh. The detail class raises both from
        // NotifyOverallStatus, so any revocation setter on any signature reaches this handler.
        if (e.PropertyName is nameof(PdfSignatureValidationDetail.IsEffectivelyValid)
                           or nameof(PdfSignatureValidationDetail.HasAnyWarning))
            NotifyAggregate();
    }

    private void NotifyAggregate()
    {
        Notify(nameof(AreAllEffectivelyValid));
        Notify(nameof(AnyHasWarning));
        Notify(nameof(AggregateStatusColor));
        Notify(nameof(AggregateStatusText));
    }

    // --- Autoritativni agregat — koristi vlastita svojstva potpisa koja obuhvaćaju narušavanje integriteta + povlačenje ---
    public bool AreAllEffectivelyValid =>
        SignatureCount > 0 && _signatures.All(s => s.IsEffectivelyValid);

    /// <summary>
    /// An empty list gives false here, while AreAllEffectivelyValid depends on SignatureCount being
    /// above zero.
    /// </summary>
    public bool AnyHasWarning =>
        _signatures.Any(s => s.HasAnyWarning);

    // --- Pomoćni računi vidljivosti polja ---
    public int InvisibleSignatureCount => _signatures.Count(s => !s.HasVisibleRect);
    public int VisibleSignatureCount => _signatures.Count(s => s.HasVisibleRect);

    // --- Computed za prikaz ---

    // Same AreAllEffectivelyValid / AnyHasWarning logic as individual signatures:
    //   revoked cert → NEVALIDAN (red), no warning → VALIDAN (green),
    //   unchecked dimension → UPOZORENJE (orange).
    public string AggregateStatusColor =>
        SignatureCount == 0     ? "#E74C3C" :
        !AreAllEffectivelyValid ? "#E74C3C" :
        AnyHasWarning           ? "#E67E22" :
        "#27AE60";

    /// <summary>
    /// Example: SignatureCount 2 with one revoked signer gives "JEDAN ILI VIŠE POTPISA NEVALIDNO".
    /// When both are effectively valid but one has an unchecked revocation, the text is "POTPISI S
    /// UPOZORENJIMA".
    /// </summary>
    public string AggregateStatusText =>
        SignatureCount == 0     ? "NEMA POTPISA" :
        !AreAllEffectivelyValid ? (SignatureCount == 1 ? "POTPIS NEVALIDAN" : "JEDAN ILI VIŠE POTPISA NEVALIDNO") :
        AnyHasWarning           ? (SignatureCount == 1 ? "POTPIS S UPOZORENJEM" : "POTPISI S UPOZORENJIMA") :
        SignatureCount == 1     ? "POTPIS VALIDAN" :
        "SVI POTPISI VALJANI";
}
