// A stand-in for the case metadata service, which can't be had here. It keeps cases in memory,
// takes any non-empty bearer token (it is no sign-in service) and answers the paths that
// MetadataServiceClient calls. Links it answers are absolute, built from the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using LanlaZa.Communicate.MetadataService.Dto;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Create = LanlaZa.Communicate.MetadataService.Dto.Create;

const int PageSize = 10;
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var cases = new List<StoredCase>();
var increments = new List<CaseIncrement>();

var app = WebApplication.CreateBuilder(args).Build();

app.Use(async (context, next) =>
{
	var authorization = context.Request.Headers.Authorization.ToString();
	if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7).Trim().Length == 0)
	{
		context.Response.StatusCode = StatusCodes.Status401Unauthorized;
		return;
	}
	await next();
});

app.MapPost("cases", async (HttpRequest request, string caseType) =>
{
	var form = await ReadFormAsync(request);
	var model = form.Model == null ? new Create.Case() : JsonSerializer.Deserialize<Create.Case>(form.Model, jsonOptions);
	lock (cases)
	{
		var id = Guid.NewGuid();
		var stored = new StoredCase(new Case
		{
			Id = id,
			Href = new Uri($"{request.Scheme}://{request.Host}/cases/{id}"),
			CaseType = caseType,
			Title = model.Title,
			State = "pending",
			Comments = new List<Comment>(),
			Attachments = new List<Attachment>()
		});
		cases.Add(stored);
		Record(stored, new List<Comment>(), stored.AddFiles(form.Files));
		return Results.Created(stored.Case.Href, stored.Case.Href.ToString());
	}
});

app.MapGet("cases", (int page) => ListPage(c => true, page));

app.MapGet("cases/search", (int page, string searchString) =>
	ListPage(c => (c.Title ?? "").Contains(searchString ?? "", StringComparison.OrdinalIgnoreCase), page));

app.MapGet("cases/{id:guid}", (Guid id) => WithCase(id, stored => Results.Ok(stored.Case)));

app.MapDelete("cases/{id:guid}", (Guid id) => WithCase(id, stored =>
{
	cases.Remove(stored);
	increments.RemoveAll(i => i.CaseId == id);
	return Results.Ok();
}));

foreach (var state in new[] { "approved", "rejected" })
{
	app.MapPut($"cases/{{id:guid}}/state/{state}", (Guid id) => WithCase(id, stored =>
	{
		if (stored.Case.State != "pending")
		{
			return Results.Conflict();
		}
		stored.Case.State = state;
		Record(stored, new List<Comment>(), new List<Attachment>());
		return Results.Ok();
	}));
}

app.MapGet("cases/{id:guid}/permissions", (Guid id) => WithCase(id, stored =>
{
	var pending = stored.Case.State == "pending";
	return Results.Ok(new Permissions { CanApprove = pending, CanReject = pending });
}));

app.MapPost("cases/{id:guid}/comment", async (HttpRequest request, Guid id) =>
{
	var form = await ReadFormAsync(request);
	var text = JsonSerializer.Deserialize<Create.Comment>(form.Model ?? "{}", jsonOptions).Text ?? "";
	return WithCase(id, stored =>
	{
		var comment = new Comment
		{
			Text = text.Length > 100 ? text.Substring(0, 100) : text,
			Href = new Uri($"{stored.Case.Href}/comments/{stored.FullComments.Count}")
		};
		stored.FullComments.Add(text);
		stored.Case.Comments.Add(comment);
		Record(stored, new List<Comment> { comment }, stored.AddFiles(form.Files));
		return Results.Ok();
	});
});

app.MapGet("cases/{id:guid}/comments/{n:int}", (Guid id, int n) => WithCase(id, stored =>
	n >= 0 && n < stored.FullComments.Count ? Results.Json(stored.FullComments[n]) : Results.NotFound()));

