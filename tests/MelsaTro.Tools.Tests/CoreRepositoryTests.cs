/*
 * Runs the core repositories against the shared database: config values by key and section, log
 * rows with and without data, and listing and lookup of units. Tests write through the static
 * repositories and check the stored rows with raw SQL through the fixture's Execute. Tests in the
 * "Database" collection share one database and run one after another, so rows left by one test
 * remain for the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelsaTro.Tools.Core.Configuration;
using MelsaTro.Tools.Core.Logging;
using MelsaTro.Tools.Core.Repositories;
using Xunit;

namespace MelsaTro.Tools.Tests;

[Collection("Database")]
public class CoreRepositoryTests(DatabaseFixture database)
{
    [Fact]
    public async Task GlobalConfig_SetValueInsertsThenUpdates_AndMissingKeyIsNull()
    {
        // A key with no row yet is inserted. The next call with the same key and section updates
        // that row, as the count of one below proves.
        await GlobalConfigRepository.SetValueAsync("SmtpServer", "smtp.uno.test", "TOOLS.EMAIL");
        Assert.Equal("smtp.uno.test", await GlobalConfigRepository.GetValueAsync("SmtpServer", "TOOLS.EMAIL"));

        await GlobalConfigRepository.SetValueAsync("SmtpServer", "smtp.dos.test", "TOOLS.EMAIL");
        Assert.Equal("smtp.dos.test", await GlobalConfigRepository.GetValueAsync("SmtpServer"));
        Assert.Equal(1, database.Execute("SELECT COUNT(*) FROM [Core].[App.Config] WHERE [KeySetting] = @Key", ("@Key", "SmtpServer")));

        // A key with no row comes back as null rather than throwing.
        Assert.Null(await GlobalConfigRepository.GetValueAsync("NoExiste", "TOOLS.EMAIL"));

        // The same key under two sections keeps two separate values, so key and section together
        // pick the row.
        await GlobalConfigRepository.SetValueAsync("SmtpPort", "587", "TOOLS.EMAIL");
        await GlobalConfigRepository.SetValueAsync("SmtpPort", "25", "TOOLS.OTRA");
        Assert.Equal("587", await GlobalConfigRepository.GetValueAsync("SmtpPort", "TOOLS.EMAIL"));
        Assert.Equal("25", await GlobalConfigRepository.GetValueAsync("SmtpPort", "TOOLS.OTRA"));
    }

    [Fact]
    public async Task AppLog_WriteLeavesItsRow_WithDataBytesOrNull()
    {
        await AppLogRepository.WriteAsync(8101, "Information", "con datos", new byte[] { 1, 2, 3 });
        // Written without the data argument, this row must store NULL in [Data].
        await AppLogRepository.WriteAsync(8102, "Error", "sin datos");

        // Both rows are expected under IdApp 8. ExecuteScalar gives DBNull.Value when the column
        // holds SQL NULL.
        const string sql = "SELECT [Data] FROM [Core].[App.Log] WHERE [EventID] = @EventID AND [IdApp] = 8";
        Assert.Equal(new byte[] { 1, 2, 3 }, database.Execute(sql, ("@EventID", 8101)));
        Assert.Equal(DBNull.Value, database.Execute(sql, ("@EventID", 8102)));
        Assert.Equal("sin datos", database.Execute("SELECT [Message] FROM [Core].[App.Log] WHERE [EventID] = 8102"));
    }

    [Fact]
    public async Task Une_ListsActiveVisibleUnitsByName_AndGetByIdMapsTheConfigRow()
    {
        // Only Alfa and Beta should be listed, because Gamma is inactive and Delta is hidden.
        // Delta also gets a config row, which shows that hiding wins even when config exists.
        var beta = AddUne("Beta", activo: true, hide: false);
        var alfa = AddUne("Alfa", activo: true, hide: false);
        AddUne("Gamma", activo: false, hide: false);
        var delta = AddUne("Delta", activo: true, hide: true);
        var fecha = new DateTime(2024, 3, 5, 10, 30, 0);
        foreach (var id in new[] { alfa, delta })
        {
            database.Execute("""
                INSERT INTO [Negocio].[UNE.Config] ([IdUNE], [AplicaTax], [Logo], [EtiquetaIngresoPorAlicuota], [InteresesMora],
                    [AvisosNotasAlPie], [TransitoriaTC], [_FechaCreado], [_HideCreditsOnCondosPreview])
                VALUES (@IdUNE, @AplicaTax, @Logo, @Etiqueta, @InteresesMora, @Avisos, @TransitoriaTC, @FechaCreado, @HideCredits)
                """,
                ("@IdUNE", id), ("@AplicaTax", true), ("@Logo", new byte[] { 9, 8, 7 }), ("@Etiqueta", "Cuota"),
                ("@InteresesMora", 12.5m), ("@Avisos", new string('x', 5000)), ("@TransitoriaTC", 77),
                ("@FechaCreado", fecha), ("@HideCredits", true));
        }

        // Names come back sorted rather than in insert order, since Beta was added first. Beta is
        // listed even though it has no config row.
        var list = await UneRepository.GetListAsync();
        Assert.Equal(new[] { "Alfa", "Beta" }, list.Select(u => u.Nombre));
        Assert.Equal(new[] { alfa, beta }, list.Select(u => u.IdUNE));

        // The result merges the unit row with its config row. Siglas comes from AddUne, and
        // InicioFactura was never set, so it stays null.
        var une = await UneRepository.GetByIdAsync(alfa);
        Assert.NotNull(une);
        Assert.Equal("Alfa", une!.Nombre);
        Assert.Equal("A", une.Siglas);
        Assert.Equal(1.25m, une.PorAlicuota);
        Assert.True(une.Activo);
        Assert.True(une.AplicaTax);
        Assert.Equal(new byte[] { 9, 8, 7 }, une.Logo);
        Assert.Equal("Cuota", une.EtiquetaIngresoPorAlicuota);
        Assert.Equal(12.5m, une.InteresesMora);
        // A 5000-character notes text must come back whole.
        Assert.Equal(5000, une.AvisosNotasAlPie!.Length);
        Assert.Equal(77, une.TransitoriaTC);
        Assert.Equal(fecha, une._FechaCreado);
        Assert.True(une.HideCreditsOnCondosPreview);
        Assert.Null(une.InicioFactura);

        Assert.Null(await UneRepository.GetByIdAsync(delta));
    }

    /// <summary>
    /// Inserts a unit and reads its IdUNE back by name, so names must be unique in the shared
    /// database. Siglas is the name's first letter, so "Alfa" gives "A".
    /// </summary>
    private int AddUne(string nombre, bool activo, bool hide) =>
        (int)database.Execute("""
            INSERT INTO [Negocio].[UNE] ([Nombre], [Siglas], [PorAlicuota], [Activo], [_Hide])
            VALUES (@Nombre, @Siglas, @PorAlicuota, @Activo, @Hide);
            SELECT [IdUNE] FROM [Negocio].[UNE] WHERE [Nombre] = @Nombre;
            """,
            ("@Nombre", nombre), ("@Siglas", nombre[..1]), ("@PorAlicuota", 1.25m), ("@Activo", activo), ("@Hide", hide))!;
}
