// Stand-in for the OPC Foundation .NET client stack (Opc.Ua, Opc.Ua.Client), which no package
// registry here serves. It holds only what the client's code calls, and talks to the server named
// by an opc.tcp://host:port URL with one JSON object per line over TCP (see stubs/opcua-server.js).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Opc.Ua
{
    public struct StatusCode
    {
        public StatusCode(uint code)
        {
            Code = code;
        }

        public uint Code { get; }

        public static implicit operator StatusCode(uint code) => new StatusCode(code);

        public override string ToString() => StatusCodes.GetName(Code);
    }

    public static class StatusCodes
    {
        public const uint Good = 0x00000000;
        public const uint Bad = 0x80000000;
        public const uint BadCommunicationError = 0x80050000;
        public const uint BadSecurityChecksFailed = 0x80130000;
        public const uint BadCertificateUntrusted = 0x801A0000;
        public const uint BadNodeIdUnknown = 0x80340000;

        public static string GetName(uint code)
        {
            var field = typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null) == code);
            return field?.Name ?? $"0x{code:X8}";
        }
    }

    public enum MessageSecurityMode
    {
        /// <summary>
        /// This stub has no Sign member. The library's MessageSecurityMode also defines Invalid = 0
        /// and Sign = 2, with the same values as here for None and SignAndEncrypt.
        /// </summary>
        None = 1,
        SignAndEncrypt = 3
    }

    public class ServiceResultException : Exception
    {
        public ServiceResultException(StatusCode status, string message) : base(message)
        {
            StatusCode = status;
        }

        public StatusCode StatusCode { get; }
    }

    public class EndpointDescription
    {
        public MessageSecurityMode SecurityMode { get; set; }
    }

    public class ReferenceDescription
    {
        /// <summary>
        /// Here NodeId, DisplayName and NodeClass are plain strings; the library types them as
        /// ExpandedNodeId, LocalizedText and the NodeClass enum.
        /// </summary>
        public string NodeId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string NodeClass { get; set; } = string.Empty;
    }

    public class DataValue
    {
        public object? Value { get; set; }
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
    }
}

namespace Opc.Ua.Client
{
    /// <summary>
    /// One session on one TCP connection; requests are answered in order, one line each.
    /// </summary>
    public sealed class Session : IDisposable
    {
        private readonly TcpClient _client;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        private Session(string url)
        {
            var uri = new Uri(url);
            if (uri.Scheme != "opc.tcp")
                throw new ServiceResultException(StatusCodes.BadCommunicationError, $"Unsupported URL scheme: {url}");
            _client = new TcpClient();
            try
            {
                _client.Connect(uri.Host, uri.Port);
            }
            catch (SocketException ex)
            {
                _client.Dispose();
                throw new ServiceResultException(StatusCodes.BadCommunicationError, ex.Message);
            }
            _client.ReceiveTimeout = 10000;
            var stream = _client.GetStream();
            _reader = new StreamReader(stream, new UTF8Encoding(false));
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        }

        public static List<EndpointDescription> GetEndpoints(string url)
        {
            using var probe = new Session(url);
            return probe.Call(new JObject { ["op"] = "endpoints" })["endpoints"]!
                .Select(e => new EndpointDescription { SecurityMode = (MessageSecurityMode)Enum.Parse(typeof(MessageSecurityMode), (string)e!) })
                .ToList();
        }

        /// <summary>
        /// Opens a session; with SignAndEncrypt the client certificate's DER is presented, and the
        /// server answers BadCertificateUntrusted unless it trusts it.
        /// </summary>
        public static Session Create(string url, MessageSecurityMode mode, byte[]? clientCertificate)
        {
            var session = new Session(url);
            try
            {
                session.Call(new JObject
                {
                    ["op"] = "createSession",
                    ["securityMode"] = mode.ToString(),
                    ["certificate"] = clientCertificate == null ? null : Convert.ToBase64String(clientCertificate)
                });
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        public List<ReferenceDescription> Browse(string nodeId)
        {
            return Call(new JObject { ["op"] = "browse", ["nodeId"] = nodeId })["references"]!
                .Select(r => r!.ToObject<ReferenceDescription>()!)
                .ToList();
        }

        public List<DataValue> Read(IList<string> nodeIds)
        {
            // A result missing a timestamp gets the current UTC time in this stub, whereas the
            // library's DataValue leaves an unset timestamp at DateTime.MinValue.
            return Call(new JObject { ["op"] = "read", ["nodeIds"] = new JArray(nodeIds) })["results"]!
                .Select(r => new DataValue
                {
                    Value = ((JValue)r!["value"]!).Value,
                    StatusCode = ParseStatus((string?)r["status"]),
                    SourceTimestamp = (DateTime?)r["sourceTimestamp"] ?? DateTime.UtcNow,
                    ServerTimestamp = (DateTime?)r["serverTimestamp"] ?? DateTime.UtcNow
                })
                .ToList();
        }

        public void Close()
        {
            try
            {
                _writer.WriteLine(new JObject { ["op"] = "close" }.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (IOException)
            {
            }
            Dispose();
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private JObject Call(JObject request)
        {
            string? line;
            try
            {
                // Requests from several threads (the poll, a browse) share the channel one at a time.
                lock (_writer)
                {
                    _writer.WriteLine(request.ToString(Newtonsoft.Json.Formatting.None));
                    line = _reader.ReadLine();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                throw new ServiceResultException(StatusCodes.BadCommunicationError, ex.Message);
            }
            if (line == null)
                throw new ServiceResultException(StatusCodes.BadCommunicationError, "The server closed the channel");

            var reply = JObject.Parse(line);
            var error = (string?)reply["error"];
            if (error != null)
                throw new ServiceResultException(ParseStatus(error), (string?)reply["message"] ?? error);
            return reply;
        }

        private static StatusCode ParseStatus(string? name)
        {
            var field = typeof(StatusCodes).GetField(name ?? nameof(StatusCodes.Good));
            return field == null ? StatusCodes.Bad : (uint)field.GetValue(null);
        }
    }
}
