/*
 * Sends delete, clear, clipboard, payment and account-removal requests to the backend, most
 * through SendBackendRequestAsync with paths built from invariant-formatted ids or URL-encoded
 * keys. Some methods reduce the reply to a bool via IsOkResponse. Others parse the JSON and throw
 * a BackendException with status 200 and a malformed_response error when the body lacks the
 * expected shape. Account deletion needs two calls in order: a challenge request whose token is
 * echoed back in the DELETE body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zendalin.Core;
using Zendalin.Core.Pay;

namespace Zendalin.Net;

public sealed partial class ZendalinBackendClient : Zendalin.Core.Settings.ISettingsSyncApi {
    public async Task<bool> DeleteSkillAsync(int skillId, CancellationToken ct = default) {
        // Formatting the id with the invariant culture keeps the path segment independent of the
        // current thread culture.
        return IsOkResponse(await SendBackendRequestAsync(HttpMethod.Delete, string.Concat("/me/skills/", skillId.ToString(System.Globalization.CultureInfo.InvariantCulture)), null, ct, null));
    }

    public async Task ClearInteractionLogsAsync(double? before, CancellationToken ct) {
        string path = "/me/interaction-logs";
        // With no cutoff the request carries no query, so nothing limits which logs the server
        // clears.
        if (before.HasValue) {
            double cutoffMsValue = before.GetValueOrDefault();
            // Throwing here means no request is sent at all, rather than falling back to the
            // unfiltered path.
            if (!TryFormatUnixMs(cutoffMsValue, out string text)) {
                throw new ArgumentOutOfRangeException(nameof(before), cutoffMsValue, "非法的 before 时间戳(NaN / 负数 / 超出 long 范围),疑似账本被破坏 —— 拒绝发出这次清空。");
            }
            path = "/me/interaction-logs?before=" + text;
        }
        await SendBackendRequestAsync(HttpMethod.Delete, path, null, ct, null);
    }

    public async partial Task<IReadOnlyList<CloudClipItem>> ClipboardAsync(string account, CloudClipChange? change, CancellationToken ct) {
        // A null change sends a GET with no body to fetch the list. A non-null change is
        // serialized and POSTed. Both calls return the resulting item list.
        string? body = change == null ? null : JsonSerializer.Serialize(change, WebJsonOptions);
        string text = await SendBackendRequestAsync(change == null ? HttpMethod.Get : HttpMethod.Post, "/me/clipboard", body, ct, account);
        // A JSON null body deserializes to null, which is turned into a JsonException instead of
        // returning null.
        return (JsonSerializer.Deserialize<ClipList>(text, WebJsonOptions) ?? throw new JsonException()).Items;
    }

    private sealed record ClipList(IReadOnlyList<CloudClipItem> Items);

    public async Task<bool> DeleteSoulAsync(string soulKey, CancellationToken ct = default) {
        // URL-encoding keeps characters such as slashes or question marks in the key inside this
        // single path segment.
        return IsOkResponse(await SendBackendRequestAsync(HttpMethod.Delete, string.Concat("/me/souls/", UrlEncode(soulKey)), null, ct, null));
    }

    public async partial Task<AlipayOrder> CreateAlipayOrderAsync(string plan, CancellationToken ct) {
        string? sessionToken = sessionTokenStore.SessionToken();
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(backendConfig.BaseUrl, "/pay/alipay/create")) {
            Content = new StringContent(JsonSerializer.Serialize(new { planId = plan }), Encoding.UTF8, "application/json")
        };
        ApplyAuthHeaders(request, sessionToken);
        using HttpResponseMessage response = await SendRequestAsync(http, request, ct, HttpCompletionOption.ResponseContentRead);
        string wire = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) {
            // The error body is parsed for a structured BackendError when possible before the
            // exception is built.
            throw CreateBackendException(response, BackendError.TryParse(wire));
        }
        // A success status with a body that AlipayOrder.Parse rejects is still treated as a
        // backend failure.
        return AlipayOrder.Parse(wire) ?? throw new BackendException(200, new BackendError("malformed_response", "服务端未返回可用的收银台"));
    }

    public async partial Task<AlipayOrderStatus> GetAlipayOrderStatusAsync(string outTradeNo, CancellationToken ct) {
        string wire = await SendBackendRequestAsync(HttpMethod.Get, "/pay/alipay/status?outTradeNo=" + UrlEncode(outTradeNo), null, ct, null);
        return AlipayOrderStatus.Parse(wire) ?? throw new BackendException(200, new BackendError("malformed_response", BackendException.ServiceUnavailableMessage));
    }

    public async Task DeleteAccountAsync(CancellationToken ct = default) {
        // The account key is captured once and passed to both requests, so the challenge and the
        // delete target the same account.
        string accountKey = AccountKey.Of(sessionTokenStore.Get());
        string json = await SendBackendRequestAsync(HttpMethod.Post, "/me/deletion-challenge", null, ct, accountKey);
        using JsonDocument doc = ParseJsonDocument(json, HttpStatusCode.OK);
        // The token comes from the challenge reply. GetProperty throws if the reply has no token
        // field.
        json = JsonSerializer.Serialize(new { token = doc.RootElement.GetProperty("token").GetString(), target = "DELETE_MY_ACCOUNT" }, UnicodeJsonOptions);
        await SendBackendRequestAsync(HttpMethod.Delete, "/me", json, ct, accountKey);
        // If the stored session now maps to a different account, the call ends with
        // OperationCanceledException instead of completing normally.
        if (AccountKey.Of(sessionTokenStore.Get()) != accountKey) {
            throw new OperationCanceledException();
        }
    }

    public async Task<bool> DeleteMemoryAsync(int memoryId, CancellationToken ct = default) {
        return IsOkResponse(await SendBackendRequestAsync(HttpMethod.Delete, string.Concat("/me/memories/", memoryId.ToString(System.Globalization.CultureInfo.InvariantCulture)), null, ct, null));
    }

    public async Task DeleteInteractionLogAsync(string requestId, CancellationToken ct) {
        // Blank ids are rejected before any request is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId, "requestId");
        await SendBackendRequestAsync(HttpMethod.Delete, string.Concat("/me/interaction-logs/", UrlEncode(requestId)), null, ct, null);
    }

    private async partial Task<string> GetArrayBodyAsync(string path, string propertyName, CancellationToken ct) {
        string json = await SendBackendRequestAsync(HttpMethod.Get, path, null, ct, null);
        using JsonDocument doc = ParseJsonDocument(json, HttpStatusCode.OK);
        // The root must be an object whose named property is an array. The raw JSON string is
        // returned unchanged, so the caller parses it again.
        if (doc.RootElement.ValueKind != JsonValueKind.Object || (!doc.RootElement.TryGetProperty(propertyName, out JsonElement value) || value.ValueKind != JsonValueKind.Array)) {
            throw new BackendException(200, new BackendError("malformed_response", BackendException.ServiceUnavailableMessage));
        }
        return json;
    }
}
