/*
 * Code-behind whose only work is building this control from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using GalmeRel.ViewModels;

namespace GalmeRel.App.Views;

public partial class CustomerEditDialog : UserControl
{
    public CustomerEditDialog() => InitializeComponent();
}
