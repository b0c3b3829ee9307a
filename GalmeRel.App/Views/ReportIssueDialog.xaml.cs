/*
 * Lets a ReportIssueDialogViewModel close this dialog window. When the model becomes the
 * DataContext, its OnDialogClosed callback is set to call Close.
 */
using System.Windows;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

/// <summary>
/// Interakce pro ReportIssueDialog.xaml
/// </summary>
public partial class ReportIssueDialog : Window
{
    public ReportIssueDialog()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is ReportIssueDialogViewModel vm)
        {
            vm.OnDialogClosed = () => Close();
        }
    }
}
