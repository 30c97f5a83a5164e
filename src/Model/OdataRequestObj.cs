/*
 * Shapes an OData batch request: entries of id, method and URL under requests.
 */
namespace Scheduler.Model
{
    public class OdataBatchApiObj
    {
        public string id { get; set; }
        public string method { get; set; }
        public string url { get; set; }
    }

    public class OdataRequestObj
    {
        public object requests { get; set; }
    }
}
