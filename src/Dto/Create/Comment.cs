/*
 * The body sent when adding a comment: just its full text.
 */
namespace LanlaZa.Communicate.MetadataService.Dto.Create
{
	public class Comment
	{
		public string Text { get; set; }
	}
}
