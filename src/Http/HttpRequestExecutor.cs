/*
 * Turns each call into a bearer-authenticated HTTP request on one shared HttpClient. The three
 * public methods all go through SendAsync, which sets the Authorization header, disposes any
 * non-success response and throws an HttpRequestException carrying its status. GetResponseAsync
 * builds a multipart body only when there is a model or at least one file, and it parses the whole
 * answer as JSON. The two stream methods complete as soon as the headers arrive, so the body is
 * read as it comes in rather than buffered first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaZa.Communicate.Http
{
	/// <summary>
	/// Sends requests through an HttpClient whose BaseAddress is the service's address. Relative
	/// URIs resolve against it, and absolute ones are sent as they are.
	/// </summary>
	public class HttpRequestExecutor : IHttpRequestExecutor
	{
		/// <summary>
		/// Web defaults give camelCase names and case-insensitive reading, for both the model sent
		/// and the answers parsed.
		/// </summary>
		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

		private readonly HttpClient _httpClient;

		public HttpRequestExecutor(HttpClient httpClient)
		{
			_httpClient = httpClient;
		}

		public async Task<HttpResponse<T>> GetResponseAsync<T>(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken,
			object model = null,
			List<KeyValuePair<Stream, string>> files = null)
		{
			MultipartFormDataContent content = null;
			// With no model and a null or empty file list, content stays null and the request goes
			// without a body.
			if (model != null || files?.Count > 0)
			{
				content = new MultipartFormDataContent();
				if (model != null)
				{
					// The model travels as a single UTF-8 JSON part named "model".
					content.Add(new StringContent(JsonSerializer.Serialize(model, JsonOptions), Encoding.UTF8, "application/json"), "model");
				}
				foreach (var file in files ?? new List<KeyValuePair<Stream, string>>())
				{
					// Every file goes under the same part name "files", with the pair's value as
					// its file name; each stream is read when the request is sent.
					content.Add(new StreamContent(file.Key), "files", file.Value);
				}
			}
			using (var response = await SendAsync(method, uri, token, content, HttpCompletionOption.ResponseContentRead, cancellationToken))
			{
				// An empty body gives default(T), because parsing an empty string would throw a
				// JsonException.
				var body = await response.Content.ReadAsStringAsync(cancellationToken);
				return new HttpResponse<T>
				{
					Content = body.Length == 0 ? default(T) : JsonSerializer.Deserialize<T>(body, JsonOptions)
				};
			}
		}

		public async Task<HttpResponse<Stream>> GetResponseAsByteStreamAsync(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken)
		{
			// The response is left open: disposing the stream releases it.
			var response = await SendAsync(method, uri, token, null, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
			return new HttpResponse<Stream> { Content = await response.Content.ReadAsStreamAsync(cancellationToken) };
		}

		public async Task WriteResponseContentToStreamAsync(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken,
			Stream targetStream,
			Action<float> progressAction)
		{
			using (var response = await SendAsync(method, uri, token, null, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
			using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
			{
				// ContentLength is null when the server sends no length, and then no progress is
				// reported.
				var length = response.Content.Headers.ContentLength;
				var buffer = new byte[81920];
				long written = 0;
				int read;
				// One read may return fewer bytes than the buffer holds; only a result of 0 ends
				// the copy.
				while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
				{
					await targetStream.WriteAsync(buffer, 0, read, cancellationToken);
					written += read;
					// A lifted comparison is false for null and for zero, so this never divides by
					// zero.
					if (length > 0)
					{
						// This is the fraction written so far. For example, 81920 of 200000 bytes
						// gives about 0.41, and the value reaches 1 once all Content-Length bytes
						// are written.
						progressAction((float)written / length.Value);
					}
				}
			}
		}

		private async Task<HttpResponseMessage> SendAsync(
			HttpMethod method,
			Uri uri,
			string token,
			HttpContent content,
			HttpCompletionOption completionOption,
			CancellationToken cancellationToken)
		{
			// The request is not disposed, since that would dispose the caller's file streams.
			var request = new HttpRequestMessage(method, uri) { Content = content };
			// The header is set on each request, not on the shared HttpClient, so one executor can
			// serve different tokens.
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
			var response = await _httpClient.SendAsync(request, completionOption, cancellationToken);
			if (!response.IsSuccessStatusCode)
			{
				// The caller never receives this response, so it is released here; StatusCode and
				// ReasonPhrase stay readable after disposal.
				response.Dispose();
				// Callers read the status from the exception's StatusCode; the message reads, for
				// example, "The service answered 404 Not Found."
				throw new HttpRequestException($"The service answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
			}
			return response;
		}
	}
}
