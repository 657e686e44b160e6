/*
 * Starts the app: takes the first argument not beginning with a dash as the start folder when that
 * directory exists, registers code-page encodings, then runs MainWindow.
 */
using System.Text;

namespace lorneNix;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var found = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (found != null && !Directory.Exists(found)) found = null;
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainWindow(home, found));
    }
}
