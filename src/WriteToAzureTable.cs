/*
 * Writes each RFID tag read that passes through the event pipeline as one row in an Azure table.
 * Init takes the connection string and table name from the configured parameters, or falls back to
 * defaults. It also sets up a logger that all instances share. For each read, ProcessTagReadEvent
 * opens the storage account, creates the table if it is missing, and uploads an entity. That
 * entity's tag fields come from parsing the event's string form as XML. Tag list events are split
 * into single reads, IO port events pass through untouched, and each handler returns the event it
 * received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SensorServices.Rfid;
using RfidCommon = Microsoft.SensorServices.Rfid;
using System.ComponentModel;
using Microsoft.SensorServices.Rfid.Utilities;
using System.Xml;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;


namespace AzureTablesEventHandler
{
    public class WriteToAzureTable : RfidEventHandlerBase
    {
        private string connectionString = null;
        private string tableName = null;
        
        /// <summary>
        /// Static, so the first instance to run InitializeLog sets it and every later instance
        /// reuses that logger.
        /// </summary>
        private static ILogger myLogger = null;

        // Configurable parameters with defaults. 
        // Modify the GetEventHandlerMetadata() to change the name for the parameters
        // and also to add / remove parameters. Change the string constant below.
        private static string DataConnectionString = "Account connection string";
        /// <summary>
        /// These strings are both the parameter names shown by GetEventHandlerMetadata and the
        /// dictionary keys Init looks up, so a rename here changes both at once.
        /// </summary>
        private static string TableName = "Table Name";
        private static string DEFAULTCONNECTIONSTRING = "UseDevelopmentStorage=true";
        private static string DEFAULTTABLENAME = "One Word";

        //
        //  Define the Metadata that the Designer uses to create design experience and generate Xml. 
        // This must match what Init() expects. Change this when you add/modify your config parameters.
        public static RfidEventHandlerMetadata GetEventHandlerMetadata(bool vendorextensionalso)
        {
            string friendlyName = "Write TagReadEvent To Azure Table";
            // The keys added here must be the same ones Init reads, or configured values are
            // ignored and the defaults are used.
            Dictionary<string, RfidEventHandlerParameterMetadata> parameters = new Dictionary<string, RfidEventHandlerParameterMetadata>();
            //add any parameters used by your event handler here.

            parameters.Add(DataConnectionString, new RfidEventHandlerParameterMetadata(typeof(String), "Connection string parameter", DEFAULTCONNECTIONSTRING, false));
            parameters.Add(TableName, new RfidEventHandlerParameterMetadata(typeof(String), "Table Name parameter", DEFAULTTABLENAME, false));

            RfidEventHandlerMetadata metadata = new RfidEventHandlerMetadata(friendlyName, parameters);
            return metadata;
        }

        // Initialize
        public override void Init(Dictionary<string, object> parameters, RfidCommon.RfidProcessContext container)
        {
            if (parameters == null)
                return;
            // A missing key falls back to the default, while a present value is cast directly, so
            // a non-string value throws InvalidCastException.
            if (parameters.ContainsKey(DataConnectionString))
            {
                this.connectionString = (string)parameters[DataConnectionString];
            }
            else
            {
                this.connectionString = DEFAULTCONNECTIONSTRING;
            }
            if (parameters.ContainsKey(TableName))
            {
                this.tableName = (string)parameters[TableName];
            }
            else
            {
                this.tableName = DEFAULTTABLENAME;
            }
            InitializeLog(container);
        }

        //
        // Deploy method is the place to deploy your runtime owned resources.
        //
        public static void Deploy(Dictionary<string, object> parameters)
        {
        }

        //
        // Handler per event pipeline
        //
        [RfidEventHandlerMethod]
        public TagReadEvent ProcessTagReadEvent(TagReadEvent tagReadEvent)
        {
            // Any failure is logged and swallowed so the event still continues down the pipeline.
            // Each call parses the account, checks the table and opens a new context, which costs
            // one round of setup per tag read.
            try
            {
                myLogger.Info("AzureTablesEventHandler:ProcessTagReadEvent: Started");
                // Retrieve the storage account from the connection string.
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(this.connectionString);

                // Create the table client.
                CloudTableClient tableClient = storageAccount.CreateCloudTableClient();

                // Create the table if it doesn't exist.
                tableClient.CreateTableIfNotExist(this.tableName);

                // Get a data service context
                TableServiceContext context = tableClient.GetDataServiceContext();

                // Write an event in the table.
                string id = Guid.NewGuid().ToString("N");

                // The event's ToString output is the XML that GetRFIDValues parses. When
                // VendorSpecificData is null, the ?. operator makes ExternalData null instead of
                // throwing.
                UploadRfidEvent(context, this.tableName, id, tagReadEvent.DeviceName, tagReadEvent.Source, tagReadEvent.ToString(), tagReadEvent.VendorSpecificData?.ToString());

                myLogger.Info("AzureTablesEventHandler:ProcessTagReadEvent: Completed");
            }

            catch (Exception ex)
            {
                myLogger.Error("AzureTablesEventHandler:ProcessTagReadEvent: Exception occurred");
                // Logs the inner exception when there is one, and otherwise the caught exception
                // itself.
                myLogger.Error("AzureTablesEventHandler:ProcessTagReadEvent: Exception details are {0}", (ex.InnerException ?? ex).ToString());
            }
            return tagReadEvent;
        }
        private static void UploadRfidEvent(TableServiceContext context, string tableName, string id, string deviceName, string source, string RfidEventAsString, string ExternalData)
        {

            RfidEvent Ev = new RfidEvent()
            {
                Id = id,
                DeviceName = deviceName,
                Source = source,
                TagId = GetRFIDValues(RfidEventAsString, "tagId"),
                TagType = GetRFIDValues(RfidEventAsString, "tagType"),
                TagSource = GetRFIDValues(RfidEventAsString, "tagSource"),
                TagTime = GetRFIDValues(RfidEventAsString, "tagTime"),
                TagData = GetRFIDValues(RfidEventAsString, "tagData"),
                RfidAsStrig = RfidEventAsString,
                ExternalData = ExternalData,
            };
            // Grouping rows by device puts each device's reads in one partition. The GUID in "N"
            // format is 32 hex digits with no hyphens, which keeps every RowKey unique within a
            // partition.
            Ev.PartitionKey = Ev.DeviceName;
            Ev.RowKey = Ev.Id;
            // save all objects that were added to the context on the client side to 
            // the table service.
            context.AddObject(tableName, Ev);
            // This sends the one entity added above, and any storage error propagates to the catch
            // in ProcessTagReadEvent.
            context.SaveChanges();

        }

        /// <summary>
        /// This runs once per field, so the same string is parsed five times per event. It returns
        /// the inner text of the first element with that name in document order. If the element is
        /// absent, Item(0) returns null and the resulting exception is caught, so the result is "".
        /// </summary>
        private static string GetRFIDValues(string RfidEventAsString, string tagName)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the document from fetching external resources such as DTDs
            // during LoadXml.
            doc.XmlResolver = null;
            // This is outside the try, so malformed XML throws to UploadRfidEvent and is logged by
            // ProcessTagReadEvent's catch.
            doc.LoadXml(RfidEventAsString);
            string Value = "";
            try
            {
                XmlNodeList nlist = doc.GetElementsByTagName(tagName);
                XmlNode node = nlist.Item(0);
                Value = node.InnerText;

            }
            catch(Exception)
            {
            }
            return Value;
        }

        [RfidEventHandlerMethod]
        public TagListEvent ProcessTagListEvent(TagListEvent taglistEvent)
        {
            // Each tag is written on its own, and because ProcessTagReadEvent catches its own
            // errors, one failed tag does not stop the rest.
            foreach (TagReadEvent tagEvent in taglistEvent.Tags)
                ProcessTagReadEvent(tagEvent);
            return taglistEvent;
        }
        [RfidEventHandlerMethod]
        public IOPortValueChangedEvent HandleIOPortValueChangedEvent(IOPortValueChangedEvent IOPortEvent)
        {
            // IO port changes are passed through unchanged and nothing is written to the table.
            return IOPortEvent;

        }
        internal void InitializeLog(RfidProcessContext container)
        {
            // Returning early here keeps the level and factory key set by whichever instance
            // initialized the logger first.
            if (WriteToAzureTable.myLogger != null)
            {
                return;
            }

            string logFactoryKey = this.GetType().Name;

            WriteToAzureTable.myLogger = RfidProcessContext.GetLogger(logFactoryKey);
            // Copies the hosting process's log level, so this handler logs at the same verbosity
            // as the process.
            WriteToAzureTable.myLogger.CurrentLevel = RfidProcessContext.GetLogger(container.ProcessName).CurrentLevel;
            WriteToAzureTable.myLogger.Info("starting logging for {0}", logFactoryKey);
        }

        internal void LogMessage(string msg, Level msglevel)
        {
            // InitializeLog must have run first, because myLogger stays null until then.
            WriteToAzureTable.myLogger.Log(msg, msglevel);
        }
    }
}
