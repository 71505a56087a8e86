/*
 * Tests UpdateService's check and download against a fake HTTP handler that answers only the URLs
 * a test registers and records every request. A check reads mirrors.json and version.json from the
 * release address, verifies the manifest's signature and compares versions, and falls back to the
 * mirrors and then the fallback provider when the network fails. A download tries the release
 * address and then each mirror until a package matches the signed size and checksum. A last test
 * round-trips an offer through UpdateOfferPersistence.
 */
using System.Text;
using KeyCaps.Core.Updates;

namespace KeyCaps.Tests.Updates;

public sealed class UpdateServiceTests : IDisposable
{
    /// <summary>
    /// Taken from the service itself, so the expected URLs follow its release address.
    /// </summary>
    private const string Release = UpdateService.ReleaseBaseAddress;
    /// <summary>
    /// Ends with a slash, so the test can append file names and tag folders to it directly.
    /// </summary>
    private const string Mirror = "https://mirror.test/keycaps/";
    /// <summary>
    /// Not a real zip: a download that succeeds with these bytes shows it checks them only against
    /// the manifest.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("pretend this is a zip");

    /// <summary>
    /// One handler for the whole test; URLs it was not told to serve make requests fail, which the
    /// "nothing answers" test relies on.
    /// </summary>
    private readonly FakeHttpHandler _http = new();
    private readonly string _downloads = Directory.CreateTempSubdirectory("keycaps-dl-").FullName;

    public void Dispose() => Directory.Delete(_downloads, recursive: true);

    /// <summary>
    /// By default the fallback provider offers nothing, so only the fake network can answer.
    /// </summary>
    private UpdateService Service(IUpdateFallbackProvider? fallback = null) =>
        new(new HttpClient(_http), fallback ?? new FakeFallbackProvider());

    [Fact]
    public async Task Check_offers_a_newer_signed_release_with_its_mirrors()
    {
        var manifest = TestPublisher.Sign("1.3.0", Package);
        _http.Serve(Release + "mirrors.json", $"[\"{Mirror}\"]");
        _http.Serve(Release + "version.json", TestPublisher.Json(manifest));

        // 1.2.9 is older than 1.3.0, so an update is offered.
        var result = await Service().CheckForUpdatesAsync("1.2.9");

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.3.0", result.Offer!.Version);
        Assert.Equal("v1.3.0", result.Offer.Tag);
        Assert.Equal(manifest.Signature, result.Offer.Manifest.Signature);
        // The mirror list read from mirrors.json is carried into the offer.
        Assert.Equal([Mirror], result.Offer.Mirrors);
    }

    [Fact]
    public async Task Check_is_up_to_date_for_the_same_version_written_differently()
    {
        _http.Serve(Release + "version.json", TestPublisher.Json(TestPublisher.Sign("1.3.0", Package)));

        // "v1.3" and "1.3.0" compare equal: the v prefix and the missing patch number do not make
        // a different version.
        var result = await Service().CheckForUpdatesAsync("v1.3");

        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
    }

    [Fact]
    public async Task Check_fails_for_a_manifest_changed_after_signing()
    {
        var signed = TestPublisher.Sign("1.3.0", Package);
        // Only the package name differs from what was signed, so the signature no longer matches.
        var tampered = new UpdateManifest
        {
            Version = signed.Version,
            Tag = signed.Tag,
            PackageName = "evil.zip",
            Sha256 = signed.Sha256,
            Size = signed.Size,
            Signature = signed.Signature
        };
        _http.Serve(Release + "version.json", TestPublisher.Json(tampered));

        var result = await Service().CheckForUpdatesAsync("1.0.0");

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.False(string.IsNullOrWhiteSpace(result.ErrorMessage));
    }

    [Fact]
    public async Task Check_fails_with_a_message_when_nothing_answers()
    {
        // No URL is served and the fallback is empty, so the check fails with a message about the
        // network.
        var result = await Service().CheckForUpdatesAsync("1.0.0");

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
        Assert.Contains("网络", result.ErrorMessage);
    }

