/*
 * Keeps the list of timestamp authority profiles: a fixed set of built-in profiles followed by
 * user profiles that live in a settings.json file under the local application data folder. The
 * constructor loads the file, and each change to user profiles or to the last used profile name
 * rewrites the whole file at once. If loading fails, all saves are refused for the rest of the run
 * so the unreadable file is left as it was.
 */
using System.Text.Json;
using PdfSigner.Models;

using System.IO;

namespace PdfSigner.Services;

public class TsaProfileService
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PdfSigner", "settings.json");

    public static readonly IReadOnlyList<TsaProfile> BuiltInProfiles = new[]
    {
        new TsaProfile { Name = "DigiCert", Url = "http://timestamp.digicert.com", IsBuiltIn = true },
        new TsaProfile { Name = "Sectigo", Url = "http://timestamp.sectigo.com", IsBuiltIn = true },
        new TsaProfile { Name = "GlobalSign", Url = "http://timestamp.globalsign.com/tsa/r6advanced1", IsBuiltIn = true },
        new TsaProfile { Name = "Entrust", Url = "http://timestamp.entrust.net/TSS/RFC3161sha2TS", IsBuiltIn = true },
        new TsaProfile { Name = "SwissSign", Url = "http://tsa.swisssign.net", IsBuiltIn = true }
    };

    /// <summary>
    /// Holds the user profiles and last used name; it is replaced only by Load.
    /// </summary>
    private Settings _settings = new();
    /// <summary>
    /// Set once by a failed load and never cleared, so it blocks every later Save.
    /// </summary>
    private bool _loadFailed;

    public TsaProfileService()
    {
        Load();
    }

    /// <summary>
    /// Returns a new list each call, built-in profiles first; a user profile with a built-in name
    /// appears alongside it, because names are not checked against the built-in set.
    /// </summary>
    public List<TsaProfile> GetAllProfiles()
    {
        var list = new List<TsaProfile>(BuiltInProfiles);
        list.AddRange(_settings.UserProfiles);
        return list;
    }

    public bool SaveUserProfile(TsaProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name) || string.IsNullOrWhiteSpace(profile.Url))
        {
            return false;
        }

        // Names are matched exactly and case-sensitively, so a name differing only in case is
        // added as a new profile.
        var existing = _settings.UserProfiles.FirstOrDefault(p => p.Name == profile.Name);
        if (existing != null)
        {
            existing.Url = profile.Url;
            // The password reaches the settings file protected, see TsaProfile.StoredPassword.
            existing.Username = profile.Username;
            existing.Password = profile.Password;
        }
        else
        {
            // A fresh instance is stored, so later changes to the caller's object do not reach the
            // saved list; IsBuiltIn is not copied.
            _settings.UserProfiles.Add(new TsaProfile
            {
                Name = profile.Name,
                Url = profile.Url,
                Username = profile.Username,
                Password = profile.Password
            });
        }

        // False when the settings file could not be written, so the profile would be lost on restart.
        return Save();
    }

    public void DeleteUserProfile(string name)
    {
        // Removes every profile with that name; an unknown name changes nothing but the file is
        // still rewritten.
        _settings.UserProfiles.RemoveAll(p => p.Name == name);
        Save();
    }

    public string? LastUsedProfileName
    {
        get => _settings.LastUsedProfileName;
        set
        {
            _settings.LastUsedProfileName = value;
            // Each assignment writes the file, even when the value is unchanged.
            Save();
        }
    }

    private void Load()
    {
        try
        {
            // The folder is created before anything is read, so the first run can write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            if (!File.Exists(SettingsFile))
            {
                _settings = new Settings();
                // A missing file is written straight away with empty settings; if that write
                // fails, the failure is not recorded in _loadFailed.
                Save();
                return;
            }

            var json = System.IO.File.ReadAllText(SettingsFile);
            // A file holding the JSON literal null deserializes to null and falls back to empty
            // settings.
            _settings = JsonSerializer.Deserialize<Settings>(json) ?? new Settings();
        }
        catch
        {
            // A corrupt or unreadable file falls back to empty settings for this run. Nothing is
            // saved over it, so the stored profiles are there again once it reads.
            _settings = new Settings();
            _loadFailed = true;
        }
    }

    private bool Save()
    {
        // Once loading failed, saving returns false without touching the file.
        if (_loadFailed) return false;
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            System.IO.File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_settings, options));
            return true;
        }
        catch
        {
            // Only SaveUserProfile reports a failed write; the other changes stay in memory.
            return false;
        }
    }

    private sealed class Settings
    {
        public List<TsaProfile> UserProfiles { get; set; } = new();
        public string? LastUsedProfileName { get; set; }
    }
}
