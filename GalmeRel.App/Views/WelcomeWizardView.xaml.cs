/*
 * Lets the wizard view model close its window: whenever the DataContext becomes a
 * WelcomeWizardViewModel, its OnFinishedAction is set to this window's Close.
 */
using System.Windows;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class WelcomeWizardView : Window
{
    public WelcomeWizardView()
    {
        InitializeComponent();

        this.DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is WelcomeWizardViewModel vm)
        {
            // Close the wizard window when the wizard finishes
            vm.OnFinishedAction = Close;
        }
    }
}
