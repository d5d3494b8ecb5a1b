/*
 * One page of cases, its zero-based index and the total page count.
 */
using System.Collections.Generic;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class CaseList
	{
		public List<Case> Cases { get; set; }

		public int Page { get; set; }

		public int PageCount { get; set; }
	}
}
