/*
 * Run the built server as a child process under mono from a private temporary folder, with
 * Settings written as the appSettings of a config file beside its copy. A test creates a Server,
 * adjusts Settings, may add a script with Script, then calls Run to send request lines and get
 * back the parsed reply lines. Dispose deletes the folder and everything written into it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json.Nodes;
using Xunit;

namespace SctMcpServer.Tests
{
    /// <summary>
    /// The built server, copied into a folder of its own with its own SctMcpServer.exe.config and
    /// run under Mono as a program: request lines go to its stdin, reply lines come from its stdout.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        // AppContext.BaseDirectory is tests/SctMcpServer.Tests/bin/<Configuration>/net10.0/
        private static readonly DirectoryInfo TestBin = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Five steps up from bin/&lt;Configuration&gt;/net10.0 reach the repository root;
        /// TestBin.Parent.Name, the configuration, picks the matching net48 builds.
        /// </summary>
        private static readonly string Root = TestBin.Parent.Parent.Parent.Parent.Parent.FullName;
        private static readonly string ServerExe = Path.Combine(Root, "src", "bin", TestBin.Parent.Name, "net48", "SctMcpServer.exe");
        public static readonly string StubExe = Path.Combine(Root, "stubs", "sct", "bin", TestBin.Parent.Name, "net48", "sct.exe");

        /// <summary>
        /// Each instance gets a new temporary folder, so tests share no config, output or log
        /// files.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("SctMcpServerTest").FullName;
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public Server()
        {
            Settings["OutputDir"] = Path.Combine(Folder, "out");
            Settings["LogPath"] = Path.Combine(Folder, "server.log");
        }

        public List<JsonNode> Run(params string[] lines)
        {
            // The copy and config are rewritten on every call, so Settings changed between two Run
            // calls take effect.
            File.Copy(ServerExe, Path.Combine(Folder, "SctMcpServer.exe"), true);
            // Values go through SecurityElement.Escape so paths with & or quotes stay valid XML;
            // keys are inserted unescaped.
            File.WriteAllText(Path.Combine(Folder, "SctMcpServer.exe.config"), "<configuration><appSettings>"
                + string.Concat(Settings.Select(s => "<add key=\"" + s.Key + "\" value=\"" + SecurityElement.Escape(s.Value) + "\" />"))
                + "</appSettings></configuration>");

            var psi = new ProcessStartInfo("mono", Path.Combine(Folder, "SctMcpServer.exe"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process proc = Process.Start(psi))
            {
                foreach (string line in lines) proc.StandardInput.Write(line + "\n");
                // Closing stdin ends the server's input; stdout is read to its end before
                // WaitForExit so a full pipe can't stall both processes.
                proc.StandardInput.Close();
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.Equal(0, proc.ExitCode);
                // Every nonempty stdout line must parse as JSON, or Parse throws and the test
                // fails.
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)).ToList();
            }
        }

        /// <summary>A shell script in the folder, to stand where sct.exe would for paths the stand-in never takes.</summary>
        public string Script(string body)
        {
            string path = Path.Combine(Folder, "sct.sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // The execute bit lets the server start the script as its sct.exe; SetUnixFileMode
            // works only on Unix-like systems.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        public static string ToolCall(int id, string tool, string arguments)
        {
            // tool and arguments are pasted in unescaped, so arguments must already be JSON text.
            return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + arguments + "}}";
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
