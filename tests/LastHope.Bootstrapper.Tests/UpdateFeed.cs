/*
 * An HTTP server on a free loopback port that serves stored byte arrays by path. It also has
 * helpers that build zipped launchers, manifest payloads and signed envelopes. The constructor
 * starts the listener and a background serving loop. Tests store files with Serve or its wrappers
 * while requests are being handled, so the file table is locked. Publish is the usual route: zip a
 * launcher, serve it as "<id>.zip", then serve a signed manifest that points to it. Dispose closes
 * the listener, which ends the loop, and later requests cannot connect.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LastHope.Bootstrapper.Tests;

/// <summary>A loopback update server whose envelopes are signed with the stubs' development key.</summary>
internal sealed class UpdateFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private int _requests;

    public UpdateFeed()
    {
        var port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        ManifestUri = new Uri($"http://127.0.0.1:{port}/manifest.json");
        // The loop's task is discarded. The loop returns on its own once the listener is closed.
        _ = ServeAsync();
    }

    public Uri ManifestUri { get; }

    /// <summary>
    /// The counter is incremented on the serving loop's thread, so a volatile read sees the latest
    /// count.
    /// </summary>
    public int Requests => Volatile.Read(ref _requests);

    public static int FreePort()
    {
        // Binding port 0 lets the operating system pick an unused port. The port is read, then
        // released for the HttpListener to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A launcher that records each start in ran.txt of its version folder.</summary>
    public static string Launcher(int exitCode = 0) => $"#!/bin/sh\necho ran >> ran.txt\nexit {exitCode}\n";

    /// <summary>Entries carry the execute bit, as the publish script's zip stores it.</summary>
    public static byte[] Zip(params (string Name, string Content)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                var entry = archive.CreateEntry(name);
                // 100755 octal is 33261: a regular file with rwxr-xr-x. Zip keeps Unix permissions
                // in the top 16 bits of the external attributes. Shifting 33261 left by 16 sets
                // the sign bit, so the int is negative (-2115174400) but carries the intended bit
                // pattern.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(content);
            }
        }

        // The archive is disposed first because it writes its central directory on dispose.
        // Copying the bytes earlier would give an incomplete zip.
        return memory.ToArray();
    }

    /// <summary>
    /// Three dollar signs make single and double braces literal JSON, and only triple braces
    /// interpolate. Size defaults to the package length and sha256 to the uppercase hex SHA-256 of
    /// the package, so a test passes either one only to make it wrong. Manifest(3, "v3", p) points
    /// at "v3.zip" with entry point launcher.sh.
    /// </summary>
    public static string Manifest(long sequence, string id, byte[] package, long? size = null, string? sha256 = null) =>
        $$$"""{"schemaVersion":1,"id":"{{{id}}}","sequence":{{{sequence}}},"entryPoint":"launcher.sh","package":{"url":"{{{id}}}.zip","size":{{{size ?? package.Length}}},"sha256":"{{{sha256 ?? Convert.ToHexString(SHA256.HashData(package))}}}"}}""";

    /// <summary>Serves the package and a signed manifest for it; the usual way to publish.</summary>
    public void Publish(long sequence, string id, string launcher)
    {
        var package = Zip(("launcher.sh", launcher));
        Serve(id + ".zip", package);
        ServeManifest(Manifest(sequence, id, package));
    }

    /// <summary>Signs signedPayload (the payload itself unless given) and names keyId as the signer.</summary>
    public void ServeManifest(string payload, string keyId = "development-1", string? signedPayload = null)
    {
        // Uses the same development private key the trusted key store holds the public half of.
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing-key.pem")));
        // ECDSA with SHA-256 in DER form, computed over the exact UTF-8 bytes that are
        // base64-encoded into the payload. Passing a different signedPayload produces a valid
        // signature over other bytes.
        var signature = key.SignData(
            Encoding.UTF8.GetBytes(signedPayload ?? payload),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        Serve("manifest.json", Encoding.UTF8.GetBytes(
            $$"""{"keyId":"{{keyId}}","payload":"{{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))}}","signature":"{{Convert.ToBase64String(signature)}}"}"""));
    }

    public void Serve(string path, byte[] body)
    {
        // Serve runs on test threads while the serving loop reads the table on another thread.
        lock (_files)
        {
            _files[path] = body;
        }
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes GetContextAsync throw one of these two exceptions,
                // and returning here ends the loop.
                return;
            }

            // The count goes up before the lookup, so 404 responses count too. A test relies on
            // the count staying at zero when nothing was fetched.
            Interlocked.Increment(ref _requests);
            byte[]? body;
            lock (_files)
            {
                // The key is the path without its leading slash, and the query is ignored:
                // "/manifest.json?x" looks up "manifest.json".
                _ = _files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out body);
            }

            // An unknown path gets a 404 with an empty body, which is the "package missing" case.
            context.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
            {
                await context.Response.OutputStream.WriteAsync(body);
            }

            context.Response.Close();
        }
    }
}
