// Stand-in for the maker's package TELTATRO.ETL.Core (not served by any registry): the JSON
// converters the loader's screens read reports with.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Converters
{
    /// <summary>
    /// Reads a JobRunReport written with TypeNameHandling.Objects, resolving "$type" entries only to
    /// the report's own types.
    /// </summary>
    public class JobRunReportJsonConverter : JsonConverter
    {
        private static readonly JsonSerializerSettings Settings = new()
        {
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new ReportTypesBinder()
        };

        public override bool CanConvert(Type objectType) => objectType == typeof(JobRunReport);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return JsonSerializer.Create(Settings).Deserialize(reader, objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        private sealed class ReportTypesBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != typeof(JobRunReport).Assembly.GetName().Name)
                {
                    throw new JsonSerializationException($"Type '{typeName}' is not part of a job run report.");
                }

                return base.BindToType(assemblyName, typeName);
            }
        }
    }

    /// <summary>
    /// Reads dates as the clock time of the user's time zone (the machine's own when none is given).
    /// </summary>
    public class LocalDateTimeConverter : JsonConverter
    {
        private readonly TimeZoneInfo _timeZone;

        public LocalDateTimeConverter(string timeZoneId)
        {
            _timeZone = string.IsNullOrEmpty(timeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }

        public override bool CanConvert(Type objectType)
        {
            var type = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return type == typeof(DateTime) || type == typeof(DateTimeOffset);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            DateTimeOffset value;
            switch (reader.Value)
            {
                case null:
                    return null;
                case DateTimeOffset offset:
                    value = offset;
                    break;
                case DateTime dateTime:
                    value = dateTime.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(dateTime, TimeSpan.Zero) : new DateTimeOffset(dateTime);
                    break;
                default:
                    value = DateTimeOffset.Parse(reader.Value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    break;
            }

            var local = TimeZoneInfo.ConvertTime(value, _timeZone);
            return (Nullable.GetUnderlyingType(objectType) ?? objectType) == typeof(DateTime) ? (object)local.DateTime : local;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
