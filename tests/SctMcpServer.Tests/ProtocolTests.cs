/*
 * Drive the server over stdin and stdout through Server and check its JSON-RPC replies for the
 * handshake, the tool list, errors and the log file. Each test sends all its lines at once and
 * reads replies by position, so a missing or extra reply shifts every later index. A line that
 * gets no reply shows up only as a reply count below the number of lines sent.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SctMcpServer.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void HandshakeAnswersInitializeAndPingButNotNotifications()
        {
            using (var server = new Server())
            {
                // The second line has no id, so it is a notification; the count of two below
                // requires that it gets no reply.
                var replies = server.Run(
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}",
                    "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"ping\"}");

                Assert.Equal(2, replies.Count);
                Assert.Equal(1, (int)replies[0]["id"]);
                Assert.Equal("2024-11-05", (string)replies[0]["result"]["protocolVersion"]);
                Assert.NotNull(replies[0]["result"]["capabilities"]["tools"]);
                Assert.Equal("sct-mcp-server", (string)replies[0]["result"]["serverInfo"]["name"]);
                Assert.Equal("1.0.0", (string)replies[0]["result"]["serverInfo"]["version"]);
                Assert.Equal(2, (int)replies[1]["id"]);
                // A ping must be answered with an empty result object, not a null result.
                Assert.Empty(replies[1]["result"].AsObject());
            }
        }

        [Fact]
        public void ToolsListAnswersBothToolsWithTheirSchemas()
        {
            using (var server = new Server())
            {
                var tools = server.Run("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}")[0]["result"]["tools"].AsArray();

                // The names are compared as an ordered sequence, so list_saved_comparisons must
                // come first; indexes 0 and 1 below rely on that order.
                Assert.Equal(new[] { "list_saved_comparisons", "run_comparison" }, tools.Select(t => (string)t["name"]));
                Assert.Empty(tools[0]["inputSchema"]["required"].AsArray());
                Assert.Equal("comparison_id", (string)tools[1]["inputSchema"]["required"][0]);
                Assert.Equal("integer", (string)tools[1]["inputSchema"]["properties"]["comparison_id"]["type"]);
            }
        }

        [Fact]
        public void MessageLoopAnswersErrorsAndGoesOn()
        {
            using (var server = new Server())
            {
                // The unparsable text and the bare JSON array get no reply, which is why only
                // three replies are expected, one for each line that carries an id.
                var replies = server.Run(
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"no/such\"}",
                    "{not json",
                    "[1,2]",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":\"not an object\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"ping\"}");

                Assert.Equal(3, replies.Count);
                Assert.Equal(1, (int)replies[0]["id"]);
                Assert.Equal(-32601, (int)replies[0]["error"]["code"]);
                Assert.Equal(2, (int)replies[1]["id"]);
                // A string where params should be an object is answered as an internal error under
                // its own id, and the ping that follows shows the loop kept reading.
                Assert.Equal(-32603, (int)replies[1]["error"]["code"]);
                Assert.Equal(3, (int)replies[2]["id"]);
                Assert.NotNull(replies[2]["result"]);
            }
        }

        [Fact]
        public void MethodThatIsNotAStringIsAnsweredWithAnError()
        {
            using (var server = new Server())
            {
                var replies = server.Run(
                    "{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":5}",
                    "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"ping\"}");

                Assert.Equal(2, replies.Count);
                // The id is echoed with its JSON type kept, here a string.
                Assert.Equal("a", (string)replies[0]["id"]);
                Assert.NotNull(replies[0]["error"]);
                Assert.Equal(4, (int)replies[1]["id"]);
                Assert.NotNull(replies[1]["result"]);
            }
        }

        [Fact]
        public void LogFileNamedByLogPathReceivesTheServersLines()
        {
            using (var server = new Server())
            {
                server.Run("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}");

                string log = File.ReadAllText(server.Settings["LogPath"]);
                Assert.Contains("=== SctMcpServer starting ===", log);
                // Requests are logged with <- plus method and id, and replies with -> plus the
                // whole reply line.
                Assert.Contains("<- ping (id 7)", log);
                Assert.Contains("-> {\"jsonrpc\":\"2.0\",\"id\":7,\"result\":{}}", log);
            }
        }
    }
}
