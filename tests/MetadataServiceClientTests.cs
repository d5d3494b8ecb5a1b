using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LanlaZa.Communicate.Http;
using LanlaZa.Communicate.MetadataService.Client;
using LanlaZa.Communicate.MetadataService.Dto.Create;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LanlaZa.Communicate.MetadataService.Client.Tests
{
	/// <summary>
	/// Each test runs MetadataServiceClient over HttpRequestExecutor against its own stand-in of
	/// the case metadata service.
	/// </summary>
	public class MetadataServiceClientTests : IDisposable
	{
		private const string Token = "test-token";

		private readonly WebApplicationFactory<Program> _service = new WebApplicationFactory<Program>();

		private readonly MetadataServiceClient _client;

		public MetadataServiceClientTests()
		{
			// CreateClient gives an HttpClient already aimed at the in-memory server, and the
			// executor sends every request through it.
			_client = new MetadataServiceClient(new HttpRequestExecutor(_service.CreateClient()));
		}

		public void Dispose()
		{
			_service.Dispose();
		}

		/// <summary>
		/// Each call makes a new MemoryStream over the UTF-8 bytes of text, positioned at 0, so the
		/// whole text is uploaded.
		/// </summary>
		private static Attachment File(string name, string text)
		{
			return new Attachment { Stream = new MemoryStream(Encoding.UTF8.GetBytes(text)), Name = name };
		}

		/// <summary>
		/// Returns the location string the client answers with; later calls use it as the case's
		/// link.
		/// </summary>
		private Task<string> CreateAsync(string title, params Attachment[] attachments)
		{
			return _client.CreateCaseAsync(Token, new Case { Title = title }, CaseType.Common, attachments);
		}

		private static List<string> Names(IEnumerable<Dto.Attachment> attachments)
		{
			return attachments.Select(a => a.Name).ToList();
		}

		#region Jobs

		[Fact]
		public async Task CreateCaseAsync_CreatesThePendingCaseWithItsAttachments()
		{
			// Two attachments check that their names come back in the order they were sent.
			var location = await CreateAsync("Broken crown", File("scan.stl", "solid"), File("photo.jpg", "jpeg"));
#pragma warning disable CS0618
			var listLocation = await _client.CreateCaseAsync(Token, new Case { Title = "Listed" }, "smileDesign",
				new List<KeyValuePair<Stream, string>> { new KeyValuePair<Stream, string>(new MemoryStream(new byte[] { 1 }), "one.bin") });
#pragma warning restore CS0618

			var created = await _client.GetCaseAsync(Token, location);
			// CaseType.Common arrives as "common", and every new case starts as "pending".
			Assert.Equal(("Broken crown", "common", "pending"), (created.Title, created.CaseType, created.State));
			Assert.Equal(new[] { "scan.stl", "photo.jpg" }, Names(created.Attachments));
			var listed = await _client.GetCaseAsync(Token, listLocation);
			Assert.Equal(("Listed", "smileDesign"), (listed.Title, listed.CaseType));
			Assert.Equal(new[] { "one.bin" }, Names(listed.Attachments));
		}

		[Fact]
		public async Task GetCaseAsync_AndGetAsync_ReadTheCaseByItsLinks()
		{
			var location = await CreateAsync("Read me");

			// The Uri overload must reach the same case as the string location, and GetAsync then
			// follows the absolute Href the case carries.
			var byUri = await _client.GetCaseAsync(Token, new Uri(location));
			var byHref = await _client.GetAsync<Dto.Case>(Token, byUri.Href);

			Assert.Equal("Read me", byUri.Title);
			Assert.Equal(byUri.Id, byHref.Id);
			Assert.Equal(location, byHref.Href.ToString());
		}

		[Fact]
		public async Task GetCasesAsync_ListsTenCasesAPageInCreationOrder()
		{
			// Eleven cases at ten per page put Case 0 to Case 9 on page 0 and only Case 10 on page
			// 1, with PageCount (11 + 9) / 10 = 2.
			for (var i = 0; i < 11; i++)
			{
				await CreateAsync("Case " + i);
			}

			var first = await _client.GetCasesAsync(Token);
			// The page index comes after the cancellation token; the first call, without one, gets
			// page 0.
			var second = await _client.GetCasesAsync(Token, default(System.Threading.CancellationToken), 1);

			Assert.Equal(Enumerable.Range(0, 10).Select(i => "Case " + i), first.Cases.Select(c => c.Title));
			Assert.Equal((0, 2), (first.Page, first.PageCount));
			Assert.Equal(new[] { "Case 10" }, second.Cases.Select(c => c.Title));
			Assert.Equal(1, second.Page);
		}

		[Fact]
		public async Task SearchCasesAsync_FindsTitlesIgnoringCase()
		{
			await CreateAsync("Upper molar");
			await CreateAsync("Incisor");
			await CreateAsync("Lower Molar");
			// Unless the search text is escaped in the query, '&' would end the parameter and '#'
			// would start a fragment, so this title checks the escaping.
			await CreateAsync("Bridge & crown #2");

			var found = await _client.SearchCasesAsync(Token, "MOLAR");
			var withQueryCharacters = await _client.SearchCasesAsync(Token, "& crown #2");

			Assert.Equal(new[] { "Upper molar", "Lower Molar" }, found.Cases.Select(c => c.Title));
			Assert.Equal(1, found.PageCount);
			Assert.Equal(new[] { "Bridge & crown #2" }, withQueryCharacters.Cases.Select(c => c.Title));
		}

		[Fact]
		public async Task AddCommentAsync_AddsTheCommentAndItsAttachments()
		{
			var location = await CreateAsync("Commented");
			var caseId = (await _client.GetCaseAsync(Token, location)).Id;
			// Thirty pieces such as "w00, ", five characters each, make 150 characters, so the
			// summary the case shows is cut to the first 100.
			var text = string.Concat(Enumerable.Range(0, 30).Select(i => $"w{i:00}, "));

			// The text and the file travel in one multipart request, and the file is also added to
			// the case's attachments.
			await _client.AddCommentAsync(Token, caseId, new Comment { Text = text }, File("note.txt", "note"));

			var commented = await _client.GetCaseAsync(Token, location);
			var comment = Assert.Single(commented.Comments);
			Assert.Equal(text.Substring(0, 100), comment.Text);
			Assert.Equal(new[] { "note.txt" }, Names(commented.Attachments));
			// The comment's Href leads to the full 150-character text, not the shortened summary.
			Assert.Equal(text, await _client.GetFullCommentAsync(Token, comment.Href));
		}

		[Fact]
		public async Task AddAttachmentsAsync_AddsTheFilesToTheCase()
		{
			var location = await CreateAsync("Attached", File("first.txt", "1"));

			// The answer lists only the newly added attachments, while the case keeps all three in
			// order.
			var added = await _client.AddAttachmentsAsync(Token, location, File("second.txt", "2"), File("third.txt", "3"));

			Assert.Equal(new[] { "second.txt", "third.txt" }, Names(added));
			var attached = await _client.GetCaseAsync(Token, location);
			Assert.Equal(new[] { "first.txt", "second.txt", "third.txt" }, Names(attached.Attachments));
		}

		[Fact]
		public async Task GetAttachmentAsync_AndGetDataAsync_DownloadTheBytes()
		{
			// These 200000 bytes exceed the executor's 81920-byte copy buffer, so the download
			// takes at least three reads and reports progress several times.
			var content = new string('x', 200000);
			var location = await CreateAsync("Downloaded", File("scan.stl", content));
			var href = (await _client.GetCaseAsync(Token, location)).Attachments[0].Href;

			// The returned stream is the open response body; disposing the reader disposes it and
			// releases the response.
			using (var stream = await _client.GetAttachmentAsync(Token, href))
			using (var reader = new StreamReader(stream))
			{
				Assert.Equal(content, reader.ReadToEnd());
			}
			var target = new MemoryStream();
			var progress = new List<float>();
			// GetDataAsync takes the link before the token, unlike the other calls.
			await _client.GetDataAsync(href, Token, target, progress.Add);

			Assert.Equal(content, Encoding.UTF8.GetString(target.ToArray()));
			// The copy leaves the target's position at its end, so the test reads the bytes with
			// ToArray, which ignores position.
			Assert.Equal(target.Length, target.Position);
			Assert.True(progress.Count > 1);
			// The progress values only grow and end at exactly 1, which needs the response to
			// carry a Content-Length.
			Assert.Equal(progress.OrderBy(p => p), progress);
			Assert.Equal(1f, progress.Last());
		}

		[Fact]
		public async Task GetUpdatedCasesAsync_AndGetCaseIncrementAsync_FollowTheChanges()
		{
			// Taken before creation so that the change window includes the first change.
			var from = DateTime.UtcNow;
			var location = await CreateAsync("Changed", File("scan.stl", "solid"));
			await _client.ApproveCaseAsync(Token, location);
			var caseId = (await _client.GetCaseAsync(Token, location)).Id;

			// Creation and approval each record one change, in that order, so updates[0] is the
			// creation and updates[1] the approval.
			var updates = (await _client.GetUpdatedCasesAsync(Token, from)).ToList();
			// Both increment overloads are covered: one takes the feed entry, the other the case
			// id and the increment id.
			var created = await _client.GetCaseIncrementAsync(Token, updates[0]);
			var approved = await _client.GetCaseIncrementAsync(Token, caseId, updates[1].IncrementId);

			Assert.Equal(new[] { caseId, caseId }, updates.Select(u => u.CaseId));
			Assert.Equal("pending", created.State);
			Assert.Equal(new[] { "scan.stl" }, Names(created.Attachments));
			Assert.Equal(("approved", 0), (approved.State, approved.Attachments.Count));
			// A window ending an hour before the test began holds nothing, while one ending an
			// hour after it holds both changes.
			Assert.Empty(await _client.GetUpdatedCasesAsync(Token, from.AddDays(-1), from.AddHours(-1)));
			Assert.Equal(2, (await _client.GetUpdatedCasesAsync(Token, from.AddDays(-1), from.AddHours(1))).Count());
		}

		[Fact]
		public async Task ApproveCaseAsync_AndRejectCaseAsync_SetTheState()
		{
			var approvedLocation = await CreateAsync("To approve");
			var rejectedLocation = await CreateAsync("To reject");

			await _client.ApproveCaseAsync(Token, approvedLocation);
			// Approval is called with the location and rejection with the case id, covering both
			// argument forms.
			await _client.RejectCaseAsync(Token, (await _client.GetCaseAsync(Token, rejectedLocation)).Id);

			Assert.Equal("approved", (await _client.GetCaseAsync(Token, approvedLocation)).State);
			Assert.Equal("rejected", (await _client.GetCaseAsync(Token, rejectedLocation)).State);
		}

		[Fact]
		public async Task GetPermissionsAsync_AllowsApprovalAndRejectionWhilePending()
		{
			var location = await CreateAsync("Permitted");

			// Permissions depend only on the state: both are true while the case is pending and
			// both are false once it is rejected.
			var pending = await _client.GetPermissionsAsync(Token, location);
			await _client.RejectCaseAsync(Token, location);
			var rejected = await _client.GetPermissionsAsync(Token, location);

			Assert.Equal((true, true), (pending.CanApprove, pending.CanReject));
			Assert.Equal((false, false), (rejected.CanApprove, rejected.CanReject));
		}

		[Fact]
		public async Task DeleteCaseAsync_RemovesTheCaseAndItsChanges()
		{
			var from = DateTime.UtcNow;
			var location = await CreateAsync("Deleted");
			var kept = await _client.GetCaseAsync(Token, await CreateAsync("Kept"));

			// Deleting also removes the case's recorded changes, so both the list and the change
			// feed show only the kept case.
			await _client.DeleteCaseAsync(Token, location);

			Assert.Equal(new[] { kept.Id }, (await _client.GetCasesAsync(Token)).Cases.Select(c => c.Id));
			Assert.Equal(kept.Id, Assert.Single(await _client.GetUpdatedCasesAsync(Token, from)).CaseId);
		}

		[Fact]
		public void BlockingForms_RunTheAsynchronousCalls()
		{
			var from = DateTime.UtcNow;
			// Each blocking form returns only when its request has finished, so the test runs
			// without await.
			var location = _client.CreateCase(Token, new Case { Title = "Blocking" }, "common", File("scan.stl", "solid"));
			var created = _client.GetCase(Token, location);
			_client.AddComment(Token, created.Id, new Comment { Text = "Looks fine" });

			Assert.Equal(("Blocking", "common"), (created.Title, created.CaseType));
			Assert.Equal(new[] { "Looks fine" }, _client.GetCase(Token, new Uri(location)).Comments.Select(c => c.Text));
			Assert.Equal(new[] { created.Id }, _client.GetCases(Token).Cases.Select(c => c.Id));
			Assert.Equal(new[] { created.Id }, _client.SearchCases(Token, "block").Cases.Select(c => c.Id));
			var updates = _client.GetUpdatedCases(Token, from).ToList();
			// Creation and the comment give two changes, and updates[1] is the comment's change,
			// carrying its text.
			Assert.Equal(2, updates.Count);
			Assert.Equal(2, _client.GetUpdatedCases(Token, from.AddDays(-1), from.AddHours(1)).Count());
			Assert.Equal(new[] { "Looks fine" }, _client.GetCaseIncrement(Token, created.Id, updates[1].IncrementId).Comments.Select(c => c.Text));
			// Here the link is passed as a string, and the reader disposes the returned stream.
			using (var reader = new StreamReader(_client.GetAttachment(Token, created.Attachments[0].Href.ToString())))
			{
				Assert.Equal("solid", reader.ReadToEnd());
			}
			_client.DeleteCase(Token, location);
			// The list is empty again, because the only case has been deleted.
			Assert.Empty(_client.GetCases(Token).Cases);
		}

		#endregion

		#region Error paths

		[Fact]
		public async Task CreateCaseAsync_WithAnUndefinedCaseType_ThrowsBeforeAnythingIsSent()
		{
			// The client must reject an enum value with no name by itself; the empty list
			// afterwards shows that no case was created.
			await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
				_client.CreateCaseAsync(Token, new Case { Title = "Undefined" }, (CaseType)99));

			Assert.Empty((await _client.GetCasesAsync(Token)).Cases);
		}

		[Fact]
		public async Task RefusedRequests_ThrowHttpRequestExceptionWithTheStatus()
		{
			var location = await CreateAsync("Refused");
			await _client.ApproveCaseAsync(Token, location);

			var unauthorized = await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetCasesAsync(""));
			// Rejecting a case that is already approved is refused with 409 Conflict.
			var conflict = await Assert.ThrowsAsync<HttpRequestException>(() => _client.RejectCaseAsync(Token, location));
			_client.DeleteCase(Token, location);
			// Assert.Throws needs this exact type, so the blocking GetCase must rethrow the
			// HttpRequestException itself rather than wrap it in an AggregateException.
			var notFound = Assert.Throws<HttpRequestException>(() => _client.GetCase(Token, location));

			Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
			Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
			Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
		}

		#endregion
	}
}
