// Plain stand-in for the Windows Runtime API on Linux (Windows.ApplicationModel.AppService): the
// GUI's App Service channel is standard input and output. Each input line is one JSON object, a
// request; replies and messages are written as one JSON line each, after a marker that tells them
// apart from the program's log lines.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// The connection to the GUI. OpenAsync starts a background thread that reads the input line by
    /// line and raises RequestReceived for each JSON object line, and ServiceClosed once at the end
    /// of the input.
    /// </summary>
    public sealed class AppServiceConnection
    {
        /// <summary>
        /// Where requests are read from; null means Console.In.
        /// </summary>
        internal static TextReader Input;

        /// <summary>
        /// Where replies and messages are written to; null means Console.Out.
        /// </summary>
        internal static TextWriter Output;

        private static readonly object outputLock = new object();

        private static readonly JsonSerializerSettings outputSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            Converters = { new StringEnumConverter() }
        };

        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// Starts reading the input and returns Success at once.
        /// </summary>
        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            TextReader input = Input ?? Console.In;
            Thread reader = new Thread(() => ReadInput(input))
            {
                IsBackground = true,
                Name = "AppService input"
            };
            reader.Start();
            return TaskAsyncOperation<AppServiceConnectionStatus>.Run(() => AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// Writes "@GUI message " and the message as JSON on one line.
        /// </summary>
        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            return TaskAsyncOperation<AppServiceResponse>.Run(() =>
            {
                WriteLine("@GUI message ", message);
                return new AppServiceResponse(AppServiceResponseStatus.Success);
            });
        }

        internal static void WriteLine(string marker, ValueSet message)
        {
            string json = JsonConvert.SerializeObject(message, outputSettings);
            lock (outputLock)
            {
                TextWriter output = Output ?? Console.Out;
                output.WriteLine(marker + json);
                output.Flush();
            }
        }

        private void ReadInput(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;

                ValueSet message;
                try
                {
                    message = ToValueSet(line);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[AppService] input line skipped (" + ex.Message + "): " + line);
                    continue;
                }

                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message)));
            }

            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }

        /// <summary>
        /// Reads one JSON object; each value gets the CLR type its literal implies, null values are
        /// left out.
        /// </summary>
        private static ValueSet ToValueSet(string line)
        {
            JToken token;
            using (JsonTextReader reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None })
            {
                token = JToken.ReadFrom(reader);
                if (token.Type != JTokenType.Object || reader.Read())
                    throw new FormatException("not one JSON object");
            }

            ValueSet message = new ValueSet();
            foreach (JProperty property in ((JObject)token).Properties())
            {
                if (property.Value.Type != JTokenType.Null)
                    message[property.Name] = ToValue(property.Value);
            }
            return message;
        }

        /// <summary>
        /// string → String, true/false → Boolean, integer → Int32, number with '.' or exponent →
        /// Single, array of integers 0..255 → Byte[], array of numbers with a non-integer → Single[],
        /// array of strings → String[]; anything else (nested object, other arrays) → its JSON text.
        /// An integer beyond Int32 throws, and the line is skipped.
        /// </summary>
        private static object ToValue(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.String:
                    return (string)value;
                case JTokenType.Boolean:
                    return (bool)value;
                case JTokenType.Integer:
                    return (int)value;
                case JTokenType.Float:
                    return (float)value;
                case JTokenType.Array:
                    JArray array = (JArray)value;
                    if (array.All(e => e.Type == JTokenType.Integer && (long)e >= 0 && (long)e <= 255))
                        return array.Select(e => (byte)e).ToArray();
                    if (array.Any(e => e.Type == JTokenType.Float) && array.All(e => e.Type == JTokenType.Integer || e.Type == JTokenType.Float))
                        return array.Select(e => (float)e).ToArray();
                    if (array.All(e => e.Type == JTokenType.String))
                        return array.Select(e => (string)e).ToArray();
                    return value.ToString(Formatting.None);
                default:
                    return value.ToString(Formatting.None);
            }
        }
    }

    /// <summary>
    /// Carries one request from the GUI.
    /// </summary>
    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }

        public AppServiceDeferral GetDeferral()
        {
            return new AppServiceDeferral();
        }
    }

    /// <summary>
    /// One request from the GUI and its reply.
    /// </summary>
    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }

        /// <summary>
        /// Writes "@GUI reply " and the reply as JSON on one line.
        /// </summary>
        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            return TaskAsyncOperation<AppServiceResponseStatus>.Run(() =>
            {
                AppServiceConnection.WriteLine("@GUI reply ", message);
                return AppServiceResponseStatus.Success;
            });
        }
    }

    /// <summary>
    /// Marks the end of the handling of a request; here it has nothing to release.
    /// </summary>
    public sealed class AppServiceDeferral
    {
        internal AppServiceDeferral()
        {
        }

        public void Complete()
        {
        }
    }

    /// <summary>
    /// The answer to SendMessageAsync.
    /// </summary>
    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(AppServiceResponseStatus status)
        {
            Status = status;
        }

        public AppServiceResponseStatus Status { get; }
    }

    /// <summary>
    /// Outcome of SendMessageAsync and SendResponseAsync.
    /// </summary>
    public enum AppServiceResponseStatus
    {
        Success = 0
    }

    /// <summary>
    /// Outcome of OpenAsync.
    /// </summary>
    public enum AppServiceConnectionStatus
    {
        Success = 0
    }

    /// <summary>
    /// Carries the end of the connection.
    /// </summary>
    public sealed class AppServiceClosedEventArgs
    {
        internal AppServiceClosedEventArgs()
        {
        }
    }
}
