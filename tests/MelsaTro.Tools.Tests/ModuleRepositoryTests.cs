/*
 * Runs the email sender profile store, the recipients stored procedure and the ISLR import against
 * the shared database. The profile store reads and writes the SenderProfilesJson setting under
 * TOOLS.EMAIL, so corrupting that setting breaks both reading and saving. Tests share the
 * "Database" collection's database and run one after another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelsaTro.Tools.Core.Configuration;
using MelsaTro.Tools.Modules.Email;
using MelsaTro.Tools.Modules.Taxes.Islr;
using Xunit;

namespace MelsaTro.Tools.Tests;

[Collection("Database")]
public class ModuleRepositoryTests(DatabaseFixture database)
{
    [Fact]
    public async Task SenderProfiles_SaveListDelete_AndADefaultClearsOnlyItsOwnUnitsDefault()
    {
        var repository = new EmailSenderProfileRepository();
        // Saves a global default, two active profiles and one inactive profile for unit 5, and a
        // default for unit 6.
        await repository.SaveAsync(Profile("g1", "Global", null, isDefault: true));
        await repository.SaveAsync(Profile("u1", "Admin", 5, isDefault: true));
        await repository.SaveAsync(Profile("u2", "Cobranza", 5, isDefault: false));
        await repository.SaveAsync(Profile("x1", "Inactivo", 5, isDefault: false, isActive: false));
        await repository.SaveAsync(Profile("o1", "Otra", 6, isDefault: true));

        // A unit sees the global profiles plus its own active ones, in save order. Passing null
        // gives only the global ones.
        var forUnit = await repository.GetProfilesAsync(5);
        Assert.Equal(new[] { "g1", "u1", "u2" }, forUnit.Select(p => p.Id));
        Assert.Equal(new[] { "g1" }, (await repository.GetProfilesAsync(null)).Select(p => p.Id));

        // "U2" replaces "u2", so ids match regardless of case. Making it the default clears u1 but
        // leaves the global g1 and unit 6's o1 as defaults.
        await repository.SaveAsync(Profile("U2", "Cobranza", 5, isDefault: true));
        var defaults = (await repository.GetProfilesAsync(5)).Where(p => p.IsDefault).Select(p => p.Id);
        Assert.Equal(new[] { "g1", "U2" }, defaults);
        Assert.True((await repository.GetProfilesAsync(6)).Single(p => p.Id == "o1").IsDefault);

        await repository.DeleteAsync("u1");
        Assert.Equal(new[] { "g1", "U2" }, (await repository.GetProfilesAsync(5)).Select(p => p.Id));

        // With unreadable JSON, both calls throw InvalidOperationException, and the failed save
        // leaves the stored text as it was.
        await GlobalConfigRepository.SetValueAsync("SenderProfilesJson", "[{ corrupto", "TOOLS.EMAIL");
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetProfilesAsync(5));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.SaveAsync(Profile("n1", "Nuevo", 5, isDefault: false)));
        Assert.Equal("[{ corrupto", await GlobalConfigRepository.GetValueAsync("SenderProfilesJson", "TOOLS.EMAIL"));
    }

    [Fact]
    public void RecipientsProcedure_GivesTheUnitsAddressesOfTheGroup_OrAllForAllCommunity()
    {
        foreach (var (une, type, email) in new[] { (3, "Owners", "dueno@uno.test"), (3, "Tenants", "inquilino@uno.test"), (4, "Owners", "otro@dos.test") })
        {
            database.Execute("INSERT INTO [Negocio].[UNE.Email] ([IdUNE], [Type], [Email]) VALUES (@IdUNE, @Type, @Email)",
                ("@IdUNE", une), ("@Type", type), ("@Email", email));
        }

        // A group returns only that unit's addresses of that type. AllCommunity returns every type
        // for the unit, and unit 4's address never appears.
        Assert.Equal(new[] { "dueno@uno.test" }, database.Procedure("usp_GetEmailRecipients", ("@Type", "Owners"), ("@IdUNE", 3)));
        Assert.Equal(new[] { "dueno@uno.test", "inquilino@uno.test" }, database.Procedure("usp_GetEmailRecipients", ("@Type", "AllCommunity"), ("@IdUNE", 3)));
    }

    [Fact]
    public async Task IslrImport_ReplacesTheRows_AndABadDateRollsBackLeavingTheOldRows()
    {
        var repository = new IslrImportRepository();
        // BulkInsertAsync returns the number of rows written, and each call replaces the table's
        // rows, so only F3 is left. "07/03/2024" is read day first, which gives 7 March.
        Assert.Equal(2, await repository.BulkInsertAsync(new[] { Row(1, "05/03/2024"), Row(2, "06/03/2024") }));
        Assert.Equal(1, await repository.BulkInsertAsync(new[] { Row(3, "07/03/2024") }));
        Assert.Equal("F3", database.Execute("SELECT [NumeroFactura] FROM [Tax].[Withholding.Statement.Manual.Payroll]"));
        Assert.Equal(1234.5m, database.Execute("SELECT [MontoOperacion] FROM [Tax].[Withholding.Statement.Manual.Payroll]"));
        Assert.Equal(new DateTime(2024, 3, 7), database.Execute("SELECT [FechaOperacion] FROM [Tax].[Withholding.Statement.Manual.Payroll]"));

        // "2024-03-09" does not parse, so the whole batch fails and rolls back: F4 is not kept and
        // F3 is not removed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.BulkInsertAsync(new[] { Row(4, "08/03/2024"), Row(5, "2024-03-09") }));
        Assert.Equal(1, database.Execute("SELECT COUNT(*) FROM [Tax].[Withholding.Statement.Manual.Payroll] WHERE [NumeroFactura] = 'F3'"));
        Assert.Equal(1, database.Execute("SELECT COUNT(*) FROM [Tax].[Withholding.Statement.Manual.Payroll]"));
    }

    private static EmailSenderProfile Profile(string id, string name, int? uneId, bool isDefault, bool isActive = true) => new()
    {
        Id = id,
        DisplayName = name,
        FromAddress = id + "@condominio.test",
        IsDefault = isDefault,
        IsActive = isActive,
        UneId = uneId
    };

    private static IslrRetentionRow Row(int line, string fecha) => new()
    {
        RifRetenido = "V123456789",
        NumeroFactura = "F" + line,
        NumeroControl = "C" + line,
        FechaOperacionRaw = fecha,
        CodigoConcepto = "001",
        MontoOperacionRaw = "1234.50",
        PorcentajeRetencionRaw = "3",
        LineNumber = line
    };
}
