/*
 * Edits the object returned by settings.Clone(), exposed as Result: the constructor fills the
 * controls from it, and Save_Click writes the controls back into it and closes with DialogResult
 * true.
 */
using EasyPlanDesktop.Models;
using System.Windows;
using System.Windows.Controls;

namespace EasyPlanDesktop.Windows;

public partial class SettingsWindow : Window
{
    public AppSettings Result { get; private set; }

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        Result = settings.Clone();
        UrlTextBox.Text = Result.EasyPlanUrl;
        StartWithWindowsCheckBox.IsChecked = Result.StartWithWindows;
        StartInWallpaperModeCheckBox.IsChecked = Result.StartInWallpaperMode;
        MutedCheckBox.IsChecked = Result.Muted;
        DevToolsCheckBox.IsChecked = Result.DevToolsEnabled;

        // Selects the first item whose Tag text equals MonitorMode, ignoring case; if none
        // matches, the combo box keeps whatever selection it started with.
        foreach (var item in MonitorModeComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), Result.MonitorMode, StringComparison.OrdinalIgnoreCase))
            {
                MonitorModeComboBox.SelectedItem = item;
                break;
            }
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result.EasyPlanUrl = UrlTextBox.Text.Trim();
        Result.StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        Result.StartInWallpaperMode = StartInWallpaperModeCheckBox.IsChecked == true;
        Result.Muted = MutedCheckBox.IsChecked == true;
        Result.DevToolsEnabled = DevToolsCheckBox.IsChecked == true;
        // Falls back to "Primary" when nothing is selected, the selection is not a ComboBoxItem,
        // or its Tag is null.
        Result.MonitorMode = (MonitorModeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Primary";
        DialogResult = true;
    }
}
