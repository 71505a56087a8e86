/*
 * Supplies one shared UpdateService for the updater process, created on first access. Its
 * HttpClient has a 45-second timeout and a fixed User-Agent. Its fallback provider serves mirror
 * and version JSON from resources embedded in the updater assembly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using KeyCaps.Core.Updates;

namespace KeyCaps.Updater;

internal static class UpdaterServices
{
    /// <summary>
    /// Lazy's default thread-safe mode creates only one instance even if the first accesses are
    /// concurrent; its HttpClient is then reused for the life of the process.
    /// </summary>
    private static readonly Lazy<UpdateService> LazyUpdateService = new(CreateUpdateService);

    public static UpdateService UpdateService => LazyUpdateService.Value;

    private static UpdateService CreateUpdateService()
    {
        var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("KeyCapsUpdater/1.0");
        return new UpdateService(httpClient, new EmbeddedUpdateFallbackProvider());
    }

    /// <summary>
    /// Both methods finish synchronously and never observe the cancellation token.
    /// </summary>
    private sealed class EmbeddedUpdateFallbackProvider : IUpdateFallbackProvider
    {
        private const string MirrorsResourceName = "KeyCaps.Updater.Resources.Updates.mirrors.json";
        private const string VersionResourceName = "KeyCaps.Updater.Resources.Updates.version.json";

        public Task<string?> TryGetMirrorsJsonAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(ReadEmbeddedText(MirrorsResourceName));
        }

        public Task<string?> TryGetVersionJsonAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(ReadEmbeddedText(VersionResourceName));
        }

        /// <summary>
        /// Returns null when no resource with that name is embedded. Otherwise the whole stream is
        /// read as text with StreamReader's default UTF-8 decoding.
        /// </summary>
        private static string? ReadEmbeddedText(string resourceName)
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                return null;
            }

            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
