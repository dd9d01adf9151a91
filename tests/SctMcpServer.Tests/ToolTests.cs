/*
 * Call the two tools through tools/call and check the result objects: the isError flag and the
 * text in content[0]. Most tests set SctExePath to the built sct.exe under stubs, which answers
 * from the comparisons.json beside it. One test uses a missing path, and one uses a shell script
 * that fakes exit codes, a hang and bad output. Tool failures are expected inside result with
 * isError set, not as JSON-RPC errors.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace SctMcpServer.Tests
{
    public class ToolTests
    {
        [Fact]
        public void ListSavedComparisonsAnswersTheSavedIdsAndNames()
        {
            using (var server = new Server())
            {
                server.Settings["SctExePath"] = Server.StubExe;
                var result = server.Run(Server.ToolCall(1, "list_saved_comparisons", "{}"))[0]["result"];

                Assert.False((bool)result["isError"]);
                // The expected list comes from the same comparisons.json that sct.exe reads, so
                // the check follows that data rather than fixed ids.
                var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Server.StubExe), "comparisons.json"))).AsArray();
                var listed = JsonNode.Parse((string)result["content"][0]["text"]).AsArray();
                // Each entry becomes "id name" and the two sequences are compared in order, so the
                // listing must keep the file's order.
                Assert.Equal(saved.Select(c => c["id"] + " " + c["name"]), listed.Select(c => c["id"] + " " + c["name"]));
                // Directory.GetFiles throws on a missing directory, so this also requires the
                // server to have created OutputDir, with no file left in it.
                Assert.Empty(Directory.GetFiles(server.Settings["OutputDir"]));
            }
        }

        [Fact]
        public void RunComparisonAnswersTheComputedDifferences()
        {
            using (var server = new Server())
            {
                server.Settings["SctExePath"] = Server.StubExe;
                var result = server.Run(Server.ToolCall(1, "run_comparison", "{\"comparison_id\":1}"))[0]["result"];

                Assert.False((bool)result["isError"]);
                var comparison = JsonNode.Parse((string)result["content"][0]["text"]);
                Assert.Equal(1, (int)comparison["id"]);
                var tables = comparison["differences"]["tables"];
                // Single requires exactly one name in each list; the names come from comparison 1
                // in comparisons.json.
                Assert.Equal("dbo.Coupon", (string)tables["onlyInDatabase1"].AsArray().Single());
                Assert.Equal("dbo.OrdersArchive", (string)tables["onlyInDatabase2"].AsArray().Single());
                Assert.Equal("dbo.Customer", (string)tables["different"].AsArray().Single());
            }
        }

        [Fact]
        public void BadToolCallsAnswerToolErrors()
        {
            using (var server = new Server())
            {
                server.Settings["SctExePath"] = Server.StubExe;
                var replies = server.Run(
                    Server.ToolCall(1, "run_comparison", "{}"),
                    Server.ToolCall(2, "run_comparison", "{\"comparison_id\":\"abc\"}"),
                    Server.ToolCall(3, "run_comparison", "{\"comparison_id\":99}"),
                    Server.ToolCall(4, "drop_database", "{}"));

                // Each bad call must still get a normal JSON-RPC result, with isError true inside
                // it.
                Assert.All(replies, r => Assert.True((bool)r["result"]["isError"]));
                string[] texts = replies.Select(r => (string)r["result"]["content"][0]["text"]).ToArray();
                Assert.Equal("Missing required argument: comparison_id", texts[0]);
                Assert.Equal("comparison_id must be an integer", texts[1]);
                // Id 99 is absent from comparisons.json, so sct.exe exits with 3, and the server's
                // text must give both the code and its meaning.
                Assert.Contains("exit code 3", texts[2]);
                Assert.Contains("The saved comparison id was not found.", texts[2]);
                Assert.Equal("Unknown tool: drop_database", texts[3]);
            }
        }

        [Fact]
        public void MissingSctExeIsAToolError()
        {
            using (var server = new Server())
            {
                server.Settings["SctExePath"] = Path.Combine(server.Folder, "no-such-sct.exe");
                var result = server.Run(Server.ToolCall(1, "list_saved_comparisons", "{}"))[0]["result"];

                Assert.True((bool)result["isError"]);
                Assert.StartsWith("sct.exe not found at configured path: ", (string)result["content"][0]["text"]);
            }
        }

        [Fact]
        public void ExitCodesTimeoutAndInvalidOutputAreReported()
        {
            using (var server = new Server())
            {
                // The comparison id chooses what the script does: 8 outlasts TimeoutSeconds, 9 writes
                // text that is not JSON, any other id writes JSON and exits with the id as its code.
                server.Settings["SctExePath"] = server.Script(
                    "f=${3#/JsonOut:}\n"
                    + "case $2 in 8) exec sleep 10 ;; 9) echo 'not json' > \"$f\" ;; *) echo '{\"exit\":'$2'}' > \"$f\" ;; esac\n"
                    + "exit $2");
                // One second is well under the script's sleep 10 for id 8, so that call must hit
                // the timeout, reported below as after 1 seconds.
                server.Settings["TimeoutSeconds"] = "1";
                // The script takes the id from its second argument and the output path from its
                // third after /JsonOut:, so it only works if the server passes the verb, the id
                // and /JsonOut: in that order.
                var results = server.Run(
                    Server.ToolCall(1, "run_comparison", "{\"comparison_id\":1}"),
                    Server.ToolCall(2, "run_comparison", "{\"comparison_id\":2}"),
                    Server.ToolCall(3, "run_comparison", "{\"comparison_id\":8}"),
                    Server.ToolCall(4, "run_comparison", "{\"comparison_id\":9}")).Select(r => r["result"]).ToList();

                Assert.False((bool)results[0]["isError"]);
                // Exit code 1 is expected as success and exit code 2 as an error, yet both answer
                // the file's text; Trim drops echo's newline.
                Assert.Equal("{\"exit\":1}", ((string)results[0]["content"][0]["text"]).Trim());
                Assert.True((bool)results[1]["isError"]);
                Assert.Equal("{\"exit\":2}", ((string)results[1]["content"][0]["text"]).Trim());
                Assert.True((bool)results[2]["isError"]);
                Assert.StartsWith("SCT timed out after 1 seconds", (string)results[2]["content"][0]["text"]);
                Assert.True((bool)results[3]["isError"]);
                Assert.StartsWith("SCT output file was not valid JSON", (string)results[3]["content"][0]["text"]);
            }
        }
    }
}
