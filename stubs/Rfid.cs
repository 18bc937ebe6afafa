// Stand-in for the RFID server's types that an event handler and its host use: only the members
// that they call. The server itself, which loads handlers into its pipelines, is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid
{
    public abstract class RfidEventHandlerBase
    {
        public abstract void Init(Dictionary<string, object> parameters, RfidProcessContext container);
    }

    public class RfidEventHandlerMetadata
    {
        public RfidEventHandlerMetadata(string friendlyName, Dictionary<string, RfidEventHandlerParameterMetadata> parameters)
        {
            FriendlyName = friendlyName;
            Parameters = parameters;
        }

        public string FriendlyName { get; }
        public Dictionary<string, RfidEventHandlerParameterMetadata> Parameters { get; }
    }

    public class RfidEventHandlerParameterMetadata
    {
        public RfidEventHandlerParameterMetadata(Type type, string description, object defaultValue, bool isMandatory)
        {
            Type = type;
            Description = description;
            DefaultValue = defaultValue;
            IsMandatory = isMandatory;
        }

        public Type Type { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public bool IsMandatory { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RfidEventHandlerMethodAttribute : Attribute
    {
    }

    public class RfidProcessContext
    {
        private static readonly Dictionary<string, ILogger> loggers = new Dictionary<string, ILogger>();

        public RfidProcessContext(string processName)
        {
            ProcessName = processName;
        }

        public string ProcessName { get; }

        /// <summary>The same logger for the same name, so a level set on it holds for every caller.</summary>
        public static ILogger GetLogger(string name)
        {
            lock (loggers)
            {
                if (!loggers.TryGetValue(name, out ILogger logger))
                    loggers[name] = logger = new ConsoleLogger(name);
                return logger;
            }
        }
    }

    /// <summary>Vendor fields of a tag read, as name=value pairs.</summary>
    public class VendorFields : Dictionary<string, string>
    {
        public override string ToString() => string.Join(";", this.Select(field => field.Key + "=" + field.Value));
    }

    public class TagReadEvent
    {
        public TagReadEvent(string deviceName, string source, string tagType, byte[] tagId, byte[] tagData, DateTime tagTime, VendorFields vendorSpecificData)
        {
            DeviceName = deviceName;
            Source = source;
            TagType = tagType;
            TagId = tagId;
            TagData = tagData;
            TagTime = tagTime;
            VendorSpecificData = vendorSpecificData;
        }

        public string DeviceName { get; }
        public string Source { get; }
        public string TagType { get; }
        public byte[] TagId { get; }
        public byte[] TagData { get; }
        public DateTime TagTime { get; }
        public VendorFields VendorSpecificData { get; }

        /// <summary>The event as XML, ids and data in hex.</summary>
        public override string ToString() =>
            new XElement("tagReadEvent",
                new XElement("deviceName", DeviceName),
                new XElement("tag",
                    new XElement("tagId", Convert.ToHexString(TagId)),
                    new XElement("tagType", TagType),
                    new XElement("tagSource", Source),
                    new XElement("tagTime", TagTime),
                    new XElement("tagData", TagData == null ? "" : Convert.ToHexString(TagData)))).ToString(SaveOptions.DisableFormatting);
    }

    public class TagListEvent
    {
        public TagListEvent(List<TagReadEvent> tags)
        {
            Tags = tags;
        }

        public List<TagReadEvent> Tags { get; }
    }

    public class IOPortValueChangedEvent
    {
        public IOPortValueChangedEvent(string deviceName, string port, string value)
        {
            DeviceName = deviceName;
            Port = port;
            Value = value;
        }

        public string DeviceName { get; }
        public string Port { get; }
        public string Value { get; }
    }
}

namespace Microsoft.SensorServices.Rfid.Utilities
{
    public enum Level
    {
        Verbose,
        Info,
        Warning,
        Error,
    }

    public interface ILogger
    {
        Level CurrentLevel { get; set; }
        void Info(string format, params object[] args);
        void Error(string format, params object[] args);
        void Log(string message, Level level);
    }

    /// <summary>Writes each message at or above its level to the console; a new one lets Info through.</summary>
    internal class ConsoleLogger : ILogger
    {
        private readonly string name;

        public ConsoleLogger(string name)
        {
            this.name = name;
        }

        public Level CurrentLevel { get; set; } = Level.Info;

        public void Info(string format, params object[] args) => Log(string.Format(format, args), Level.Info);

        public void Error(string format, params object[] args) => Log(string.Format(format, args), Level.Error);

        public void Log(string message, Level level)
        {
            if (level >= CurrentLevel)
                Console.WriteLine($"{level} {name}: {message}");
        }
    }
}
