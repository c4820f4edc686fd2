// Stand-in for Jellyfin's IUserManager: users in memory, each with a password and a UserPolicy,
// publishing the user events Jellyfin publishes.
using System.Security.Cryptography;
using System.Text.Json;
using Jellyfin.Data.Events.Users;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Users;

namespace JellyfinHost;

public sealed class UserManager(ApplicationPaths paths, IEventManager events) : IUserManager
{
    private const string Provider = "Jellyfin.Server.Implementations.Users.DefaultAuthenticationProvider";
    private const string ResetProvider = "Jellyfin.Server.Implementations.Users.DefaultPasswordResetProvider";

    /// <summary>
    /// Passwords are stored and compared as plain strings in this stub; Jellyfin keeps a hash and
    /// checks it through its authentication provider.
    /// </summary>
    private readonly Dictionary<Guid, (User User, string Password, UserPolicy Policy)> _users = [];
    private readonly object _gate = new();

    public event EventHandler<Jellyfin.Data.Events.GenericEventArgs<User>>? OnUserUpdated;

    /// <summary>Adds a user directly, as the startup wizard does for the first administrator.</summary>
    public User Add(string name, string password, bool admin)
    {
        var user = new User(name, Provider, ResetProvider) { Id = Guid.NewGuid() };
        lock (_gate)
        {
            _users[user.Id] = (user, password, new UserPolicy
            {
                IsAdministrator = admin,
                AuthenticationProviderId = Provider,
                PasswordResetProviderId = ResetProvider,
            });
        }

        return user;
    }

    /// <summary>Sets the password without an event, as Jellyfin does while creating a user.</summary>
    public void SetPassword(Guid userId, string? password)
    {
        lock (_gate)
        {
            var entry = _users[userId];
            _users[userId] = (entry.User, password ?? string.Empty, entry.Policy);
        }
    }

    public IEnumerable<User> GetUsers()
    {
        lock (_gate)
        {
            return _users.Values.Select(u => u.User).ToList();
        }
    }

    public IEnumerable<Guid> GetUsersIds() => GetUsers().Select(u => u.Id);

    /// <summary>
    /// Does nothing in this stub; Jellyfin's version creates an administrator when no user exists
    /// yet.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public User? GetUserById(Guid id)
    {
        lock (_gate)
        {
            return _users.TryGetValue(id, out var u) ? u.User : null;
        }
    }

    public User? GetFirstUser() => GetUsers().FirstOrDefault();

    public User? GetUserByName(string name) =>
        GetUsers().FirstOrDefault(u => string.Equals(u.Username, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Throws in this stub, where Jellyfin renames the user.
    /// </summary>
    public Task RenameUser(Guid userId, string oldName, string newName) => throw new NotSupportedException();

    /// <summary>
    /// Throws in this stub, where Jellyfin saves the changed user.
    /// </summary>
    public Task UpdateUserAsync(User user) => throw new NotSupportedException();

    public async Task<User> CreateUserAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || GetUserByName(name) is not null)
        {
            throw new ArgumentException("A user with this name exists already, or the name is empty.");
        }

        var user = Add(name, string.Empty, admin: false);
        await events.PublishAsync(new UserCreatedEventArgs(user)).ConfigureAwait(false);
        return user;
    }

    public async Task DeleteUserAsync(Guid userId)
    {
        var user = GetUserById(userId) ?? throw new ResourceNotFoundException("User not found");
        lock (_gate)
        {
            _users.Remove(userId);
        }

        await events.PublishAsync(new UserDeletedEventArgs(user)).ConfigureAwait(false);
    }

    public Task ResetPassword(Guid userId) => ChangePassword(userId, string.Empty);

