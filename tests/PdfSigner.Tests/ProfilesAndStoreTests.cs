/*
 * Exercises two services against the temporary HOME and data folder set up before any test runs.
 * The first test saves TSA profiles through one TsaProfileService instance and expects a new
 * instance to read them back. The second expects CertificateStoreService to list only those
 * certificates in the CurrentUser My store that have a private key.
 */
using System.Security.Cryptography.X509Certificates;
using PdfSigner.Models;
using PdfSigner.Services;
using Xunit;

namespace PdfSigner.Tests;

public class ProfilesAndStoreTests
{
    [Fact]
    public void TsaProfiles_AreSavedUpdatedRememberedAndDeleted()
    {
        var service = new TsaProfileService();
        // A blank name or an empty URL is rejected. A second save under an existing name replaces
        // that profile, which drops the username and password given the first time.
        Assert.False(service.SaveUserProfile(new TsaProfile { Name = " ", Url = "http://127.0.0.1:1/" }));
        Assert.False(service.SaveUserProfile(new TsaProfile { Name = "Bez URL-a", Url = "" }));
        Assert.True(service.SaveUserProfile(new TsaProfile { Name = "Moj TSA", Url = "http://127.0.0.1:1/", Username = "u", Password = "p" }));
        Assert.True(service.SaveUserProfile(new TsaProfile { Name = "Moj TSA", Url = "http://127.0.0.1:2/" }));
        service.LastUsedProfileName = "Moj TSA";

        // A new instance rereads from disk, which proves that the profiles and the last-used name
        // were persisted; built-in profiles come first in the list.
        var reloaded = new TsaProfileService();
        var all = reloaded.GetAllProfiles();
        Assert.Equal(TsaProfileService.BuiltInProfiles, all.Take(TsaProfileService.BuiltInProfiles.Count));
        var mine = Assert.Single(all, p => p.Name == "Moj TSA");
        Assert.Equal(("http://127.0.0.1:2/", null, false), (mine.Url, mine.Username, mine.IsBuiltIn));
        Assert.Equal("Moj TSA", reloaded.LastUsedProfileName);
        Assert.Empty(reloaded.GetAllProfiles().Where(p => p.Name == "Bez URL-a"));

        reloaded.DeleteUserProfile("Moj TSA");
        Assert.DoesNotContain(new TsaProfileService().GetAllProfiles(), p => p.Name == "Moj TSA");
        // Confirms that the settings folder resolves under the redirected XDG_DATA_HOME.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    [Fact]
    public void SigningCertificates_AreThoseWithPrivateKeyInMyStore()
    {
        // Exporting to PFX and reloading with PersistKeySet gives a copy whose private key stays
        // with the store entry. Loading the ECDSA signer from RawData keeps only its public part.
        var withKey = X509CertificateLoader.LoadPkcs12(TestPki.Instance.RsaSigner.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        var publicOnly = X509CertificateLoader.LoadCertificate(TestPki.Instance.EcdsaSigner.RawData);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(withKey);
        store.Add(publicOnly);
        // Both certificates are removed in finally, so later tests see the store as it was.
        try
        {
            var items = CertificateStoreService.LoadSigningCertificates();
            var item = Assert.Single(items, i => i.Thumbprint == withKey.Thumbprint);
            Assert.Equal(StoreLocation.CurrentUser, item.StoreLocation);
            // SignerName is taken from the CN of the RSA signer's subject.
            Assert.Equal("Ivana Horvat", item.SignerName);
            Assert.DoesNotContain(items, i => i.Thumbprint == publicOnly.Thumbprint);
        }
        finally
        {
            store.Remove(withKey);
            store.Remove(publicOnly);
        }
    }
}
