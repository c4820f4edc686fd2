// Stand-in for Jellyfin's IActivityManager: activity log entries in memory.
using Jellyfin.Data.Events;
using Jellyfin.Data.Queries;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Querying;

namespace JellyfinHost;

public sealed class ActivityManager : IActivityManager
{
    /// <summary>
    /// Entries live only in this list, whereas Jellyfin keeps them in its database.
    /// </summary>
    private readonly List<ActivityLogEntry> _entries = [];

    public event EventHandler<GenericEventArgs<ActivityLogEntry>>? EntryCreated;

    public Task CreateAsync(ActivityLog entry)
    {
        ActivityLogEntry created;
        lock (_entries)
        {
            created = new ActivityLogEntry(entry.Name, entry.Type, entry.UserId)
            {
                Id = _entries.Count + 1,
                Overview = entry.Overview,
                ShortOverview = entry.ShortOverview,
                Date = DateTime.UtcNow,
                Severity = entry.LogSeverity,
            };
            _entries.Add(created);
        }

        EntryCreated?.Invoke(this, new GenericEventArgs<ActivityLogEntry>(created));
        return Task.CompletedTask;
    }

    public Task<QueryResult<ActivityLogEntry>> GetPagedResultAsync(ActivityLogQuery query)
    {
        lock (_entries)
        {
            var items = _entries.AsEnumerable().Reverse().Skip(query.Skip ?? 0).Take(query.Limit ?? int.MaxValue).ToList();
            return Task.FromResult(new QueryResult<ActivityLogEntry>(query.Skip, _entries.Count, items));
        }
    }

    /// <summary>
    /// Throws, whereas Jellyfin deletes the entries older than startDate.
    /// </summary>
    public Task CleanAsync(DateTime startDate) => throw new NotSupportedException();
}
