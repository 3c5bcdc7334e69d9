using System;
using System.Windows;
using MelsaTro.Tools.Core.Configuration;
using MelsaTro.Tools.Core.Infrastructure;
using MelsaTro.Tools.Core.Logging;
using Microsoft.Extensions.Configuration;

namespace MelsaTro.Tools.Host;

public partial class App : Application
{
    /// <summary>
    /// appsettings.json beside the exe: the module assemblies under "Modules" and the database
    /// under "ConnectionStrings:MelsaTroTools".
    /// </summary>
    public static IConfiguration Configuration { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();

        // Each repository keeps its own connection string; all point at the same database.
        var connectionString = Configuration.GetConnectionString("MelsaTroTools");
        RepositoryBase.ConnectionString = connectionString;
        GlobalConfigRepository.ConnectionString = connectionString;
        AppLogRepository.ConnectionString = connectionString;

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
