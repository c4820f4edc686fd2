// Stand-in for Jellyfin's IAuthenticationManager: API keys in memory.
using System.Security.Cryptography;
using MediaBrowser.Controller.Security;

namespace JellyfinHost;

public sealed class AuthenticationManager : IAuthenticationManager
{
    /// <summary>
    /// Keys live only in this list, whereas Jellyfin stores them in its database, so they are gone
    /// after a restart.
    /// </summary>
    private readonly List<AuthenticationInfo> _keys = [];
    private long _nextId = 1;

    public Task CreateApiKey(string name)
    {
        lock (_keys)
        {
            _keys.Add(new AuthenticationInfo
            {
                Id = _nextId++,
                AppName = name,
                AccessToken = RandomNumberGenerator.GetHexString(32, lowercase: true),
                DateCreated = DateTime.UtcNow,
                IsActive = true,
            });
        }

        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<AuthenticationInfo>> GetApiKeys()
    {
        lock (_keys)
        {
            return Task.FromResult<IReadOnlyList<AuthenticationInfo>>(_keys.ToList());
        }
    }

    public Task DeleteApiKey(string accessToken)
    {
        lock (_keys)
        {
            _keys.RemoveAll(k => k.AccessToken == accessToken);
        }

        return Task.CompletedTask;
    }
}
