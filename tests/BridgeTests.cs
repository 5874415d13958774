/*
 * Each test starts its own bridge process and checks the reply to single request lines: the ready
 * line, ping, info, the port list, malformed requests and the argument checks of terminal
 * commands.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Elralix.PosBridge.Tests
{
    public class BridgeTests
    {
        [Fact]
        public void Start_prints_the_ready_event()
        {
            using var bridge = new Bridge();
            // Compared as exact text, so key order and the absence of spaces are part of the
            // expected output.
            Assert.Equal("{\"event\":\"ready\",\"bridge\":\"1.0.0\",\"dll\":\"1.0.0.0\"}", bridge.FirstLine);
        }

        [Fact]
        public void Ping_answers_pong()
        {
            using var bridge = new Bridge();
            var reply = bridge.Send("{\"id\":\"1\",\"cmd\":\"ping\"}");
            Assert.Equal("{\"id\":\"1\",\"ok\":true,\"result\":{\"pong\":true}}", reply.GetRawText());
        }

        [Fact]
        public void Info_gives_the_versions_and_the_ports()
        {
            using var bridge = new Bridge();
            var result = bridge.Send("{\"id\":\"1\",\"cmd\":\"info\"}").GetProperty("result");
            Assert.Equal("1.0.0", result.GetProperty("bridge").GetString());
            Assert.Equal("1.0.0.0", result.GetProperty("dll").GetString());
            Assert.Equal(JsonValueKind.Array, result.GetProperty("ports").ValueKind);
        }

        [Fact]
        public void Ports_lists_each_port_under_its_own_name()
        {
            using var bridge = new Bridge();
            var ports = bridge.Send("{\"id\":\"1\",\"cmd\":\"ports\"}").GetProperty("result").GetProperty("ports");
            var names = ports.EnumerateArray().Select(p => p.GetProperty("port").GetString()).ToList();
            // Names must be sorted by length first, then without regard to case: COM2 (4
            // characters) comes before COM10 (5), where plain text order would put COM10 first.
            Assert.Equal(names.OrderBy(p => p.Length).ThenBy(p => p, System.StringComparer.OrdinalIgnoreCase), names);
            Assert.All(ports.EnumerateArray(), p => Assert.Equal(p.GetProperty("port").GetString(), p.GetProperty("description").GetString()));
        }

        [Fact]
        public void Request_errors_get_one_error_reply_and_blank_lines_none()
        {
            using var bridge = new Bridge();
            // Text that is not JSON leaves no id to echo, hence the null id; "[1]" below is valid
            // JSON but not an object.
            var malformed = bridge.Send("{not json");
            Assert.Equal(JsonValueKind.Null, malformed.GetProperty("id").ValueKind);
            Assert.Equal("BRIDGE_EXCEPTION", malformed.GetProperty("error").GetProperty("code").GetString());
            Assert.Equal("BAD_REQUEST", bridge.Send("[1]").GetProperty("error").GetProperty("code").GetString());
            // The leading blank line must get no reply; otherwise Send would read that reply
            // instead, and the check for id "2" would fail.
            var unknown = bridge.Send("  \n{\"id\":\"2\",\"cmd\":\"nope\"}");
            Assert.Equal("2", unknown.GetProperty("id").GetString());
            Assert.Equal("UNKNOWN_COMMAND", unknown.GetProperty("error").GetProperty("code").GetString());
        }

        [Theory]
        [InlineData("INVALID_AMOUNT", "purchase", "\"amount\":999,\"connection\":{\"media\":\"network\",\"ip\":\"127.0.0.1\"}")]
        [InlineData("INVALID_AMOUNT", "purchase", "\"amount\":10000000000")]
        [InlineData("INVALID_PORT", "test", "\"connection\":{\"media\":\"com\",\"port\":\"/dev/ttyS0\"}")]
        [InlineData("PORT_NOT_FOUND", "printLast", "\"connection\":{\"media\":\"com\",\"port\":\"com7\"}")]
        [InlineData("INVALID_IP", "inquiry", "\"connection\":{\"media\":\"network\",\"ip\":\"::1\"}")]
        [InlineData("NO_CONNECTION", "test", "\"connection\":{\"media\":\"usb\"}")]
        [InlineData("CONNECT_FAILED", "test", "\"connection\":{\"media\":\"network\",\"ip\":\"127.0.0.2\"}")]
        public void Terminal_commands_check_their_arguments(string code, string cmd, string args)
        {
            using var bridge = new Bridge();
            var reply = bridge.Send("{\"id\":\"1\",\"cmd\":\"" + cmd + "\",\"args\":{" + args + "}}");
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.Equal(code, reply.GetProperty("error").GetProperty("code").GetString());
        }
    }
}
