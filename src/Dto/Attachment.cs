using System;

namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class Attachment
	{
		public string Name { get; set; }

		/// <summary>
		/// The link to the attachment's bytes.
		/// </summary>
		public Uri Href { get; set; }
	}
}
