using System;
using System.Collections.Generic;
using System.Linq;
using HocTruocChoi.Shared;

namespace HocTruocChoi.Core;

// Bộ đệm hoạt động nằm RAM
public sealed class ActivityBuffer
{
    /// <summary>
    /// Every read and write of the per-user map goes through this lock, since app usage, visits and
    /// report taking arrive from different callers.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, UserActivity> _users = new(StringComparer.OrdinalIgnoreCase);
    public const int MaxVisitsPerUser = 1500, MaxAppsPerUser = 300;

    /// <summary>
    /// Saved users with an empty name are dropped, and a later duplicate name replaces the earlier
    /// one, compared without case.
    /// </summary>
    public ActivityBuffer(ActivityReport? saved)
    {
        foreach (var u in saved?.Users ?? new List<UserActivity>())
            if (u.WinUser.Length > 0) _users[u.WinUser] = u;
    }
    /// <summary>
    /// Creates the user entry on first use, so callers must already hold the lock.
    /// </summary>
    private UserActivity For(string user) => _users.TryGetValue(user, out var v) ? v : _users[user] = new UserActivity { WinUser = user };
    public static string CleanName(string s, int max)
    {
        // Control characters are removed before trimming, then the result is cut to max
        // characters, so a name made only of them becomes empty and is skipped by callers.
        var clean = new string((s ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length <= max ? clean : clean[..max];
    }
    public void AddApp(string user, string name, string day, int seconds)
    {
        name = CleanName(name, 60);
        if (name.Length == 0 || seconds <= 0) return;
        lock (_gate)
        {
            var u = For(user);
            var a = u.Apps.FirstOrDefault(x => x.Day == day && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // At the cap, new app names for the user are dropped while existing ones still
            // accumulate.
            if (a == null) { if (u.Apps.Count >= MaxAppsPerUser) return; a = new AppUse { Name = name, Day = day }; u.Apps.Add(a); }
            // Capped at one day of seconds, e.g. 86000 plus 1000 stays at 86400.
            a.Seconds = Math.Min(a.Seconds + seconds, 86400);
        }
    }
    public void AddVisits(string user, IEnumerable<WebVisit> visits)
    {
        lock (_gate)
        {
            var u = For(user);
            foreach (var v in visits)
            {
                // Only absolute http or https addresses are kept; others are skipped silently.
                if (Uri.TryCreate(v.Url, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
                    u.Visits.Add(new WebVisit
                    {
                        Url = v.Url.Length > 500 ? v.Url[..500] : v.Url,
                        Title = CleanName(v.Title, 150), At = v.At, Browser = CleanName(v.Browser, 20)
                    });
            }
            // Trims the oldest visits first, keeping the newest 1500.
            if (u.Visits.Count > MaxVisitsPerUser) u.Visits.RemoveRange(0, u.Visits.Count - MaxVisitsPerUser);
        }
    }
    public ActivityReport? Take()
    {
        lock (_gate)
        {
            var users = _users.Values.Where(a => a.Apps.Count > 0 || a.Visits.Count > 0).ToList();
            // Take empties the buffer, so a failed send must hand the report back through Restore.
            _users.Clear();
            return users.Count == 0 ? null : new ActivityReport { Users = users };
        }
    }
    /// <summary>Ghi lại sau khi gửi thất bại (mạng rớt) để không mất.</summary>
    public void Restore(ActivityReport r)
    {
        lock (_gate)
        {
            foreach (var u in r.Users)
            {
                // AddApp takes the same lock again, which works because C# monitor locks are
                // re-entrant; seconds merge with anything recorded since Take.
                foreach (var a in u.Apps) AddApp(u.WinUser, a.Name, a.Day, a.Seconds);
                var x = For(u.WinUser);
                // Restored visits are older than any added since Take, so they go in front and are
                // the first trimmed.
                x.Visits.InsertRange(0, u.Visits);
                if (x.Visits.Count > MaxVisitsPerUser) x.Visits.RemoveRange(0, x.Visits.Count - MaxVisitsPerUser);
            }
        }
    }
    public ActivityReport Snapshot()
    {
        // Lists are copied so the caller can read them while new activity is still being added.
        lock (_gate) return new ActivityReport
        {
            Users = _users.Values.Select(a => new UserActivity { WinUser = a.WinUser, Apps = a.Apps.ToList(), Visits = a.Visits.ToList() }).ToList()
        };
    }
}
