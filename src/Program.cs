/*
 * The entry point allows only one running copy. A second launch finds the named mutex already
 * taken, shows a notice and exits, while the first copy runs the tray context until
 * Application.Exit.
 */
namespace EDCompanion.Reader;

internal static class Program
{
    private const string SingleInstanceMutexName = "EDCompanion.Reader.SingleInstance";

    [STAThread]
    private static void Main()
    {
        // The using keeps the mutex owned for the whole Application.Run call and releases it only
        // when Main returns.
        using var mutex = new System.Threading.Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                "ED Companion Reader est déjà en cours d'exécution (voir l'icône dans la zone de notification).",
                "ED Companion Reader",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApplicationContext());
    }
}
