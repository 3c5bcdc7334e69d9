/*
 * Describes the sender-profile administration screen as a Miscellaneous utility module with order
 * 20, against the SMTP client's 10, and builds a new view per call.
 */
using MelsaTro.Tools.Core;
using MelsaTro.Tools.Modules.Email.Views;

namespace MelsaTro.Tools.Modules.Email;

public class EmailSenderProfilesModule : IUtilityModule
{
    public string Id => "EmailSenderProfiles";
    public string Name => "Perfiles de remitente";
    public string Description => "Administración de remitentes y firmas para correo.";
    public UtilityCategory Category => UtilityCategory.Miscellaneous;
    public int Order => 20;

    public object CreateView() => new EmailSenderProfilesView();
}
