/*
 * Sets Windows Forms process defaults; they take effect only before the first window is created.
 */
namespace App.DeviceAttestation;

static class Startup
{
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
