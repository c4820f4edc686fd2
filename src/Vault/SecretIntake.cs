namespace SecurityNotifications.Vault;

/// <summary>One secret exposed by the configuration page.</summary>
public sealed record SecretField<TConfig>(
    string Name,
    Func<TConfig, string> Read,
    Action<TConfig, string> Write);

/// <summary>
/// Moves the secrets posted with a configuration save out of the configuration
/// file and into the <see cref="SecretStore"/>.
/// </summary>
/// <remarks>
/// <para>
/// A filled submission replaces what is stored and is emptied in the
/// configuration; an empty one keeps what is stored, and a name listed in the
/// clear list removes it.
/// </para>
/// </remarks>
public static class SecretIntake
{
    /// <summary>
    /// Absorbs the values posted with a configuration save.
    /// </summary>
    /// <typeparam name="TConfig">Configuration type.</typeparam>
    /// <param name="config">Configuration as read from the save.</param>
    /// <param name="store">Secret store.</param>
    /// <param name="fields">Declared secret fields.</param>
    /// <param name="clear">Comma-separated names of secrets to remove.</param>
    /// <returns>
    /// <c>Changed</c> when a secret was set or removed; <c>Names</c>, the stored
    /// secret names, comma separated.
    /// </returns>
    public static (bool Changed, string Names) Absorb<TConfig>(
        TConfig config, SecretStore store, IEnumerable<SecretField<TConfig>> fields, string? clear)
    {
        var changed = false;
        // Names are trimmed and blanks dropped, so "a, ,b" clears "a" and "b"; matching below is
        // case-sensitive.
        var clearing = (clear ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var field in fields)
        {
            var posted = field.Read(config)?.Trim();
            // A filled value wins over the clear list, so posting a value and clearing the same
            // name keeps the new value.
            if (!string.IsNullOrEmpty(posted))
            {
                store.Set(field.Name, posted);
                // The field is emptied after storing so the configuration file Jellyfin saves
                // holds no clear text.
                field.Write(config, string.Empty);
                changed = true;
            }
            else if (clearing.Contains(field.Name, StringComparer.Ordinal))
            {
                store.Set(field.Name, null);
                changed = true;
            }

            // A field left null is written back as an empty string.
            if (field.Read(config) is null)
            {
                field.Write(config, string.Empty);
            }
        }

        // Names come from the store, so they include secrets kept from earlier saves, not just
        // those changed now.
        return (changed, string.Join(",", store.Names()));
    }
}
