// A caller's part: creates a case with the given files as attachments, reads it back and lists
// the first page of cases. Usage: dotnet run --project example -- <base address> <token> <file>...
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using LanlaZa.Communicate.Http;
using LanlaZa.Communicate.MetadataService.Client;
using LanlaZa.Communicate.MetadataService.Dto.Create;

var token = args[1];
var httpClient = new HttpClient { BaseAddress = new Uri(args[0]) };
var client = new MetadataServiceClient(new HttpRequestExecutor(httpClient));

var attachments = args.Skip(2).Select(path => new Attachment { Stream = File.OpenRead(path), Name = Path.GetFileName(path) }).ToArray();
var title = $"Example case {DateTime.UtcNow:s}";
Console.WriteLine($"Creating a case titled \"{title}\" with {attachments.Length} attachment(s)");
var location = await client.CreateCaseAsync(token, new Case { Title = title }, CaseType.Common, attachments);

var created = await client.GetCaseAsync(token, location);
Console.WriteLine($"Case at {location}: \"{created.Title}\", {created.State}");
foreach (var attachment in created.Attachments)
{
	Console.WriteLine($"  attachment {attachment.Name}: {attachment.Href}");
}

var list = await client.GetCasesAsync(token);
Console.WriteLine($"Page {list.Page} of {list.PageCount} page(s):");
foreach (var listed in list.Cases)
{
	Console.WriteLine($"  {listed.Id} \"{listed.Title}\" {listed.State}");
}
