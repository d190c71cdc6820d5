using System;
using System.Windows;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client;

public partial class App : Application
{
    /// <summary>
    /// Held in a static field so the mutex stays owned for the whole process lifetime; a local
    /// would let it be collected and release the guard.
    /// </summary>
    private static System.Threading.Mutex? _instanceMutex;
    /// <summary>
    /// The "Global\" prefix makes the name visible across all sessions, so only one instance runs
    /// per machine, not per logged-on user.
    /// </summary>
    private const string MutexName = "Global\\DeskView_SingleInstance_App_Mutex_9482";

    protected override void OnStartup(StartupEventArgs e)
    {
        // Intercepta comando hardware --sas executado via ShellExecute elevado
        if (e.Args.Length > 0)
        {
            // Matched case-insensitively anywhere in the arguments, not only in the first
            // position.
            var isSasCmd = Array.Exists(e.Args, a => a.Equals("--sas", StringComparison.OrdinalIgnoreCase));
            if (isSasCmd)
            {
                // This path exits before the mutex is taken, so an elevated --sas launch runs even
                // while another instance is open.
                WindowsSecurityActionService.ExecuteSystemSAS();
                Environment.Exit(0);
                return;
            }
        }

        // Proteção de execução única (Single Instance Guard)
        bool createdNew;
        try
        {
            // initiallyOwned is true, so createdNew tells whether this process became the owner.
            _instanceMutex = new System.Threading.Mutex(true, MutexName, out createdNew);
        }
        catch
        {
            // Any failure creating the mutex is treated as "another instance exists", so startup
            // stops rather than risking two instances.
            createdNew = false;
        }

        if (!createdNew)
        {
            // The running instance is signalled before this one shuts down, so a second launch
            // does not simply vanish.
            TrayIconService.SignalExistingInstance();
            Shutdown(0);
            return;
        }

        // Base startup (and StartupUri's MainWindow) only runs once this process owns the
        // single-instance mutex.
        base.OnStartup(e);

        // Garante compatibilidade administrativa silenciosa para teleassistência remota
        WindowsSecurityActionService.EnsureRemoteUacCompatibility();

        // Rastreador de log de inicialização e diagnóstico, na pasta de dados do usuário (a pasta do
        // programa pode ser somente leitura para um usuário comum)
        System.IO.Directory.CreateDirectory(SecurityManager.PrimaryStorageDir);
        string logPath = System.IO.Path.Combine(SecurityManager.PrimaryStorageDir, "client_startup.log");
        // WriteAllText overwrites, so the log only ever holds the current run's startup and later
        // errors.
        System.IO.File.WriteAllText(logPath, $"[STARTUP] Client started at {DateTime.Now}\n");

        // Handler de exceções inesperadas gerais da interface gráfica
        DispatcherUnhandledException += (sender, args) =>
        {
            System.IO.File.AppendAllText(logPath, $"[DISPATCHER_ERROR] {args.Exception}\n");
            MessageBox.Show(
                $"Ocorreu um erro inesperado:\n\n{args.Exception.Message}\n\nDetalhes:\n{args.Exception}", 
                "DeskView", 
                MessageBoxButton.OK, 
                MessageBoxImage.Error);
            // Marking the exception handled keeps the app alive after the message box instead of
            // terminating.
            args.Handled = true;
        };

        // Captura exceções do domínio da aplicação fora das threads de UI
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            // This event cannot be cancelled; the process may still terminate after the log line
            // and message box.
            System.IO.File.AppendAllText(logPath, $"[CRITICAL_ERROR] {args.ExceptionObject}\n");
            if (args.ExceptionObject is Exception ex)
            {
                MessageBox.Show("Erro crítico na aplicação:\n\n" + ex.Message, "DeskView", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }
}