app.MapPost("cases/{id:guid}/attachments", async (HttpRequest request, Guid id) =>
{
	var form = await ReadFormAsync(request);
	return WithCase(id, stored =>
	{
		var added = stored.AddFiles(form.Files);
		Record(stored, new List<Comment>(), added);
		return Results.Ok(added);
	});
});

app.MapGet("cases/{id:guid}/attachments/{attachmentId:guid}", (Guid id, Guid attachmentId) => WithCase(id, stored =>
	stored.Files.TryGetValue(attachmentId, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound()));

app.MapGet("updatedcases", (HttpRequest request, string from, string to) =>
{
	var start = ParseUtc(from);
	var end = to == null ? DateTime.MaxValue : ParseUtc(to);
	lock (cases)
	{
		return Results.Ok(increments
			.Where(i => start <= i.Time && i.Time <= end)
			.OrderBy(i => i.Time)
			.Select(i => new UpdatedCase
			{
				CaseId = i.CaseId,
				IncrementId = i.Id,
				IncrementHref = new Uri($"{request.Scheme}://{request.Host}/cases/{i.CaseId}/increments/{i.Id}")
			})
			.ToList());
	}
});

app.MapGet("cases/{id:guid}/increments/{incrementId:guid}", (Guid id, Guid incrementId) => WithCase(id, stored =>
{
	var increment = increments.FirstOrDefault(i => i.Id == incrementId && i.CaseId == id);
	return increment == null ? Results.NotFound() : Results.Ok(increment);
}));

app.Run();

IResult WithCase(Guid id, Func<StoredCase, IResult> action)
{
	lock (cases)
	{
		var stored = cases.FirstOrDefault(c => c.Case.Id == id);
		return stored == null ? Results.NotFound() : action(stored);
	}
}

IResult ListPage(Func<Case, bool> filter, int page)
{
	lock (cases)
	{
		var found = cases.Select(c => c.Case).Where(filter).ToList();
		return Results.Ok(new CaseList
		{
			Cases = found.Skip(page * PageSize).Take(PageSize).ToList(),
			Page = page,
			PageCount = (found.Count + PageSize - 1) / PageSize
		});
	}
}

void Record(StoredCase stored, List<Comment> comments, List<Attachment> attachments)
{
	increments.Add(new CaseIncrement
	{
		Id = Guid.NewGuid(),
		CaseId = stored.Case.Id,
		Time = DateTime.UtcNow,
		State = stored.Case.State,
		Comments = comments,
		Attachments = attachments
	});
}

static DateTime ParseUtc(string value)
{
	return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}

static async Task<(string Model, List<(string Name, byte[] Bytes)> Files)> ReadFormAsync(HttpRequest request)
{
	var files = new List<(string Name, byte[] Bytes)>();
	if (!request.HasFormContentType)
	{
		return (null, files);
	}
	var form = await request.ReadFormAsync();
	foreach (var file in form.Files.GetFiles("files"))
	{
		using (var memory = new MemoryStream())
		{
			await file.CopyToAsync(memory);
			files.Add((file.FileName, memory.ToArray()));
		}
	}
	return (form["model"].FirstOrDefault(), files);
}

/// <summary>
/// A case as the stand-in keeps it: the case that it answers, its comments' full texts and its
/// attachments' bytes.
/// </summary>
class StoredCase
{
	public StoredCase(Case dto)
	{
		Case = dto;
	}

	public Case Case { get; }

	public List<string> FullComments { get; } = new List<string>();

	public Dictionary<Guid, byte[]> Files { get; } = new Dictionary<Guid, byte[]>();

	public List<Attachment> AddFiles(List<(string Name, byte[] Bytes)> files)
	{
		var added = new List<Attachment>();
		foreach (var file in files)
		{
			var attachmentId = Guid.NewGuid();
			Files[attachmentId] = file.Bytes;
			added.Add(new Attachment { Name = file.Name, Href = new Uri($"{Case.Href}/attachments/{attachmentId}") });
		}
		Case.Attachments.AddRange(added);
		return added;
	}
}
