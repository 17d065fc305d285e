using AlvaTix.CloudClient.Forms;
using AlvaTix.CloudClient.Services;

namespace AlvaTix.CloudClient;

internal static class Program
{
    /// <summary>
    /// Opens the main window; with --service the process runs as the collector Windows service.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            NativeWindowsService.Run("LanviDexCollector", CollectorWorker.RunAsync);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
    }
}
