/*
 * Edits one note in a dialog window. The constructor copies the note's fields into the controls,
 * and the user can then save, archive or unarchive, delete, or cancel. OnSave copies the controls
 * back into the shared Note object and sends it through ApiClient.UpdateAsync, while archive and
 * delete send their own requests. A successful action sets DialogResult to true, and a failure
 * shows a message box. Checklist rows live in _items as ChecklistItemVM objects, and ApplyMode
 * switches between the checklist panel and the plain body box.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriveTix;

public partial class NoteEditorWindow : Window
{
    /// <summary>
    /// The empty first entry stands for no color, and BuildSwatches parses every other entry with
    /// ColorConverter, so each must be a valid color string.
    /// </summary>
    private static readonly string[] Palette = [
        "", "#FDE7E9", "#FFF3D6", "#FEF9C3", "#E7F6E9", "#E0F2FE", "#EDE9FE", "#F1F5F9"];

    private readonly ApiClient _api;
    /// <summary>
    /// The caller's Note is edited in place, so the values OnSave writes stay on this object even
    /// when the request fails.
    /// </summary>
    private readonly ApiClient.Note _note;
    private readonly ObservableCollection<ChecklistItemVM> _items = [];
    /// <summary>
    /// Holds the selected swatch's palette string; "" means no color.
    /// </summary>
    private string _color = "";
    private readonly List<Border> _swatches = [];

    public NoteEditorWindow(ApiClient api, ApiClient.Note note)
    {
        _api = api;
        _note = note;
        InitializeComponent();

        TitleBox.Text = note.title;
        BodyBox.Text = note.body;
        LabelsBox.Text = string.Join(", ", note.labels);
        PinnedCheck.IsChecked = note.pinned;
        _color = note.color ?? "";
        ArchiveBtn.Content = note.archived ? "Unarchive" : "Archive";

        ChecklistList.ItemsSource = _items;
        // Only a non-empty checklist turns on checklist mode; an empty or null one leaves the note
        // in text mode.
        if (note.checklist is { Count: > 0 })
        {
            foreach (var i in note.checklist) _items.Add(new ChecklistItemVM { Text = i.text, Done = i.done });
            ChecklistMode.IsChecked = true;
        }
        // This runs after the stored items are copied in, so a checklist note shows its own rows
        // without an extra blank one.
        ApplyMode();
        // _color is already set above, so the first PaintSwatches call highlights the note's
        // current color.
        BuildSwatches();
    }

    private void BuildSwatches()
    {
        foreach (var hex in Palette)
        {
            var sw = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand,
                Background = string.IsNullOrEmpty(hex) ? Brushes.White
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)),
                Tag = hex,
            };
            if (string.IsNullOrEmpty(hex)) sw.Child = new TextBlock
            {
                Text = "∅", Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // The lambda captures this iteration's hex, so each swatch selects its own color.
            sw.MouseLeftButtonUp += (_, _) => { _color = hex; PaintSwatches(); };
            _swatches.Add(sw);
            SwatchPanel.Children.Add(sw);
        }
        PaintSwatches();
    }

    private void PaintSwatches()
    {
        // The match uses exact string equality, so a stored color that differs in letter case from
        // the palette entry, such as "#fde7e9", highlights no swatch.
        foreach (var sw in _swatches)
            sw.BorderBrush = (string)sw.Tag == _color
                ? new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B))
                : new SolidColorBrush(Color.FromRgb(0xDD, 0xDA, 0xCE));
    }

    private void OnToggleMode(object sender, RoutedEventArgs e) => ApplyMode();

    private void ApplyMode()
    {
        bool cl = ChecklistMode.IsChecked == true;
        ChecklistPanel.Visibility = cl ? Visibility.Visible : Visibility.Collapsed;
        BodyBox.Visibility = cl ? Visibility.Collapsed : Visibility.Visible;
        // Switching to checklist mode with no rows adds one blank row to type into. Switching back
        // keeps the rows, so they reappear on the next toggle.
        if (cl && _items.Count == 0) _items.Add(new ChecklistItemVM());
    }

    private void OnAddItem(object sender, RoutedEventArgs e) => _items.Add(new ChecklistItemVM());
    private void OnRemoveItem(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries its row's view model; a sender without one is ignored.
        if ((sender as FrameworkElement)?.Tag is ChecklistItemVM vm) _items.Remove(vm);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        _note.title = TitleBox.Text.Trim();
        _note.color = _color;
        _note.pinned = PinnedCheck.IsChecked == true;
        // For example, " work, ,home " becomes ["work", "home"].
        _note.labels = LabelsBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (ChecklistMode.IsChecked == true)
        {
            // Blank rows are dropped and the remaining text is trimmed. If every row is blank, the
            // list is empty and is sent as [], which Parse reads back as null.
            _note.checklist = _items.Where(i => !string.IsNullOrWhiteSpace(i.Text))
                .Select(i => new ApiClient.ChecklistItem(i.Text.Trim(), i.Done)).ToList();
            // The body is cleared so that a checklist note does not also send its old text.
            _note.body = "";
        }
        else { _note.body = BodyBox.Text; _note.checklist = null; }

        // Setting DialogResult closes the window. When the server rejects the note or an exception
        // is thrown, the window stays open with the edits still in place.
        try
        {
            if (await _api.UpdateAsync(_note) != null) DialogResult = true;
            else MessageBox.Show("Couldn't save: the server rejected the note.");
        }
        catch (Exception ex) { MessageBox.Show("Couldn't save: " + ex.Message); }
    }

    private async void OnArchive(object sender, RoutedEventArgs e)
    {
        // Only the archived flag changes here. Text typed into the boxes is not copied into _note
        // before sending. When the update fails, the flag goes back to match the server.
        _note.archived = !_note.archived;
        try
        {
            if (await _api.UpdateAsync(_note) != null) { DialogResult = true; return; }
            MessageBox.Show("Couldn't update: the server rejected the change.");
        }
        catch (Exception ex) { MessageBox.Show("Couldn't update: " + ex.Message); }
        _note.archived = !_note.archived;
    }

    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Delete this note?", "BriveTix", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // DialogResult is set only after the delete succeeds; DeleteAsync throws on a non-success
        // status, which lands in the catch.
        try { await _api.DeleteAsync(_note.id); DialogResult = true; }
        catch (Exception ex) { MessageBox.Show("Couldn't delete: " + ex.Message); }
    }

    /// <summary>
    /// The dialog ends with false without copying any control values into _note.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>Observable wrapper so checklist rows bind cleanly.</summary>
public sealed class ChecklistItemVM : INotifyPropertyChanged
{
    /// <summary>
    /// Each setter raises PropertyChanged even when the new value equals the old one.
    /// </summary>
    private string _text = "";
    private bool _done;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    public string Text { get => _text; set { _text = value; Raise(nameof(Text)); } }
    public bool Done { get => _done; set { _done = value; Raise(nameof(Done)); } }
}
