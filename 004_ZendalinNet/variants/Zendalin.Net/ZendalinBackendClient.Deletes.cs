/*
 * Sends account-binding, deletion, cloud-clipboard and Alipay order requests to the backend over
 * HTTP and turns the responses into results or exceptions. BindEmailAsync and BindSmsAsync differ
 * only in path and payload, and both go through BindAsync, which maps a 409 body's error field to
 * a BindOutcome. BindAsync and CreateAlipayOrderAsync build their own HttpRequestMessage so they
 * can read the raw response, while the other methods pass a verb, a path and an optional JSON body
 * to a shared helper. DeleteAccountAsync needs two calls in order: a POST returns a one-time
 * token, and the DELETE must send that token back.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Zendalin.Core;
using Zendalin.Core.Auth;
using Zendalin.Core.Pay;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
    /// <summary>绑定邮箱。结果见 <see cref="BindAsync(string, object, bool, CancellationToken)"/>。</summary>
    /// <param name="email">要绑定的邮箱地址。</param>
    /// <param name="code">发往该地址的验证码。</param>
    public async Task<BindOutcome> BindEmailAsync(string email, string code, bool confirmMerge, CancellationToken cancellationToken)
        => await BindAsync("/auth/email/bind", new { email, code }, confirmMerge, cancellationToken);

    /// <summary>绑定手机号。结果见 <see cref="BindAsync(string, object, bool, CancellationToken)"/>。</summary>
    /// <param name="phone">要绑定的手机号。</param>
    /// <param name="code">发往该手机的验证码。</param>
    public async Task<BindOutcome> BindSmsAsync(string phone, string code, bool confirmMerge, CancellationToken cancellationToken)
        => await BindAsync("/auth/sms/bind", new { phone, code }, confirmMerge, cancellationToken);

    /// <summary>
    /// 邮箱/手机绑定的共用路径。成功 → <see cref="BindOutcome.Bound"/>;
    /// 409 <c>both_pro</c> → <see cref="BindOutcome.BothPro"/>;
    /// 409 <c>conflict</c> → <see cref="BindOutcome.Conflict"/>(附 <see cref="MergePreview"/>);
    /// 其余一律按服务端错误抛出。
    /// </summary>
    private async Task<BindOutcome> BindAsync(string path, object payload, bool confirmMerge, CancellationToken cancellationToken)
    {
        string token = abC.SessionToken();
        // The anonymous payload becomes a mutable JsonObject so confirmMerge can be added; with
        // default options the property names stay as declared, so the body starts as
        // {"email":…,"code":…}.
        JsonObject body = JsonSerializer
            .SerializeToNode(payload)!
            .AsObject();

        // The flag is only added when true, so a plain attempt sends just the credentials and a
        // confirmed retry adds "confirmMerge":true.
        if (confirmMerge)
            body["confirmMerge"] = true;

        // Because the path starts with "/", Uri resolution keeps only the scheme and host of
        // BaseUrl and replaces any path it has.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(abb.BaseUrl, path))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };

        A(request, token);

        using HttpResponseMessage response = await A(abB, request, cancellationToken, HttpCompletionOption.ResponseContentRead);
        // The body is read before the status check because both the 409 branch and the final throw
        // need it; a success ignores it.
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);

        // Any 2xx status counts as bound, and the body is not inspected.
        if (response.IsSuccessStatusCode)
            return BindOutcome.Bound;

        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            using JsonDocument document = A(responseBody, response.StatusCode);
            // A missing or non-string error field gives null, which matches no case and falls
            // through to the throw.
            string? reason = document.RootElement.TryGetProperty("error", out JsonElement reasonElement)
                && reasonElement.ValueKind is JsonValueKind.String
                    ? reasonElement.GetString()
                    : null;

            switch (reason)
            {
                case "both_pro":
                    return BindOutcome.BothPro;

                case "conflict":
                    // The 409 body carries a preview next to error; it alone describes the merge, no second round trip.
                    document.RootElement.TryGetProperty("preview", out JsonElement preview);

                    // If preview is absent, TryGetProperty leaves a default JsonElement (ValueKind
                    // Undefined), and MergePreview.Parse receives that.
                    return BindOutcome.Conflict(MergePreview.Parse(preview));
            }
        }

        // Reached for every non-2xx status except a 409 whose reason is both_pro or conflict.
        throw A(response, BackendError.TryParse(responseBody));
    }

    /// <summary>清空交互记录;给出 <paramref name="beforeMs"/> 时只清该时间戳之前的。非法时间戳直接拒绝,不发请求。</summary>
    public async Task ClearInteractionLogsAsync(double? beforeMs, CancellationToken cancellationToken)
    {
        // Without beforeMs this path clears every log.
        string path = "/me/interaction-logs";

        if (beforeMs.HasValue)
        {
            double before = beforeMs.GetValueOrDefault();

            // A rejected timestamp must throw here; if it were skipped instead, the unfiltered
            // path would go out and clear all logs.
            if (!A(before, out string beforeText))
                throw new ArgumentOutOfRangeException(nameof(beforeMs), before, "非法的 before 时间戳(NaN / 负数 / 超出 long 范围),疑似账本被破坏 —— 拒绝发出这次清空。");

            path = "/me/interaction-logs?before=" + beforeText;
        }

        await A(HttpMethod.Delete, path, null, cancellationToken, null);
    }

    /// <summary>云端剪贴板:不带 <paramref name="change"/> 时只拉列表,带上时先入云一条;两种情况都返回服务端的最新列表。</summary>
    public async Task<IReadOnlyList<CloudClipItem>> SyncCloudClipboardAsync(CloudClipChange? change, CancellationToken cancellationToken, string? boundTo)
    {
        // A null change means GET with no body, and otherwise POST with the serialized change;
        // boundTo is passed through unchanged.
        string responseBody = await A(
            change is null ? HttpMethod.Get : HttpMethod.Post,
            "/me/clipboard",
            change is null ? null : JsonSerializer.Serialize(change, aBZ),
            cancellationToken,
            boundTo);

        // A literal JSON null deserializes to null and is turned into a JsonException, so callers
        // never get a null list.
        return (JsonSerializer.Deserialize<bf>(responseBody, aBZ) ?? throw new JsonException()).Items;
    }

    /// <summary>GET 一个包体,并验证其中 <paramref name="arrayProperty"/> 是数组;原样返回包体。</summary>
    private async Task<string> GetArrayPayloadAsync(string path, CancellationToken cancellationToken, string arrayProperty)
    {
        string responseBody = await A(HttpMethod.Get, path, null, cancellationToken, null);

        using JsonDocument document = A(responseBody, HttpStatusCode.OK);

        // The check fails on a non-object root, a missing property or a non-array value, so
        // {"items":{}} is rejected when arrayProperty is "items".
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty(arrayProperty, out JsonElement items)
            || items.ValueKind != JsonValueKind.Array)
            throw new BackendException(200, new BackendError("malformed_response", BackendException.ServiceUnavailableMessage));

        // The original string is returned unchanged, and callers parse it again themselves.
        return responseBody;
    }

    /// <summary>创建 Alipay 订单。返回收银台 —— 由调用方打开。</summary>
    public async Task<AlipayOrder> CreateAlipayOrderAsync(string planId, CancellationToken cancellationToken)
    {
        string token = abC.SessionToken();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(abb.BaseUrl, "/pay/alipay/create"))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { planId }), Encoding.UTF8, "application/json")
        };
        A(request, token);
        using HttpResponseMessage response = await A(abB, request, cancellationToken, HttpCompletionOption.ResponseContentRead);
        string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        // Errors are mapped the same way as in BindAsync, but a 409 here gets no special handling.
        if (!response.IsSuccessStatusCode)
            throw A(response, BackendError.TryParse(responseBody));
        // A 2xx response that Parse cannot use is reported as malformed_response with status 200.
        return AlipayOrder.Parse(responseBody)
            ?? throw new BackendException(200, new BackendError("malformed_response", "服务端未返回可用的收银台"));
    }

    /// <summary>账号删除:先拿一次性 token 再 DELETE。期间账号若已切换,按取消处理。</summary>
    public async Task DeleteAccountAsync(CancellationToken cancellationToken)
    {
        // The account key is captured once and used for both calls, then compared again after the
        // DELETE.
        string? boundTo = AccountKey.Of(abC.Get());
        string challenge = await A(HttpMethod.Post, "/me/deletion-challenge", null, cancellationToken, boundTo);
        using JsonDocument challengeDoc = A(challenge, HttpStatusCode.OK);
        // GetProperty throws KeyNotFoundException if the challenge response has no token field.
        var confirmation = JsonSerializer.Serialize(
            new { token = challengeDoc.RootElement.GetProperty("token").GetString(), target = "DELETE_MY_ACCOUNT" },
            abh);
        await A(HttpMethod.Delete, "/me", confirmation, cancellationToken, boundTo);

        // If the signed-in account changed during the exchange, the method throws
        // OperationCanceledException even though the DELETE has already returned.
        if (AccountKey.Of(abC.Get()) != boundTo)
            throw new OperationCanceledException();
    }

    /// <summary>按 requestId 独立删除交互日志;删除日志绝不触发全量记忆清空。</summary>
    public async Task DeleteInteractionLogAsync(string requestId, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace-only id throws before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        await A(HttpMethod.Delete, "/me/interaction-logs/" + C(requestId), null, cancellationToken, null);
    }

    /// <summary>按 seq 删除云端记忆。返回是否真有这条(false = 本来就不在)。</summary>
    public async Task<bool> DeleteCloudMemoryBySeqAsync(int seq, CancellationToken cancellationToken)
        => B(await A(HttpMethod.Delete, "/me/memories/" + seq.ToString(CultureInfo.InvariantCulture), null, cancellationToken, null));
}
