using System;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Gerencia a persistência da configuração de Acesso Não Assistido do DeskView (senha armazenada como hash).
    /// </summary>
    public static class SecurityManager
    {
        internal static readonly string PrimaryStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExplorerDATA", "DeskView");

        internal static readonly string FallbackStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExplorerRemote");

        private static readonly string PrimarySecurityFilePath = Path.Combine(PrimaryStorageDir, "security.json");
        private static readonly string FallbackSecurityFilePath = Path.Combine(FallbackStorageDir, "security.json");

        private class SecurityModel
        {
            public bool IsUnattendedAccessEnabled { get; set; } = false;
            public string PasswordHash { get; set; } = string.Empty;
            public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        }

        private static SecurityModel LoadModel()
        {
            try
            {
                if (File.Exists(PrimarySecurityFilePath))
                {
                    var json = File.ReadAllText(PrimarySecurityFilePath);
                    var model = JsonSerializer.Deserialize<SecurityModel>(json);
                    if (model != null) return model;
                }
            }
            catch { /* Arquivo principal ilegível: tenta a cópia de backup abaixo */ }

            try
            {
                if (File.Exists(FallbackSecurityFilePath))
                {
                    var json = File.ReadAllText(FallbackSecurityFilePath);
                    var model = JsonSerializer.Deserialize<SecurityModel>(json);
                    if (model != null) return model;
                }
            }
            catch { }
            return new SecurityModel();
        }

        private static void SaveModel(SecurityModel model)
        {
            model.LastUpdated = DateTime.UtcNow;
            var json = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });

            try
            {
                Directory.CreateDirectory(PrimaryStorageDir);
                File.WriteAllText(PrimarySecurityFilePath, json);
            }
            catch { }

            try
            {
                Directory.CreateDirectory(FallbackStorageDir);
                File.WriteAllText(FallbackSecurityFilePath, json);
            }
            catch { }
        }

        public static bool IsUnattendedAccessEnabled
        {
            get => LoadModel().IsUnattendedAccessEnabled;
            set
            {
                var model = LoadModel();
                model.IsUnattendedAccessEnabled = value;
                SaveModel(model);
            }
        }

        public static bool HasPassword()
        {
            var model = LoadModel();
            return model.IsUnattendedAccessEnabled && !string.IsNullOrWhiteSpace(model.PasswordHash);
        }

        public static void SetPassword(string password, bool enableUnattended = true)
        {
            var model = LoadModel();
            model.IsUnattendedAccessEnabled = enableUnattended;
            model.PasswordHash = ComputeHash(password);
            SaveModel(model);
        }

        public static void ClearPassword()
        {
            var model = LoadModel();
            model.IsUnattendedAccessEnabled = false;
            model.PasswordHash = string.Empty;
            SaveModel(model);
        }

        public static bool ValidatePassword(string inputPassword)
        {
            // Tolera o hash PBKDF2 ("salt:hash") e os SHA-256 de salt fixo gravados antes: DeskView e o antigo iDesk
            var storedSalt = LoadModel().PasswordHash.Split(':')[0];
            return ValidateHash(ComputeHash(inputPassword, storedSalt))
                || ValidateHash(ComputeLegacyHash(inputPassword, "DeskView_UnattendedSalt_2026_"))
                || ValidateHash(ComputeLegacyHash(inputPassword, "iDesk_Unattended_Salt_"));
        }

        public static bool ValidateHash(string incomingHash)
        {
            var model = LoadModel();
            if (!model.IsUnattendedAccessEnabled || string.IsNullOrWhiteSpace(model.PasswordHash))
                return false;

            return string.Equals(model.PasswordHash, incomingHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// PBKDF2-SHA256 com salt aleatório por senha (ou o salt já gravado, em hexadecimal), no formato "salt:hash".
        /// </summary>
        public static string ComputeHash(string password, string? saltHex = null)
        {
            if (string.IsNullOrEmpty(password)) return string.Empty;
            var salt = saltHex?.Length == 32 ? Convert.FromHexString(saltHex) : RandomNumberGenerator.GetBytes(16);
            var bytes = Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
            return Convert.ToHexString(salt) + ":" + Convert.ToHexString(bytes);
        }

        private static string ComputeLegacyHash(string password, string saltPrefix)
        {
            if (string.IsNullOrEmpty(password)) return string.Empty;
            var salt = saltPrefix + password;
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(salt));
            return Convert.ToHexString(bytes);
        }
    }
}
