using System;
using Microsoft.Win32;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Inicialização com o Windows pela chave Run do usuário atual; o programa sobe com --autostart
    /// e fica oculto na bandeja.
    /// </summary>
    public static class AutostartService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "DeskView";

        public static bool IsAutostartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
                return key?.GetValue(ValueName) is string;
            }
            catch
            {
                return false;
            }
        }

        public static void SetAutostart(bool enable)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
                if (enable)
                {
                    key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --autostart");
                }
                else
                {
                    key.DeleteValue(ValueName, throwOnMissingValue: false);
                }
            }
            catch { }
        }
    }
}
