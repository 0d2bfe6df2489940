using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace FoxTrotHelper;

/// <summary>
/// This PC's Helper key, made the first time it is needed and kept on this
/// PC only, protected to the logged-on user.
/// </summary>
internal static class HelperKey
{
    /// Same shape as the key a website account shows: "ftk1_" and 43
    /// letters, digits, '-' or '_'.
    public static readonly Regex Shape = new(@"^ftk1_[A-Za-z0-9_\-]{43}$");

    // Extra entropy for the protection, so only this Helper's own file reads back.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FoxTrot Helper key v1");

    /// <summary>
    /// Kept once read or made; Forget clears it.
    /// </summary>
    private static string? _key;

    // Read once, then kept in memory; made anew when missing or unreadable.
    public static string Get()
    {
        if (_key is not null) return _key;

        try
        {
            if (File.Exists(Paths.Key))
            {
                var bytes = File.ReadAllBytes(Paths.Key);
                // A saved key is small; a file this large is not one.
                if (bytes.Length < 4096)
                {
                    var text = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser));
                    // Text that decrypts but does not have the key's shape is treated like an
                    // unreadable file.
                    if (Shape.IsMatch(text)) return _key = text;
                }
                Log.Write("key: the saved key could not be read; keeping it aside and making a new one");
                // The old file is moved aside under a timestamped name; if the move fails, the
                // write below replaces it.
                try { File.Move(Paths.Key, Paths.Key + $".unreadable-{DateTime.Now:yyyyMMddHHmmss}", true); } catch { }
            }
        }
        catch (Exception e)
        {
            // A file we cannot decrypt — another machine, another login, or a
            // damaged one. Keep it aside rather than overwrite it in silence.
            Log.Write("key: could not read the saved key: " + e.Message);
            try { File.Move(Paths.Key, Paths.Key + $".unreadable-{DateTime.Now:yyyyMMddHHmmss}", true); } catch { }
        }

        // 32 random bytes give 43 characters once the single '=' is dropped.
        var fresh = "ftk1_" + Base64Url(RandomNumberGenerator.GetBytes(32));
        // If this write throws, so does Get, and nothing is kept in memory.
        Paths.WriteAtomic(Paths.Key, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(fresh), Entropy, DataProtectionScope.CurrentUser));
        Log.Write("key: made a new Helper key");
        return _key = fresh;
    }

    /// Thrown away with what it was sent for; a new one appears on demand.
    public static void Forget()
    {
        // With the cache cleared, the next Get goes back to the file or makes a new key.
        _key = null;
        try { File.Delete(Paths.Key); }
        catch (Exception e) { Log.Write("key: could not delete: " + e.Message); }
        Log.Write("key: thrown away after deleting what was sent");
    }

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_'.
    /// </summary>
    public static string Base64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
