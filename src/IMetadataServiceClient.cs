/*
 * Defines the contract for a client of a case metadata service. It covers creating cases and
 * comments with attachments, and reading, searching, paging and deleting cases. It also covers
 * approving or rejecting cases, reading permissions and full comments, and fetching attachments or
 * raw data. Every call takes an access token, and every call except GetDataAsync takes it first.
 * Most asynchronous operations come in pairs, one with a CancellationToken and one without, and
 * resources are addressed by Guid, by location string or by Uri. A smaller synchronous group
 * mirrors some asynchronous calls, and an obsolete group keeps older string-typed and file-list
 * creation overloads callable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanlaZa.Communicate.MetadataService.Dto;
using LanlaZa.Communicate.MetadataService.Dto.Create;
using Comment = LanlaZa.Communicate.MetadataService.Dto.Create.Comment;
using Case = LanlaZa.Communicate.MetadataService.Dto.Create.Case;
using Attachment = LanlaZa.Communicate.MetadataService.Dto.Create.Attachment;
using Create = LanlaZa.Communicate.MetadataService.Dto.Create;

namespace LanlaZa.Communicate.MetadataService.Client
{
	public interface IMetadataServiceClient
	{
		#region Task based
		/// <summary>
		/// Same as the next overload but without cancellation; a call that passes only attachments
		/// after the case type binds here.
		/// </summary>
		Task<string> CreateCaseAsync(
			string token,
			Case model,
			CaseType caseType,
			params Attachment[] attachments);

		/// <summary>
		/// The CancellationToken sits before the params array, so it must be passed positionally or
		/// by name to reach this overload. The task's result is the service's string reply.
		/// </summary>
		Task<string> CreateCaseAsync(
			string token,
			Case model,
			CaseType caseType,
			CancellationToken cancellationToken = default(CancellationToken),
			params Attachment[] attachments);

		/// <summary>
		/// A comment is attached to an existing case by its Guid, optionally with files, and
		/// nothing is returned.
		/// </summary>
		Task AddCommentAsync(
			string token,
			Guid caseId,
			Comment comment,
			params Attachment[] attachments);

		Task AddCommentAsync(
			string token,
			Guid caseId,
			Comment comment,
			CancellationToken ct,
			params Attachment[] attachments);

		/// <summary>
		/// The string and Uri forms fetch the same case; the string form is turned into a Uri by
		/// the implementation.
		/// </summary>
		Task<Dto.Case> GetCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		Task<Dto.Case> GetCaseAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// GetCasesAsync(token, 2) binds here because an int cannot convert to CancellationToken;
		/// page defaults to 0.
		/// </summary>
		Task<CaseList> GetCasesAsync(string token, int page = 0);

		Task<CaseList> GetCasesAsync(string token, CancellationToken cancellationToken = default(CancellationToken), int page = 0);

		/// <summary>
		/// Generic GET for any location, returning the response content typed as T.
		/// </summary>
		Task<T> GetAsync<T>(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// The searchTerm is escaped before it is put into the query string.
		/// </summary>
		Task<CaseList> SearchCasesAsync(string token, string searchTerm, CancellationToken cancellationToken = default(CancellationToken), int page = 0);

		/// <summary>
		/// Returns cases changed since from; the next overload also bounds the range with to.
		/// </summary>
		Task<IEnumerable<UpdatedCase>> GetUpdatedCasesAsync(string token, DateTime from, CancellationToken cancellationToken = default(CancellationToken));

		Task<IEnumerable<UpdatedCase>> GetUpdatedCasesAsync(string token, DateTime from, DateTime to, CancellationToken cancellationToken = default(CancellationToken));

		Task<Stream> GetAttachmentAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		Task<Stream> GetAttachmentAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Writes the resource into targetStream instead of returning it and reports progress
		/// through progressAction; unlike every other call, the address comes before the token.
		/// </summary>
		Task GetDataAsync(
			Uri relativeUri,
			string token,
			Stream targetStream,
			Action<float> progressAction,
			CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Fetches one increment of a case, addressed by both the case id and the increment id.
		/// </summary>
		Task<CaseIncrement> GetCaseIncrementAsync(string token, Guid caseId, Guid incrementId, CancellationToken cancellationToken = default(CancellationToken));

		Task DeleteCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		Task DeleteCaseAsync(string token, Uri location, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Approval and rejection each accept either a case location string or a case Guid.
		/// </summary>
		Task ApproveCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		Task ApproveCaseAsync(string token, Guid caseId, CancellationToken cancellationToken = default(CancellationToken));

		Task RejectCaseAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		Task RejectCaseAsync(string token, Guid caseId, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Reads the permissions resource that belongs to the case at location.
		/// </summary>
		Task<Permissions> GetPermissionsAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken));

		/// <summary>
		/// Uploads further attachments to an existing case at location and returns the attachment
		/// descriptions from the response.
		/// </summary>
		Task<List<Dto.Attachment>> AddAttachmentsAsync(string token, string location, params Create.Attachment[] attachments);

		Task<List<Dto.Attachment>> AddAttachmentsAsync(string token, string location, CancellationToken cancellationToken = default(CancellationToken), params Create.Attachment[] attachments);

		/// <summary>
		/// Fetches the full text of a comment as a plain string.
		/// </summary>
		Task<String> GetFullCommentAsync(
			string token,
			Uri location,
			CancellationToken cancellationToken = default(CancellationToken));

		#endregion

		#region Sync

		/// <summary>
		/// Unlike CreateCaseAsync, synchronous creation takes the case type as a raw string rather
		/// than the CaseType enum.
		/// </summary>
		string CreateCase(
			string token,
			Case model,
			string caseType,
			params Attachment[] attachments);

		void AddComment(
			string token,
			Guid caseId,
			Comment comment,
			params Attachment[] attachments);

		Dto.Case GetCase(string token, string location);

		Dto.Case GetCase(string token, Uri location);

		/// <summary>
		/// The synchronous listing and search take a page but no cancellation token.
		/// </summary>
		CaseList GetCases(string token, int page = 0);

		CaseList SearchCases(string token, string searchTerm, int page = 0);

		/// <summary>
		/// The synchronous update queries mirror the asynchronous from and from/to overloads.
		/// </summary>
		IEnumerable<UpdatedCase> GetUpdatedCases(string token, DateTime from);

		IEnumerable<UpdatedCase> GetUpdatedCases(string token, DateTime from, DateTime to);

		CaseIncrement GetCaseIncrement(string token, Guid caseId, Guid incrementId);

		Stream GetAttachment(string token, string location);

		Stream GetAttachment(string token, Uri location);

		void DeleteCase(string token, string location);

		void DeleteCase(string token, Uri location);

		#endregion

		#region Obsolete

		/// <summary>
		/// Obsolete with error set to false, so callers get a compiler warning rather than an
		/// error; the same holds for the two members below.
		/// </summary>
		[Obsolete("Use the CreateCaseAsync(string, Case, CaseType, params Attachment[]) overload instead", false)]
		Task<string> CreateCaseAsync(
			string token,
			Case model,
			string caseType,
			params Attachment[] attachments);

		/// <summary>
		/// Takes files as a list of Stream/string pairs instead of Attachment objects.
		/// </summary>
		[Obsolete("Use the CreateCaseAsync(string, Case, string, params Attachment[]) overload instead", false)]
		Task<string> CreateCaseAsync(
			string token,
			Case model,
			string caseType,
			List<KeyValuePair<Stream, string>> files);

		[Obsolete("Use the CreateCase(string, Case, string, params Attachment[]) overload instead", false)]
		string CreateCase(
			string token,
			Case model,
			string caseType,
			List<KeyValuePair<Stream, string>> files);

		#endregion
	}
}
