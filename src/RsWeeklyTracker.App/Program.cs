/*
 * Starts the program: opens the CSV repository on a data folder beside the executable, creates the
 * controller on it and runs the main window. An error while opening is shown to the user.
 */
using System.Windows.Forms;
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        CsvRepository? repository = null;
        try
        {
            repository = new CsvRepository(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Application.Run(new MainForm(new TrackerController(repository)));
        }
        // The repository and the controller word these for the user: the folder is in use, or the
        // CSV is invalid or was changed outside the program.
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(exception.Message, MainForm.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            repository?.Dispose();
        }
    }
}
