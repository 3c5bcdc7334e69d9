using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelsaTro.Tools.Core.Configuration;

namespace MelsaTro.Tools.Modules.Email;

/// <summary>
/// Repositorio de perfiles de remitente basado en GlobalConfig (JSON en TOOLS.EMAIL/SenderProfilesJson).
/// Nota: filtra por UNE_ID = NULL para usarlo desde el módulo UI sin impersonar un Une concreto.
/// </summary>
public class EmailSenderProfileRepository : IEmailSenderProfileRepository
{
    private const string Section = "TOOLS.EMAIL";
    private const string Key = "SenderProfilesJson";

    public async Task<IReadOnlyList<EmailSenderProfile>> GetProfilesAsync(int? uneId)
    {
        var all = await LoadAllAsync().ConfigureAwait(false);

        var filtered = all.Where(p => p.IsActive).ToList();

        if (uneId.HasValue)
        {
            return filtered
                .Where(p => p.UneId == null || p.UneId == uneId.Value)
                .OrderBy(p => p.UneId.HasValue) // globales primero
                .ThenBy(p => p.DisplayName)
                .ToList();
        }

        // Without a unit, only active global profiles are returned; unit-scoped ones stay hidden.
        return filtered
            .Where(p => p.UneId == null)
            .OrderBy(p => p.DisplayName)
            .ToList();
    }

    public async Task SaveAsync(EmailSenderProfile profile)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        if (string.IsNullOrWhiteSpace(profile.Id))
        {
            throw new ArgumentException("Profile Id is required", nameof(profile));
        }

        var all = (await LoadAllAsync().ConfigureAwait(false)).ToList();
        // Ids match case-insensitively, so "abc" and "ABC" are the same profile and the save
        // replaces it.
        var index = all.FindIndex(p => string.Equals(p.Id, profile.Id, StringComparison.OrdinalIgnoreCase));

        // Si profile.IsDefault = true, limpiamos el flag IsDefault del resto con ese mismo UneId
        if (profile.IsDefault)
        {
            for (var i = 0; i < all.Count; i++)
            {
                var p = all[i];
                // Only profiles with the same UneId lose the flag, so one global default and one
                // per unit can coexist. Comparing two nulls with == is true, so globals clear each
                // other.
                if (p.UneId == profile.UneId && !string.Equals(p.Id, profile.Id, StringComparison.OrdinalIgnoreCase))
                {
                    all[i] = new EmailSenderProfile
                    {
                        Id = p.Id,
                        DisplayName = p.DisplayName,
                        FromAddress = p.FromAddress,
                        FromDisplayName = p.FromDisplayName,
                        SignatureContent = p.SignatureContent,
                        IsDefault = false,
                        IsActive = p.IsActive,
                        UneId = p.UneId
                    };
                }
            }
        }

        if (index >= 0)
        {
            // Replacing at the found index keeps the list order stored in the JSON.
            all[index] = profile;
        }
        else
        {
            all.Add(profile);
        }

        await SaveAllAsync(all).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Id is required", nameof(id));
        }

        var all = (await LoadAllAsync().ConfigureAwait(false)).ToList();
        var removed = all.RemoveAll(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

        // Skips the write when nothing matched, so deleting an unknown id leaves the stored value
        // untouched.
        if (removed > 0)
        {
            await SaveAllAsync(all).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns every stored profile, inactive ones included; a missing, blank or "null" value
    /// yields an empty list, and a value that fails to parse throws.
    /// </summary>
    private static async Task<IReadOnlyList<EmailSenderProfile>> LoadAllAsync()
    {
        var json = await GlobalConfigRepository.GetValueAsync(Key, Section).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<EmailSenderProfile>();
        }

        try
        {
            var deserialized = JsonSerializer.Deserialize<List<EmailSenderProfile>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return deserialized ?? (IReadOnlyList<EmailSenderProfile>)Array.Empty<EmailSenderProfile>();
        }
        catch (JsonException ex)
        {
            // Si el JSON está corrupto no se trata como vacío: un guardado posterior borraría los demás perfiles
            throw new InvalidOperationException("Los perfiles de remitente guardados no se pueden leer: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Rewrites the whole list in one value; concurrent saves may overwrite each other's changes.
    /// </summary>
    private static async Task SaveAllAsync(IReadOnlyList<EmailSenderProfile> profiles)
    {
        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        await GlobalConfigRepository.SetValueAsync(Key, json, Section).ConfigureAwait(false);
    }
}
