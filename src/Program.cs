/*
 * Entry point. `--update` applies a downloaded release from a copy outside the install folder,
 * `--studio` opens a local place in the editor, and anything else (a Play link or nothing) runs
 * the launcher window inside an ApplicationContext whose main form the launch may swap to the game
 * window.
 */
namespace ReBlocksLauncher;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        if (args.Length == 7 && args[0] == "--update")
        {
            Installer.ApplyUpdate(args[1], args[2], args[3], args[4], args[5], args[6]);
        }
        else if (args.FirstOrDefault() == "--studio")
        {
            LauncherWindow.OpenStudio();
        }
        else
        {
            ApplicationContext context = new();
            context.MainForm = new LauncherWindow(context, args.FirstOrDefault());
            Application.Run(context);
        }
    }
}
