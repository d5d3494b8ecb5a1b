using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanlaZa.Communicate.MetadataService.Dto.Create
{
	public class Attachment
	{
		public Stream Stream { get; set; }

		public string Name { get; set; }
	}

	public static class AttachmentExtensions
	{
		/// <summary>
		/// This pairs each attachment's stream with its name, the form the request executor
		/// sends as files. A null array gives an empty list.
		/// </summary>
		public static List<KeyValuePair<Stream, string>> ToKeyValuePairs(this Attachment[] attachments)
		{
			if (attachments == null)
			{
				return new List<KeyValuePair<Stream, string>>();
			}
			return attachments.Select(a => new KeyValuePair<Stream, string>(a.Stream, a.Name)).ToList();
		}
	}
}
