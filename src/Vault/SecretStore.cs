using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SecurityNotifications.Vault;

/// <summary>
/// Stores configuration secrets (SMTP password, webhook address) encrypted so
/// that the configuration file kept by Jellyfin holds no clear-text secret.
/// </summary>
/// <remarks>
/// <para>
/// The key lives in a file of its own, readable by the process owner only, and
/// is mixed with the server identifier and product name, so an encrypted value
/// does not decrypt on another server or under another product.
/// </para>
/// </remarks>
public sealed class SecretStore
{
    /// <summary>File holding the encrypted secrets.</summary>
    public const string FileName = "secrets.enc.json";

    /// <summary>File holding the encryption key.</summary>
    public const string KeyFileName = "secrets.key";

    /// <summary>
    /// The prefix marks the stored format; Load drops any entry without it and Get strips it before
    /// decoding.
    /// </summary>
    private const string Prefix = "v1:";

    private readonly string _folder;
    private readonly string _serverId;
    private readonly string _product;

    /// <summary>
    /// Null until the first Load; after that the file is not reread, so edits made to it outside
    /// this class go unseen until restart.
    /// </summary>
    private Dictionary<string, string>? _items;
    private byte[]? _key;

    /// <summary>
    /// Every public member takes this lock, so the cache, the key and the file are never touched by
    /// two threads at once.
    /// </summary>
    private readonly object _lock = new object();

    /// <summary>Initializes a new instance of the <see cref="SecretStore"/> class.</summary>
    /// <param name="folder">Folder holding the files; created when needed.</param>
    /// <param name="serverId">Server unique identifier, mixed into the key.</param>
    /// <param name="product">Product name, mixed into the key.</param>
    public SecretStore(string folder, string serverId, string product)
    {
        _folder = folder;
        // A null id becomes empty rather than failing, which still yields a key, but one that
        // differs from the key under the real id.
        _serverId = serverId ?? string.Empty;
        _product = product;
    }

    /// <summary>Notified when the key cannot be used and stored values are lost.</summary>
    public event Action<string>? Warning;

    private string FilePath => Path.Combine(_folder, FileName);

    private string KeyPath => Path.Combine(_folder, KeyFileName);

    /// <summary>Gets the named secret, or an empty string when it is absent.</summary>
    /// <param name="name">Secret name.</param>
    /// <returns>Clear-text value.</returns>
    public string Get(string name)
    {
        lock (_lock)
        {
            if (!Load().TryGetValue(name, out var stored))
            {
                return string.Empty;
            }

            try
            {
                // Stored layout is 12-byte nonce, 16-byte tag, then ciphertext; for example a
                // 5-byte secret gives a 33-byte box and 44 base64 characters after the prefix.
                var box = Convert.FromBase64String(stored[Prefix.Length..]);
                // A box shorter than 28 bytes makes a negative length, which throws and is caught
                // below as a lost value.
                var cipher = new byte[box.Length - 12 - 16];
                using var gcm = new AesGcm(Key(), 16);
                // The AAD must equal the one used by Set; a different name or product fails the
                // tag check and lands in the catch.
                gcm.Decrypt(box.AsSpan(0, 12), box.AsSpan(28), box.AsSpan(12, 16), cipher, Aad(name));
                return Encoding.UTF8.GetString(cipher);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                // Key or server id changed: report the loss, keep the rest.
                Warning?.Invoke("secretul " + name + " nu se poate decripta (cheia sau id-ul serverului s-a schimbat); reintrodu-l in pagina plugin-ului");
                return string.Empty;
            }
        }
    }

    /// <summary>Gets whether a secret is stored under the name.</summary>
    /// <param name="name">Secret name.</param>
    /// <returns>True when a value is stored.</returns>
    public bool Has(string name)
    {
        lock (_lock)
        {
            return Load().ContainsKey(name);
        }
    }

    /// <summary>Gets the names of the stored secrets, without values.</summary>
    /// <returns>Secret names.</returns>
    public IReadOnlyList<string> Names()
    {
        lock (_lock)
        {
            return Load().Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>Stores a secret, or removes it when the value is null or empty.</summary>
    /// <param name="name">Secret name.</param>
    /// <param name="value">Value; null or empty removes the entry.</param>
    public void Set(string name, string? value)
    {
        lock (_lock)
        {
            var items = Load();
            if (string.IsNullOrEmpty(value))
            {
                // Removing an absent name returns early, so clearing something never stored does
                // not rewrite the file.
                if (!items.Remove(name))
                {
                    return;
                }
            }
            else
            {
                var clear = Encoding.UTF8.GetBytes(value);
                // A fresh random nonce per encryption is required for AES-GCM; reusing one with
                // the same key would expose the plaintexts.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[clear.Length];
                var tag = new byte[16];
                using (var gcm = new AesGcm(Key(), 16))
                {
                    gcm.Encrypt(nonce, clear, cipher, tag, Aad(name));
                }

                // Order must match Get: nonce, tag, ciphertext.
                items[name] = Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
            }

            Save(items);
        }
    }

    // Binds the ciphertext to its name and product, so a value cannot be moved
    // between entries or between installations that happen to share a key.
    private byte[] Aad(string name)
    {
        return Encoding.UTF8.GetBytes(_product + "|" + name);
    }

    private Dictionary<string, string> Load()
    {
        if (_items is not null)
        {
            return _items;
        }

        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                var read = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
                if (read is not null)
                {
                    // Null values and values without the prefix are skipped, so unreadable entries
                    // vanish on the next Save.
                    foreach (var kv in read.Where(kv => kv.Value is not null && kv.Value.StartsWith(Prefix, StringComparison.Ordinal)))
                    {
                        items[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A read failure leaves an empty cache, and the next Set overwrites the file with only
            // the new entry.
            Warning?.Invoke("fisierul secrets.enc.json nu se poate citi: " + ex.Message);
        }

        // The result is cached even after a failure, so the file is read at most once per
        // instance.
        return _items = items;
    }

    private void Save(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(_folder);
        // Writing to a temporary file and moving it over the target means a crash leaves either
        // the old file or the new one, never a partial one.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(items));
        // Permissions are narrowed before the move, so the final file is never readable by others
        // for any moment.
        Restrict(temp);
        File.Move(temp, FilePath, overwrite: true);
        _items = items;
    }

    private byte[] Key()
    {
        if (_key is not null)
        {
            return _key;
        }

        byte[] material;
        if (File.Exists(KeyPath))
        {
            // An existing key file is used as is; if it is replaced or lost, every stored secret
            // fails to decrypt and must be entered again.
            material = Convert.FromBase64String(File.ReadAllText(KeyPath).Trim());
        }
        else
        {
            Directory.CreateDirectory(_folder);
            // 32 random bytes; HKDF below also outputs 32 bytes, giving an AES-256 key.
            material = RandomNumberGenerator.GetBytes(32);
            var temp = KeyPath + ".tmp";
            File.WriteAllText(temp, Convert.ToBase64String(material));
            Restrict(temp);
            File.Move(temp, KeyPath, overwrite: true);
        }

        // Mixed with the identifiers so installations cannot trade ciphertexts.
        return _key = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            material,
            outputLength: 32,
            salt: Encoding.UTF8.GetBytes(_product + ":" + _serverId),
            info: Encoding.UTF8.GetBytes("plugin-secrets"));
    }

    private static void Restrict(string path)
    {
        // Windows has no Unix file modes, so files keep the folder's inherited permissions there.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
