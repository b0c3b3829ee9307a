/*
 * Connects an SDF file picker and a password box to the import view model: the chosen path goes
 * through SetSelectedFile, and every password edit goes into SdfPassword.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalmeRel.ViewModels;
using Microsoft.Win32;

namespace GalmeRel.App.Views;

public partial class ImportView : UserControl
{
    public ImportView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so the box is filled from the view model once on
        // Loaded. Setting it also raises PasswordChanged, which writes the same value back.
        if (this.DataContext is ImportViewModel vm && this.SdfPasswordBox is not null)
        {
            SdfPasswordBox.Password = vm.SdfPassword;
        }
    }

    private void SelectFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Vyberte SDF databázi",
            Filter = "SQL CE databáze (*.sdf)|*.sdf|Všechny soubory (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() == true
            && this.DataContext is ImportViewModel vm)
        {
            vm.SetSelectedFile(dialog.FileName);
        }
    }

    private void SdfPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is ImportViewModel vm && sender is PasswordBox pb)
        {
            vm.SdfPassword = pb.Password;
        }
    }
}
