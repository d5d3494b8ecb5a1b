using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanlaZa.Communicate.Http
{
	/// <summary>
	/// Sends a request with a bearer token. Any answer other than a success throws
	/// HttpRequestException carrying the status code.
	/// </summary>
	public interface IHttpRequestExecutor
	{
		/// <summary>
		/// A model or files are sent as multipart/form-data. The body of the answer is read as
		/// JSON into T, and an empty body gives default(T).
		/// </summary>
		Task<HttpResponse<T>> GetResponseAsync<T>(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken,
			object model = null,
			List<KeyValuePair<Stream, string>> files = null);

		/// <summary>
		/// The caller owns the stream in the answer and must dispose it.
		/// </summary>
		Task<HttpResponse<Stream>> GetResponseAsByteStreamAsync(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken);

		/// <summary>
		/// The body is copied into targetStream, and progressAction gets the fraction done of the
		/// Content-Length. The target stream is neither reset nor disposed.
		/// </summary>
		Task WriteResponseContentToStreamAsync(
			HttpMethod method,
			Uri uri,
			string token,
			CancellationToken cancellationToken,
			Stream targetStream,
			Action<float> progressAction);
	}
}
