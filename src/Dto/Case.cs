/*
 * Describes a case as the service answers it: its identity, link, type, title and state, with the
 * comment summaries and attachments it has collected.
 */
using System;
using System.Collections.Generic;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class Case
	{
		public Guid Id { get; set; }

		public Uri Href { get; set; }

		public string CaseType { get; set; }

		public string Title { get; set; }

		/// <summary>
		/// One of "pending", "approved" or "rejected".
		/// </summary>
		public string State { get; set; }

		public List<Comment> Comments { get; set; }

		public List<Attachment> Attachments { get; set; }
	}
}
