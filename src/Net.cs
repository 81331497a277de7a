using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DrasaTra
{
    /// <summary>
    /// Every request the launcher makes. The URLs that reach it come from Config or have passed
    /// SafeUrlOrNull, so it fetches what it is given.
    /// </summary>
    internal static class Net
    {
        // One client for the whole process; each call sets its own time limit through a token.
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The URL when it is absolute and HTTPS (HTTP only while Config.AllowInsecureHttp), else
        /// null. Remote text passes through here, so it never throws.
        /// </summary>
        public static string SafeUrlOrNull(string value)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri))
                return null;
            if (uri.Scheme == Uri.UriSchemeHttps || (Config.AllowInsecureHttp && uri.Scheme == Uri.UriSchemeHttp))
                return uri.AbsoluteUri;
            return null;
        }

        /// <summary>
        /// The body as UTF-8 text, byte for byte: FileList.SignatureOk checks exactly what the
        /// server sent.
        /// </summary>
        public static async Task<string> GetTextAsync(string url, string what, CancellationToken token)
        {
            using (var timer = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timer.CancelAfter(TimeSpan.FromSeconds(Config.HttpTimeoutSeconds));
                try
                {
                    using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timer.Token).ConfigureAwait(false))
                    using (timer.Token.Register(response.Dispose))
                    {
                        if (!response.IsSuccessStatusCode)
                            throw new LauncherException(what + ": o servidor respondeu HTTP " + (int)response.StatusCode + ".");
                        if (response.Content.Headers.ContentLength > Config.MaxTextBytes)
                            throw new LauncherException(what + ": a resposta passa do tamanho permitido.");

                        var body = new MemoryStream();
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // The timer covers the whole request here, so reads don't restart it.
                            if (await CopyAsync(stream, body, Config.MaxTextBytes, null, null).ConfigureAwait(false) > Config.MaxTextBytes)
                                throw new LauncherException(what + ": a resposta passa do tamanho permitido.");
                        }
                        // A body cut short by the timer can end like a complete one.
                        timer.Token.ThrowIfCancellationRequested();
                        return new UTF8Encoding(false).GetString(body.GetBuffer(), 0, (int)body.Length);
                    }
                }
                catch (Exception ex) when (!(ex is LauncherException))
                {
                    throw Failure(token, timer, what + ": o servidor não respondeu a tempo.",
                        what + ": não foi possível conectar ao servidor (" + ex.Message + ").");
                }
            }
        }

        /// <summary>
        /// Streams the body into <paramref name="path"/>, which must end up exactly
        /// <paramref name="expectedSize"/> bytes long. Every failure but cancellation is a
        /// LauncherException, the one kind Updater retries.
        /// </summary>
        public static async Task DownloadAsync(string url, string path, long expectedSize,
            Action<long, long> onProgress, CancellationToken token, bool verbose)
        {
            if (expectedSize > Config.MaxSingleFileBytes)
                throw new LauncherException("o arquivo passa do tamanho permitido" + Where(verbose, 0, url));

            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                stall.CancelAfter(TimeSpan.FromSeconds(Config.StallTimeoutSeconds));
                int status = 0;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false))
                    using (stall.Token.Register(response.Dispose))
                    {
                        status = (int)response.StatusCode;
                        if (!response.IsSuccessStatusCode)
                            throw new LauncherException("o servidor recusou o arquivo" + Where(verbose, status, url));
                        if (response.Content.Headers.ContentLength > expectedSize)
                            throw new LauncherException("o servidor enviou mais dados do que a lista declara" + Where(verbose, status, url));

                        long received;
                        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 18))
                        {
                            received = await CopyAsync(body, file, expectedSize, stall,
                                n => { if (onProgress != null) onProgress(n, expectedSize); }).ConfigureAwait(false);
                        }
                        stall.Token.ThrowIfCancellationRequested();

                        if (received > expectedSize)
                            throw new LauncherException("o servidor enviou mais dados do que a lista declara" + Where(verbose, status, url));
                        if (received < expectedSize)
                            throw new LauncherException("o download terminou antes do fim do arquivo" + Where(verbose, status, url));
                    }
                }
                catch (Exception ex) when (!(ex is LauncherException))
                {
                    throw Failure(token, stall,
                        "nenhum dado chegou em " + Config.StallTimeoutSeconds + " segundos" + Where(verbose, status, url),
                        "o download falhou: " + ex.Message + Where(verbose, status, url));
                }
            }
        }

        /// <summary>
        /// Copies until the end or until more than <paramref name="limit"/> bytes arrived, and
        /// returns the count. With <paramref name="stall"/>, every read that brings bytes restarts
        /// the stall timer.
        /// </summary>
        private static async Task<long> CopyAsync(Stream from, Stream to, long limit,
            CancellationTokenSource stall, Action<long> onBytes)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await from.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                if (stall != null) stall.CancelAfter(TimeSpan.FromSeconds(Config.StallTimeoutSeconds));
                total += read;
                if (total > limit) return total;
                await to.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                if (onBytes != null) onBytes(total);
            }
            return total;
        }

        /// <summary>
        /// The timer's token disposes the response, so a read cut by it surfaces as any exception;
        /// which token fired tells a cancellation from a time-out.
        /// </summary>
        private static Exception Failure(CancellationToken token, CancellationTokenSource timer,
            string timedOut, string failed)
        {
            if (token.IsCancellationRequested) return new OperationCanceledException(token);
            return new LauncherException(timer.IsCancellationRequested ? timedOut : failed);
        }

        private static string Where(bool verbose, int status, string url)
        {
            if (!verbose) return ".";
            return " (" + (status > 0 ? "HTTP " + status + ", " : "") + url + ").";
        }
    }
}
