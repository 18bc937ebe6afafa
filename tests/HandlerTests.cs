/*
 * Runs the handler against the local table service, with console output captured so that logged
 * failures can be checked. Each test Inits a new handler with parameters named by its metadata,
 * writes events to its own fresh table and reads the rows back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Data.Tables;
using AzureTablesEventHandler;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Utilities;
using Xunit;

// Needs Azurite's table service on 127.0.0.1:10002 (with-azurite.sh).
public class HandlerTests
{
    const string Storage = "UseDevelopmentStorage=true";
    /// <summary>
    /// A letter followed by 32 hex digits keeps the name alphanumeric and starting with a letter,
    /// as table names must be; xUnit makes a new instance, and so a new table, for every test.
    /// </summary>
    readonly string table = "t" + Guid.NewGuid().ToString("N");
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// names[0] takes the connection string and names[1] the table name, matching the defaults
    /// checked in MetadataNamesConfigureInit.
    /// </summary>
    static readonly string[] names = WriteToAzureTable.GetEventHandlerMetadata(false).Parameters.Keys.ToArray();

    /// <summary>
    /// GetLogger keeps one logger per name, so this Warning level stays on the "Host" logger for
    /// every test.
    /// </summary>
    static HandlerTests() => RfidProcessContext.GetLogger("Host").CurrentLevel = Level.Warning;

    public HandlerTests() => Console.SetOut(log);

    WriteToAzureTable Handler(Dictionary<string, object> parameters)
    {
        var handler = new WriteToAzureTable();
        handler.Init(parameters, new RfidProcessContext("Host"));
        return handler;
    }

    static TagReadEvent Read(string id, VendorFields vendor) =>
        new TagReadEvent("Reader1", "Antenna1", "Gen2", Convert.FromHexString(id), new byte[] { 10, 11 }, new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), vendor);

    List<TableEntity> Rows() => new TableClient(Storage, table).Query<TableEntity>().ToList();

    [Fact]
    public void MetadataNamesConfigureInit()
    {
        var parameters = WriteToAzureTable.GetEventHandlerMetadata(false).Parameters;
        Assert.Equal(new object[] { Storage, "One Word" }, parameters.Values.Select(p => p.DefaultValue));
        Handler(new() { [names[0]] = Storage, [names[1]] = table }).ProcessTagReadEvent(Read("E2", new VendorFields()));
        Assert.Single(Rows());
        Assert.Equal(Level.Warning, RfidProcessContext.GetLogger(nameof(WriteToAzureTable)).CurrentLevel);
    }

    [Fact]
    public void TagReadGivesOneRowFromItsFields()
    {
        var read = Read("E2003412", new VendorFields { ["rssi"] = "-52" });
        var handler = Handler(new() { [names[1]] = table });
        Assert.Same(read, handler.ProcessTagReadEvent(read));
        var row = Assert.Single(Rows());
        Assert.Equal("Reader1", row.PartitionKey);
        Assert.Equal(row.GetString("Id"), row.RowKey);
        // Every column reads back as a string: data 10,11 as "0A0B", the time in round-trip UTC
        // form, RfidAsStrig as the event's XML and ExternalData as the joined vendor fields.
        Assert.Equal(new[] { "E2003412", "Gen2", "Antenna1", "2026-12-01T08:00:00Z", "0A0B", read.ToString(), "rssi=-52" },
            new[] { "TagId", "TagType", "TagSource", "TagTime", "TagData", "RfidAsStrig", "ExternalData" }.Select(row.GetString));
        handler.ProcessTagReadEvent(Read("E3", null));
        Assert.Null(Rows().Single(other => other.RowKey != row.RowKey).GetString("ExternalData"));
    }

    [Fact]
    public void TagListGivesOneRowPerTag()
    {
        var list = new TagListEvent(new List<TagReadEvent> { Read("E1", new VendorFields()), Read("E2", new VendorFields()) });
        Assert.Same(list, Handler(new() { [names[1]] = table }).ProcessTagListEvent(list));
        Assert.Equal(new[] { "E1", "E2" }, Rows().Select(row => row.GetString("TagId")).OrderBy(id => id));
    }

    [Fact]
    public void FailuresAreLoggedAndTheEventPassesOn()
    {
        var read = Read("E3", new VendorFields());
        // With no table name given, the handler falls back to the default "One Word"; the test
        // expects its space to be logged as invalid characters while the event still comes back.
        Assert.Same(read, Handler(new() { [names[0]] = Storage }).ProcessTagReadEvent(read));
        Assert.Contains("invalid characters", log.ToString());
    }

    [Fact]
    public void IOPortEventPassesOnUnchanged()
    {
        var port = new IOPortValueChangedEvent("Reader1", "Port1", "1");
        Assert.Same(port, Handler(new() { [names[1]] = table }).HandleIOPortValueChangedEvent(port));
    }
}
