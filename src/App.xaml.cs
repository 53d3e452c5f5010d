using System.Windows;

namespace BriveTix;

public partial class App : Application
{
    /// <summary>
    /// Opens the editor on the first active note, or on a new one when there is none. The app
    /// ends when the editor closes, or after a message when the server fails.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var api = new ApiClient();
        try
        {
            var note = (await api.ListAsync(false)).FirstOrDefault() ?? await api.CreateAsync(new ApiClient.Note());
            new NoteEditorWindow(api, note).ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show("Couldn't open a note: " + ex.Message); }
        Shutdown();
    }
}
