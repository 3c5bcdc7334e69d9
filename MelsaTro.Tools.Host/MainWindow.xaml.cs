/*
 * Hosts tool modules that are discovered at startup, and a UNE selector. On load, the assembly
 * names under the "Modules" configuration section are resolved to assemblies. Every concrete
 * IUtilityModule type in them is instantiated, and the result is collected into _modules. The home
 * view is then shown, and the UNE list is fetched from UneRepository. Opening a module from the
 * home view swaps MainContentHost to the module's UserControl, and any failure falls back to home.
 * Choosing a UNE publishes it to HostContext.Instance. Diagnostics go through AppendHostLogAsync,
 * which adds them one at a time, without being awaited, to a host.log file under the user's
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelsaTro.Tools.Core;
using MelsaTro.Tools.Core.Infrastructure;
using MelsaTro.Tools.Core.Repositories;
using MelsaTro.Tools.Host.Views;
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace MelsaTro.Tools.Host;

public partial class MainWindow : Window
{
    private const string UnePlaceholderText = "Seleccionar UNE";

    public MainWindow()
    {
        InitializeComponent();
        // Module discovery and the UNE query run in the Loaded handler rather than in the
        // constructor.
        Loaded += OnLoaded;

        // These three handlers keep the placeholder text in the combo when nothing is selected.
        UneComboBox.SelectionChanged += UneComboBox_SelectionChanged;
        UneComboBox.GotFocus += UneComboBox_GotFocus;
        UneComboBox.LostFocus += UneComboBox_LostFocus;
    }

    private enum HostViewState
    {
        Home,
        Module
    }

    /// <summary>
    /// ShowHome and OpenModuleFromHome switch this between Home and Module.
    /// </summary>
    private HostViewState _currentState;
    private IUtilityModule? _currentModule;
    /// <summary>
    /// Filled by LoadModules and passed to every HomeView that ShowHome creates.
    /// </summary>
    private readonly List<IUtilityModule> _modules = new();

    /// <summary>
    /// The handler is async void, so the UNE loading is wrapped in try/catch to keep its failures
    /// out of the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Cargar módulos al arrancar
        LoadModules();

        // Mostrar HomeView por defecto
        ShowHome();

        // Cargar UNEs a través del repositorio del Core
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the ItemsSource assignment
            // below requires.
            var items = await UneRepository.GetListAsync().ConfigureAwait(true);
            UneComboBox.ItemsSource = items;

            // Autoselección si hay solo una UNE
            if (items.Count == 1)
            {
                // Selecting index 0 raises SelectionChanged, which pushes the only UNE into
                // HostContext. With zero or several items, the placeholder is shown instead.
                UneComboBox.SelectedIndex = 0;
            }
            else
            {
                SetComboPlaceholderIfNeeded();
            }
        }
        catch (Exception ex)
        {
            // Modules and the home view are already in place by now, so the window stays usable
            // without the UNE list.
            MessageBox.Show($"Error cargando lista UNE: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A new HomeView is built on every return home, not reused.
    /// </summary>
    private void ShowHome()
    {
        _currentState = HostViewState.Home;
        _currentModule = null;

        TitleTextBlock.Text = "MelsaTro - Herramientas";
        BackButton.Visibility = Visibility.Collapsed;

        var home = new Views.HomeView
        {
            Modules = _modules,
            OpenModuleCommand = new RelayCommand<IUtilityModule>(OpenModuleFromHome)
        };

        MainContentHost.Content = home;
    }

    private void OpenModuleFromHome(IUtilityModule? module)
    {
        _currentModule = module;
        _currentState = HostViewState.Module;

        // The null-forgiving use holds because RelayCommand only calls this method when the
        // parameter is an IUtilityModule.
        TitleTextBlock.Text = module!.Name;
        BackButton.Visibility = Visibility.Visible;

        try
        {
            var view = module.CreateView();

            // Only a UserControl is accepted. Any other return value, including null, is reported
            // and leads back to home.
            if (view is UserControl userControl)
            {
                MainContentHost.Content = userControl;
            }
            else
            {
                MainContentHost.Content = null;
                MessageBox.Show($"El modulo '{module.Name}' no devolvio una vista WPF valida.",
                    "Error de modulo", MessageBoxButton.OK, MessageBoxImage.Error);
                // ShowHome resets the title and back button that were set above for the module.
                ShowHome();
            }
        }
        catch (Exception ex)
        {
            MainContentHost.Content = null;
            MessageBox.Show($"Error creando vista del modulo '{module.Name}': {ex.Message}",
                "Error de modulo", MessageBoxButton.OK, MessageBoxImage.Error);
            ShowHome();
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHome();
    }

    private void UneComboBox_GotFocus(object sender, RoutedEventArgs e)
    {
        // The text is cleared only while the editable combo still shows exactly the placeholder,
        // so text the user typed is kept.
        if (UneComboBox.IsEditable &&
            string.Equals(UneComboBox.Text, UnePlaceholderText, StringComparison.Ordinal))
        {
            UneComboBox.Text = string.Empty;
        }
    }

    private void UneComboBox_LostFocus(object sender, RoutedEventArgs e)
    {
        SetComboPlaceholderIfNeeded();
    }

    private void SetComboPlaceholderIfNeeded()
    {
        // The placeholder is written only when no item is selected and the text is blank.
        if (UneComboBox.SelectedItem is null && string.IsNullOrWhiteSpace(UneComboBox.Text))
        {
            UneComboBox.Text = UnePlaceholderText;
        }
    }

    private void UneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a UneListItemDto updates HostContext. A cleared selection just restores the
        // placeholder.
        if (UneComboBox.SelectedItem is UneListItemDto selected)
        {
            HostContext.Instance.SetCurrentUne(selected.IdUNE, selected.Nombre);
            return;
        }

        SetComboPlaceholderIfNeeded();
    }

    // Loader simple: carga los ensamblados configurados y busca types que implementen IUtilityModule
    private void LoadModules()
    {
        // Clearing first keeps a repeated call from adding duplicate module instances.
        _modules.Clear();

        // Usar los ensamblados configurados (appsettings.json) bajo "Modules"
        var configuredAssemblies = GetConfiguredModuleAssemblies();
        AddModulesFromAssemblies(configuredAssemblies);

        if (_modules.Count == 0)
        {
            // The log write runs without being awaited, and discarding the task leaves loading
            // unblocked.
            _ = AppendHostLogAsync("[Host] No se encontraron modulos que implementen IUtilityModule tras la carga de ensamblados configurados.", "Warning");
        }
    }

    private IEnumerable<Assembly> GetConfiguredModuleAssemblies()
    {
        var result = new List<Assembly>();
        var moduleSection = App.Configuration.GetSection("Modules");

        // Each child value becomes a name, and blank values are skipped. For example, the children
        // "A.Tools" and "" yield one name.
        string[] configuredAssemblyNames = moduleSection.Exists()
            ? moduleSection.GetChildren()
                .Select(c => c.Value)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToArray()!
            : Array.Empty<string>();

        if (configuredAssemblyNames.Length == 0)
        {
            _ = AppendHostLogAsync("[Host] La seccion 'Modules' no contiene ensamblados configurados.", "Warning");
            return result;
        }

        foreach (var name in configuredAssemblyNames)
        {
            try
            {
                // Already loaded assemblies are matched first, case-insensitively by simple name.
                // Only when none matches is Assembly.Load called.
                var assembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));

                if (assembly is null)
                {
                    assembly = Assembly.Load(name);
                }

                result.Add(assembly);
                _ = AppendHostLogAsync($"[Host] Assembly de modulo cargado desde config: {assembly.FullName}", "Information");
            }
            catch (Exception ex)
            {
                // A name that fails to load is logged and skipped, and the remaining names are
                // still tried.
                _ = AppendHostLogAsync($"[Host] No se pudo cargar el ensamblado de modulo '{name}': {ex.Message}", "Warning");
            }
        }

        return result;
    }

    private void AddModulesFromAssemblies(IEnumerable<Assembly> assemblies)
    {
        foreach (var a in assemblies)
        {
            _ = AppendHostLogAsync($"[Host] Inspeccionando ensamblado: {a.FullName}", "Information");

            IEnumerable<Type> candidateTypes;
            try
            {
                // GetTypes runs here inside the try even though the Where filter is lazy, so a
                // load failure is caught below.
                candidateTypes = a.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface && typeof(IUtilityModule).IsAssignableFrom(t));
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as null entries and are dropped, so the types
                // that did load are still searched.
                candidateTypes = ex.Types
                    .Where(t => t != null)
                    .Where(t => !t!.IsAbstract && !t.IsInterface && typeof(IUtilityModule).IsAssignableFrom(t!))!;
            }

            foreach (var t in candidateTypes)
            {
                try
                {
                    _ = AppendHostLogAsync($"[Host] Encontrado tipo de modulo: {t.FullName}", "Information");

                    // Activator.CreateInstance needs a public parameterless constructor. A type
                    // without one throws, and only that type is reported.
                    if (Activator.CreateInstance(t) is IUtilityModule instance)
                    {
                        _modules.Add(instance);
                        _ = AppendHostLogAsync($"[Host] Modulo instanciado: {instance.Name}", "Information");
                    }
                    else
                    {
                        _ = AppendHostLogAsync($"[Host] Tipo {t.FullName} no implementa IUtilityModule o no pudo instanciarse correctamente.", "Information");
                    }
                }
                catch (Exception ex)
                {
                    _ = AppendHostLogAsync($"[Host] Error instanciando modulo '{t.FullName}': {ex.Message}", "Error");
                    MessageBox.Show($"Error instanciando modulo '{t.FullName}': {ex.Message}", "Error de modulo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    // One write at a time: the fire-and-forget writes would otherwise overlap on the same file.
    private static readonly SemaphoreSlim HostLogGate = new(1, 1);

    private static async Task AppendHostLogAsync(string text, string level = "Information")
    {
        // Nothing after this touches the UI, so the continuations may run off the UI thread.
        await HostLogGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var logDir = Path.Combine(appData, "MelsaTro.Tools", "Logs");
            Directory.CreateDirectory(logDir);
            var logFile = Path.Combine(logDir, "host.log");
            // Each call appends one line of the form "[yyyy-MM-dd HH:mm:ss] [level] text".
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {text}{Environment.NewLine}";
            await File.AppendAllTextAsync(logFile, line).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            // Releasing in finally means a failed write never leaves the gate held, which would
            // block every later log write.
            HostLogGate.Release();
        }
    }
}
