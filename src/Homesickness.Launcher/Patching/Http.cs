/*
 * Holds two shared HttpClient instances built once in the static constructor. Api decompresses and
 * caps buffered responses for whole-body requests, and Raw hands bodies back exactly as sent.
 * GetBytesAsync and GetStringAsync fetch a complete body through Api under a per-call deadline
 * linked to the caller's token. They turn a non-success status into HttpStatusException and an
 * expired deadline into TimeoutException. Neither client has a timeout of its own, so ReadAsync
 * guards each stream read with a stall watchdog. The process-wide ServicePointManager settings are
 * applied before either client is created.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Homesickness.Launcher.Patching
{
    // Небольшие JSON-ы (манифесты, конфиг) лаунчер тянет через Api, крупные данные — через Raw.
    internal static class Http
    {
        // API может прислать gzip.
        public static readonly HttpClient Api;

        // Блобы скачиваются как есть, без декомпрессии.
        public static readonly HttpClient Raw;

        static Http()
        {
            // OR-ing keeps any protocols already enabled for the process and adds TLS 1.2 and 1.3
            // to them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.DefaultConnectionLimit = 16;
            // Without Expect: 100-continue, a request body is sent at once instead of waiting for
            // an interim server reply.
            ServicePointManager.Expect100Continue = false;

            // HTTP_PROXY / WinHttp-прокси компании с NTLM-авторизацией: учётка Windows.
            try { if (WebRequest.DefaultWebProxy != null) WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials; }
            catch { }

            // Ответы API буферизуются в памяти: ограничиваем 32 МБ (по умолчанию — Int32.MaxValue).
            Api = Create(DecompressionMethods.GZip | DecompressionMethods.Deflate);
            // 32L << 20 is 32 × 1,048,576 = 33,554,432 bytes, and a buffered response body larger
            // than that fails the read.
            Api.MaxResponseContentBufferSize = 32L << 20;

            // Raw does not undo Content-Encoding, so the caller receives the stored bytes
            // unchanged.
            Raw = Create(DecompressionMethods.None);
        }

        /// <summary>
        /// Each client gets its own handler with redirects followed. The infinite timeout means
        /// every caller must supply its own deadline, as GetBytesAsync and ReadAsync do.
        /// </summary>
        private static HttpClient Create(DecompressionMethods decompression)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = decompression,
                AllowAutoRedirect = true,
            };
            return new HttpClient(handler)
            {
                Timeout = Timeout.InfiniteTimeSpan, // лимиты — на отдельных трансферах
                DefaultRequestHeaders = { { "User-Agent", "HomesicknessLauncher/" + AppInfo.Version } }
            };
        }

        public static async Task<byte[]> GetBytesAsync(string url, TimeSpan timeout, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The deadline starts here and covers sending, the headers and, because of
                // ResponseContentRead, the whole body.
                cts.CancelAfter(timeout);
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // no-cache asks caches between launcher and server to revalidate rather
                        // than return an old copy.
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                        using (var response = await Api.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                        {
                            // The numeric status travels in HttpStatusException.Status, so callers
                            // can tell, for example, a 404 from a 500 without parsing the message.
                            if (!response.IsSuccessStatusCode)
                                throw new HttpStatusException((int)response.StatusCode, $"{(int)response.StatusCode} {response.ReasonPhrase} — {url}");
                            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The filter separates the two cancellation sources. If the caller's token is
                    // not cancelled, only CancelAfter can have fired, so this is reported as a
                    // timeout. A cancellation by the caller passes through unchanged as
                    // OperationCanceledException.
                    throw new TimeoutException($"Сервер не ответил за {timeout.TotalSeconds:0} с — {url}");
                }
            }
        }

        public static async Task<string> GetStringAsync(string url, TimeSpan timeout, CancellationToken ct)
        {
            byte[] bytes = await GetBytesAsync(url, timeout, ct).ConfigureAwait(false);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        // Чтение блоба со сторожем: если за StallTimeout не пришло ни байта, соединение
        // обрывается и бросается TimeoutException; отмена пользователя отдаётся как есть.
        internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Races one read against a StallTimeout delay, with both on the same linked token.
        /// Cancelling that token aborts whichever is still pending.
        /// </summary>
        public static async Task<int> ReadAsync(System.IO.Stream stream, byte[] buffer, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                Task stall = Task.Delay(StallTimeout, cts.Token);
                if (await Task.WhenAny(read, stall).ConfigureAwait(false) == stall)
                {
                    // Убить соединение; мягкую отмену пользователя отдаём как она есть.
                    cts.Cancel();
                    // If the caller cancelled, the delay task completes cancelled and wins the
                    // race. This line then rethrows that as OperationCanceledException rather than
                    // reporting a stall.
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException("Загрузка остановилась: сервер не отвечает");
                }
                cts.Cancel(); // чтение завершено: останавливаем таймер стоянки
                // The read has already finished, so the cancel above cannot change it. This
                // returns its byte count (0 at end of stream) or rethrows its own exception.
                return await read.ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Derives from HttpRequestException, so handlers catching that type also catch this one and
    /// can read Status.
    /// </summary>
    internal sealed class HttpStatusException : HttpRequestException
    {
        public int Status { get; }
        public HttpStatusException(int status, string message) : base(message) { Status = status; }
    }
}
