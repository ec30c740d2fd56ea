/*
 * About window that fills its text blocks from AppInfo, applies a dark title bar once the native
 * window exists, and closes from its button.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using BrideFen.Services;

namespace BrideFen.UI;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        NameText.Text = AppInfo.Name;
        VersionText.Text = "版本 " + AppInfo.Version;
        NavVersionText.Text = "版本 " + AppInfo.Version;
        VersionValueText.Text = AppInfo.Version;
        AuthorValueText.Text = AppInfo.Author;
        DescriptionText.Text = AppInfo.Description;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
