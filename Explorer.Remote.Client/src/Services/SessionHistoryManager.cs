using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Explorer.Remote.Client.Models;

namespace Explorer.Remote.Client.Services
{
    public static class SessionHistoryManager
    {
        /// <summary>
        /// Persistência dupla com fallback cruzado:
        /// 1º -> %AppData%\ExplorerDATA\DeskView\sessions.json
        /// 2º -> %AppData%\ExplorerRemote\sessions.json (backup e retrocompatibilidade)
        /// </summary>
        private static readonly string PrimaryStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExplorerDATA", "DeskView");

        private static readonly string FallbackStorageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ExplorerRemote");

        private static readonly string PrimarySessionsFile = Path.Combine(PrimaryStorageDir, "sessions.json");
        private static readonly string FallbackSessionsFile = Path.Combine(FallbackStorageDir, "sessions.json");

        public static List<SavedSessionItem> LoadSessions()
        {
            try
            {
                if (File.Exists(PrimarySessionsFile))
                {
                    var json = File.ReadAllText(PrimarySessionsFile);
                    var list = JsonSerializer.Deserialize<List<SavedSessionItem>>(json);
                    if (list != null) return list;
                }
            }
            catch { /* Arquivo principal ilegível: tenta o backup abaixo */ }

            try
            {
                if (File.Exists(FallbackSessionsFile))
                {
                    var json = File.ReadAllText(FallbackSessionsFile);
                    var list = JsonSerializer.Deserialize<List<SavedSessionItem>>(json);
                    if (list != null) return list;
                }
            }
            catch { }
            return new List<SavedSessionItem>();
        }

        public static void SaveSessions(IEnumerable<SavedSessionItem> sessions)
        {
            var json = JsonSerializer.Serialize(sessions.ToList(), new JsonSerializerOptions { WriteIndented = true });

            // Grava no diretório principal (%AppData%\ExplorerDATA\DeskView)
            try
            {
                Directory.CreateDirectory(PrimaryStorageDir);
                File.WriteAllText(PrimarySessionsFile, json);
            }
            catch { /* Falha no diretório principal: o backup ainda é gravado abaixo */ }

            // Grava também no backup (ExplorerRemote) para compatibilidade
            try
            {
                Directory.CreateDirectory(FallbackStorageDir);
                File.WriteAllText(FallbackSessionsFile, json);
            }
            catch { }
        }

        public static SavedSessionItem RecordSession(string rawPeerId, string? alias = null, string? password = null)
        {
            var peerId = rawPeerId.Replace(" ", "").Trim();
            var sessions = LoadSessions();
            var existing = sessions.FirstOrDefault(s => s.PeerId == peerId);

            if (existing != null)
            {
                existing.LastConnected = DateTime.Now;
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    existing.Alias = alias;
                }

                // Atualiza a senha salva quando uma nova for informada
                if (!string.IsNullOrWhiteSpace(password))
                {
                    existing.SavedPassword = password;
                }
            }
            else
            {
                existing = new SavedSessionItem
                {
                    PeerId = peerId,
                    Alias = alias ?? string.Empty,
                    IsFavorite = false,
                    LastConnected = DateTime.Now,
                    SavedPassword = password // Salva a senha localmente junto com a sessão
                };
                sessions.Insert(0, existing);
            }

            SaveSessions(sessions);
            return existing;
        }

        public static void ToggleFavorite(string peerId)
        {
            var cleanId = peerId.Replace(" ", "").Trim();
            var sessions = LoadSessions();
            var target = sessions.FirstOrDefault(s => s.PeerId.Replace(" ", "").Trim().Equals(cleanId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.IsFavorite = !target.IsFavorite;
                SaveSessions(sessions);
            }
        }

        public static void RenameSession(string peerId, string newAlias)
        {
            var cleanId = peerId.Replace(" ", "").Trim();
            var sessions = LoadSessions();
            var target = sessions.FirstOrDefault(s => s.PeerId.Replace(" ", "").Trim().Equals(cleanId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.Alias = newAlias.Trim();
                SaveSessions(sessions);
            }
        }

        public static void DeleteSession(string peerId)
        {
            var cleanId = peerId.Replace(" ", "").Trim();
            var sessions = LoadSessions();
            sessions.RemoveAll(s => s.PeerId.Replace(" ", "").Trim().Equals(cleanId, StringComparison.OrdinalIgnoreCase));
            SaveSessions(sessions);
        }

        public static void SavePassword(string peerId, string password)
        {
            var cleanId = peerId.Replace(" ", "").Trim();
            var sessions = LoadSessions();
            var target = sessions.FirstOrDefault(s => s.PeerId.Replace(" ", "").Trim().Equals(cleanId, StringComparison.OrdinalIgnoreCase));
            if (target != null)
            {
                target.SavedPassword = password;
                SaveSessions(sessions);
            }
        }
    }

    /// <summary>
    /// Grava a senha salva cifrada com o DPAPI do usuário atual ("dpapi:" + Base64) nos dois sessions.json.
    /// Um valor sem o prefixo (arquivos anteriores) é lido como está e sai cifrado na próxima gravação.
    /// </summary>
    internal sealed class ProtectedPasswordConverter : JsonConverter<string>
    {
        private const string Prefix = "dpapi:";

        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var stored = reader.GetString();
            return stored != null && stored.StartsWith(Prefix, StringComparison.Ordinal) ? Unprotect(stored[Prefix.Length..]) : stored;
        }

        // O DPAPI só existe no Windows, onde o cliente roda.
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            => writer.WriteStringValue(OperatingSystem.IsWindows() ? Prefix + Protect(value) : value);

        private static string Protect(string value)
            => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

        private static string? Unprotect(string base64)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(base64), null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                // Cifrada por outro usuário ou máquina: a sessão fica, a senha é pedida de novo
                return null;
            }
        }
    }
}
