// Replacement for the old Azure storage client's table members that the handler calls; the work is
// handed on to Azure.Data.Tables.
using System.Collections.Generic;
using Azure.Data.Tables;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private readonly TableServiceClient service;

        private CloudStorageAccount(TableServiceClient service)
        {
            this.service = service;
        }

        public static CloudStorageAccount Parse(string connectionString) => new CloudStorageAccount(new TableServiceClient(connectionString));

        public CloudTableClient CreateCloudTableClient() => new CloudTableClient(service);
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class CloudTableClient
    {
        private readonly TableServiceClient service;

        internal CloudTableClient(TableServiceClient service)
        {
            this.service = service;
        }

        /// <summary>
        /// Returns nothing here, unlike the storage client's CreateTableIfNotExist, which returns
        /// whether it created the table.
        /// </summary>
        public void CreateTableIfNotExist(string tableName) => service.CreateTableIfNotExists(tableName);

        public TableServiceContext GetDataServiceContext() => new TableServiceContext(service);
    }

    public class TableServiceContext
    {
        private readonly TableServiceClient service;
        private readonly List<(string Table, object Entity)> added = new List<(string, object)>();

        internal TableServiceContext(TableServiceClient service)
        {
            this.service = service;
        }

        public void AddObject(string tableName, object entity) => added.Add((tableName, entity));

        /// <summary>Writes each added entity as one row of its public properties, then forgets them.</summary>
        public void SaveChanges()
        {
            foreach (var (table, entity) in added)
            {
                var row = new TableEntity();
                foreach (var property in entity.GetType().GetProperties())
                    row[property.Name] = property.GetValue(entity);
                service.GetTableClient(table).AddEntity(row);
            }
            added.Clear();
        }
    }

    /// <summary>
    /// Has no Timestamp property, unlike the storage client's TableServiceEntity.
    /// </summary>
    public abstract class TableServiceEntity
    {
        public string PartitionKey { get; set; }
        public string RowKey { get; set; }
    }
}
