using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DrasaTra
{
    /// <summary>
    /// O atualizador em si: compara a pasta com a lista e baixa o que falta.
    /// </summary>
    internal sealed class Updater
    {
        // Arquivo inteiro é baixado aqui e só depois de conferido entra no lugar
        // do original.
        private const string TempSuffix = ".mdtmp";

        // O launcher nunca sobrescreve a si mesmo: baixa como .mdnew e troca
        // antes de abrir.
        private const string PendingSuffix = ".mdnew";

        // Nome que o .exe antigo recebe durante a troca.
        private const string OldSuffix = ".mdold";

        // Poucos para não estourar o limite por IP.
        private const int ParallelDownloads = 3;

        // Arquivos pequenos custam um pedido HTTP cada: com mais downloads em
        // paralelo a banda é melhor aproveitada.
        private const int ParallelDownloadsSmall = 6;

        private readonly string _root;
        private readonly Action<Progress> _report;

        public Updater(string gameFolder, Action<Progress> report)
        {
            _root = gameFolder;
            _report = report ?? (_ => { });
        }

        private void Say(string stage, string detail, int percent, bool indeterminate = false)
        {
            _report(new Progress
            {
                Stage = stage,
                Detail = detail,
                Percent = percent,
                Indeterminate = indeterminate
            });
        }

        /// <summary>
        /// Baixa a lista e compara com o que está instalado.
        /// </summary>
        public async Task<CheckResult> CheckAsync(string fileListUrl, CheckMode mode, CancellationToken token)
        {
            Say("VERIFICANDO SISTEMA", "Baixando a lista de arquivos do reino", 0, true);
            var raw = await Net.GetTextAsync(fileListUrl, "Lista de arquivos", token).ConfigureAwait(false);

            if (!FileList.SignatureOk(raw))
                throw new LauncherException("a lista de arquivos não tem a assinatura do DrasaTra e foi recusada.");

            var list = FileList.Parse(raw, fileListUrl);

            // Uma lista mais antiga que a instalação seria uma regressão e é
            // recusada.
            if (FileList.IsOlderThan(list.Version, State.InstalledVersion))
            {
                throw new LauncherException("a lista de arquivos é mais antiga que a versão "
                    + "instalada e foi recusada.");
            }

            return await CheckAsync(list, mode, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Compara com a pasta. Rápido: tamanho (+ cabeçalho dos .dvn). Completo: CRC.
        /// </summary>
        public async Task<CheckResult> CheckAsync(FileList list, CheckMode mode, CancellationToken token)
        {
            var installedVersion = State.InstalledVersion;

            // Verificação rápida de uma versão nova: compara pela fotografia da
            // instalação salva no fim da última vez. Arquivo com chave diferente
            // é conferido por completo.
            Dictionary<string, string> known = null;
            // The snapshot is consulted only when the installed version differs from the list. For
            // the same version, fast mode compares just size and .dvn header.
            if (mode == CheckMode.Fast && installedVersion != list.Version)
            {
                known = State.InstalledFiles(installedVersion);

                // Versão anterior sem fotografia ou corrompida: volta a conferir
                // tudo com CRC.
                if (known == null)
                    mode = CheckMode.Full;
            }

            var result = await Task.Run(() => Scan(list, mode, known, token), token).ConfigureAwait(false);

            // Só grava a fotografia quando confirmou tudo igual à lista.
            if (result.Outdated.Count == 0
                && (mode == CheckMode.Full || known != null
                    || installedVersion == list.Version))
            {
                if (installedVersion != list.Version)
                    State.InstalledVersion = list.Version;
                // An existing snapshot for this version is kept, not rewritten.
                if (!State.HasInstalledFiles(list.Version))
                    State.SaveInstalledFiles(list);
            }

            return result;
        }

        private CheckResult Scan(FileList list, CheckMode mode,
            Dictionary<string, string> known, CancellationToken token)
        {
            var result = new CheckResult { List = list };
            var entries = list.Entries.Where(e => !e.Delete).ToList();
            var outdated = new ConcurrentBag<FileEntry>();
            int done = 0;
            int total = Math.Max(1, entries.Count);

            // Completo lê todos os arquivos: mais de 4 threads só disputam o disco.
            var parallel = new ParallelOptions
            {
                CancellationToken = token,
                MaxDegreeOfParallelism = mode == CheckMode.Full
                    ? Math.Min(4, Environment.ProcessorCount)
                    : 2
            };

            Parallel.ForEach(entries, parallel, entry =>
            {
                token.ThrowIfCancellationRequested();

                // Arquivo fora da fotografia ou com chave diferente da que a lista
                // pede é conferido por completo.
                var m = mode;
                // With a snapshot, an entry whose stored key is missing or differs from
                // State.InstalledKey for the new list is upgraded to a full CRC check. Matching
                // entries keep the cheaper mode.
                if (known != null && !(known.TryGetValue(entry.Path, out var key)
                    && key == State.InstalledKey(entry)))
                {
                    m = CheckMode.Full;
                }

                if (NeedsDownload(entry, m, token))
                    outdated.Add(entry);

                int n = Interlocked.Increment(ref done);
                // Progress is reported every 25 files and on the last one. With 0 entries total is
                // 1, so the division never hits zero.
                if (n % 25 == 0 || n == total)
                {
                    Say(mode == CheckMode.Full ? "VERIFICANDO ARQUIVOS" : "CONFERINDO INSTALAÇÃO",
                        entry.Path, (int)(n * 100L / total));
                }
            });

            result.Outdated = outdated.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
            result.BytesToDownload = result.Outdated.Sum(e => e.Size);

            // Arquivo marcado para apagar que não existe aqui pode ser ignorado;
            // o que existe precisa sair.
            foreach (var entry in list.Entries.Where(e => e.Delete))
            {
                // Protected paths are never offered for removal, even when the list marks them for
                // deletion.
                if (SafePath.IsProtected(entry.Path))
                    continue;

                var local = SafePath.ResolveInside(_root, entry.Path);
                if (File.Exists(local))
                    result.Removable.Add(entry);
            }

            return result;
        }

        /// <summary>
        /// Decide se um item precisa ser baixado de novo: falta, tamanho diferente,
        /// cabeçalho de .dvn inválido (modo rápido) ou CRC diferente (modo completo).
        /// </summary>
        private bool NeedsDownload(FileEntry entry, CheckMode mode, CancellationToken token)
        {
            // Protected files, and entries whose path resolves outside the root, are always
            // reported as up to date and so are never downloaded.
            if (SafePath.IsProtected(entry.Path))
                return false;

            string local;
            try
            {
                local = SafePath.ResolveInside(_root, entry.Path);
            }
            catch (LauncherException)
            {
                return false;
            }

            var info = new FileInfo(local);
            if (!info.Exists)
                return true;

            if (info.Length != entry.Size)
                return true;

            if (mode == CheckMode.Fast)
            {
                // CheckMode.Fast não calcula o CRC, mas confere o cabeçalho de 64
                // bytes dos .dvn.
                if (entry.Path.EndsWith(".dvn", StringComparison.OrdinalIgnoreCase)
                    && !DvnHeaderOk(local, info.Length))
                {
                    return true;
                }

                // Data de gravação é ignorada na comparação. Conteúdo alterado com
                // o mesmo tamanho é coberto pelo CheckMode.Full.
                return false;
            }

            // A file that cannot be read in full mode counts as outdated and is downloaded again.
            // Cancellation still propagates.
            try
            {
                var crc = Crc32.OfFile(local, token);
                return !crc.Equals(entry.Crc, StringComparison.OrdinalIgnoreCase);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Baixa tudo que está divergente. Retorna true se atualizou o próprio
        /// launcher — nesse caso o .exe novo já está pronto ao lado.
        /// </summary>
        public async Task<bool> ApplyAsync(CheckResult check, CancellationToken token)
        {
            // Pasta de desenvolvimento (Git) não é tocada.
            if (Game.IsDevFolder(_root))
            {
                throw new LauncherException("Essa pasta é uma Beta de desenvolvimento (Git). "
                    + "O launcher não mexe nela.");
            }

            EnsureGameClosed();
            CleanLeftovers(check);

            string selfName = Path.GetFileName(AppPaths.ExecutablePath);
            bool selfUpdated = false;
            bool runsInside = Installer.RunsFrom(_root);

            // The minimum of 1 avoids dividing by zero when the only outdated entries have size 0.
            long totalBytes = Math.Max(1, check.BytesToDownload);
            bool fresh = check.Outdated.Count > 200; // instalação inteira, não ajuste

            long doneBytes = 0;
            int doneFiles = 0;
            int total = check.Outdated.Count;
            var errors = new ConcurrentBag<string>();

            // If the average outdated file is under 1 MiB, the small-file pool of 6 is used.
            // Example: 300 files totalling 120 MB average 0.4 MB, so 6 threads.
            int threads = ParallelDownloads;
            if (total > 0 && check.BytesToDownload / total < 1024 * 1024)
                threads = ParallelDownloadsSmall;

            var gate = new SemaphoreSlim(threads);
            var selfLock = new object();

            var tasks = check.Outdated.Select(async entry =>
            {
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    bool isSelf = runsInside
                        && (string.Equals(entry.Path, selfName, StringComparison.OrdinalIgnoreCase)
                            || entry.Path.EndsWith("/" + selfName, StringComparison.OrdinalIgnoreCase));

                    // This is per entry. Each attempt adds only the delta since the last callback
                    // to the shared total. Example: callbacks at 2 MB then 5 MB add 2 and then 3.
                    long lastReported = 0;
                    await DownloadOneAsync(check.List, entry, isSelf, (received, _) =>
                    {
                        // Compartilhado entre as threads: só conta o delta.
                        long delta = received - lastReported;
                        lastReported = received;
                        long overall = Interlocked.Add(ref doneBytes, delta);

                        _report(new Progress
                        {
                            Stage = fresh ? "INSTALANDO" : "BAIXANDO ATUALIZAÇÃO",
                            Detail = Mb(overall) + " de " + Mb(totalBytes) + "  ·  " + entry.Path,
                            Percent = (int)Math.Min(99, overall * 100 / totalBytes),
                            Done = overall,
                            Total = totalBytes
                        });
                    }, token).ConfigureAwait(false);

                    if (isSelf)
                    {
                        lock (selfLock)
                            selfUpdated = true;
                    }

                    Interlocked.Increment(ref doneFiles);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (LauncherException ex)
                {
                    errors.Add(entry.Path + ": " + ex.Message);
                }
                catch (Exception ex)
                {
                    errors.Add(entry.Path + ": " + ex.Message);
                }
                finally
                {
                    gate.Release();
                }
            }).ToArray();

            await Task.WhenAll(tasks).ConfigureAwait(false);

            // All files are attempted before failing. The first message in ordinal order is shown,
            // so the text is the same across runs.
            if (!errors.IsEmpty)
            {
                var first = errors.OrderBy(e => e, StringComparer.Ordinal).First();
                throw new LauncherException(errors.Count == 1
                    ? "Falhou ao atualizar " + first
                    : errors.Count + " arquivos falharam. O primeiro foi " + first);
            }

            // Só agora podemos podar: tudo que precisava foi baixado.
            foreach (var entry in check.Removable)
            {
                try
                {
                    File.Delete(SafePath.ResolveInside(_root, entry.Path));
                }
                catch
                {
                    // Arquivo que sobrou ocioso não impede o jogo.
                }
            }

            // The version and file snapshot are saved only after a complete apply, which makes the
            // next fast check trust them.
            State.InstalledVersion = check.List.Version;
            State.SaveInstalledFiles(check.List);
            State.LastCheckUtc = DateTime.UtcNow;

            Say("ATUALIZAÇÃO CONCLUÍDA", "Tudo pronto para a batalha.", 100);
            return selfUpdated;
        }

        private async Task DownloadOneAsync(FileList list, FileEntry entry, bool isSelf,
            Action<long, long> onProgress, CancellationToken token)
        {
            // Sem SHA-256 na lista a atualização do próprio launcher é recusada.
            if (isSelf && string.IsNullOrEmpty(entry.Sha256))
            {
                throw new LauncherException("a atualização do launcher veio sem SHA-256 na "
                    + "lista e foi recusada.");
            }

            // O próprio launcher nunca é sobrescrito no lugar: o Windows trava o .exe
            // em execução.
            string target = isSelf
                ? AppPaths.ExecutablePath
                : SafePath.ResolveInside(_root, entry.Path);

            // The temp file sits next to the target, so MoveOver is a rename within the same
            // volume. CleanLeftovers spares temps of entries still outdated.
            string temp = target + TempSuffix;
            string url = list.UrlOf(entry);

            LauncherException last = null;
            for (int attempt = 1; attempt <= Config.DownloadRetries; attempt++)
            {
                token.ThrowIfCancellationRequested();

                bool corrupt = false;
                try
                {
                    // A failed download is retried up to 3 times with 700 ms and then 1400 ms
                    // pauses. The temp file is deleted only on a checksum mismatch.
                    await Net.DownloadAsync(url, temp, entry.Size, onProgress, token, verbose: true)
                        .ConfigureAwait(false);

                    // CRC32 sempre e SHA-256 quando a lista traz.
                    string crc = Crc32.OfFile(temp, token);
                    if (!crc.Equals(entry.Crc, StringComparison.OrdinalIgnoreCase))
                    {
                        corrupt = true;
                        throw new LauncherException("o arquivo baixado não confere com a lista (CRC " + crc + ").");
                    }

                    if (!string.IsNullOrEmpty(entry.Sha256)
                        && !Sha256OfFile(temp).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        corrupt = true;
                        throw new LauncherException("a assinatura SHA-256 não confere. Instalação "
                            + "interrompida por segurança.");
                    }

                    // For the launcher itself the file is parked as exe + .mdnew. The live exe is
                    // replaced later by SwapInPlace.
                    if (isSelf)
                    {
                        // Troca guardada para depois: ver RestartApplyingSelfUpdate.
                        MoveOver(temp, target + PendingSuffix);
                    }
                    else
                    {
                        MoveOver(temp, target);
                    }

                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (LauncherException ex)
                {
                    last = ex;
                    if (corrupt)
                        SafeDelete(temp);
                    if (attempt < Config.DownloadRetries)
                        await Task.Delay(700 * attempt, token).ConfigureAwait(false);
                }
            }

            throw last ?? new LauncherException("não foi possível baixar o arquivo.");
        }

        private static void MoveOver(string from, string to)
        {
            // MoveOver makes 6 tries with pauses of 250, 500, 750, 1000 and 1250 ms, about 3.75 s,
            // before reporting the file as in use.
            Directory.CreateDirectory(Path.GetDirectoryName(to));

            // O antivírus ou o jogo podem estar segurando o arquivo por um instante.
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    if (File.Exists(to))
                    {
                        // Clearing attributes lets a read-only destination be deleted.
                        File.SetAttributes(to, FileAttributes.Normal);
                        File.Delete(to);
                    }

                    File.Move(from, to);
                    return;
                }
                catch (IOException) when (attempt < 6)
                {
                    Thread.Sleep(250 * attempt);
                }
                catch (UnauthorizedAccessException) when (attempt < 6)
                {
                    Thread.Sleep(250 * attempt);
                }
            }

            throw new LauncherException("o arquivo está em uso e não pode ser substituído.");
        }

        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Sobra de download: o CleanLeftovers tenta de novo na próxima.
            }
        }

        /// <summary>
        /// Lê só o cabeçalho de 64 bytes (DVN1 + versão + posição e tamanho do índice).
        /// Não carrega o pacote inteiro. Erro de leitura não força novo download.
        /// </summary>
        private static bool DvnHeaderOk(string path, long length)
        {
            try
            {
                // Header layout as read: magic at 0, version at 4, index offset at 16 as 64-bit,
                // index size at 24. A valid file ends exactly at index + indexSize.
                var header = new byte[64];
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    if (f.Read(header, 0, 64) != 64)
                        return false;
                }

                uint magic = BitConverter.ToUInt32(header, 0);
                uint version = BitConverter.ToUInt32(header, 4);
                ulong index = BitConverter.ToUInt64(header, 16);
                uint indexSize = BitConverter.ToUInt32(header, 24);

                const uint DVN1 = 0x314E5644; // "DVN1"
                return magic == DVN1 && version == 1
                    && (long)(index + indexSize) == length;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        private static string Mb(long bytes)
        {
            double mb = bytes / 1048576.0;
            // From 1 GiB up, no decimal is shown, so large totals do not flicker.
            return mb.ToString(bytes >= 1024L * 1024 * 1024 ? "0" : "0.0",
                System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " MB";
        }

        private static string Sha256OfFile(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 256 * 1024, FileOptions.SequentialScan))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Apaga .mdtmp que ficou de um download que morreu e que não faz parte
        /// desta atualização.
        /// </summary>
        private void CleanLeftovers(CheckResult check)
        {
            try
            {
                var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in check.Outdated)
                {
                    try
                    {
                        live.Add(SafePath.ResolveInside(_root, entry.Path) + TempSuffix);
                    }
                    catch
                    {
                        // Caminho fora da raiz: nem arriscamos achar o temp.
                    }
                }

                // Temp files of entries in this update are kept, since they will be overwritten;
                // all others are deleted. A failure during enumeration skips the whole cleanup.
                foreach (var leftover in Directory.EnumerateFiles(_root, "*" + TempSuffix,
                    SearchOption.AllDirectories))
                {
                    if (!live.Contains(leftover))
                        SafeDelete(leftover);
                }
            }
            catch
            {
                // Pasta ilegível não impede nada: o download recria o que falta.
            }
        }

        private void EnsureGameClosed()
        {
            // Substituir arquivos com o jogo aberto pode corromper o cliente.
            if (Game.IsRunning(_root))
            {
                throw new LauncherException("O DrasaTra está aberto. Feche o jogo antes "
                    + "de atualizar.");
            }
        }

        // Argumentos de uma reinicialização já inspecionada: "/aguardar" não basta —
        // ele é herdado pelo launcher NOVO. Este marcador, sim.
        private const string SwappedArg = "/trocado";

        /// <summary>
        /// Na inicialização: se sobrou .mdnew do download do próprio launcher, aplica.
        ///
        /// Só troca quando a versão do arquivo novo é maior que a do executável em uso:
        /// um .mdnew antigo ou ilegível é descartado.
        /// </summary>
        public static bool ApplyPendingSelfUpdate()
        {
            try
            {
                string exe = AppPaths.ExecutablePath;
                string pending = exe + PendingSuffix;
                if (!File.Exists(pending))
                    return false;

                // Já é o launcher reiniciado depois da troca.
                if (Array.IndexOf(Environment.GetCommandLineArgs(), SwappedArg) >= 0)
                    return false;

                // O antivírus pode segurar o arquivo novo por um tempo.
                Version newVersion = null;
                // Up to 12 reads 500 ms apart, about 6 s at most. Any exception, including a
                // FileVersion string that does not parse, counts as a retry.
                for (int attempt = 0; attempt < 12 && newVersion == null; attempt++)
                {
                    try
                    {
                        var info = FileVersionInfo.GetVersionInfo(pending);
                        newVersion = new Version(info.FileVersion);
                    }
                    catch
                    {
                        Thread.Sleep(500);
                    }
                }

                if (newVersion == null)
                    return false;

                // An equal or lower build means the pending file is stale, so it is deleted rather
                // than swapped in. Only a strictly newer build restarts the launcher.
                if (newVersion <= Installer.BuildOf(exe))
                {
                    // .mdnew antigo ou corrompido: não é pra trocar por ele.
                    SafeDelete(pending);
                    return false;
                }

                RestartApplyingSelfUpdate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Remove o .exe antigo que sobrou de uma troca anterior. Se estiver em uso,
        /// ignora e tenta de novo na próxima execução.
        /// </summary>
        public static void CleanOldSelf()
        {
            try
            {
                string old = AppPaths.ExecutablePath + OldSuffix;
                if (File.Exists(old))
                    File.Delete(old);
            }
            catch
            {
                // Launcher antigo ainda aberto ou antivírus — próxima execução.
            }
        }

        /// <summary>
        /// Troca o .exe pelo .mdnew baixado e abre a versão nova.
        /// </summary>
        public static void RestartApplyingSelfUpdate()
        {
            string exe = AppPaths.ExecutablePath;
            string pending = exe + PendingSuffix;
            if (!File.Exists(pending))
                return;

            if (SwapInPlace(exe, pending))
            {
                try
                {
                    // The restarted launcher gets SwappedArg so its own ApplyPendingSelfUpdate
                    // returns at once instead of looping on a .mdnew that could not be removed.
                    Process.Start(new ProcessStartInfo(exe, Installer.WaitArg + " " + SwappedArg)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(exe)
                    });
                    return;
                }
                catch
                {
                    // Falhou subir o novo: tenta pelo caminho abaixo.
                }
            }

            // Caminho com aspas ou % seria interpretado pelo cmd: não monta o comando.
            if (exe.IndexOf('"') >= 0 || exe.IndexOf('%') >= 0)
                return;

            // Só entra aqui se a troca in-place falhar. O cmd espera o processo atual
            // sair, move o .mdnew e abre o launcher com o marcador.
            string arguments = string.Format(
                "/c ping 127.0.0.1 -n 3 >nul & move /y \"{0}\" \"{1}\" >nul & "
                    + "start \"\" \"{1}\" {2} {3}",
                pending, exe, Installer.WaitArg, SwappedArg);

            Process.Start(new ProcessStartInfo("cmd.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe)
            });
        }

        private static bool SwapInPlace(string exe, string pending)
        {
            // Swap order: the running exe is renamed aside to .mdold first, because Windows allows
            // renaming a running executable but not overwriting it. Only then does the .mdnew move
            // into its name.
            string old = exe + OldSuffix;

            // 12 tentativas × 500 ms cobrem antivírus segurando o arquivo no
            // momento do rename.
            for (int attempt = 1; attempt <= 12; attempt++)
            {
                bool aside = false;
                try
                {
                    if (File.Exists(old))
                        File.Delete(old); // troca anterior que ficou presa

                    File.Move(exe, old);
                    aside = true;
                    File.Move(pending, exe);
                    return true;
                }
                catch
                {
                    // Se o .mdnew não subiu no lugar do .exe, não deixa o destino
                    // vazio: devolve o .exe antigo e tenta de novo.
                    if (aside && !File.Exists(exe))
                    {
                        try { File.Move(old, exe); } catch { }
                    }

                    Thread.Sleep(500);
                }
            }

            return false;
        }
    }
}
