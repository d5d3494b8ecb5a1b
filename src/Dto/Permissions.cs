/*
 * Whether the caller may approve or reject a given case.
 */
namespace LanlaZa.Communicate.MetadataService.Dto
{
	public class Permissions
	{
		public bool CanApprove { get; set; }

		public bool CanReject { get; set; }
	}
}
