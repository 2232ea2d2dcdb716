/*
 * Checks the trace extension on Proxy.Echo. With both flags set to 1, the request and response are
 * logged and still reach the peer and caller. With the flags at 0 or absent, no log file is
 * written.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

public class TraceExtensionTests {
  [Fact]
  public void LogsRequestAndResponseAndPassesThemOn() {
    string log = Peer.Log(1);
    string response = Peer.Envelope("Echo", "pong", "");
    using (Peer peer = new Peer("Service.asmx", "text/xml; charset=utf-8", response)) {
      Assert.Equal("pong", new Proxy(peer.Url).Echo("ping"));
      Assert.Contains("<text>ping</text>", peer.Request);
      // The request must be logged exactly as the peer received it, and the response section must
      // follow it.
      Assert.Matches("-----SoapRequest 127\\.0\\.0\\.1 at [^\n]*\n" + Regex.Escape(peer.Request)
        + "[^\n]*-----SoapResponse 127\\.0\\.0\\.1 at [^\n]*\n" + Regex.Escape(response), File.ReadAllText(log));
    }
  }

  [Theory]
  [InlineData(0)]
  [InlineData(null)]
  public void WithLoggingOffOrItsValuesAbsentPassesMessagesAndWritesNoLog(int? systemLogFlag) {
    string log = Peer.Log(systemLogFlag);
    using (Peer peer = new Peer("Service.asmx", "text/xml; charset=utf-8", Peer.Envelope("Echo", "pong", ""))) {
      Assert.Equal("pong", new Proxy(peer.Url).Echo("ping"));
      Assert.Contains("<text>ping</text>", peer.Request);
    }
    Assert.False(File.Exists(log));
  }
}
