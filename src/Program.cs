/*
 * Runs a JSON-RPC server over standard input and output, one message per line, that lets a client
 * list saved comparisons and run them by starting sct.exe as a child process. Main loads settings
 * and then passes each non-blank input line to HandleMessage. HandleMessage answers the protocol
 * methods itself and sends tools/call to HandleToolCall. After checking the arguments,
 * HandleToolCall has RunSctTool start sct.exe with a new output file path, wait under a timeout,
 * then read and delete that file and return its text. Replies reach stdout only through Send, and
 * LoadConfig must run first because logging and tool runs read the static fields it sets.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SctMcpServer
{
    /// <summary>
    /// MCP (Model Context Protocol) stdio server that exposes the SQL Server Comparison Tool (sct.exe)
    /// as a read-only tool for an MCP Gateway.
    ///
    /// Two tools are exposed:
    ///   - list_saved_comparisons : sct.exe /ListSavedComps
    ///   - run_comparison         : sct.exe /RunSavedComp &lt;id&gt; /JsonOut:&lt;file&gt;
    ///
    /// Transport: newline-delimited JSON-RPC 2.0 over stdin/stdout.
    /// All diagnostics go to a log file - stdout is reserved entirely for the protocol.
    /// </summary>
    internal static class Program
    {
        private const string ServerName = "sct-mcp-server";
        private const string ServerVersion = "1.0.0";
        private const string ProtocolVersion = "2024-11-05";

        /// <summary>
        /// One serializer is shared by three jobs: parsing incoming lines, checking sct.exe output
        /// and serializing every reply. MaxJsonLength is raised above the library's small default
        /// so that large comparison reports can be parsed and written.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 67108864 };
        private static readonly object LogLock = new object();

        /// <summary>
        /// These fields are set once at startup by LoadConfig and then only read. _out stays null
        /// until Main opens stdout, so Send cannot work before that point.
        /// </summary>
        private static string _sctExePath;
        private static string _outputDir;
        private static int _timeoutSeconds;
        private static string _logPath;
        private static TextWriter _out;

        /// <summary>
        /// Exceptions thrown inside a request are caught in HandleMessage, so this outer catch
        /// handles startup failures and replies that cannot be written to stdout. Either of those
        /// ends the process with exit code 1.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // This call comes first because Log writes to _logPath. Until that path is set,
                // each append throws and the error is silently swallowed.
                LoadConfig();
                Log("=== SctMcpServer starting ===");
                Log("User: " + System.Security.Principal.WindowsIdentity.GetCurrent().Name
                    + ", elevated: " + new System.Security.Principal.WindowsPrincipal(
                        System.Security.Principal.WindowsIdentity.GetCurrent())
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator));

                // The encoding has no byte-order mark, so the first reply does not start with
                // bytes that would break the client's JSON parser. AutoFlush pushes each reply out
                // at once instead of leaving it in the buffer.
                _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));

                string line;
                // ReadLine returns null when the client closes stdin, which is the normal way to
                // shut down with exit code 0. Requests run one at a time on this thread, so a long
                // sct.exe run holds up every later message.
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    HandleMessage(line);
                }

                Log("stdin closed - exiting normally");
                return 0;
            }
            catch (Exception ex)
            {
                Log("FATAL: " + ex);
                return 1;
            }
        }

        // ------------------------------------------------------------------ message loop

        private static void HandleMessage(string line)
        {
            Dictionary<string, object> msg;
            try
            {
                // The cast throws InvalidCastException when the line is valid JSON but not an
                // object (for example an array or a bare number), and a JSON null throws the same
                // way; the catch treats that the same as unparsable input.
                msg = (Dictionary<string, object>)Json.DeserializeObject(line)
                    ?? throw new InvalidCastException("JSON null is not an object");
            }
            catch (Exception ex)
            {
                Log("Parse error on incoming line: " + ex.Message);
                return; // cannot even reply - we don't know the id
            }

            // The id keeps whatever type the deserializer produced, such as int or string, and
            // Reply sends it back unchanged. An explicit "id": null is handled the same way as a
            // missing id.
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            // A "method" that is not a string reads as null and is answered as an unknown method.
            string method = msg.ContainsKey("method") ? msg["method"] as string : "";
            Log("<- " + method + (id != null ? " (id " + id + ")" : " (notification)"));

            if (id == null)
            {
                // A notification - no reply allowed. notifications/initialized etc.
                return;
            }

            try
            {
                // A null method reaches the default branch, so it is reported as "Method not
                // found: " with nothing after it.
                switch (method)
                {
                    case "initialize":
                        Reply(id, new Dictionary<string, object>
                        {
                            { "protocolVersion", ProtocolVersion },
                            { "capabilities", new Dictionary<string, object>
                                {
                                    { "tools", new Dictionary<string, object>() }
                                }
                            },
                            { "serverInfo", new Dictionary<string, object>
                                {
                                    { "name", ServerName },
                                    { "version", ServerVersion }
                                }
                            }
                        });
                        break;

                    case "ping":
                        Reply(id, new Dictionary<string, object>());
                        break;

                    case "tools/list":
                        Reply(id, new Dictionary<string, object> { { "tools", BuildToolCatalog() } });
                        break;

                    case "tools/call":
                        // Tool failures come back as normal results with isError set rather than
                        // as JSON-RPC errors. Only unexpected exceptions, such as a params value
                        // that is not an object, become -32603.
                        HandleToolCall(id, msg);
                        break;

                    default:
                        ReplyError(id, -32601, "Method not found: " + method);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log("Handler exception: " + ex);
                ReplyError(id, -32603, "Internal error: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------ tools

        private static List<object> BuildToolCatalog()
        {
            return new List<object>
            {
                new Dictionary<string, object>
                {
                    { "name", "list_saved_comparisons" },
                    { "description",
                      "Lists the database comparison processes previously saved in SQL Server Comparison Tool (SCT). "
                    + "Each entry has an id and a name. Use the id with run_comparison. "
                    + "Only comparisons that a human pre-configured in the SCT GUI can be run - "
                    + "credentials are stored locally by SCT and are never exposed here." },
                    { "inputSchema", new Dictionary<string, object>
                        {
                            { "type", "object" },
                            { "properties", new Dictionary<string, object>() },
                            { "required", new List<object>() }
                        }
                    }
                },
                new Dictionary<string, object>
                {
                    { "name", "run_comparison" },
                    { "description",
                      "Runs a saved SCT comparison by its id and returns the structured JSON results "
                    + "(schema differences between the two databases: tables, procedures, functions, "
                    + "views, triggers, relationships). This is read-only: it never modifies any database." },
                    { "inputSchema", new Dictionary<string, object>
                        {
                            { "type", "object" },
                            { "properties", new Dictionary<string, object>
                                {
                                    { "comparison_id", new Dictionary<string, object>
                                        {
                                            { "type", "integer" },
                                            { "description", "Id of the saved comparison (from list_saved_comparisons)" }
                                        }
                                    }
                                }
                            },
                            { "required", new List<object> { "comparison_id" } }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The casts on params, name and arguments throw InvalidCastException when the JSON has the
        /// wrong shape, for example when params is an array. HandleMessage then reports that as an
        /// internal error. A missing or null arguments value becomes an empty dictionary, so the
        /// missing-argument check below still runs.
        /// </summary>
        private static void HandleToolCall(object id, Dictionary<string, object> msg)
        {
            Dictionary<string, object> p = msg.ContainsKey("params")
                ? (Dictionary<string, object>)msg["params"]
                : new Dictionary<string, object>();

            string name = p.ContainsKey("name") ? (string)p["name"] : "";
            Dictionary<string, object> args = p.ContainsKey("arguments") && p["arguments"] != null
                ? (Dictionary<string, object>)p["arguments"]
                : new Dictionary<string, object>();

            switch (name)
            {
                case "list_saved_comparisons":
                    RunSctTool(id, "/ListSavedComps", "saved comparison list");
                    break;

                case "run_comparison":
                {
                    if (!args.ContainsKey("comparison_id"))
                    {
                        ReplyToolError(id, "Missing required argument: comparison_id");
                        return;
                    }
                    int compId;
                    try
                    {
                        // Convert.ToInt32 also accepts a numeric string such as "42". A value
                        // outside the int range throws OverflowException, which the catch turns
                        // into the "must be an integer" reply.
                        compId = Convert.ToInt32(args["comparison_id"]);
                    }
                    catch
                    {
                        ReplyToolError(id, "comparison_id must be an integer");
                        return;
                    }
                    // compId is formatted from an int, so this argument holds only digits and an
                    // optional minus sign and needs no quoting.
                    RunSctTool(id, "/RunSavedComp " + compId, "comparison " + compId);
                    break;
                }

                default:
                    ReplyToolError(id, "Unknown tool: " + name);
                    break;
            }
        }

        /// <summary>
        /// Launches sct.exe with the given arguments, waits for it to finish, then returns the JSON file content.
        /// </summary>
        private static void RunSctTool(object id, string sctArgs, string what)
        {
            // The configured path is checked on every call, so replacing sct.exe takes effect
            // without a restart, but changing the path itself needs one.
            if (!File.Exists(_sctExePath))
            {
                ReplyToolError(id, "sct.exe not found at configured path: " + _sctExePath
                    + " - check SctMcpServer.exe.config");
                return;
            }

            // CreateDirectory does nothing when the folder already exists. The file name carries a
            // UTC timestamp down to milliseconds, and because calls are handled one at a time, two
            // runs from this process do not collide unless they start within the same millisecond.
            Directory.CreateDirectory(_outputDir);
            string jsonFile = Path.Combine(_outputDir, "sct_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff") + ".json");

            // The output path is quoted so that an OutputDir containing spaces still reaches
            // sct.exe as a single argument.
            string arguments = sctArgs + " /JsonOut:\"" + jsonFile + "\" /quiet";
            Log("Launching: " + _sctExePath + " " + arguments);

            var psi = new ProcessStartInfo
            {
                FileName = _sctExePath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // GetDirectoryName returns null for a root path, and the ?? turns that into an empty
            // working directory.
            psi.WorkingDirectory = Path.GetDirectoryName(_sctExePath) ?? "";

            // Provide a minimal environment block if the OS left anything unset.
            string sysRoot = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Each EnsureEnv call fills a variable only when this process lacks it. All other
            // variables are inherited unchanged through psi.EnvironmentVariables.
            EnsureEnv(psi, "SystemRoot", sysRoot);
            EnsureEnv(psi, "windir", sysRoot);
            EnsureEnv(psi, "TEMP", Path.GetTempPath());
            EnsureEnv(psi, "TMP", Path.GetTempPath());
            EnsureEnv(psi, "USERPROFILE", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            EnsureEnv(psi, "APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            EnsureEnv(psi, "LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            EnsureEnv(psi, "ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // The drive root comes from the Windows folder; for example, C:\Windows gives C:\, and
            // ProgramW6432 then becomes C:\Program Files.
            string driveRoot = sysRoot.Length == 0 ? "" : Path.GetPathRoot(sysRoot);
            EnsureEnv(psi, "CommonProgramFiles", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
            EnsureEnv(psi, "CommonProgramFiles(x86)", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86));
            EnsureEnv(psi, "CommonProgramW6432", Path.Combine(driveRoot, "Program Files\\Common Files"));
            EnsureEnv(psi, "ProgramFiles(x86)", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            EnsureEnv(psi, "ProgramW6432", Path.Combine(driveRoot, "Program Files"));
            EnsureEnv(psi, "ALLUSERSPROFILE", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            EnsureEnv(psi, "ComSpec", Path.Combine(sysRoot, "system32\\cmd.exe"));
            EnsureEnv(psi, "OS", "Windows_NT");
            EnsureEnv(psi, "PATHEXT", ".COM;.EXE;.BAT;.CMD;.VBS;.VBE;.JS;.WSF;.MSC");
            EnsureEnv(psi, "NUMBER_OF_PROCESSORS", Environment.ProcessorCount.ToString());

            var sw = Stopwatch.StartNew();
            int exitCode;
            using (Process proc = Process.Start(psi))
            {
                // The timeout setting is converted to milliseconds, so the default of 600 seconds
                // waits 600000 ms.
                if (!proc.WaitForExit(_timeoutSeconds * 1000))
                {
                    // Kill can throw if the process exits between the wait and the kill. That
                    // error is ignored because a timeout reply is sent either way.
                    try { proc.Kill(); } catch { }
                    Log("TIMEOUT after " + _timeoutSeconds + "s running " + what);
                    ReplyToolError(id, "SCT timed out after " + _timeoutSeconds + " seconds while running " + what
                        + ". The comparison may involve an unreachable server.");
                    return;
                }
                exitCode = proc.ExitCode;
            }
            sw.Stop();
            Log("sct.exe exit code " + exitCode + " in " + sw.ElapsedMilliseconds + " ms");

            // Exit codes: 0 = success, 1 = warnings, 2..7 = errors.
            if (!File.Exists(jsonFile))
            {
                ReplyToolError(id, "SCT finished (exit code " + exitCode + ") but produced no JSON output file. "
                    + ExitCodeHint(exitCode));
                return;
            }

            string json = File.ReadAllText(jsonFile, Encoding.UTF8);
            // The file is deleted right after it is read so the output folder does not keep
            // growing. If the delete fails, the file stays and the run still succeeds.
            try { File.Delete(jsonFile); } catch { /* best effort */ }

            // Sanity check - make sure it is valid JSON before handing it to the Gateway.
            try { Json.DeserializeObject(json); }
            catch (Exception ex)
            {
                ReplyToolError(id, "SCT output file was not valid JSON: " + ex.Message);
                return;
            }

            // Only exit codes 0 and 1 count as success; any other code, including negative ones,
            // marks the result as an error. For example, exit code 4 with a valid file returns
            // that file's JSON with isError true.
            bool isError = exitCode != 0 && exitCode != 1;
            ReplyToolResult(id, json, isError);
        }

        /// <summary>
        /// The hint is appended to the no-output message. For exit code 0 it is empty, so that
        /// message ends with a trailing space.
        /// </summary>
        private static string ExitCodeHint(int code)
        {
            switch (code)
            {
                case 0: return "";
                case 1: return "SCT reported warnings.";
                case 2: return "SCT reported invalid arguments.";
                case 3: return "The saved comparison id was not found.";
                case 4: return "SCT could not connect to one of the databases.";
                case 5: return "The comparison engine reported an error.";
                case 6: return "SCT could not write its output file.";
                case 7: return "The comparison timed out inside SCT.";
                default: return "Unrecognized SCT exit code.";
            }
        }

        // ------------------------------------------------------------------ json-rpc replies

        private static void Reply(object id, Dictionary<string, object> result)
        {
            // Every successful reply goes through this JSON-RPC 2.0 envelope, with the request id
            // passed back unchanged.
            Send(new Dictionary<string, object>
            {
                { "jsonrpc", "2.0" },
                { "id", id },
                { "result", result }
            });
        }

        /// <summary>
        /// -32601 and -32603 are the JSON-RPC standard codes for "method not found" and "internal
        /// error", and they are the only two codes this server sends.
        /// </summary>
        private static void ReplyError(object id, int code, string message)
        {
            Send(new Dictionary<string, object>
            {
                { "jsonrpc", "2.0" },
                { "id", id },
                { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } }
            });
        }

        /// <summary>
        /// MCP tool results are carried in an object: { content: [ {type:text,text:...} ], isError }.
        /// </summary>
        private static void ReplyToolResult(object id, string text, bool isError)
        {
            // The text goes in as a plain string, so sct.exe's JSON travels as an escaped string
            // inside "text" rather than as a nested object.
            Reply(id, new Dictionary<string, object>
            {
                { "content", new List<object>
                    {
                        new Dictionary<string, object> { { "type", "text" }, { "text", text } }
                    }
                },
                { "isError", isError }
            });
        }

        private static void ReplyToolError(object id, string message)
        {
            Log("Tool error: " + message);
            // Tool errors are both logged and returned to the client as an error result, so the
            // client sees the same message that goes into the log.
            ReplyToolResult(id, message, true);
        }

        private static void Send(Dictionary<string, object> payload)
        {
            // The serializer escapes control characters inside strings, so the JSON text has no
            // raw newline and the '\n' after it reliably marks the end of the message. Writing
            // '\n' directly, rather than calling WriteLine, keeps the separator a single LF on
            // Windows.
            string json = Json.Serialize(payload);
            // One message per line on stdout.
            _out.Write(json);
            _out.Write('\n');
            // Long replies are cut short in the log; for example, a 5000-character reply is logged
            // as its first 300 characters followed by "...(5000 chars)".
            Log("-> " + (json.Length > 300 ? json.Substring(0, 300) + "...(" + json.Length + " chars)" : json));
        }

        // ------------------------------------------------------------------ config & logging

        private static void LoadConfig()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Each setting falls back to its default only when the key is missing from the config
            // file.
            _sctExePath = ConfigurationManager.AppSettings["SctExePath"]
                ?? @"C:\Program Files (x86)\SQL Server Comparison Tool\sct.exe";
            _outputDir = ConfigurationManager.AppSettings["OutputDir"]
                ?? Path.Combine(Path.GetTempPath(), "SctMcp");
            // A missing, non-numeric, zero or negative TimeoutSeconds value falls back to 600
            // seconds.
            if (!int.TryParse(ConfigurationManager.AppSettings["TimeoutSeconds"], out _timeoutSeconds) || _timeoutSeconds <= 0)
                _timeoutSeconds = 600;
            _logPath = ConfigurationManager.AppSettings["LogPath"]
                ?? Path.Combine(baseDir, "SctMcpServer.log");
        }

        private static void Log(string message)
        {
            try
            {
                // The log file is opened, appended to and closed for each message, and the lock
                // keeps two appends from overlapping.
                lock (LogLock)
                {
                    File.AppendAllText(_logPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch { /* never let logging take the server down */ }
        }

        private static void EnsureEnv(ProcessStartInfo psi, string name, string value)
        {
            // The check reads this process's own environment, not psi. A replacement value that is
            // empty is skipped, and each fix is logged again on every tool run.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)) &&
                !string.IsNullOrEmpty(value))
            {
                psi.EnvironmentVariables[name] = value;
                Log("Env fix: " + name + " was missing, set to " + value);
            }
        }
    }
}
