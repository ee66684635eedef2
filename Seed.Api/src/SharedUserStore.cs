/*
 * Reads the user list from a JSON file and supplies two helpers: one turns a typed username into a
 * canonical lowercase form, the other checks a password against a stored PBKDF2 salt and hash. The
 * only state is the shared serializer options, and each LoadAsync reads the file afresh.
 * SharedUserStoreData and SharedUserRecord are the shapes that JSON maps onto.
 */
using System.Security.Cryptography;
using System.Text.Json;

internal static class SharedUserStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A missing file or a JSON null gives an empty store; malformed JSON or a read error throws to
    /// the caller.
    /// </summary>
    public static async Task<SharedUserStoreData> LoadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new SharedUserStoreData();
        }

        await using var stream = File.OpenRead(path);
        var data = await JsonSerializer.DeserializeAsync<SharedUserStoreData>(stream, JsonOptions, cancellationToken);
        return data ?? new SharedUserStoreData();
    }

    /// <summary>
    /// Example: "  Ana  Maria!" becomes "ana__maria_", then "ana_maria_", then "ana_maria". Input
    /// with no letters or digits gives "", and null throws at Trim.
    /// </summary>
    public static string NormalizeUsername(string value)
    {
        var filtered = value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '_')
            .ToArray();

        var normalized = new string(filtered);
        while (normalized.Contains("__", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("__", "_", StringComparison.Ordinal);
        }

        return normalized.Trim('_');
    }

    /// <summary>
    /// Salt and hash arrive as Base64 and throw FormatException if malformed; the iteration count,
    /// algorithm and length must match those used when the hash was stored, or every check fails.
    /// </summary>
    public static bool VerifyPassword(string password, string saltBase64, string hashBase64)
    {
        var salt = Convert.FromBase64String(saltBase64);
        var expected = Convert.FromBase64String(hashBase64);
        var computed = Rfc2898DeriveBytes.Pbkdf2(
            password: password,
            salt: salt,
            iterations: 100_000,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: 32);
        // Compares in constant time, and a stored hash of a different length returns false.
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }
}

internal sealed class SharedUserStoreData
{
    /// <summary>
    /// Starts empty when the JSON has no users property.
    /// </summary>
    public List<SharedUserRecord> Users { get; set; } = [];
}

internal sealed class SharedUserRecord
{
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string PasswordSalt { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to false when the JSON omits it.
    /// </summary>
    public bool IsActive { get; set; }
}
