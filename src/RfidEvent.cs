/*
 * Defines the table entity that holds one tag read: the device and source fields, the five
 * extracted tag fields, the event's full text and any vendor-specific data, all as strings.
 */
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;

namespace AzureTablesEventHandler
{
    class RfidEvent : TableServiceEntity
    {

        /// <summary>
        /// UploadRfidEvent copies this value into RowKey and copies DeviceName into PartitionKey.
        /// </summary>
        public string Id { get; set; }
        public string DeviceName { get; set; }
        public string Source { get; set; }
        public string TagId { get; set; }
        public string TagType { get; set; }
        public string TagSource { get; set; }
        public string TagTime { get; set; }
        public string TagData { get; set; }
        public string RfidAsStrig { get; set; }
        public string ExternalData { get; set; }
    }
}
