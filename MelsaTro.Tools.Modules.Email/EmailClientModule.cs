/*
 * Describes the SMTP test-mail client as a utility module in the Miscellaneous category, with
 * order 10.
 */
using MelsaTro.Tools.Core;
using MelsaTro.Tools.Modules.Email.Views;

namespace MelsaTro.Tools.Modules.Email;

public class EmailClientModule : IUtilityModule
{
    public string Id => "EmailClient";
    public string Name => "Cliente SMTP";
    public string Description => "Envío de correos SMTP sencillo de prueba.";
    public UtilityCategory Category => UtilityCategory.Miscellaneous;
    public int Order => 10;

    /// <summary>
    /// Builds a new view on every call.
    /// </summary>
    public object CreateView() => new EmailClientView();
}
