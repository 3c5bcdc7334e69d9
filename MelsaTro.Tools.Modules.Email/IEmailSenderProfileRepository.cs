/*
 * Repository contract for sender profiles: list those for a nullable business unit id, save a
 * profile, and delete one by its id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelsaTro.Tools.Modules.Email
{
    public interface IEmailSenderProfileRepository
    {
        Task<IReadOnlyList<EmailSenderProfile>> GetProfilesAsync(int? uneId);
        Task SaveAsync(EmailSenderProfile profile);
        Task DeleteAsync(string id);
    }
}
