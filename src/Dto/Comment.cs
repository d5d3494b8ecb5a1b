using System;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class Comment
	{
		/// <summary>
		/// The first 100 characters of the comment. Href leads to the full text.
		/// </summary>
		public string Text { get; set; }

		public Uri Href { get; set; }
	}
}
