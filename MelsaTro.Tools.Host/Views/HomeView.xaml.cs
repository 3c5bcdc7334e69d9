using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaTro.Tools.Core;

namespace MelsaTro.Tools.Host.Views;

/// <summary>
/// Lists the loaded modules; choosing one runs OpenModuleCommand with that module.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shown by Category, then by Order within each category.
    /// </summary>
    public IEnumerable<IUtilityModule> Modules
    {
        get => ModulesItemsControl.ItemsSource as IEnumerable<IUtilityModule> ?? Array.Empty<IUtilityModule>();
        set => ModulesItemsControl.ItemsSource = value.OrderBy(m => m.Category).ThenBy(m => m.Order).ToList();
    }

    public ICommand? OpenModuleCommand { get; set; }

    private void ModuleButton_Click(object sender, RoutedEventArgs e)
    {
        var module = ((FrameworkElement)sender).DataContext;
        if (OpenModuleCommand?.CanExecute(module) == true)
        {
            OpenModuleCommand.Execute(module);
        }
    }
}
