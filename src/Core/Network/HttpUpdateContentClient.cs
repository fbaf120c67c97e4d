using System.IO;
using System.Net.Http;

namespace LastHope.Bootstrapper.Core.Network;

/// <summary>Fetches the update feed. It only transports bytes; every check lies with its callers.</summary>
public sealed class HttpUpdateContentClient
{
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;

    public HttpUpdateContentClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// True for a failure of the server or the connection, including the HttpClient time-out, which
    /// is not a cancellation by the run's own token.
    /// </summary>
    public static bool IsTransportFailure(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or HttpIOException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    public Task<byte[]> GetManifestEnvelopeAsync(Uri manifestUri, CancellationToken cancellationToken) =>
        _httpClient.GetByteArrayAsync(manifestUri, cancellationToken);

    /// <summary>
    /// Streams the package into a new file and returns the bytes received. It stops as soon as more
    /// than maxBytes arrive, so an oversized or endless body never fills the disk; the caller sees
    /// a count above the limit.
    /// </summary>
    public async Task<long> DownloadAsync(
        Uri packageUri,
        string destinationPath,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        using var response = await _httpClient
            .GetAsync(packageUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        _ = response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var destination = new FileStream(
            destinationPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            FileOptions.Asynchronous);

        var buffer = new byte[BufferSize];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            received += read;
            if (received > maxBytes)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return received;
    }
}
