/*
 * Describes one media file for an order line; none of its fields has a validation rule.
 */
namespace PelraRio.APIModels.Request
{
	public class ModifyOrderLineMediaRequest
	{
		public int? OrderLineMediaId { get; set; }
		public string FileNamePrefix { get; set; }
		public string FileExtension { get; set; }
		public string MediaContent { get; set; }
	}
}