    public async Task ChangePassword(Guid userId, string newPassword)
    {
        User user;
        lock (_gate)
        {
            var entry = _users.TryGetValue(userId, out var u) ? u : throw new ResourceNotFoundException("User not found");
            _users[userId] = (entry.User, newPassword ?? string.Empty, entry.Policy);
            user = entry.User;
        }

        await events.PublishAsync(new UserPasswordChangedEventArgs(user)).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills only identity, password flag and policy; Jellyfin's DTO carries much more, such as the
    /// configuration stored for the user.
    /// </summary>
    public UserDto GetUserDto(User user, string? remoteEndPoint = null)
    {
        lock (_gate)
        {
            var entry = _users.TryGetValue(user.Id, out var u) ? u : (User: user, Password: string.Empty, Policy: new UserPolicy());
            return new UserDto
            {
                Id = user.Id,
                Name = user.Username,
                HasPassword = entry.Password.Length > 0,
                // A copy, so a caller changing the DTO does not change the stored policy.
                Policy = JsonSerializer.Deserialize<UserPolicy>(JsonSerializer.Serialize(entry.Policy)),
                Configuration = new UserConfiguration(),
            };
        }
    }

    /// <summary>
    /// Checks the password; after LoginAttemptsBeforeLockout failures in a row (default 3,
    /// administrators 5) the user is disabled and UserLockedOutEventArgs published.
    /// </summary>
    public async Task<User?> AuthenticateUser(string username, string password, string remoteEndPoint, bool isUserSession)
    {
        User? locked = null;
        User? authenticated = null;
        lock (_gate)
        {
            var entry = _users.Values.FirstOrDefault(u => string.Equals(u.User.Username, username, StringComparison.OrdinalIgnoreCase));
            if (entry.User is null || entry.Policy.IsDisabled)
            {
                return null;
            }

            if (entry.Password == (password ?? string.Empty))
            {
                entry.User.InvalidLoginAttemptCount = 0;
                entry.User.LastLoginDate = DateTime.UtcNow;
                authenticated = entry.User;
            }
            else
            {
                var max = entry.Policy.LoginAttemptsBeforeLockout;
                if (max < 0)
                {
                    max = entry.Policy.IsAdministrator ? 5 : 3;
                }

                entry.User.InvalidLoginAttemptCount++;
                if (max > 0 && entry.User.InvalidLoginAttemptCount >= max)
                {
                    entry.Policy.IsDisabled = true;
                    locked = entry.User;
                }
            }
        }

        if (locked is not null)
        {
            await events.PublishAsync(new UserLockedOutEventArgs(locked)).ConfigureAwait(false);
        }

        return authenticated;
    }

    /// <summary>Writes a passwordreset*.json file with a PIN into the program data folder, as Jellyfin does.</summary>
    public async Task<ForgotPasswordResult> StartForgotPasswordProcess(string enteredUsername, bool isInNetwork)
    {
        var user = GetUserByName(enteredUsername);
        if (user is null)
        {
            return new ForgotPasswordResult { Action = ForgotPasswordAction.ContactAdmin };
        }

        var pin = RandomNumberGenerator.GetHexString(8);
        var file = Path.Combine(paths.ProgramDataPath, "passwordreset" + Guid.NewGuid().ToString("N") + ".json");
        var expires = DateTime.UtcNow.AddMinutes(30);
        Directory.CreateDirectory(paths.ProgramDataPath);
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(new { Pin = pin, UserName = user.Username, ExpirationDate = expires })).ConfigureAwait(false);
        return new ForgotPasswordResult { Action = ForgotPasswordAction.PinCode, PinFile = file, PinExpirationDate = expires };
    }

    public async Task<PinRedeemResult> RedeemPasswordResetPin(string pin)
    {
        foreach (var file in Directory.EnumerateFiles(paths.ProgramDataPath, "passwordreset*.json"))
        {
            using var json = JsonDocument.Parse(await File.ReadAllTextAsync(file).ConfigureAwait(false));
            if (json.RootElement.GetProperty("Pin").GetString() != pin
                || GetUserByName(json.RootElement.GetProperty("UserName").GetString() ?? string.Empty) is not { } user)
            {
                continue;
            }

            File.Delete(file);
            await ChangePassword(user.Id, string.Empty).ConfigureAwait(false);
            return new PinRedeemResult { Success = true, UsersReset = [user.Username] };
        }

        return new PinRedeemResult();
    }

    /// <summary>
    /// Throws in this stub, where Jellyfin lists its authentication providers.
    /// </summary>
    public NameIdPair[] GetAuthenticationProviders() => throw new NotSupportedException();

    /// <summary>
    /// Likewise throws, where Jellyfin lists its password reset providers.
    /// </summary>
    public NameIdPair[] GetPasswordResetProviders() => throw new NotSupportedException();

    /// <summary>
    /// Throws in this stub, where Jellyfin stores the user's configuration.
    /// </summary>
    public Task UpdateConfigurationAsync(Guid userId, UserConfiguration config) => throw new NotSupportedException();

    public async Task UpdatePolicyAsync(Guid userId, UserPolicy policy)
    {
        User user;
        lock (_gate)
        {
            var entry = _users.TryGetValue(userId, out var u) ? u : throw new ResourceNotFoundException("User not found");
            _users[userId] = (entry.User, entry.Password, policy);
            user = entry.User;
        }

        OnUserUpdated?.Invoke(this, new Jellyfin.Data.Events.GenericEventArgs<User>(user));
        await events.PublishAsync(new UserUpdatedEventArgs(user)).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws in this stub, where Jellyfin deletes the user's profile image.
    /// </summary>
    public Task ClearProfileImageAsync(User user) => throw new NotSupportedException();
}
