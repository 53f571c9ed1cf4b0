using System.Security.Cryptography;
using System.Text;

namespace Selrovel.App;

/// <summary>The credential that separates this computer user from another one.</summary>
internal sealed class LocalAccess(string? token)
{
    /// <summary>
    /// 32 random bytes become 64 hex characters when no token is given.
    /// </summary>
    public string Token { get; } = token ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Constant-time comparison so response timing does not reveal how much of a guess matched.
    /// </summary>
    public bool Matches(string? candidate) =>
        candidate is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(Token));
}
