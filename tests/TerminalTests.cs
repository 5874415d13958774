using System;
using System.Text.Json;
using Xunit;

namespace Elralix.PosBridge.Tests
{
    /// <summary>Starts the card terminal stand-in once for the tests that reach it.</summary>
    public sealed class TerminalStandIn : IDisposable
    {
        private readonly Bridge _terminal = new Bridge("stubs/PosTerminal", "PosTerminal.exe");

        public TerminalStandIn() => Assert.Equal("listening on 127.0.0.1:8888", _terminal.FirstLine);

        public void Dispose() => _terminal.Dispose();
    }

    [CollectionDefinition("terminal")]
    public class TerminalCollection : ICollectionFixture<TerminalStandIn>
    {
    }

    [Collection("terminal")]
    public class TerminalTests
    {
        private static string Code(JsonElement result) => result.GetProperty("responseCode").GetString();

        private static JsonElement Purchase(Bridge bridge, string extra = "")
        {
            // The reference holds '=' and '@', the separators of the terminal's line format. extra
            // must end with a comma, since Bridge.Terminal appends the connection after it.
            return bridge.Terminal("purchase", "\"amount\":\"25000\",\"referenceData\":\"invoice=7@a\"," + extra);
        }

        [Fact]
        public void Test_reports_the_terminal()
        {
            using var bridge = new Bridge();
            var result = bridge.Terminal("test");
            Assert.True(result.GetProperty("connected").GetBoolean());
            Assert.Equal("10293847", result.GetProperty("terminalId").GetString());
            Assert.Equal("1.0.0", result.GetProperty("posVersion").GetString());
            Assert.True(result.GetProperty("purchaseAllowed").GetBoolean());
        }

        [Fact]
        public void Purchase_is_approved()
        {
            using var bridge = new Bridge();
            var result = Purchase(bridge, "\"validTerminalId\":\"10293847\",");
            Assert.Equal("0", Code(result));
            Assert.Equal("25000", result.GetProperty("amount").GetString());
            Assert.Matches("^[0-9]+$", result.GetProperty("rrn").GetString());
        }

        [Fact]
        public void Inquiry_finds_the_purchase_by_an_rrn_written_with_dashes()
        {
            using var bridge = new Bridge();
            string rrn = Purchase(bridge).GetProperty("rrn").GetString();
            var result = bridge.Terminal("inquiry", "\"rrn\":\"" + rrn.Substring(0, 4) + "-" + rrn.Substring(4, 4) + " " + rrn.Substring(8) + "\",");
            Assert.Equal("0", Code(result));
            Assert.Equal(rrn, result.GetProperty("rrn").GetString());
        }

        [Fact]
        public void PrintLast_gives_the_last_purchase()
        {
            using var bridge = new Bridge();
            string rrn = Purchase(bridge).GetProperty("rrn").GetString();
            Assert.Equal(rrn, bridge.Terminal("printLast").GetProperty("rrn").GetString());
        }

        [Fact]
        public void Terminal_refusals_come_back_as_results()
        {
            using var bridge = new Bridge();
            Assert.NotEqual("0", Code(Purchase(bridge, "\"validTerminalId\":\"99999999\",")));
            Assert.NotEqual("0", Code(bridge.Terminal("inquiry", "\"rrn\":\"1\",")));
        }
    }
}
