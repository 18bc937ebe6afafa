// The host's part for the WriteToAzureTable handler: prints its metadata, Inits it from the
// arguments "<parameter name>=<value>" and hands it the events read from standard input, one a line:
//   tag <device> <source> <tag type> <hex id>[,<hex id>...] [<hex data>] [<name>=<value>...]
//   io <device> <port> <value>
using System;
using System.Collections.Generic;
using System.Linq;
using AzureTablesEventHandler;
using Microsoft.SensorServices.Rfid;

// Inits the handler once from the command-line pairs, then turns each input line into an IO port
// event, one tag read or a tag list. It prints what the handler returns and reports unusable lines
// on standard error.
var metadata = WriteToAzureTable.GetEventHandlerMetadata(false);
Console.WriteLine(metadata.FriendlyName);
foreach (var (name, parameter) in metadata.Parameters)
    Console.WriteLine($"  {name}: {parameter.Description} (default {parameter.DefaultValue})");

var parameters = new Dictionary<string, object>();
foreach (var arg in args)
{
    // Splits at the first '=' only, so "conn=a=b;c=d" gives the name "conn" and the value
    // "a=b;c=d".
    var pair = arg.Split('=', 2);
    if (pair.Length < 2)
    {
        Console.Error.WriteLine("usage: Example [\"<parameter name>=<value>\"...] < events");
        return 2;
    }
    parameters[pair[0]] = pair[1];
}
var handler = new WriteToAzureTable();
handler.Init(parameters, new RfidProcessContext("Example"));

string line;
while ((line = Console.ReadLine()) != null)
{
    var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        if (fields.Length == 4 && fields[0] == "io")
        {
            var passed = handler.HandleIOPortValueChangedEvent(new IOPortValueChangedEvent(fields[1], fields[2], fields[3]));
            Console.WriteLine($"passed on: IOPortValueChangedEvent {passed.DeviceName} {passed.Port}={passed.Value}");
        }
        else if (fields.Length >= 5 && fields[0] == "tag")
        {
            var rest = fields.Skip(5);
            // The first field without '=' is the tag data, and any later ones are ignored: "tag R
            // A Gen2 E1 0A0B rssi=-52" gives data 0A0B and the vendor field rssi=-52.
            var data = rest.FirstOrDefault(field => !field.Contains('='));
            // Stays null when no name=value field follows, so the event gets no vendor fields
            // rather than an empty set.
            VendorFields vendor = null;
            foreach (var pair in rest.Where(field => field.Contains('=')).Select(field => field.Split('=', 2)))
                (vendor ??= new VendorFields())[pair[0]] = pair[1];
            // Each comma-separated id becomes its own read, sharing the other fields and one
            // VendorFields object; ToList converts every id first, so one bad id skips the whole
            // line.
            var tags = fields[4].Split(',').Select(id => new TagReadEvent(fields[1], fields[2], fields[3],
                Convert.FromHexString(id), data == null ? null : Convert.FromHexString(data), DateTime.UtcNow, vendor)).ToList();
            if (tags.Count == 1)
                Console.WriteLine($"passed on: {handler.ProcessTagReadEvent(tags[0])}");
            else
                Console.WriteLine($"passed on: TagListEvent {string.Join(",", handler.ProcessTagListEvent(new TagListEvent(tags)).Tags.Select(tag => Convert.ToHexString(tag.TagId)))}");
        }
        else if (fields.Length > 0)
            Console.Error.WriteLine($"skipped, not an event: {line}");
    }
    catch (FormatException)
    {
        Console.Error.WriteLine($"skipped, not hex: {line}");
    }
}
return 0;
