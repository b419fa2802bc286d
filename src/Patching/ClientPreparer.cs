/*
 * Brings the installed client in line with the patch server's manifest, then points l2.ini at the
 * configured server. PrepareAsync downloads manifest.json and hashes the client exe. If that hash
 * is not the manifest's Client hash, it stops with OutdatedClient or UnsupportedClient. Otherwise
 * it walks the Files list, reporting progress, and fetches again each file that is missing or has
 * a different SHA-256. Only after every file passes does it edit l2.ini. The listed network, I/O
 * and parse errors become a Failed result carrying the exception message rather than propagating.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using L2Launcher.Launch;

namespace L2Launcher.Patching;

/// <summary>
/// Readies the installed client from the patch server: the exe must be the supported build,
/// every file the manifest lists is checked and fetched again when missing or different, and
/// l2.ini is pointed at the configured server.
/// </summary>
public sealed class ClientPreparer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _patchUrl;
    private readonly string _clientFolder;
    private readonly string _serverHost;

    public ClientPreparer(HttpClient http, string patchUrl, string clientFolder, string serverHost)
    {
        _http = http;
        _patchUrl = patchUrl.TrimEnd('/');
        _clientFolder = clientFolder;
        _serverHost = serverHost;
    }

    public async Task<PrepareResult> PrepareAsync(IProgress<PatchProgress> progress)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(
                    await _http.GetStringAsync($"{_patchUrl}/manifest.json").ConfigureAwait(false), JsonOptions)
                ?? throw new InvalidDataException("The manifest is empty.");
            var clientExe = ClientLauncher.FindClientExe(_clientFolder)
                ?? throw new FileNotFoundException("The client is not installed.");
            var exeHash = Hash(File.ReadAllBytes(clientExe));
            if (!exeHash.Equals(manifest.Client, StringComparison.OrdinalIgnoreCase))
            {
                // A hash listed in Outdated means a known older build. Any other mismatch,
                // including a manifest without an Outdated list, is Unsupported. Nothing is
                // patched in either case.
                return new PrepareResult(
                    manifest.Outdated?.Contains(exeHash, StringComparer.OrdinalIgnoreCase) == true
                        ? PrepareStatus.OutdatedClient
                        : PrepareStatus.UnsupportedClient);
            }

            var files = manifest.Files ?? [];
            for (var i = 0; i < files.Count; i++)
            {
                // The index is zero-based, so three files report 0, 1 and 2 of 3. A file that must
                // be fetched reports twice with the same index, first checking, then patching.
                progress.Report(new PatchProgress(i, files.Count, "checking"));
                var path = Path.Combine(_clientFolder, files[i].Path);
                if (File.Exists(path) && Hash(File.ReadAllBytes(path)).Equals(files[i].Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                progress.Report(new PatchProgress(i, files.Count, "patching"));
                var body = await _http.GetByteArrayAsync($"{_patchUrl}/files/{files[i].Path}").ConfigureAwait(false);
                // The downloaded bytes are checked before anything touches disk, so a bad download
                // throws and leaves the existing file as it was.
                if (!Hash(body).Equals(files[i].Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"{files[i].Path} does not match the manifest.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writing a .part sibling and then moving it over the target means an interrupted
                // write never leaves a half-written client file. A leftover .part is overwritten
                // on the next run.
                File.WriteAllBytes(path + ".part", body);
                File.Move(path + ".part", path, overwrite: true);
            }

            // Reached only when every listed file matches, so a failed patch leaves l2.ini
            // unchanged.
            ClientConfig.ApplyServerAddress(ClientConfig.IniPathFor(clientExe), _serverHost);
            return new PrepareResult(PrepareStatus.Ready);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException
                                              or JsonException or TaskCanceledException or ArgumentException)
        {
            return new PrepareResult(PrepareStatus.Failed, exception.Message);
        }
    }

    private static string Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        // Produces 64 lowercase hex characters. The comparisons above ignore case, so the manifest
        // may use either case.
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    private sealed record Manifest(string Client, List<string>? Outdated, List<ManifestFile>? Files);

    private sealed record ManifestFile(string Path, string Sha256);
}
