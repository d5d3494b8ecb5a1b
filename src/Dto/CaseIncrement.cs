using System;
using System.Collections.Generic;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	/// <summary>
	/// One change to a case: its state after the change, and the comments and attachments that
	/// the change added.
	/// </summary>
	public class CaseIncrement
	{
		public Guid Id { get; set; }

		public Guid CaseId { get; set; }

		/// <summary>
		/// The time of the change, in UTC.
		/// </summary>
		public DateTime Time { get; set; }

		public string State { get; set; }

		public List<Comment> Comments { get; set; }

		public List<Attachment> Attachments { get; set; }
	}
}
