using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Explorer.Remote.Client.Services
{
    /// <summary>
    /// Ctrl+Alt+Del remoto: SendSAS de sas.dll, permitido pela política SoftwareSASGeneration.
    /// </summary>
    public static class WindowsSecurityActionService
    {
        private const string PolicyKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string PolicyValueName = "SoftwareSASGeneration";
        // 3 = services and Ease of Access applications may generate the SAS.
        private const int ServicesAndEaseOfAccess = 3;

        [DllImport("sas.dll")]
        private static extern void SendSAS(bool asUser);

        public static void ExecuteSystemSAS()
        {
            try
            {
                SendSAS(false);
            }
            catch { }
        }

        public static void EnsureRemoteUacCompatibility()
        {
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(PolicyKeyPath);
                if (key.GetValue(PolicyValueName) is not int value || value != ServicesAndEaseOfAccess)
                {
                    key.SetValue(PolicyValueName, ServicesAndEaseOfAccess, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Sem direitos de administrador: nada a fazer.
            }
        }
    }
}
