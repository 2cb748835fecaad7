/*
 * Sends dictation audio and queued learning outcomes and dictionary deletions to the backend for
 * the signed-in account. Learning outcomes live in a JSON file that outcomesGate guards. The
 * pending outcome is merged into that file and saved first, then each outcome is posted and
 * removed once the backend accepts it. Both dictation methods build the body once and send a fresh
 * request on each retry, all under one deadline; the streaming one reads server-sent events when
 * the backend returns them.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Zendalin.Core;
using Zendalin.Core.Dictate;
using Zendalin.Core.Settings;

namespace Zendalin.Net;

/// <summary>Talks to the Zendalin backend over its REST API.</summary>
public sealed partial class ZendalinBackendClient : ISettingsSyncApi
{
	public async Task<string?> DeliverDictateLearningAsync(DictateLearningOutcome? pending, string? expectedAccount)
	{
		string? account = AccountKey.Of(sessionTokenStore.Get());
		// Gives up when nobody is signed in or the caller's expected account no longer matches the
		// session.
		if (account is null || expectedAccount is not null && expectedAccount != account)
		{ return null; }
		// Stamping the current account lets the loop below pick out only this account's queued
		// outcomes.
		pending = pending is null ? null : pending with { Account = account };
		string? term = null;
		await outcomesGate.WaitAsync().ConfigureAwait(false);
		try
		{
			string path = GetOutcomesPath();
			string? dir = Path.GetDirectoryName(path);
			// With nothing new to queue and no file, skip disk and network entirely.
			if (pending is null && !File.Exists(path))
			{ return null; }
			List<DictateLearningOutcome> outcomes = File.Exists(path)
				? JsonSerializer.Deserialize<List<DictateLearningOutcome>>(await File.ReadAllTextAsync(path).ConfigureAwait(false), CamelCaseJsonOptions) ?? []
				: [];
			// Contains relies on the outcome's equality, so an equal outcome is not queued twice.
			if (pending is not null && !outcomes.Contains(pending)) { outcomes.Add(pending); }
			// Entries without an account are dropped and only the newest 128 are kept; for
			// example, 130 stored entries lose the two oldest.
			outcomes = outcomes.Where(static item => item.Account is not null).TakeLast(128).ToList();
			// The queue is persisted before any network call, so the pending outcome survives a
			// failed send.
			await SaveAsync().ConfigureAwait(false);
			foreach (DictateLearningOutcome outcome in outcomes.Where(item => item.Account == account).ToList())
			{
				// Stops if the user switched accounts mid-loop, leaving the rest for that
				// account's next call.
				if (account != AccountKey.Of(sessionTokenStore.Get())) { break; }
				// Only the caller's pending outcome is sent as shared and may yield a learned
				// term.
				bool shared = pending is not null && outcome == pending;
				try
				{
					using CancellationTokenSource cts = new(DictateOutcomeTimeout);
					string response = await SendBackendRequestAsync(HttpMethod.Post, "/me/dictate/outcome", SerializeOutcome(outcome, shared), cts.Token, account).ConfigureAwait(false);
					if (shared && account == AccountKey.Of(sessionTokenStore.Get()))
					{ term = DictLearnNotice.FirstLearnedTerm(response); }
				}
				catch (BackendException exception) when (exception.StatusCode is 404) { }
				catch { break; }
				// A 404 reaches here, so the outcome is dropped as handled; any other failure
				// breaks first and keeps it queued.
				outcomes.Remove(outcome);
				await SaveAsync().ConfigureAwait(false);
			}

			async Task SaveAsync()
			{
				if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
				// Writing a temp file and then swapping it in keeps a crash from leaving a
				// half-written queue.
				await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(outcomes, CamelCaseJsonOptions)).ConfigureAwait(false);
				if (File.Exists(path))
				{ File.Replace(path + ".tmp", path, null); }
				else
				{ File.Move(path + ".tmp", path); }
			}
		}
		catch { }
		finally { outcomesGate.Release(); }
		// Any exception inside the gate is swallowed, so the caller gets the term found before the
		// failure, or null.
		return term;
	}

	public async Task<bool> DeliverDictionaryDeletionsAsync()
	{
		string? account = AccountKey.Of(sessionTokenStore.Get());
		// No deletions file counts as success for a signed-in user; no account counts as failure.
		if (account is null || !File.Exists(GetDeletionsPath())) { return account is not null; }
		await outboxGate.WaitAsync().ConfigureAwait(false);
		try
		{
			(List<DictionaryDeletion> deletions, bool ok) = await ReadDictionaryDeletionsAsync().ConfigureAwait(false);
			// Pushes only when the file was read successfully.
			return ok && await PushDictionaryDeletionsAsync(deletions, ok, account).ConfigureAwait(false);
		}
		finally { outboxGate.Release(); }
	}

	private async partial Task<DictateResult> ProcessDictateAsync(byte[] audio, int? durationMs, DictateContext context, CancellationToken cancellationToken)
	{
		string? token = sessionTokenStore.SessionToken();
		(byte[] body, string contentType) = DictateRequestBuilder.Build(audio, durationMs, context, false);
		string requestId = NewRequestId();
		using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// One deadline covers every retry attempt, scaled by the clip's duration.
		linked.CancelAfter(DictateTimeout(durationMs));
		// Each attempt builds a new request message but reuses the same body and request id.
		for (int attempt = 1; ; attempt++)
		{
			using HttpRequestMessage request = BuildDictateUploadRequest();
			using HttpResponseMessage response = await SendRequestAsync(longRunningHttp, request, linked.Token, HttpCompletionOption.ResponseContentRead);
			string responseBody = await response.Content.ReadAsStringAsync(linked.Token);
			if (response.IsSuccessStatusCode)
			{ return ParseDictateResponse(response, responseBody, requestId); }
			// WaitToRetryAsync decides whether to retry and waits before the next attempt;
			// otherwise the parsed backend error is thrown.
			if (!await WaitToRetryAsync(DictateEndpoint, response, responseBody, attempt, cancellationToken, linked.Token))
			{ throw CreateBackendException(response, BackendError.TryParse(responseBody)); }
		}

		HttpRequestMessage BuildDictateUploadRequest()
		{
			HttpRequestMessage request = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, DictateEndpoint)) { Content = new ByteArrayContent(body) };
			request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
			ApplyAuthHeaders(request, token);
			ApplyCommonHeaders(request, requestId);
			return request;
		}
	}

	private async Task<DictateResult> DictateStreamCoreAsync(byte[] audio, int? durationMs, DictateContext context, Action<string> onChunk, CancellationToken cancellationToken)
	{
		string? token = sessionTokenStore.SessionToken();
		(byte[] body, string contentType) = DictateRequestBuilder.Build(audio, durationMs, context, true);
		string requestId = NewRequestId();
		using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		linked.CancelAfter(DictateTimeout(durationMs));
		for (int attempt = 1; ; attempt++)
		{
			using HttpRequestMessage request = BuildDictateStreamRequest();
			using HttpResponseMessage response = await SendRequestAsync(longRunningHttp, request, linked.Token, HttpCompletionOption.ResponseHeadersRead);
			// Headers-only reading means the body is read here only for errors, since success
			// bodies may be streamed.
			if (!response.IsSuccessStatusCode)
			{
				string responseBody = await response.Content.ReadAsStringAsync(linked.Token);
				if (await WaitToRetryAsync(DictateEndpoint, response, responseBody, attempt, cancellationToken, linked.Token))
				{ continue; }
				throw CreateBackendException(response, BackendError.TryParse(responseBody));
			}
			// A backend that answers without an event stream is parsed like the non-streaming
			// reply.
			if (response.Content.Headers.ContentType?.MediaType != "text/event-stream")
			{ return ParseDictateResponse(response, await response.Content.ReadAsStringAsync(linked.Token), requestId); }
			return await ReadDictateStreamAsync(response, onChunk, requestId, linked.Token);
		}

		HttpRequestMessage BuildDictateStreamRequest()
		{
			HttpRequestMessage request = new(HttpMethod.Post, new Uri(backendConfig.BaseUrl, DictateEndpoint)) { Content = new ByteArrayContent(body) };
			request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
			ApplyAuthHeaders(request, token);
			ApplyCommonHeaders(request, requestId);
			return request;
		}
	}
}
