using System.Security.Cryptography;

namespace StandIn;

/// <summary>The account stand-in's sign-in state: captchas, SMS codes and orders, beside the users and sessions.</summary>
public sealed partial class Store
{
    public readonly Dictionary<string, string> Captchas = new(StringComparer.Ordinal);
    // Key: purpose + "|" + phone.
    public readonly Dictionary<string, string> SmsCodes = new(StringComparer.Ordinal);
    public readonly Dictionary<string, Order> Orders = new(StringComparer.Ordinal);

    /// <summary>The user with this username, or else with this phone.</summary>
    public User? FindUser(string name)
    {
        lock (Gate)
            return Users.TryGetValue(name, out var user) ? user : Users.Values.FirstOrDefault(u => u.Phone == name && name.Length > 0);
    }

    /// <summary>Takes a captcha answer; a captcha is good for one try, right or wrong.</summary>
    public bool TakeCaptcha(string token, string answer)
    {
        lock (Gate)
            return Captchas.Remove(token, out var code) && code == answer.Trim();
    }

    public string NewSmsCode(string purpose, string phone)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (Gate) SmsCodes[purpose + "|" + phone] = code;
        return code;
    }

    /// <summary>Checks an SMS code; a right code is used up.</summary>
    public bool TakeSmsCode(string purpose, string phone, string code)
    {
        lock (Gate)
            return SmsCodes.TryGetValue(purpose + "|" + phone, out var sent) && sent == code.Trim() && SmsCodes.Remove(purpose + "|" + phone);
    }

    /// <summary>Ends every session of the user.</summary>
    public void CloseSessions(User user)
    {
        lock (Gate)
            foreach (var old in Sessions.Where(s => s.Value == user.Username).Select(s => s.Key).ToList()) Sessions.Remove(old);
    }
}

public sealed partial class User
{
    public string RealName { get; set; } = "";
    public string Gender { get; set; } = "保密";
    public string Avatar { get; set; } = "";
    public string Birthday { get; set; } = "";
    /// <summary>The machine codes this account signs in from without an SMS check.</summary>
    public HashSet<string> Devices { get; } = new(StringComparer.Ordinal);
}

/// <summary>A pay order. Nothing in the stand-in pays it: its status stays "unpaid".</summary>
public sealed class Order
{
    public string OutTradeNo { get; init; } = "";
    public string CardType { get; init; } = "";
    public string Username { get; init; } = "";
    public decimal Amount { get; init; }
    public string Status { get; set; } = "unpaid";
}
