using System;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Explorer.Remote.Client.Services
{
    public sealed record LicenseValidationResult(bool IsPro, string StatusMessage);

    /// <summary>
    /// Licença Pro: uma chave "payload.assinatura" em base64url, com o payload "licenciado|aaaa-MM-dd"
    /// (a data de expiração) assinado em RSA com SHA-256. Só a chave pública fica no programa.
    /// </summary>
    public static class LicenseManager
    {
        private const string PublicKey =
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA6nenHeK3Al1QwPAef4NXF5Nw9pKMvCpr0C0HqdfBEBY7hgzeMcxetc4w8ZINr5Epb/ngbi2OMTSDloi2mHkXhK4YEos03v7O6V0gHUkyhJuaNdfpwIJ9rZY/3FcmT5ecltgAFeXaBS6hbOwAIRfLCL1gsv3XOxX5CpSp/12sPkciKPbzA3Maa3Mlu3Z/LsbhZMJTooCEyZ+eRglzwfZuwiy4DnWEb2iBAuEcKnoybKiFUITOP+sMCOG3EZMk7oj60uv2L/FpFEWbHT45RJX+mcRScDVZDI/sttrWSMY/HlGPalJRgCU/ubQdg9IlvPZzo4V4GFN/PYmNYQ3uBmCZrQIDAQAB";

        private static readonly string PrimaryLicenseFilePath = Path.Combine(SecurityManager.PrimaryStorageDir, "license.key");
        private static readonly string FallbackLicenseFilePath = Path.Combine(SecurityManager.FallbackStorageDir, "license.key");

        public static string GetCurrentLicenseKey()
        {
            try
            {
                if (File.Exists(PrimaryLicenseFilePath)) return File.ReadAllText(PrimaryLicenseFilePath).Trim();
                if (File.Exists(FallbackLicenseFilePath)) return File.ReadAllText(FallbackLicenseFilePath).Trim();
            }
            catch { }
            return string.Empty;
        }

        public static LicenseValidationResult GetValidationResult()
        {
            var key = GetCurrentLicenseKey();
            if (string.IsNullOrEmpty(key))
            {
                return new LicenseValidationResult(false, "Modo Gratuito — nenhuma licença ativa.");
            }

            return Validate(key, out var message)
                ? new LicenseValidationResult(true, message)
                : new LicenseValidationResult(false, $"Modo Gratuito — {message}");
        }

        public static bool SaveLicenseKey(string key, out string message)
        {
            if (!Validate(key, out message)) return false;

            foreach (var (dir, path) in new[] { (SecurityManager.PrimaryStorageDir, PrimaryLicenseFilePath), (SecurityManager.FallbackStorageDir, FallbackLicenseFilePath) })
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(path, key);
                }
                catch { }
            }
            return true;
        }

        public static void RemoveLicense()
        {
            try { File.Delete(PrimaryLicenseFilePath); } catch { }
            try { File.Delete(FallbackLicenseFilePath); } catch { }
        }

        private static bool Validate(string key, out string message)
        {
            message = "Chave de licença inválida.";
            var parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;

            byte[] payload, signature;
            try
            {
                payload = Base64Url.DecodeFromChars(parts[0]);
                signature = Base64Url.DecodeFromChars(parts[1]);
            }
            catch (FormatException)
            {
                return false;
            }

            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                message = "Chave de licença inválida: a assinatura não confere.";
                return false;
            }

            var fields = Encoding.UTF8.GetString(payload).Split('|');
            if (fields.Length != 2 || !DateTime.TryParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry))
            {
                return false;
            }

            if (expiry.Date < DateTime.Today)
            {
                message = $"Licença expirada em {expiry:dd/MM/yyyy}.";
                return false;
            }

            message = $"Licença Pro ativa para {fields[0]}, válida até {expiry:dd/MM/yyyy}.";
            return true;
        }
    }
}
