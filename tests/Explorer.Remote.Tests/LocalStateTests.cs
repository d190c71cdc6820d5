using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Explorer.Remote.Client.Services;
using Xunit;

namespace Explorer.Remote.Tests;

/// <summary>
/// The files the client keeps under AppData (pointed at a temporary folder by TestHub).
/// </summary>
public class LocalStateTests
{
    /// <summary>
    /// The module initializer in TestHub has already set XDG_CONFIG_HOME, which .NET uses for
    /// ApplicationData on Linux, so these paths sit in the temporary folder.
    /// </summary>
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string PrimaryDir = Path.Combine(AppData, "ExplorerDATA", "DeskView");
    private static readonly string FallbackDir = Path.Combine(AppData, "ExplorerRemote");

    [Fact]
    public void SecurityManager_SetValidateDisableAndClear()
    {
        SecurityManager.SetPassword("Senha#1", true);
        Assert.True(SecurityManager.HasPassword());
        Assert.True(SecurityManager.ValidatePassword("Senha#1"));
        // Password comparison is case-sensitive.
        Assert.False(SecurityManager.ValidatePassword("senha#1"));

        // Each stored hash has its own salt: the same password never gives the same file twice.
        var firstHash = StoredPasswordHash();
        SecurityManager.SetPassword("Senha#1", true);
        Assert.NotEqual(firstHash, StoredPasswordHash());
        Assert.True(SecurityManager.ValidatePassword("Senha#1"));

        SecurityManager.IsUnattendedAccessEnabled = false;
        // With unattended access off, even the right password is refused.
        Assert.False(SecurityManager.ValidatePassword("Senha#1"));

        // Passing true turns unattended access back on, so the failure that follows comes from
        // ClearPassword alone.
        SecurityManager.SetPassword("Senha#1", true);
        SecurityManager.ClearPassword();
        Assert.False(SecurityManager.HasPassword());
        Assert.False(SecurityManager.ValidatePassword("Senha#1"));
    }

    private static string StoredPasswordHash() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(PrimaryDir, "security.json"))).RootElement.GetProperty("PasswordHash").GetString()!;

    [Theory]
    [InlineData("iDesk_Unattended_Salt_")]
    [InlineData("DeskView_UnattendedSalt_2026_")]
    public void SecurityManager_ReadsFallbackFile_AndAcceptsLegacyHash(string legacySalt)
    {
        // The legacy form is the hex SHA-256 of the fixed salt followed by the password, with no
        // per-entry salt.
        var legacyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(legacySalt + "antiga")));
        Directory.CreateDirectory(FallbackDir);
        // The primary file is deleted, so only the fallback copy can supply the hash.
        File.Delete(Path.Combine(PrimaryDir, "security.json"));
        File.WriteAllText(Path.Combine(FallbackDir, "security.json"),
            JsonSerializer.Serialize(new { IsUnattendedAccessEnabled = true, PasswordHash = legacyHash }));

        Assert.True(SecurityManager.ValidatePassword("antiga"));
        Assert.False(SecurityManager.ValidatePassword("outra"));
    }

    [Fact]
    public void SessionHistory_RecordFavoriteRenamePasswordAndDelete()
    {
        // Spaces in peer ids are dropped, so both calls touch one entry; the second call gives no
        // alias and keeps "Loja".
        SessionHistoryManager.RecordSession("111 222 333", "Loja");
        var updated = SessionHistoryManager.RecordSession("111222333", password: "p@ss");
        Assert.Equal("111222333", updated.PeerId);
        Assert.Equal("Loja", updated.Alias);
        Assert.Single(SessionHistoryManager.LoadSessions(), s => s.PeerId == "111222333");

        SessionHistoryManager.ToggleFavorite("111 222 333");
        // The alias is trimmed when it is stored.
        SessionHistoryManager.RenameSession("111 222 333", "  Caixa 2 ");
        SessionHistoryManager.SavePassword("111 222 333", "nova");
        var item = SessionHistoryManager.LoadSessions().Single(s => s.PeerId == "111222333");
        Assert.True(item.IsFavorite);
        Assert.Equal("Caixa 2", item.Alias);
        Assert.Equal("nova", item.SavedPassword);

        SessionHistoryManager.DeleteSession("111 222 333");
        Assert.DoesNotContain(SessionHistoryManager.LoadSessions(), s => s.PeerId == "111222333");

        // An unreadable main file leaves the backup copy to be read, not an empty list.
        SessionHistoryManager.RecordSession("444555666", "Backup");
        // This leaves invalid JSON in the main file.
        File.WriteAllText(Path.Combine(PrimaryDir, "sessions.json"), "{ corrompido");
        Assert.Contains(SessionHistoryManager.LoadSessions(), s => s.PeerId == "444555666");
    }

    [Fact]
    public void LicenseManager_RefusesForgedKey_AndStoredInvalidKeyReadsFree()
    {
        var payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes("Cliente Teste|2099-12-31"));
        // The signature is 256 random bytes, so it cannot verify.
        var forged = payload + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(256));

        Assert.False(LicenseManager.SaveLicenseKey(forged, out var message));
        Assert.Contains("assinatura", message);
        // A refused key is not stored.
        Assert.Equal(string.Empty, LicenseManager.GetCurrentLicenseKey());
        Assert.False(LicenseManager.GetValidationResult().IsPro);

        Directory.CreateDirectory(PrimaryDir);
        // Writing the file directly skips the check in SaveLicenseKey, so the key must still be
        // checked when it is read.
        File.WriteAllText(Path.Combine(PrimaryDir, "license.key"), forged);
        Assert.False(LicenseManager.GetValidationResult().IsPro);

        LicenseManager.RemoveLicense();
        Assert.Equal(string.Empty, LicenseManager.GetCurrentLicenseKey());
    }
}
