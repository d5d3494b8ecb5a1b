/*
 * The body sent to create a case; only the title is given.
 */
namespace LanlaZa.Communicate.MetadataService.Dto.Create
{
	public class Case
	{
		public string Title { get; set; }
	}
}
