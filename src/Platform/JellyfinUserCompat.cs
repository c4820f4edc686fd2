using System.Collections.Generic;
using System.Threading.Tasks;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Users;

namespace SecurityNotifications.Platform;

/// <summary>
/// Reading and writing Jellyfin user objects.
/// </summary>
public static class JellyfinUserCompat
{
    /// <summary>
    /// Extension members let older call sites keep using Name and DateCreated on the current user
    /// type.
    /// </summary>
    extension(User user)
    {
        /// <summary>Name the user was created under.</summary>
        public string Name => user.Username;

        /// <summary>Date the user was created; not available, so always the minimum value.</summary>
        public DateTimeOffset DateCreated => DateTimeOffset.MinValue;
    }

    extension(IUserManager users)
    {
        /// <summary>Every user in no guaranteed order.</summary>
        public IEnumerable<User> Users => users.GetUsers();
    }

    /// <summary>Access flags and limits of the user.</summary>
    public static UserPolicy GetUserPolicy(this IUserManager users, User user)
    {
        // The DTO is assumed non-null; a missing policy or configuration yields defaults rather
        // than null.
        return users.GetUserDto(user)!.Policy ?? new UserPolicy();
    }

    /// <summary>Display preferences of the user.</summary>
    public static UserConfiguration GetUserConfiguration(this IUserManager users, User user)
    {
        return users.GetUserDto(user)!.Configuration ?? new UserConfiguration();
    }

    /// <summary>Saves the policy, taking a missing provider from the stored one.</summary>
    public static void UpdateUserPolicy(this IUserManager users, Guid userId, UserPolicy policy)
    {
        // A policy posted without provider ids would otherwise be saved with them empty, so the
        // stored ones are filled in first.
        if (string.IsNullOrEmpty(policy.AuthenticationProviderId) || string.IsNullOrEmpty(policy.PasswordResetProviderId))
        {
            var current = users.GetUserById(userId) is { } user ? users.GetUserPolicy(user) : null;
            if (string.IsNullOrEmpty(policy.AuthenticationProviderId)) policy.AuthenticationProviderId = current?.AuthenticationProviderId;
            if (string.IsNullOrEmpty(policy.PasswordResetProviderId)) policy.PasswordResetProviderId = current?.PasswordResetProviderId;
        }

        // Blocks on the async call; callers on a thread that needs to resume the task can
        // deadlock.
        users.UpdatePolicyAsync(userId, policy).GetAwaiter().GetResult();
    }

    /// <summary>Saves display preferences; the policy is untouched.</summary>
    public static void UpdateConfiguration(this IUserManager users, User user, UserConfiguration configuration)
    {
        users.UpdateConfigurationAsync(user.Id, configuration).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Creates a user and applies the policy, taking missing provider ids from
    /// the new user's own policy. Returns the stored user, or the created one
    /// when the store no longer finds it.
    /// </summary>
    public static async Task<User> CreateUser(this IUserManager users, string name, UserPolicy policy)
    {
        var created = await users.CreateUserAsync(name).ConfigureAwait(false);
        // A new user's own policy holds the providers the server assigned, so missing ids come
        // from it rather than staying empty.
        var template = users.GetUserPolicy(created);
        if (string.IsNullOrEmpty(policy.AuthenticationProviderId)) policy.AuthenticationProviderId = template.AuthenticationProviderId;
        if (string.IsNullOrEmpty(policy.PasswordResetProviderId)) policy.PasswordResetProviderId = template.PasswordResetProviderId;
        await users.UpdatePolicyAsync(created.Id, policy).ConfigureAwait(false);
        // Rereading returns the user with the policy just applied; the created object is the
        // fallback.
        return users.GetUserById(created.Id) ?? created;
    }

    /// <summary>Sets a new password; an empty one removes it.</summary>
    public static Task ChangePassword(this IUserManager users, User user, string? password)
    {
        return users.ChangePassword(user.Id, password);
    }

    /// <summary>Removes the user.</summary>
    public static Task DeleteUser(this IUserManager users, User user)
    {
        return users.DeleteUserAsync(user.Id);
    }
}