    [Fact]
    public async Task Check_fails_instead_of_throwing_for_an_unparsable_version()
    {
        // "next" is not a version, so the check must report Failed rather than throw.
        _http.Serve(Release + "version.json", TestPublisher.Json(TestPublisher.Sign("next", Package)));

        var result = await Service().CheckForUpdatesAsync("1.0.0");

        Assert.Equal(UpdateCheckStatus.Failed, result.Status);
    }

    [Fact]
    public async Task Check_uses_the_fallback_mirrors_and_version_when_the_network_fails()
    {
        // The fallback supplies both the mirror list and a signed version.json for 2.0.0.
        var fallback = new FakeFallbackProvider($"[\"{Mirror}\"]", TestPublisher.Json(TestPublisher.Sign("2.0.0", Package)));

        var result = await Service(fallback).CheckForUpdatesAsync("1.0.0");

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal([Mirror], result.Offer!.Mirrors);
        // The fallback mirror was asked for version.json before the bundled copy was taken.
        Assert.Equal([Release + "mirrors.json", Release + "version.json", Mirror + "version.json"], _http.Requests);
    }

    [Fact]
    public async Task Download_moves_on_after_a_checksum_mismatch_and_saves_the_verified_package()
    {
        var manifest = TestPublisher.Sign("1.3.0", Package);
        // The offer lists one mirror besides the release address.
        var offer = new UpdateOffer { Version = "1.3.0", Tag = manifest.Tag, Manifest = manifest, Mirrors = [Mirror] };
        // Flipping the first byte keeps the size but changes the checksum, so the release copy
        // fails verification and the mirror is tried next.
        var corrupt = (byte[])Package.Clone();
        corrupt[0] ^= 0xFF;
        _http.Serve($"{Release}v1.3.0/{TestPublisher.PackageName}", corrupt);
        _http.Serve($"{Mirror}v1.3.0/{TestPublisher.PackageName}", Package);
        var reports = new List<UpdateProgressReport>();

        var result = await Service().DownloadUpdateAsync(offer, _downloads, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Path.Combine(_downloads, TestPublisher.PackageName), result.SavedPath);
        Assert.Equal(Package, File.ReadAllBytes(result.SavedPath!));
        // The final progress report reaches 100 percent.
        Assert.Equal(100, reports[^1].Percent);
    }

    [Fact]
    public async Task Download_fails_with_the_last_error_and_leaves_no_partial_file()
    {
        var manifest = TestPublisher.Sign("1.3.0", Package);
        // No mirrors, so the release address is the only place to try.
        var offer = new UpdateOffer { Version = "1.3.0", Tag = manifest.Tag, Manifest = manifest };
        // One byte short of the signed size, so the error names the size and no file is left in
        // the download folder.
        _http.Serve($"{Release}v1.3.0/{TestPublisher.PackageName}", Package[..^1]);

        var result = await Service().DownloadUpdateAsync(offer, _downloads, null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("大小", result.ErrorMessage);
        Assert.Empty(Directory.GetFiles(_downloads));
    }

    [Fact]
    public void An_offer_survives_save_and_load()
    {
        var manifest = TestPublisher.Sign("1.3.0", Package);
        // Save picks the path itself, offer.json in the default work folder, which on Linux lies
        // under the test run's own data folder.
        var path = UpdateOfferPersistence.Save(new UpdateOffer { Version = "1.3.0", Tag = manifest.Tag, Manifest = manifest, Mirrors = [Mirror] });

        var loaded = UpdateOfferPersistence.Load(path);

        Assert.Equal(Path.Combine(UpdateInstaller.GetDefaultWorkDirectory(), "offer.json"), path);
        Assert.Equal("v1.3.0", loaded!.Tag);
        Assert.Equal([Mirror], loaded.Mirrors);
        // The signature still verifies after loading, so the manifest came back unchanged.
        Assert.True(UpdateManifestSignature.Verify(loaded.Manifest));
        // Unreadable JSON and a null path both give null rather than an exception.
        File.WriteAllText(path, "{ not json");
        Assert.Null(UpdateOfferPersistence.Load(path));
        Assert.Null(UpdateOfferPersistence.Load(null));
    }
}
