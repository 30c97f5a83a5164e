/*
 * Groups the JSON shapes used for counting data: a camera's hourly in and out values, login
 * credentials, per-store hours, and doors with their devices. SingleOrArrayConverter lets
 * Door.Device read JSON that holds either one device object or an array of them, and always
 * produces a list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Scheduler.Model
{
    class VCountCountingDataModel
    {
        public class FFCountingHourlyValueViewModel
        {
            public CameraData cameraData { get; set; }
            public List<CountingHourlyValue> data { get; set; }
        }
        public class CameraData
        {
            public string CompanyCode { get; set; }
            public string CameraName { get; set; }
            public string Serial { get; set; }
            public double Offset { get; set; }
        }
        public class CountingHourlyValue
        {
            public Int64 timestamp { get; set; }
            public int invalue { get; set; }
            public int outvalue { get; set; }
            public int status { get; set; }
            public int? IsActive { get; set; }
            public DateTime LocalTime { get; set; }

        }

        public class VCountCredential
        {
            public int ID { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string companycode { get; set; }
        }

        public class Credential
        {
            public int ID { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string CompanyCode { get; set; }
            public string Timezone { get; set; }
        }

        public class Hour
        {
            public int Store { get; set; }
            public DateTime TimeFormatted { get; set; }
            public int In { get; set; }
            public int Out { get; set; }
            /// <summary>
            /// The server time of the missing-log row that a retried hour came from; null for the
            /// current hour.
            /// </summary>
            [JsonIgnore]
            public string LogServerTime { get; set; }
        }

        public class Door
        {
            public string DoorName { get; set; }
            /// <summary>
            /// A door with a single device may arrive as a bare object instead of a one-element
            /// array; the converter handles both.
            /// </summary>
            [JsonConverter(typeof(SingleOrArrayConverter<Device>))]
            public List<Device> Device { get; set; }
        }

        public class Device
        {
            public string DeviceName { get; set; }
            public int DeviceID { get; set; }
        }

        /// <summary>
        /// Only reading is supported. CanWrite returning false makes Json.NET use its default
        /// serialization when writing, so the serializer does not call WriteJson.
        /// </summary>
        public class SingleOrArrayConverter<T> : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                // Matches only List<T> exactly, not other collection types of T.
                return objectType == typeof(List<T>);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                // Loading the whole token first lets the code inspect its shape before converting;
                // an array is converted directly to the list.
                if (token.Type == JTokenType.Array)
                {
                    return token.ToObject<List<T>>();
                }
                // Anything else is converted as one T and wrapped, so
                // {"DeviceName":"A","DeviceID":1} becomes a list holding one Device.
                return new List<T> { token.ToObject<T>() };
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }
}
