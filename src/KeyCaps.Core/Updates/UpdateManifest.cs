using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace KeyCaps.Core.Updates;

/// <summary>发布者签名的版本描述（version.json）。</summary>
public sealed class UpdateManifest
{
    /// <summary>version.json and offer.json use camelCase names and read them case-insensitively.</summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Version { get; init; } = string.Empty;

    public string Tag { get; init; } = string.Empty;

    /// <summary>The zip's file name, downloaded from &lt;base&gt;&lt;Tag&gt;/&lt;PackageName&gt;.</summary>
    public string PackageName { get; init; } = string.Empty;

    /// <summary>SHA-256 of the zip, in hex.</summary>
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>Size of the zip in bytes.</summary>
    public long Size { get; init; }

    /// <summary>Base64 ECDSA P-256 / SHA-256 signature (IEEE P1363, r‖s) over the canonical payload.</summary>
    public string Signature { get; init; } = string.Empty;
}

/// <summary>校验版本描述的发布者签名。</summary>
public static class UpdateManifestSignature
{
    /// <summary>
    /// The publisher's public key. This one belongs to the test key pair in tests/; a release
    /// build puts the publisher's public key here.
    /// </summary>
    private const string PublisherPublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERQKX+bwpPtlVMZPZkSrUAM2QG+GI
        4rEJB940mPDaTw7YeJRu1xh305R1z9z+GOw3b1F7AGec42vHdKBhW4yWGw==
        -----END PUBLIC KEY-----
        """;

    public static bool Verify(UpdateManifest manifest)
    {
        // An offer file read from disk may lack its manifest altogether.
        if (string.IsNullOrWhiteSpace(manifest?.Signature))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportFromPem(PublisherPublicKeyPem);
        return key.VerifyData(Encoding.UTF8.GetBytes(BuildPayload(manifest)), signature, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Every signed field, one a line in this fixed order, so changing any of them breaks the
    /// signature.
    /// </summary>
    private static string BuildPayload(UpdateManifest manifest) => string.Join(
        '\n',
        manifest.Version,
        manifest.Tag,
        manifest.PackageName,
        manifest.Sha256,
        manifest.Size.ToString(CultureInfo.InvariantCulture));
}
