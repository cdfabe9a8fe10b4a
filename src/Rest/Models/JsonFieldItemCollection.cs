/*
 * Holds field entries under d.results, reusing JsonFieldItem.D for each one.
 */
namespace EPiServer.ConnectForSharePoint.Rest.Models
{
	public class JsonFieldItemCollection
	{
		public D d { get; set; }

		public class D
		{
			public JsonFieldItem.D[] results { get; set; }
		}
	}
}
