using System.Security.Cryptography;

namespace StandIn;

/// <summary>
/// The account stand-in's memory: users, sessions and points. Every server of the stand-in shares it, so the AI
/// service and the shop mover charge the same balance that the account server shows.
/// </summary>
public sealed partial class Store
{
    public readonly object Gate = new();
    public readonly Dictionary<string, User> Users = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Sessions = new(StringComparer.Ordinal);

    /// <summary>The user whose session token this is, or null.</summary>
    public User? BySession(string? token)
    {
        lock (Gate)
            return token is { Length: > 0 } && Sessions.TryGetValue(token, out var name) && Users.TryGetValue(name, out var user) ? user : null;
    }

    /// <summary>A new session for the user; an earlier session of the same user ends (one device at a time).</summary>
    public string OpenSession(User user)
    {
        lock (Gate)
        {
            foreach (var old in Sessions.Where(s => s.Value == user.Username).Select(s => s.Key).ToList()) Sessions.Remove(old);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            Sessions[token] = user.Username;
            return token;
        }
    }

    /// <summary>Takes points from the balance; false (and nothing taken) when the balance is short.</summary>
    public bool TryCharge(User user, long points, string reason)
    {
        lock (Gate)
        {
            if (user.Points < points) return false;
            user.Points -= points;
            user.Log.Add(new PointsEntry(DateTime.Now, -points, user.Points, reason));
            return true;
        }
    }

    public void Credit(User user, long points, string reason)
    {
        lock (Gate)
        {
            user.Points += points;
            user.Log.Add(new PointsEntry(DateTime.Now, points, user.Points, reason));
        }
    }
}

public sealed partial class User
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Phone { get; set; } = "";
    public long Points { get; set; }
    public List<PointsEntry> Log { get; } = new();
}

public sealed record PointsEntry(DateTime At, long Change, long Balance, string Reason);
