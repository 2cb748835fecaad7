/*
 * Implements the settings-sync half of the backend client. Most public methods serialize an
 * anonymous object to JSON and pass it to SendBackendRequestAsync; they either discard the
 * response or read one string property from it. SubmitFeedbackAsync builds its own request and
 * maps HTTP and network outcomes to a FeedbackSubmitResult instead of throwing. AskKeyboardAsync
 * hands a request factory to StartAskWithRetry. The private helpers turn non-caller cancellation
 * into a TimeoutException and read or write the local dictionary deletion queue file.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Ask;
using Zendalin.Core.Feedback;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

/// <summary>ZendalinBackend 客户端：<c>ISettingsSyncApi</c> 实现。</summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>启用或停用指定位置的技能。</summary>
    public async Task<bool> SetSkillEnabledAsync(int position, bool enabled, CancellationToken ct = default)
        => IsOkResponse(await SendBackendRequestAsync(HttpMethod.Post, $"/me/skills/{position.ToString(CultureInfo.InvariantCulture)}/enabled", JsonSerializer.Serialize(new { enabled }), ct, null));

    /// <summary>提交一条反馈，返回结构化结果（成功 / 被限流 / 离线 / 其它错误）。</summary>
    public async Task<FeedbackSubmitResult> SubmitFeedbackAsync(string payload, CancellationToken ct = default(CancellationToken))
    {
        // The linked source cancels on either the caller's token or the ExtendedTimeout deadline.
        // The outer finally disposes it after every path, including the early returns.
        CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // The deadline covers the whole exchange, including the 429 body read below, not just
            // the send.
            linkedSource.CancelAfter(ExtendedTimeout);
            HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, new Uri(backendConfig.BaseUrl, "/feedback"));
            message.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            try
            {
                ApplyCommonHeaders(message, null);
                string token = null;
                // Only SessionTokenException is swallowed, so a missing login submits the feedback
                // without auth headers. Any other exception from the store propagates to the
                // caller.
                try { token = sessionTokenStore.SessionToken(); } catch (SessionTokenException) { /* 登录态缺失时按匿名提交 */ }
                if (token != null) ApplyAuthHeaders(message, token);
                try
                {
                    // ResponseContentRead buffers the whole body before returning, so the later
                    // read on a 429 does not wait on the network again.
                    HttpResponseMessage response = await SendRequestAsync(longRunningHttp, message, linkedSource.Token, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                    try
                    {
                        if (response.IsSuccessStatusCode) return new FeedbackSubmitResult(FeedbackSubmitOutcome.Sent, null);
                        // Only 429 carries a message back. Any other non-success status, for
                        // example 500, yields Failed with a null message.
                        if (response.StatusCode != HttpStatusCode.TooManyRequests)
                            return new FeedbackSubmitResult(FeedbackSubmitOutcome.Failed, null);
                        string body = await response.Content.ReadAsStringAsync(linkedSource.Token).ConfigureAwait(false);
                        return new FeedbackSubmitResult(FeedbackSubmitOutcome.Limited, ExtractErrorMessage(body));
                    }
                    finally { response.Dispose(); }
                }
                catch (HttpRequestException)
                {
                    // A transport failure during the send or the 429 body read is reported as
                    // Offline rather than thrown.
                    return new FeedbackSubmitResult(FeedbackSubmitOutcome.Offline, null);
                }
                catch (OperationCanceledException)
                {
                    // This covers both the timeout and the caller's own cancellation, so a
                    // cancelled submit also returns Offline instead of rethrowing.
                    return new FeedbackSubmitResult(FeedbackSubmitOutcome.Offline, null);
                }
            }
            finally
            {
                message.Dispose();
            }
        }
        finally { linkedSource.Dispose(); }
    }

    /// <summary>让服务端为一段知识生成总结；服务端未返回总结时抛出 <see cref="BackendException"/>。</summary>
    public async Task<string> SummarizeKnowledgeAsync(string title, string? text, string? url, CancellationToken ct = default(CancellationToken))
    {
        // Null text or url becomes an empty string, so the JSON body always carries both keys.
        string body = JsonSerializer.Serialize(new { title, text = text ?? "", url = url ?? "" }, UnicodeJsonOptions);
        string summary = ParseStringProperty(await SendBackendRequestAsync(HttpMethod.Post, "/me/knowledge/summarize", body, ct, null), "summary");
        if (string.IsNullOrEmpty(summary))
        {
            // Status 200 is passed because the call itself returned. It is the missing or empty
            // "summary" field that makes the response unusable.
            throw new BackendException(200, new BackendError("malformed_response", "服务端未返回总结"));
        }
        return summary;
    }

    public async Task<AskResult> AskKeyboardAsync(string jsonBody, AskCallbacks callbacks, CancellationToken ct = default(CancellationToken))
    {
        // The token is read once, before any attempt. Unlike feedback submission, a failure here
        // is not caught and ends the call.
        string sessionToken = sessionTokenStore.SessionToken();
        string requestId = NewRequestId();
        // A fresh HttpRequestMessage is built for each attempt because a sent message cannot be
        // reused. Every attempt shares the same token and request id.
        AskResult result = await StartAskWithRetry(() =>
        {
            HttpRequestMessage request = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, AskEndpoint))
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
            };
            ApplyAuthHeaders(request, sessionToken);
            ApplyCommonHeaders(request, requestId);
            return request;
        }, callbacks, TextTranslationTimeout, null, ct);
        // When the result carries no request id, the locally generated one is filled in, so
        // callers always get an id to correlate with.
        return result with
        {
            RequestId = result.RequestId ?? requestId
        };
    }

    /// <summary>执行一次请求；若非调用方取消而被取消，则视为超时。</summary>
    private static async partial Task<T> RunWithTimeoutAsync<T>(Func<Task<T>> operation, CancellationToken ct)
    {
        try
        {
            return await operation().ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter leaves caller-requested cancellation as OperationCanceledException. Only
            // a cancellation that arrives while ct is still uncancelled, such as an internal
            // timeout, becomes TimeoutException.
            throw new TimeoutException("请求超时");
        }
    }

    /// <summary>读取本机待同步的词典删除队列。</summary>
    private async Task<(List<DictionaryDeletion>? entries, bool ok)> ReadDictionaryDeletionsAsync()
    {
        string path = GetDeletionsPath();
        try
        {
            // A missing file means nothing is queued, which counts as a successful read.
            if (!File.Exists(path))
            {
                return (entries: new List<DictionaryDeletion>(), ok: true);
            }
            List<DictionaryDeletion> list = JsonSerializer.Deserialize<List<DictionaryDeletion>>(await File.ReadAllTextAsync(path).ConfigureAwait(continueOnCapturedContext: false), CamelCaseJsonOptions);
            // A file whose JSON is the literal null deserializes to null and is normalized to an
            // empty list.
            return (entries: list ?? new List<DictionaryDeletion>(), ok: true);
        }
        // 反序列化失败当作「无记录」。
        catch (JsonException)
        {
            // Unparseable content is reported as ok with no entries.
            return (entries: new List<DictionaryDeletion>(), ok: true);
        }
        // 其它读取异常：返回空列表并标记失败。
        catch
        {
            // Every other failure also yields an empty list, but with ok false, so callers can
            // tell an unreadable file from an empty queue.
            return (entries: new List<DictionaryDeletion>(), ok: false);
        }
    }

    /// <summary>把删除队列整体写回本机文件（先写 .tmp 再替换）。</summary>
    private async Task<bool> WriteDictionaryDeletionsAsync(List<DictionaryDeletion> entries)
    {
        try
        {
            string path = GetDeletionsPath();
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Writing to a sibling .tmp file first means a failed serialize or write leaves the
            // existing queue file untouched.
            string tempPath = path + ".tmp";
            await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(entries, CamelCaseJsonOptions)).ConfigureAwait(continueOnCapturedContext: false);
            // The move overwrites the old file in one step. Any exception anywhere in the method
            // returns false instead of throwing.
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>更新指定位置的技能。</summary>
    public async Task UpdateSkillAsync(int id, string name, string description, string body, CancellationToken ct = default(CancellationToken))
    {
        // The response is ignored; the method only waits for the request to complete. The id is
        // formatted with the invariant culture so the path never picks up locale-specific digits.
        _ = await SendBackendRequestAsync(HttpMethod.Put, $"/me/skills/{id.ToString(CultureInfo.InvariantCulture)}", JsonSerializer.Serialize(new { name, description, body }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>新建一个技能。</summary>
    public async Task AddSkillAsync(string name, string description, string body, CancellationToken ct = default(CancellationToken))
    {
        _ = await SendBackendRequestAsync(HttpMethod.Post, "/me/skills", JsonSerializer.Serialize(new { name, description, body }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>更新一条长期记忆。</summary>
    public async Task UpdateMemoryAsync(int id, string content, CancellationToken ct = default(CancellationToken))
    {
        _ = await SendBackendRequestAsync(HttpMethod.Put, $"/me/memories/{id.ToString(CultureInfo.InvariantCulture)}", JsonSerializer.Serialize(new { content }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>新增一条长期记忆。</summary>
    public async Task AddMemoryAsync(string content, CancellationToken ct = default(CancellationToken))
    {
        _ = await SendBackendRequestAsync(HttpMethod.Post, "/me/memories", JsonSerializer.Serialize(new { content }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>更新指定灵魂人格的资料。</summary>
    public async Task UpdateSoulAsync(string soulId, string displayName, string emoji, string promptText, string tagline, CancellationToken ct = default(CancellationToken))
    {
        // soulId is a free-form string, so it is URL-encoded before being placed in the path.
        _ = await SendBackendRequestAsync(HttpMethod.Put, $"/me/souls/{UrlEncode(soulId)}", JsonSerializer.Serialize(new { displayName, emoji, promptText, tagline }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>新建一个灵魂人格。</summary>
    public async Task AddSoulAsync(string soulId, string displayName, string emoji, string promptText, string tagline, CancellationToken ct = default(CancellationToken))
    {
        // On creation the soul id travels in the JSON body under the key "id" rather than in the
        // path.
        _ = await SendBackendRequestAsync(HttpMethod.Post, "/me/souls", JsonSerializer.Serialize(new { id = soulId, displayName, emoji, promptText, tagline }, UnicodeJsonOptions), ct, null);
    }

    /// <summary>当前启用的灵魂人格 id；未设置时为 null。</summary>
    public async Task<string?> GetActiveSoulAsync(CancellationToken ct = default(CancellationToken))
    {
        // Returns whatever ParseStringProperty yields for "soul_id" in the response body.
        return ParseStringProperty(await SendBackendRequestAsync(HttpMethod.Get, "/me/active-soul", null, ct, null), "soul_id");
    }

    /// <summary>用邮箱验证码登录，返回登录凭据。</summary>
    public async partial Task<Zendalin.Core.StoredToken> VerifyEmailAsync(string email, string code, CancellationToken ct)
    {
        // The raw JSON and status code are passed together to ParseStoredToken, tagged as an email
        // login.
        var (json, status) = await SendRawRequestAsync("/auth/email/verify", new { email, code }, ct);
        return ParseStoredToken(json, status, LoginMethod.Email);
    }
}
