/*
 * Starts the WinForms app with MainForm and shows unhandled UI-thread exception messages in a
 * message box instead of ending the process.
 */
namespace SystemCleaner;

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => MessageBox.Show(e.Exception.Message, "lanrino Projects System Cleaner");
        Application.Run(new MainForm());
    }
}
