using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalvaRel.App.Infrastructure;

/// <summary>
/// This installation's identity: a random id and a P-256 key kept in the app folder. Error reports
/// go out without a sign-in, so they carry a proof signed with the key, which lets the site tell
/// installations apart and throttle each one.
/// </summary>
public sealed class InstallationIdentityVault
{
    private static readonly object Gate = new();
    private static InstallationIdentityVault? _loaded;
    private readonly ECDsa _key;

    private InstallationIdentityVault(string installationId, ECDsa key)
    {
        InstallationId = installationId;
        _key = key;
    }

    public string InstallationId { get; }

    /// <summary>
    /// A damaged identity file is replaced by a new identity rather than failing the caller.
    /// </summary>
    public static InstallationIdentityVault LoadOrCreate()
    {
        lock (Gate)
        {
            if (_loaded is not null) return _loaded;
            var path = Path.Combine(AppPaths.Root, "installation.json");
            try
            {
                if (JsonSerializer.Deserialize<StoredIdentity>(File.ReadAllText(path)) is { InstallationId: not null, PrivateKey: not null } stored)
                {
                    var key = ECDsa.Create();
                    key.ImportPkcs8PrivateKey(Convert.FromBase64String(stored.PrivateKey), out _);
                    return _loaded = new InstallationIdentityVault(stored.InstallationId, key);
                }
            }
            catch (Exception exception) when (exception is IOException or JsonException or FormatException or CryptographicException) { }
            var created = new InstallationIdentityVault(Guid.NewGuid().ToString("N"), ECDsa.Create(ECCurve.NamedCurves.nistP256));
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(path, JsonSerializer.Serialize(new StoredIdentity(created.InstallationId, Convert.ToBase64String(created._key.ExportPkcs8PrivateKey()))));
            return _loaded = created;
        }
    }

    /// <summary>
    /// Signs "installationId:issuedAt" (Unix seconds), so the site can refuse stale proofs.
    /// </summary>
    public InstallationProof CreateProof()
    {
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = _key.SignData(Encoding.UTF8.GetBytes($"{InstallationId}:{issuedAt}"), HashAlgorithmName.SHA256);
        return new InstallationProof(InstallationId, Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()), issuedAt, Convert.ToBase64String(signature));
    }

    private sealed record StoredIdentity(string InstallationId, string PrivateKey);
}

public sealed record InstallationProof(string InstallationId, string PublicKey, long IssuedAt, string Signature);
