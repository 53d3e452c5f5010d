using System.Windows;

namespace BriveTix;

public partial class App : Application
{
    /// <summary>
    /// Opens the editor on the first active note, or on a new one when there is none. The app
    /// ends when the editor closes.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        var api = new ApiClient();
        var note = (await api.ListAsync(false)).FirstOrDefault() ?? await api.CreateAsync(new ApiClient.Note());
        new NoteEditorWindow(api, note).ShowDialog();
        Shutdown();
    }
}
