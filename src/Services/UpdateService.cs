/*
 * Brings a game installation in line with a remote JSON manifest, downloading, unzipping and SHA-1
 * checking whatever is missing or stale. RunUpdateAsync fetches the manifest and resolves the base
 * folder. It compares the manifest version with the one stored in a .launcher_verified file and
 * narrows the entry list by extension and, when possible, by per-file version. It then runs
 * ProcessFileAsync for the entries, at most six at a time. Callers learn progress and outcome only
 * through the events: failures become UpdateFailed, while cancellation is rethrown. Every step
 * appends a line to updater.log under one lock shared by all parallel tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolriNia.Models;

namespace SolriNia.Services
{
    /// <summary>
    /// One instance owns one HttpClient for its lifetime, so connections are pooled across the
    /// manifest request, the file downloads and repeated runs.
    /// </summary>
    public class UpdateService
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The same 512 KiB size serves as the FileStream buffer and as the read buffer in
        /// DownloadFileAsync.
        /// </summary>
        private const int DownloadBufferSize = 512 * 1024;
        private readonly string _basePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The log sits beside the launcher binary, not under the install root, so runs against
        /// different install roots write to the same file.
        /// </summary>
        private readonly string _updateLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.log");
        /// <summary>
        /// Serializes appends from the parallel file tasks so that two writers never open the log
        /// at once.
        /// </summary>
        private readonly object _logLock = new object();
        private string _updateJsonUrl = "";

        public UpdateService()
        {
            // Recycling pooled connections every 15 minutes lets long sessions pick up DNS
            // changes; the limit of six per host matches the semaphore in RunUpdateAsync, so each
            // concurrent download can hold its own connection.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(15),
                MaxConnectionsPerServer = 6 // Parallel downloads
            };

            // The limit applies to each request, including the manifest fetch, which reads the
            // whole body through GetStringAsync.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromHours(2)
            };
            // Set once on the default headers, so it is sent with every request this client makes.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "SolriNia/1.0");
        }

        /// <summary>
        /// All events may be raised from thread-pool threads, and ProgressChanged can fire from
        /// several file tasks at the same time, so handlers must marshal to the UI themselves.
        /// </summary>
        public event Action<string> ProgressChanged;
        public event Action<long, long> DownloadProgressChanged;
        /// <summary>
        /// Receives baseDir; it is raised on the early "already verified" exit and after
        /// processing, including when some files were skipped as in use.
        /// </summary>
        public event Action<string> UpdateCompleted;
        public event Action<string> UpdateFailed;
        /// <summary>
        /// RunUpdateAsync passes FullSystemUrl or an empty string, while GetFullSystemUrlAsync
        /// passes its resolved URL, which falls back to the requested one.
        /// </summary>
        public event Action<string> ManifestLoaded;
        /// <summary>
        /// Raised only when at least one file was in use; the list is distinct and sorted
        /// case-insensitively.
        /// </summary>
        public event Action<IReadOnlyList<string>> FilesSkippedDueToUse;

        /// <summary>
        /// Update problems do not escape as exceptions: a failed fetch or a failed file ends in
        /// UpdateFailed, and only an OperationCanceledException propagates to the caller, after
        /// being logged.
        /// </summary>
        public async Task RunUpdateAsync(
            string updateJsonUrl,
            string? installRoot = null,
            IReadOnlyList<string>? verifyExtensions = null,
            bool forceFullValidation = false,
            CancellationToken ct = default)
        {
            _updateJsonUrl = updateJsonUrl;
            // A blank installRoot falls back to the process's current directory, which can differ
            // from the launcher's own folder.
            var rootPath = string.IsNullOrWhiteSpace(installRoot)
                ? Environment.CurrentDirectory
                : installRoot.Trim();
            LogInfo($"RunUpdateAsync START | url={updateJsonUrl} | installRoot={rootPath}");
            try
            {
                ProgressChanged?.Invoke("Verificando servidor...");
                var manifest = await FetchManifestAsync(updateJsonUrl, ct).ConfigureAwait(false);
                // A null manifest means FetchManifestAsync has already raised UpdateFailed, so the
                // run stops here without UpdateCompleted.
                if (manifest == null) return;

                LogInfo($"Manifest carregado | files={manifest.Files.Count} | version={manifest.Version} | fullSystemUrl={manifest.FullSystemUrl}");
                ManifestLoaded?.Invoke(manifest.FullSystemUrl ?? "");

                var baseDir = DetermineBaseDirectory(manifest, rootPath);
                LogInfo($"BaseDir resolvido | rootPath={rootPath} | baseDir={baseDir}");

                // The state file lives in rootPath, not in baseDir, so it stays in one place
                // whichever folder the files are checked in.
                var stateFile = Path.Combine(rootPath, ".launcher_verified");
                var knownVersion = GetVerifiedVersion(stateFile);

                // A manifest version of 0 never takes this shortcut, so unversioned manifests are
                // fully checked on every run. For example, state version 5 and manifest version 5
                // finish here without opening any game file.
                if (!forceFullValidation && manifest.Version > 0 && IsVersionVerified(stateFile, manifest.Version))
                {
                    ProgressChanged?.Invoke("Versão já verificada. Iniciando...");
                    LogInfo($"Versão já verificada | stateFile={stateFile} | version={manifest.Version}");
                    UpdateCompleted?.Invoke(baseDir);
                    return;
                }

                if (manifest.Version > 0 && knownVersion > 0)
                    ProgressChanged?.Invoke($"Nova versão {manifest.Version} disponível (atual: {knownVersion}). Verificando arquivos...");
                else if (manifest.Version > 0)
                    ProgressChanged?.Invoke($"Versão {manifest.Version} detectada. Verificando arquivos...");
                else
                    ProgressChanged?.Invoke("Verificando arquivos...");

                // The last segment of rootPath, lower-cased, for example "system" for
                // C:\Game\System; ProcessFileAsync uses it to choose the base for external files.
                var currentDirName = Path.GetFileName(rootPath).ToLowerInvariant();
                var allowedExtensions = NormalizeExtensions(verifyExtensions);

                var filesToCheck = manifest.Files.AsEnumerable();
                // An empty set keeps every entry. Otherwise the extension comes from FileName, not
                // from the URL, so entries without an extension are dropped and a .zip download
                // whose FileName ends in .exe passes an .exe filter.
                if (allowedExtensions.Count > 0)
                {
                    filesToCheck = filesToCheck.Where(f =>
                    {
                        var ext = Path.GetExtension(f.FileName);
                        return !string.IsNullOrEmpty(ext) && allowedExtensions.Contains(ext.ToLowerInvariant());
                    });
                }

                var filesList = filesToCheck.ToList();

                // Incremental mode applies only when the client already verified an older version
                // and the manifest tags files with a version. Then only entries newer than the
                // verified version are checked. For example, client v3 with manifest v5 checks
                // files tagged 4 and 5.
                if (!forceFullValidation && manifest.Version > 0 && knownVersion > 0 && knownVersion < manifest.Version)
                {
                    // Entries with Version 0 count as untagged; when none are tagged, the
                    // incremental branch leaves the list unchanged.
                    var hasVersioned = filesList.Exists(f => f.Version > 0);
                    if (hasVersioned)
                    {
                        var deltaFiles = filesList.Where(f => f.Version > knownVersion).ToList();
                        // If every tag is at or below the known version, for example client 3,
                        // manifest 5 and tags 1 to 3, the full filtered list is kept rather than
                        // checking nothing.
                        if (deltaFiles.Count > 0)
                        {
                            LogInfo($"Validação incremental | cliente v{knownVersion} -> manifest v{manifest.Version} | arquivos nesta versão={deltaFiles.Count}");
                            filesList = deltaFiles;
                            ProgressChanged?.Invoke($"Versão {manifest.Version}: verificando apenas {deltaFiles.Count} arquivo(s) alterado(s) nesta atualização...");
                        }
                        else
                        {
                            LogInfo($"Incremental: nenhum item com version>{knownVersion}; validando todos os {filesList.Count} arquivo(s).");
                        }
                    }
                }

                var totalFiles = filesList.Count;
                // The reporter receives the DownloadProgressChanged delegate as it stands at this
                // point, so handlers subscribed later in the run are not called.
                var progressReporter = new DownloadProgressReporter(DownloadProgressChanged);

                // Parallel file processing with semaphore
                var semaphore = new SemaphoreSlim(6, 6); // Max 6 concurrent downloads
                // A concurrent bag because several file tasks may add to it at once.
                var skippedFiles = new ConcurrentBag<string>();

                LogInfo($"Iniciando validação de arquivos | total={totalFiles} | paralelo=6 | extFilter={(allowedExtensions.Count > 0 ? string.Join(",", allowedExtensions) : "(todos)")}");

                // Select is lazy; Task.WhenAll enumerates it and starts every task at once, and
                // the semaphore then keeps at most six ProcessFileAsync calls running.
                var tasks = filesList.Select(async fileInfo =>
                {
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();

                    // The wait stays outside the try so that Release in the finally runs only
                    // after a successful acquire; a cancelled wait therefore never over-releases
                    // the semaphore.
                    await semaphore.WaitAsync(ct);
                    try
                    {
                        await ProcessFileAsync(fileInfo, manifest, baseDir, currentDirName, rootPath, progressReporter, ct);
                    }
                    catch (Exception ex) when (IsFileInUseError(ex))
                    {
                        // Only in-use errors are absorbed here. Because IsFileInUseError walks
                        // InnerException, an IOException wrapped in an InvalidOperationException
                        // by ProcessFileAsync still counts. Any other exception faults this task.
                        skippedFiles.Add(fileInfo.FileName);
                        LogInfo($"FILE skip_in_use | file={fileInfo.FileName} | reason={ex.Message}");
                        ProgressChanged?.Invoke($"{fileInfo.FileName} em uso por outro processo (pulado nesta execução).");
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                });

                // WhenAll waits for every task, so the remaining files are still processed, and
                // the await then rethrows the first failure into the general catch.
                await Task.WhenAll(tasks).ConfigureAwait(false);

                var processedFiles = totalFiles;

                var skipped = skippedFiles.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
                // With pending files the state file is not written, so the next run checks this
                // version again instead of taking the verified shortcut.
                if (skipped.Count > 0)
                {
                    ProgressChanged?.Invoke($"Atualização concluída com pendências: {skipped.Count} arquivo(s) em uso.");
                    LogInfo($"RunUpdateAsync COMPLETE_WITH_SKIPPED | processed={processedFiles}/{totalFiles} | skipped={skipped.Count} | version={manifest.Version}");
                    FilesSkippedDueToUse?.Invoke(skipped);
                }
                else
                {
                    ProgressChanged?.Invoke(manifest.Version > 0 ? $"Atualização concluída. Versão {manifest.Version} instalada." : "Atualizações concluídas.");
                    // Writes the new version only after every selected file matched or was
                    // replaced, which lets the next run skip verification.
                    SaveVerifiedState(stateFile, manifest.Version);
                    LogInfo($"RunUpdateAsync COMPLETE | processed={processedFiles}/{totalFiles} | stateFile={stateFile} | version={manifest.Version}");
                }
                UpdateCompleted?.Invoke(baseDir);
            }
            catch (OperationCanceledException) { LogInfo("RunUpdateAsync CANCELLED"); throw; }
            catch (Exception ex)
            {
                // When an AggregateException arrives directly, only its first inner message
                // reaches UpdateFailed; the full exception goes to the log.
                var msg = ex is AggregateException ae && ae.InnerExceptions.Count > 0
                    ? ae.InnerExceptions[0].Message
                    : ex.Message;
                LogError("RunUpdateAsync FAILED", ex);
                UpdateFailed?.Invoke(msg);
            }
        }

        /// <summary>
        /// Yields a case-insensitive set of dotted, lower-cased extensions and drops blank entries;
        /// for example, ["DLL", " .ini"] becomes {".dll", ".ini"}.
        /// </summary>
        private static HashSet<string> NormalizeExtensions(IReadOnlyList<string> verifyExtensions)
        {
            if (verifyExtensions == null || verifyExtensions.Count == 0)
                return new HashSet<string>();
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in verifyExtensions)
            {
                var trim = e?.Trim();
                if (string.IsNullOrEmpty(trim)) continue;
                if (!trim.StartsWith('.')) trim = "." + trim;
                set.Add(trim.ToLowerInvariant());
            }
            return set;
        }

        /// <summary>
        /// A missing file, unreadable JSON, an absent "version" property or a non-integer value all
        /// yield 0, which callers treat as "never verified".
        /// </summary>
        private static int GetVerifiedVersion(string stateFilePath)
        {
            if (!File.Exists(stateFilePath)) return 0;
            try
            {
                var json = File.ReadAllText(stateFilePath);
                var stateDoc = JsonDocument.Parse(json);
                if (stateDoc.RootElement.TryGetProperty("version", out var verEl))
                    return verEl.GetInt32();
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Exact equality, so a manifest rolled back below the stored version is not treated as
        /// verified; stored 6 against manifest 5 also disables the incremental branch, since that
        /// branch needs known &lt; manifest.
        /// </summary>
        private static bool IsVersionVerified(string stateFilePath, int serverVersion)
        {
            return GetVerifiedVersion(stateFilePath) == serverVersion;
        }

        /// <summary>
        /// Produces {"version":n,"verified_at":"..."}, where "version" is the property
        /// GetVerifiedVersion reads back. A failed write is ignored, and the next run simply
        /// verifies again.
        /// </summary>
        private static void SaveVerifiedState(string stateFilePath, int version)
        {
            try
            {
                var json = JsonSerializer.Serialize(new { version, verified_at = DateTime.UtcNow.ToString("o") });
                File.WriteAllText(stateFilePath, json);
            }
            catch { }
        }

        /// <summary>
        /// Returns null after raising UpdateFailed for every failure, including an HTML error page.
        /// Callers must therefore treat null as "already reported" and stop. A cancel of ct is
        /// thrown to the caller instead.
        /// </summary>
        private async Task<UpdateManifest> FetchManifestAsync(string url, CancellationToken ct)
        {
            try
            {
                var json = await _httpClient.GetStringAsync(url, ct);
                // Valida se é JSON e não HTML (site fora do ar retornando página de erro)
                var trimmedJson = json.TrimStart().AsSpan();
                // Only the first non-whitespace character is inspected: a response starting with
                // '<' is taken as an error page before JSON parsing is attempted.
                if (trimmedJson.Length > 0 && trimmedJson[0] == '<')
                {
                    LogError($"FetchManifestAsync FAILED | url={url} | response=HTML (não é JSON)", new InvalidOperationException("Resposta HTML em vez de JSON"));
                    UpdateFailed?.Invoke("O servidor retornou HTML em vez de JSON. Verifique se a URL está correta ou se o arquivo existe.");
                    return null;
                }
                return JsonSerializer.Deserialize<UpdateManifest>(json);
            }
            catch (JsonException jex)
            {
                LogError($"FetchManifestAsync FAILED | url={url} | invalid JSON", jex);
                UpdateFailed?.Invoke($"Resposta inválida do servidor (não é JSON válido). Verifique a URL.");
                return null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A request timeout surfaces as an OperationCanceledException without ct being
                // cancelled, so it passes the cancel filter and is reported here as a fetch
                // failure.
                LogError($"FetchManifestAsync FAILED | url={url}", ex);
                UpdateFailed?.Invoke($"Falha ao obter informações: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fetches the manifest on its own, separate from RunUpdateAsync, and returns null after
        /// UpdateFailed when the fetch fails; otherwise it returns FullSystemUrl, or the input URL
        /// when that field is blank.
        /// </summary>
        public async Task<string?> GetFullSystemUrlAsync(string baseConfigUrl, CancellationToken ct = default)
        {
            var manifest = await FetchManifestAsync(baseConfigUrl, ct);
            if (manifest == null) return null;
            
            // Return full_system_url or fallback to the source if not present
            var urlToReturn = !string.IsNullOrWhiteSpace(manifest.FullSystemUrl)
                ? manifest.FullSystemUrl
                : baseConfigUrl;

            ManifestLoaded?.Invoke(urlToReturn);
            return urlToReturn;
        }

        /// <summary>
        /// rootPath is used directly only when it contains l2.exe and its folder name appears in
        /// SystemPaths, compared case-insensitively. Otherwise the first SystemPaths entry, or
        /// "System", under rootPath is created and returned. For example, D:\L2 with ["system"]
        /// gives D:\L2\system.
        /// </summary>
        private string DetermineBaseDirectory(UpdateManifest manifest, string rootPath)
        {
            var systemPathList = manifest.SystemPaths.Select(p => p.ToLowerInvariant()).ToList();
            var exePath = Path.Combine(rootPath, "l2.exe");
            var currentDirName = Path.GetFileName(rootPath).ToLowerInvariant();

            if (!File.Exists(exePath) || !systemPathList.Contains(currentDirName))
            {
                var systemPath = manifest.SystemPaths.FirstOrDefault() ?? "System";
                var localSystemPath = Path.Combine(rootPath, systemPath);
                Directory.CreateDirectory(localSystemPath);
                return localSystemPath;
            }

            return rootPath;
        }

        /// <summary>
        /// Resolves the entry's local path and returns early when install_once applies or the SHA-1
        /// already matches. Otherwise it downloads the file, extracts it when it is a .zip, and
        /// verifies the result. Every failure is thrown as an InvalidOperationException, with an
        /// inner exception where one exists.
        /// </summary>
        private async Task ProcessFileAsync(
            UpdateFileInfo fileInfo,
            UpdateManifest manifest,
            string baseDir,
            string currentDirName,
            string rootPath,
            DownloadProgressReporter progressReporter,
            CancellationToken ct)
        {
            LogInfo($"FILE start | file={fileInfo.FileName}");
            var fileUrl = fileInfo.UrlLink;
            // The local file is named after the URL's last segment with any query removed, for
            // example ".../files/a.zip?x=1" gives "a.zip", while FileName supplies the folder part
            // and the extracted name.
            var fileName = Path.GetFileName(fileUrl.Split('?')[0]);
            // Upper-cased to match the format ComputeSha1 returns, since the early checks compare
            // with plain equality.
            var expectedSha1 = fileInfo.Sha1.ToUpperInvariant();
            var fileNameLower = fileInfo.FileName.ToLowerInvariant();

            string localFilePath;
            // An entry is external when any ExternalPaths value occurs anywhere in FileName,
            // case-insensitively; for example, "maps" matches "Maps/x.unr".
            if (manifest.ExternalPaths.Any(ep => fileNameLower.Contains(ep.ToLowerInvariant())))
            {
                var systemPathList = manifest.SystemPaths.Select(p => p.ToLowerInvariant()).ToList();
                string externalBase;
                // Inside a system folder, external files are placed relative to its parent: root
                // D:\L2\System with FileName "Maps/x.unr" gives D:\L2\Maps\x.unr.
                if (systemPathList.Contains(currentDirName))
                {
                    externalBase = Path.GetDirectoryName(rootPath) ?? "";
                    localFilePath = Path.Combine(
                        externalBase,
                        Path.GetDirectoryName(fileInfo.FileName) ?? "",
                        fileName);
                }
                else
                {
                    externalBase = rootPath;
                    localFilePath = Path.Combine(
                        rootPath,
                        Path.GetDirectoryName(fileInfo.FileName) ?? "",
                        fileName);
                }

                // Rejects a FileName whose ".." segments leave the external base; the exception is
                // not an in-use error, so it fails the whole run.
                if (!IsUnderDirectory(localFilePath, externalBase))
                {
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=invalid_path | target={localFilePath}");
                    throw new InvalidOperationException($"Caminho inválido no manifest: {fileInfo.FileName}");
                }
            }
            else
            {
                // Non-external entries go flat into baseDir, and any folder part of FileName is
                // ignored.
                localFilePath = Path.Combine(baseDir, fileName);
            }

            var localDir = Path.GetDirectoryName(localFilePath) ?? "";

            // install_once: não subscreve se o arquivo já existe
            if (fileInfo.InstallOnce)
            {
                bool exists = File.Exists(localFilePath);
                // For a zip entry the download itself is deleted after extraction, so the
                // extracted file, named by FileName's last segment, also counts as present.
                if (!exists && localFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    var extracted = Path.Combine(localDir, Path.GetFileName(fileInfo.FileName));
                    exists = File.Exists(extracted);
                }
                if (exists)
                {
                    LogInfo($"SKIP install_once | file={fileInfo.FileName}");
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=skip_install_once");
                    ProgressChanged?.Invoke($"{fileInfo.FileName} (config do usuário, mantido).");
                    return;
                }
            }

            // Create directory if needed
            if (!string.IsNullOrEmpty(localDir))
                Directory.CreateDirectory(localDir);

            // Check if file exists and sha1 matches
            if (File.Exists(localFilePath))
            {
                // Runs only for an existing file; a mismatch falls through to the extracted-file
                // check and then to a download that overwrites it.
                var sha1 = ComputeSha1(localFilePath);
                if (sha1 == expectedSha1)
                {
                    LogInfo($"OK hash local | file={fileInfo.FileName}");
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=ok_hash_local");
                    ProgressChanged?.Invoke($"{fileInfo.FileName} está atualizado.");
                    return;
                }
                LogInfo($"MISMATCH hash local | file={fileInfo.FileName} | expected={expectedSha1} | actual={sha1}");
            }

            // Check if it's a zip and already extracted (hash matches)
            if (localFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A .zip entry's SHA-1 describes the file inside it, so the previously extracted
                // file is hashed instead of the absent archive.
                var extractedFileName = Path.GetFileName(fileInfo.FileName);
                var extractedPath = Path.Combine(localDir, extractedFileName);
                if (File.Exists(extractedPath))
                {
                    var extractedSha1 = ComputeSha1(extractedPath);
                    if (extractedSha1 == expectedSha1)
                    {
                        LogInfo($"OK hash extraído | file={fileInfo.FileName}");
                        LogInfo($"FILE end | file={fileInfo.FileName} | status=ok_hash_extracted");
                        ProgressChanged?.Invoke($"{fileInfo.FileName} está atualizado.");
                        return;
                    }
                    LogInfo($"MISMATCH hash extraído | file={fileInfo.FileName} | expected={expectedSha1} | actual={extractedSha1}");
                }
            }

            // Download
            ProgressChanged?.Invoke($"Baixando {fileInfo.FileName}...");
            LogInfo($"DOWNLOAD start | file={fileInfo.FileName} | url={fileUrl} | target={localFilePath}");
            try
            {
                // Only cancellation of ct passes through unchanged; HTTP errors, timeouts and
                // incomplete bodies are wrapped with the file name.
                await DownloadFileAsync(fileUrl, localFilePath, progressReporter, ct);
                LogInfo($"DOWNLOAD done | file={fileInfo.FileName} | target={localFilePath}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception dlEx)
            {
                LogError($"DOWNLOAD failed | file={fileInfo.FileName} | url={fileUrl}", dlEx);
                LogInfo($"FILE end | file={fileInfo.FileName} | status=failed_download");
                throw new InvalidOperationException($"Erro ao baixar {fileInfo.FileName}: {dlEx.Message}", dlEx);
            }

            // Extract if zip
            if (localFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                ProgressChanged?.Invoke($"Extraindo {fileInfo.FileName}...");
                LogInfo($"EXTRACT start | zip={localFilePath}");
                try
                {
                    // Corrupt archives raise InvalidDataException when opened, which the first
                    // catch turns into a dedicated message.
                    ExtractZipSafely(localFilePath, localDir, expectedSha1);
                    // Deleting the archive leaves the extracted file as the only thing that later
                    // runs hash.
                    File.Delete(localFilePath);
                    LogInfo($"EXTRACT done | zip={localFilePath}");
                }
                catch (InvalidDataException)
                {
                    // The partial or corrupt archive is removed so that the next run downloads it
                    // afresh; a failed delete is ignored so it does not hide the original error.
                    try { File.Delete(localFilePath); } catch { }
                    LogInfo($"EXTRACT invalid zip | zip={localFilePath}");
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=failed_extract");
                    throw new InvalidOperationException($"ZIP corrompido em {fileInfo.FileName}. Faça novo download ou verifique o arquivo no servidor.");
                }
                catch (Exception exEx)
                {
                    try { File.Delete(localFilePath); } catch { }
                    LogError($"EXTRACT failed | zip={localFilePath}", exEx);
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=failed_extract");
                    throw new InvalidOperationException($"Erro ao extrair {fileInfo.FileName}: {exEx.Message}", exEx);
                }
                
                // After extraction, validate final file hash (cliente atualiza .zip, validação no .exe/.dll final)
                var extractedFilePath = Path.Combine(localDir, Path.GetFileName(fileInfo.FileName));
                // ValidateFinalHash throws on its own when the file is missing or its hash
                // differs.
                if (!ValidateFinalHash(extractedFilePath, expectedSha1, fileInfo.FileName))
                {
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=failed_hash");
                    throw new InvalidOperationException($"Hash inválido após extração: {fileInfo.FileName}");
                }
            }
            else
            {
                if (!ValidateFinalHash(localFilePath, expectedSha1, fileInfo.FileName))
                {
                    LogInfo($"FILE end | file={fileInfo.FileName} | status=failed_hash");
                    throw new InvalidOperationException($"Hash inválido após download: {fileInfo.FileName}");
                }
            }
            LogInfo($"FILE end | file={fileInfo.FileName} | status=ok");
        }

        private static bool IsUnderDirectory(string path, string baseDir)
        {
            // An empty base resolves against the current directory.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling such as D:\L2Extra from passing as inside
            // D:\L2.
            if (!root.EndsWith(Path.DirectorySeparatorChar))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ExtractZipSafely(string zipPath, string extractDir, string expectedSha1)
        {
            // Opening the archive is what throws InvalidDataException for a corrupt zip.
            using var archive = ZipFile.OpenRead(zipPath);
            var extractRoot = Path.GetFullPath(string.IsNullOrEmpty(extractDir) ? "." : extractDir);
            if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                extractRoot += Path.DirectorySeparatorChar;
            foreach (var entry in archive.Entries)
            {
                // Entries with an empty Name are folders; they are never extracted themselves.
                if (string.IsNullOrEmpty(entry.Name)) continue; // Skip directories
                
                var destinationPath = Path.Combine(extractDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                
                if (destinationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    continue; // Skip directories
                }

                // Entries that would resolve outside extractRoot are skipped silently rather than
                // failing the extraction.
                if (!Path.GetFullPath(destinationPath).StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // Skip entries outside the target folder
                }
                
                var destinationDir = Path.GetDirectoryName(destinationPath) ?? "";
                if (!string.IsNullOrEmpty(destinationDir))
                    Directory.CreateDirectory(destinationDir);

                // An existing file is kept only when its hash equals the manifest hash for this
                // entry, so in an archive with several files the others are overwritten every
                // time.
                if (File.Exists(destinationPath))
                {
                    var existingSha1 = ComputeSha1(destinationPath);
                    if (existingSha1 == expectedSha1)
                        continue; // Skip if already extracted and hash matches
                }

                entry.ExtractToFile(destinationPath, overwrite: true);
            }
        }

        private async Task DownloadFileAsync(string url, string filePath, DownloadProgressReporter progressReporter, CancellationToken ct)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-success status throws HttpRequestException, which ProcessFileAsync wraps with
            // the file name.
            response.EnsureSuccessStatusCode();

            // Without a Content-Length the file adds nothing to the expected total, and the
            // completeness check below is skipped.
            var totalBytes = response.Content.Headers.ContentLength ?? 0;
            if (totalBytes > 0)
            {
                progressReporter?.AddExpected(totalBytes);
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create truncates any existing file; if another process holds it open, the
            // open throws an IOException that IsFileInUseError can classify.
            using var fileStream = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                DownloadBufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan
            );

            var buffer = new byte[DownloadBufferSize];
            int bytesRead;
            long totalRead = 0;
            while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                totalRead += bytesRead;
                progressReporter?.AddDownloaded(bytesRead);
            }

            // Reached only when the loop ends normally; an exception while reading or writing
            // skips the final report.
            progressReporter?.ReportFinal();

            // For example, 1,000,000 announced bytes and 600,000 read throws here; the partial
            // file stays on disk and fails the hash check on the next run, which downloads it
            // again.
            if (totalBytes > 0 && totalRead != totalBytes)
            {
                throw new InvalidOperationException($"Download incompleto: {totalRead}/{totalBytes} bytes");
            }
        }

        private static string ComputeSha1(string filePath)
        {
            using var sha1 = SHA1.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha1.ComputeHash(stream);
            // BitConverter gives dash-separated upper-case pairs; removing the dashes yields a
            // 40-character hex string.
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }

        private static readonly HashSet<string> ProtectedFileNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "l2.exe",
            "l2.bin",
            "unreal.exe",
            "unreal.ini",
            "option.ini",
            "AUTOLOGIN.ini",
            "WindowsInfo.ini",
            "Option.ini",
            "User.ini"
        };

        /// <summary>
        /// Returns true on a match and otherwise never returns normally. A missing file or a
        /// mismatch throws InvalidOperationException directly, and other errors are wrapped with
        /// the original as inner exception, so IsFileInUseError still sees an in-use IOException.
        /// </summary>
        private bool ValidateFinalHash(string filePath, string expectedSha1, string logicalFileName)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    LogInfo($"HASH pós-download ausente | file={logicalFileName} | path={filePath}");
                    LogInfo($"FILE end | file={logicalFileName} | status=failed_hash");
                    throw new InvalidOperationException($"Arquivo final não encontrado após atualização: {logicalFileName}");
                }

                var actualSha1 = ComputeSha1(filePath);
                // Compared case-insensitively here, unlike the plain equality used in the early
                // checks.
                if (actualSha1.Equals(expectedSha1, StringComparison.OrdinalIgnoreCase))
                {
                    LogInfo($"HASH pós-download OK | file={logicalFileName}");
                    return true;
                }

                LogInfo($"HASH pós-download MISMATCH | file={logicalFileName} | expected={expectedSha1} | actual={actualSha1}");
                LogInfo($"FILE end | file={logicalFileName} | status=failed_hash");
                throw new InvalidOperationException($"Hash inválido após download: {logicalFileName}");
            }
            catch (InvalidOperationException)
            {
                // Rethrows its own exceptions unchanged so the general catch below does not wrap
                // them a second time.
                throw;
            }
            catch (Exception ex)
            {
                LogError($"HASH pós-download FAILED | file={logicalFileName} | path={filePath}", ex);
                LogInfo($"FILE end | file={logicalFileName} | status=failed_hash");
                throw new InvalidOperationException($"Falha ao validar hash de {logicalFileName}: {ex.Message}", ex);
            }
        }

        private void LogInfo(string message) => WriteLog("INFO", message);
        /// <summary>
        /// The exception is appended through ToString, so its type, message, inner exceptions and
        /// stack trace land on the same log entry.
        /// </summary>
        private void LogError(string message, Exception ex) => WriteLog("ERROR", $"{message} | {ex}");

        /// <summary>
        /// Uses local time; the file is opened and closed for each line, which is what the lock
        /// serializes.
        /// </summary>
        private void WriteLog(string level, string message)
        {
            try
            {
                // timestamp + level + context in a single line for easy filtering.
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
                lock (_logLock)
                {
                    File.AppendAllText(_updateLogPath, line);
                }
            }
            catch
            {
                // Logging must never break launcher execution.
            }
        }

        /// <summary>
        /// Walks the InnerException chain and recurses into every inner exception of an
        /// AggregateException. An IOException matches when the low 16 bits of its HResult equal one
        /// of two codes, or when its message contains one of three phrases in English or
        /// Portuguese.
        /// </summary>
        private static bool IsFileInUseError(Exception ex)
        {
            // Walk entire chain (incl. AggregateException -> Task.WhenAll errors)
            Exception? current = ex;
            while (current != null)
            {
                if (current is AggregateException ae)
                {
                    foreach (var inner in ae.InnerExceptions)
                    {
                        if (IsFileInUseError(inner)) return true;
                    }
                }
                else if (current is IOException io)
                {
                    var code = io.HResult & 0xFFFF;
                    if (code == 32 || code == 33)
                        return true;
                    var msg = io.Message;
                    if (msg.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("process cannot access the file", StringComparison.OrdinalIgnoreCase) ||
                        msg.Contains("usado por outro processo", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                // Also reached after an AggregateException whose inner exceptions did not match,
                // so its own InnerException is still examined.
                current = current.InnerException;
            }
            return false;
        }
    }
}
