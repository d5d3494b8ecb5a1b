/*
 * Implements the case metadata client by turning each call into one HTTP request through an
 * injected IHttpRequestExecutor, the only state the class keeps. Each asynchronous method builds a
 * relative or absolute Uri from a case id, paging or search values, or a caller-supplied location.
 * It then picks the HTTP verb, forwards the token and cancellation token, and returns the
 * response's Content where a result is expected. Overloads without a CancellationToken forward
 * default(CancellationToken) to the fuller overload. The synchronous methods wrap the asynchronous
 * ones in lambdas and hand them to SynchronousExecutor, so both paths share the same request code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LanlaZa.Communicate.Http;
using LanlaZa.Communicate.Http.Synchronous;
using LanlaZa.Communicate.MetadataService.Dto;
using LanlaZa.Communicate.MetadataService.Dto.Create;
using Comment = LanlaZa.Communicate.MetadataService.Dto.Create.Comment;
using Case = LanlaZa.Communicate.MetadataService.Dto.Create.Case;
using Attachment = LanlaZa.Communicate.MetadataService.Dto.Create.Attachment;
using Create = LanlaZa.Communicate.MetadataService.Dto.Create;

namespace LanlaZa.Communicate.MetadataService.Client
{
	public class MetadataServiceClient : IMetadataServiceClient
	{
		/// <summary>
		/// Set once by the constructor and used for every request; a null here is stored as given
		/// and surfaces as a NullReferenceException at the first request.
		/// </summary>
		private readonly IHttpRequestExecutor _requestExecutor;

		#region Synchronous

		/// <summary>
		/// Obsolete file-list form, run synchronously through the matching asynchronous overload
		/// with no cancellation.
		/// </summary>
		public string CreateCase(
			string token,
			Case model,
			string caseType,
			List<KeyValuePair<Stream, string>> files)
		{
			return ExecuteSynchronously(() => CreateCaseAsync(token, model, caseType, files));
		}

		/// <summary>
		/// Dispatches to the string-typed asynchronous overload, so caseType is appended to the
		/// query verbatim, without the enum-to-parameter mapping.
		/// </summary>
		public string CreateCase(
			string token,
			Case model,
			string caseType,
			params Attachment[] attachments)
		{
			return ExecuteSynchronously(() => CreateCaseAsync(token, model, caseType, attachments));
		}

		/// <summary>
		/// new Uri(string) accepts only absolute addresses, so a relative location throws
		/// UriFormatException before any request; the same holds for every string-location overload
		/// here.
		/// </summary>
		public Dto.Case GetCase(string token, string location)
		{
			return GetCase(token, new Uri(location));
		}

		public Dto.Case GetCase(string token, Uri location)
		{
			// The lambda defers the call, so the task is created only when the delegate is
			// invoked.
			return ExecuteSynchronously(() => GetCaseAsync(token, location));
		}

		public CaseList GetCases(string token, int page = 0)
		{
			return ExecuteSynchronously(() => GetCasesAsync(token, page));
		}

		public CaseList SearchCases(string token, string searchTerm, int page = 0)
		{
			// Binds to the three-argument SearchCasesAsync overload, which exists only on this
			// class, not on the interface.
			return ExecuteSynchronously(() => SearchCasesAsync(token, searchTerm, page));
		}

		public Stream GetAttachment(string token, string location)
		{
			return GetAttachment(token, new Uri(location));
		}

		public Stream GetAttachment(string token, Uri location)
		{
			return ExecuteSynchronously(() => GetAttachmentAsync(token, location));
		}

		public void DeleteCase(string token, string location)
		{
			DeleteCase(token, new Uri(location));
		}

		public void DeleteCase(string token, Uri location)
		{
			// Uses the non-generic ExecuteSynchronously because deletion yields no result.
			ExecuteSynchronously(() => DeleteCaseAsync(token, location));
		}

		public IEnumerable<UpdatedCase> GetUpdatedCases(string token, DateTime from)
		{
			return ExecuteSynchronously(() => GetUpdatedCasesAsync(token, from));
		}

		public IEnumerable<UpdatedCase> GetUpdatedCases(string token, DateTime from, DateTime to)
		{
			return ExecuteSynchronously(() => GetUpdatedCasesAsync(token, from, to));
		}

		public CaseIncrement GetCaseIncrement(string token, Guid caseId, Guid incrementId)
		{
			return ExecuteSynchronously(() => GetCaseIncrementAsync(token, caseId, incrementId));
		}

		public void AddComment(string token, Guid caseId, Comment comment, params Attachment[] attachments)
		{
			ExecuteSynchronously(() => AddCommentAsync(token, caseId, comment, attachments));
		}


		#endregion

		#region Helpers

		/// <summary>
		/// Takes a task-producing delegate rather than a Task, so the work begins only when
		/// SynchronousExecutor invokes it.
		/// </summary>
		protected static void ExecuteSynchronously(Func<Task> function)
		{
			SynchronousExecutor.ExecuteSynchronously(function);
		}

		/// <summary>
		/// Result-returning variant; the value comes back from SynchronousExecutor.
		/// </summary>
		protected static T ExecuteSynchronously<T>(Func<Task<T>> function)
		{
			return SynchronousExecutor.ExecuteSynchronously(function);
		}

		#endregion

		public MetadataServiceClient(IHttpRequestExecutor requestExecutor)
		{
			_requestExecutor = requestExecutor;
		}

		public async Task<string> CreateCaseAsync(
			string token,
			Case model,
			CaseType caseType,
			params Attachment[] attachments)
		{
			// default(CancellationToken) can never be signalled, so this overload runs to
			// completion or failure.
			return await CreateCaseAsync(token, model, caseType, default(CancellationToken), attachments);
		}

		public async Task<string> CreateCaseAsync(
			string token,
			Case model,
			CaseType caseType,
			CancellationToken cancellationToken,
			params Attachment[] attachments)
		{
			// AsParameterName turns CaseType.SmileDesign into "smileDesign", giving
			// cases?caseType=smileDesign; an undefined enum value throws before any request is
			// made.
			var relativeUri = new Uri("cases?caseType=" + caseType.AsParameterName(), UriKind.Relative);
			// The attachments are converted by ToKeyValuePairs and posted together with the model
			// in a single request.
			var files = attachments.ToKeyValuePairs();
			var response = await _requestExecutor.GetResponseAsync<string>(HttpMethod.Post, relativeUri, token, cancellationToken, model, files);
			// Content is the service's string reply, returned unchanged to the caller.
			return response.Content;
		}

		public async Task AddCommentAsync(
			string token,
			Guid caseId,
			Comment comment,
			params Attachment[] attachments)
		{
			await AddCommentAsync(token, caseId, comment, default(CancellationToken), attachments);
		}

		public async Task AddCommentAsync(
			string token,
			Guid caseId,
			Comment comment,
			CancellationToken cancellationToken,
			params Attachment[] attachments)
		{
			// The Guid interpolates in its default hyphenated form, 32 hex digits grouped
			// 8-4-4-4-12.
			var relativeUri = new Uri($"cases/{caseId}/comment", UriKind.Relative);
			var files = attachments.ToKeyValuePairs();
			// object serves as the response type because the result is discarded; the awaited task
			// carries only completion or the executor's exception.
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Post, relativeUri, token, cancellationToken, comment, files);
		}

		public async Task<Dto.Case> GetCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			return await GetCaseAsync(token, new Uri(location), cancellationToken);
		}

		public async Task<Dto.Case> GetCaseAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// location is passed as given, so it may be relative or absolute.
			var response = await _requestExecutor.GetResponseAsync<Dto.Case>(HttpMethod.Get, location, token, cancellationToken);
			return response.Content;
		}

		/// <summary>
		/// Shares the GET path of GetCaseAsync but lets the caller choose the content type.
		/// </summary>
		public async Task<T> GetAsync<T>(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken))
		{
			var response = await _requestExecutor.GetResponseAsync<T>(HttpMethod.Get, location, token, cancellationToken);
			return response.Content;
		}

		public async Task<Stream> GetAttachmentAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			return await GetAttachmentAsync(token, new Uri(location), cancellationToken);
		}

		public async Task<Stream> GetAttachmentAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The byte-stream call returns the attachment as a Stream; this method does not
			// dispose it, so the caller must.
			var response = await _requestExecutor.GetResponseAsByteStreamAsync(HttpMethod.Get, location, token, cancellationToken);
			return response.Content;
		}

		public async Task<CaseList> GetCasesAsync(string token, int page = 0)
		{
			return await GetCasesAsync(token, default(CancellationToken), page);
		}

		public async Task<CaseList> GetCasesAsync(string token, CancellationToken cancellationToken, int page = 0)
		{
			// page is not validated, so 3 gives cases?page=3 and -1 is sent as cases?page=-1.
			var relativeUri = new Uri($"cases?page={page}", UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<CaseList>(HttpMethod.Get, relativeUri, token, cancellationToken);
			return response.Content;
		}

		public async Task<CaseList> SearchCasesAsync(string token, string searchTerm, int page = 0)
		{
			return await SearchCasesAsync(token, searchTerm, default(CancellationToken), page);
		}

		public async Task<CaseList> SearchCasesAsync(string token, string searchTerm, CancellationToken cancellationToken, int page = 0)
		{
			// EscapeDataString percent-encodes reserved characters, so "a&b c" becomes a%26b%20c
			// and cannot split the query; a null searchTerm throws ArgumentNullException.
			var relativeUri = new Uri($"cases/search?page={page}&searchString={Uri.EscapeDataString(searchTerm)}", UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<CaseList>(HttpMethod.Get, relativeUri, token, cancellationToken);
			return response.Content;
		}

		public async Task DeleteCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			await DeleteCaseAsync(token, new Uri(location), cancellationToken);
		}

		public async Task DeleteCaseAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// A DELETE with no body; the response content is ignored.
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Delete, location, token, cancellationToken);
		}

		public async Task ApproveCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The state segment is appended to the caller's text, so location must be absolute,
			// and a trailing slash would yield an empty segment before state.
			var resourceUri = new Uri(location + "/state/approved");
			// A PUT with no body; the target path alone selects the new state.
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Put, resourceUri, token, cancellationToken);
		}

		public async Task ApproveCaseAsync(string token, Guid caseId, CancellationToken cancellationToken = default(CancellationToken))
		{
			// The id form builds a relative path from the case id instead of taking a location.
			var relativeUri = new Uri($"cases/{caseId}/state/approved", UriKind.Relative);
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Put, relativeUri, token, cancellationToken);
		}

		public async Task RejectCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Mirrors approval, with the rejected segment appended instead.
			var resourceUri = new Uri(location + "/state/rejected");
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Put, resourceUri, token, cancellationToken);
		}

		public async Task RejectCaseAsync(string token, Guid caseId, CancellationToken cancellationToken = default(CancellationToken))
		{
			var relativeUri = new Uri($"cases/{caseId}/state/rejected", UriKind.Relative);
			await _requestExecutor.GetResponseAsync<object>(HttpMethod.Put, relativeUri, token, cancellationToken);
		}

		public async Task<Permissions> GetPermissionsAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Appends /permissions to location, which must parse as an absolute Uri.
			var resourceUri = new Uri(location + "/permissions");
			var response = await _requestExecutor.GetResponseAsync<Permissions>(HttpMethod.Get, resourceUri, token, cancellationToken);
			return response.Content;
		}

		public async Task<IEnumerable<UpdatedCase>> GetUpdatedCasesAsync(string token, DateTime from, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Format s writes yyyy-MM-ddTHH:mm:ss with no fractional seconds and no offset, so
			// sub-second precision and the DateTime's Kind are not sent.
			var relativeUri = new Uri($"updatedcases?from={from:s}", UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<IEnumerable<UpdatedCase>>(HttpMethod.Get, relativeUri, token, cancellationToken);
			return response.Content;
		}

		public async Task<IEnumerable<UpdatedCase>> GetUpdatedCasesAsync(string token, DateTime from, DateTime to, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Both bounds use the same s format, and nothing here checks that from precedes to.
			var relativeUri = new Uri($"updatedcases?from={from:s}&to={to:s}", UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<IEnumerable<UpdatedCase>>(HttpMethod.Get, relativeUri, token, cancellationToken);
			return response.Content;
		}

		public async Task<CaseIncrement> GetCaseIncrementAsync(string token, Guid caseId, Guid incrementId, CancellationToken cancellationToken = default(CancellationToken))
		{
			var relativeUri = new Uri($"cases/{caseId}/increments/{incrementId}", UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<CaseIncrement>(HttpMethod.Get, relativeUri, token, cancellationToken);
			return response.Content;
		}

		public async Task<CaseIncrement> GetCaseIncrementAsync(string token, UpdatedCase updatedCase, CancellationToken cancellationToken = default(CancellationToken))
		{
			// Follows IncrementHref from an UpdatedCase instead of building the path; this
			// overload is on the concrete class only, and a null updatedCase throws
			// NullReferenceException.
			var response = await _requestExecutor.GetResponseAsync<CaseIncrement>(HttpMethod.Get, updatedCase.IncrementHref, token, cancellationToken);
			return response.Content;
		}

		public async Task<List<Dto.Attachment>> AddAttachmentsAsync(string token, string location, params Create.Attachment[] attachments)
		{
			return await AddAttachmentsAsync(token, location, default(CancellationToken), attachments);
		}

		public async Task<List<Dto.Attachment>> AddAttachmentsAsync(string token, string location, CancellationToken cancellationToken, params Create.Attachment[] attachments)
		{
			// Builds an absolute Uri from location plus /attachments.
			var resourceUri = new Uri($"{location}/attachments");
			var files = attachments.ToKeyValuePairs();
			// null is passed as the model, so unlike case creation only the files are posted.
			var response = await _requestExecutor.GetResponseAsync<List<Dto.Attachment>>(HttpMethod.Post, resourceUri, token, cancellationToken, null, files);
			return response.Content;
		}

		public async Task GetDataAsync(
			Uri relativeUri,
			string token,
			Stream targetStream,
			Action<float> progressAction,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Writes the body into targetStream through the executor and returns nothing; this
			// method neither creates nor disposes targetStream.
			await _requestExecutor.WriteResponseContentToStreamAsync(HttpMethod.Get, relativeUri, token, cancellationToken, targetStream, progressAction);
		}

		public async Task<string> GetFullCommentAsync(
			string token,
			Uri location,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Reads the comment at location as a string rather than as a DTO.
			var response = await _requestExecutor.GetResponseAsync<string>(HttpMethod.Get, location, token, cancellationToken);
			return response.Content;
		}


		#region Obsolete

		public async Task<string> CreateCaseAsync(
			string token,
			Case model,
			string caseType,
			List<KeyValuePair<Stream, string>> files)
		{
			// caseType is concatenated as given, so the caller must supply the service's spelling,
			// such as "common"; the file list is passed through and the call cannot be cancelled.
			var relativeUri = new Uri("cases?caseType=" + caseType, UriKind.Relative);
			var response = await _requestExecutor.GetResponseAsync<string>(HttpMethod.Post, relativeUri, token, default(CancellationToken), model, files);
			return response.Content;
		}

		public async Task<string> CreateCaseAsync(
			string token,
			Case model,
			string caseType,
			params Attachment[] attachments)
		{
			var relativeUri = new Uri("cases?caseType=" + caseType, UriKind.Relative);
			// Converts the attachments the same way as the CaseType overload; only the query
			// spelling comes from the caller.
			var files = attachments.ToKeyValuePairs();
			var response = await _requestExecutor.GetResponseAsync<string>(HttpMethod.Post, relativeUri, token, default(CancellationToken), model, files);
			return response.Content;
		}

		#endregion
	}
}
