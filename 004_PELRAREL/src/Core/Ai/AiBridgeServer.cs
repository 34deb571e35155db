/*
 * Publishes a per-process discovery record and serves a named pipe on which a local client sends
 * one JSON request per connection and gets one JSON reply. The constructor fixes a random pipe
 * name and token. Start writes the record, then launches a background listener thread that accepts
 * a connection, hands it to a pool task running Serve, and loops to accept the next one. Serve
 * parses the line, checks the token, calls the supplied handler with the shared stop token and
 * writes the response back. MarkActivated rewrites the record under the same lock, and Dispose
 * cancels, unblocks the listener and deletes the record.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelraRel.Core.Feedback;

namespace PelraRel.Core.Ai
{
    /// <summary>
    /// The add-in's end of the local channel the MCP server uses. Each Revit process serves one
    /// named pipe and writes its discovery record (AiBridgeInfo) to RootDirectory\bridge-{pid}.json.
    /// One request a connection: one UTF-8 JSON line in, one line out. A request must carry the
    /// record's token; the reply carries the request's id.
    /// </summary>
    public sealed class AiBridgeServer : IDisposable
    {
        /// <summary>
        /// Per-user folder holding one bridge-{pid}.json record for each running server process.
        /// </summary>
        public static string RootDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelraRel", "AiBridge");

        /// <summary>
        /// Runs on a pool thread, and only for requests whose token matched; a null result becomes
        /// an error reply.
        /// </summary>
        private readonly Func<AiBridgeRequest, CancellationToken, AiBridgeResponse> _handler;
        /// <summary>
        /// Cancelled once by Dispose; it ends the accept loop and is also passed to the handler, so
        /// long work can observe shutdown.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly AiBridgeInfo _info;
        private readonly string _recordPath;
        /// <summary>
        /// Serialises the record writes from Start and MarkActivated with the delete in Dispose.
        /// </summary>
        private readonly object _sync = new object();
        private Thread _listener;

        public AiBridgeServer(string revitVersion, string pluginVersion, Func<AiBridgeRequest, CancellationToken, AiBridgeResponse> handler)
        {
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            int pid = Process.GetCurrentProcess().Id;
            // The GUID in the pipe name keeps it unique even if a pid is reused; the token is a
            // separate GUID that a caller can only learn from the record file.
            _info = new AiBridgeInfo
            {
                PipeName = "PelraRel.AiBridge." + pid + "." + Guid.NewGuid().ToString("N"),
                Token = Guid.NewGuid().ToString("N"),
                ProcessId = pid,
                RevitVersion = revitVersion,
                PluginVersion = pluginVersion,
                StartedUtc = DateTime.UtcNow.ToString("o")
            };
            // One record per process, because the file name holds only the pid.
            _recordPath = Path.Combine(RootDirectory, "bridge-" + pid + ".json");
        }

        public void Start()
        {
            // The record is written before the listener starts, so a failure here throws out of
            // Start with no thread running.
            WriteRecord();
            _listener = new Thread(Listen) { IsBackground = true, Name = "PelraRel AiBridge" };
            _listener.Start();
        }

        /// <summary>Records that this Revit was used last, so a client with several to choose from picks it.</summary>
        public void MarkActivated()
        {
            _info.LastActivatedUtc = DateTime.UtcNow.ToString("o");
            // Failures are reported and swallowed, so activation never throws into the caller.
            try { WriteRecord(); } catch (Exception ex) { CrashReporter.Report("AiBridgeServer.MarkActivated", ex, "ai", false); }
        }

        private void WriteRecord()
        {
            lock (_sync)
            {
                Directory.CreateDirectory(RootDirectory);
                // Serialising into a temp file first means a failed write leaves the previous
                // record in place rather than a half-written one.
                string tmp = _recordPath + ".tmp";
                using (var fs = File.Create(tmp))
                    new DataContractJsonSerializer(typeof(AiBridgeInfo)).WriteObject(fs, _info);
                // File.Move fails if the target exists, hence the delete first.
                if (File.Exists(_recordPath)) File.Delete(_recordPath);
                File.Move(tmp, _recordPath);
            }
        }

        private void Listen()
        {
            while (!_stop.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    // A new server instance is created for each connection;
                    // MaxAllowedServerInstances lets it be created while earlier instances are
                    // still being served.
                    pipe = new NamedPipeServerStream(_info.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
                    pipe.WaitForConnection();
                    // Dispose's wake-up connection lands here and is dropped without being served.
                    if (_stop.IsCancellationRequested) { pipe.Dispose(); break; }
                    var connected = pipe;
                    // Clearing pipe hands ownership to Serve, so the catch below won't dispose a
                    // stream the task is using.
                    pipe = null;
                    Task.Run(() => Serve(connected));
                }
                catch (Exception ex)
                {
                    pipe?.Dispose();
                    if (_stop.IsCancellationRequested) break;
                    CrashReporter.Report("AiBridgeServer.Listen", ex, "ai", false);
                    // The pause keeps a persistent error, such as pipe creation failing, from
                    // spinning the loop.
                    Thread.Sleep(500);
                }
            }
        }

        private void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                AiBridgeResponse resp;
                string id = string.Empty;
                try
                {
                    // No BOM is emitted, and leaveOpen is true so the reader never closes the
                    // pipe; the using block does. Only the first line is read, and anything after
                    // the newline is ignored.
                    var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                    string line = reader.ReadLine();
                    AiBridgeRequest req = null;
                    // Malformed JSON is treated like an empty line: req stays null and an error
                    // reply is sent.
                    try { req = Read<AiBridgeRequest>(line); } catch { }
                    if (req == null) resp = new AiBridgeResponse { Success = false, Error = "Сўров ўқилмади." };
                    else
                    {
                        id = req.Id ?? string.Empty;
                        // The comparison is ordinal, so the handler runs only when the token
                        // matches exactly.
                        resp = !string.Equals(req.Token, _info.Token, StringComparison.Ordinal)
                            ? new AiBridgeResponse { Success = false, Error = "Рухсат йўқ: токен нотўғри." }
                            : _handler(req, _stop.Token) ?? new AiBridgeResponse { Success = false, Error = "Жавоб йўқ." };
                    }
                }
                catch (Exception ex)
                {
                    CrashReporter.Report("AiBridgeServer.Serve", ex, "ai", false);
                    resp = new AiBridgeResponse { Success = false, Error = ex.Message };
                }
                // The id is echoed even on errors. It stays empty when the request couldn't be
                // parsed.
                resp.Id = id;
                try
                {
                    byte[] bytes = Write(resp);
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.WriteByte((byte)'\n');
                    pipe.Flush();
                    // Waiting for drain holds the pipe open until the client has read the reply,
                    // before the using block disposes it; write errors, such as a client that
                    // already left, are ignored.
                    pipe.WaitForPipeDrain();
                }
                catch { }
            }
        }

        private static T Read<T>(string json) where T : class
        {
            // An empty or whitespace line, or a null from end of stream, yields null rather than a
            // serializer error.
            if (string.IsNullOrWhiteSpace(json)) return null;
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
        }

        private static byte[] Write<T>(T value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            // A second call returns at once.
            if (_stop.IsCancellationRequested) return;
            _stop.Cancel();
            // Wakes the listener out of WaitForConnection.
            try { using (var c = new NamedPipeClientStream(".", _info.PipeName, PipeDirection.InOut)) c.Connect(500); } catch { }
            try { lock (_sync) if (File.Exists(_recordPath)) File.Delete(_recordPath); } catch { }
        }
    }
}
