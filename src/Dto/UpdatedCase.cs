/*
 * One entry of the change feed: the case, its change and that change's link.
 */
using System;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class UpdatedCase
	{
		public Guid CaseId { get; set; }

		public Guid IncrementId { get; set; }

		public Uri IncrementHref { get; set; }
	}
}
