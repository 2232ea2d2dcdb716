/*
 * Checks the attachment extension on Proxy.Send against a one-shot Peer. A multipart/related
 * answer has its base64 part written to a temp file, and the XML envelope goes on to the proxy and
 * the log. An answer with no boundary passes unchanged, and broken multipart makes the call fail.
 * TempFile deletes the expected path first, so each assertion sees only what the current call
 * wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

public class AttachimentExtensionTests {
  const string Multipart = "multipart/related; boundary=part";

  /// <summary>
  /// Uses the boundary "part" from Multipart: the envelope goes in an xop+xml part, the payload in
  /// a base64 octet-stream part, and the body ends with the closing "--part--" line.
  /// </summary>
  static string WithAttachment(string envelope, string base64) {
    return "--part\r\nContent-Type: application/xop+xml\r\n\r\n" + envelope + "\r\n--part\r\nContent-Type: application/octet-stream\r\n"
      + "Content-Transfer-Encoding: base64\r\n\r\n" + base64 + "\r\n--part--\r\n";
  }

  static string TempFile(string method, string id) {
    string path = Path.GetTempPath() + @"\" + "OpenApiSDK" + "127.0.0.1" + method + id + ".tmp";
    File.Delete(path);
    return path;
  }

  [Fact]
  public void UnpacksAttachmentToTempFileAndPassesEnvelopeOn() {
    string log = Peer.Log(1);
    string temp = TempFile("Service.asmx", "report");
    byte[] data = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
    string envelope = Peer.Envelope("Send", "cid:report.bin@backend", "<Note>添付</Note>"); // non-ASCII: sized in bytes
    // Line breaks come every 76 characters, so the 136 base64 characters for 100 bytes span two
    // lines that the decoder must join.
    string answer = WithAttachment(envelope, Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks));
    using (Peer peer = new Peer("Service.asmx", Multipart, answer)) {
      Assert.Equal("cid:report.bin@backend", new Proxy(peer.Url).Send("ping"));
    }
    Assert.Equal(data, File.ReadAllBytes(temp));
    // The log entry should hold the XML declaration followed directly by the envelope.
    Assert.Matches("-----SoapResponse 127\\.0\\.0\\.1 at [^\n]*\n" + Regex.Escape("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope),
      File.ReadAllText(log));
  }

  /// <summary>
  /// In the third row the first segment is Service.asmx, so the AddressNo element does not name the
  /// file and the id is "report", as in the first test.
  /// </summary>
  [Theory]
  [InlineData("GetUserAuthData", "<AuthNo>A17</AuthNo>", "GetUserAuthData", "AuthNoA17")]
  [InlineData("GetSMime/Service.asmx", "<AddressNo>B42</AddressNo>", "GetSMime", "AddressNoB42")]
  [InlineData("Service.asmx/GetSMime", "<AddressNo>B42</AddressNo>", "Service.asmx", "report")]
  public void NamesTempFileFromFirstPathSegmentAndMethodsIdWithLogValuesAbsent(string path, string extra, string method, string id) {
    // Removes both flag values, so the naming is checked with those values absent.
    Peer.Log(null);
    string temp = TempFile(method, id);
    string envelope = Peer.Envelope("Send", "cid:report.bin@backend", extra);
    using (Peer peer = new Peer(path, Multipart, WithAttachment(envelope, "AQID"))) {
      new Proxy(peer.Url).Send("ping");
    }
    Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(temp));
  }

  [Theory]
  [InlineData("text/xml; charset=utf-8")]
  [InlineData("application/soap+xml; charset=utf-8")]
  public void PassesAnswerWithoutBoundaryUnchangedAndLogsIt(string contentType) {
    string log = Peer.Log(1);
    string envelope = Peer.Envelope("Send", "plain", "");
    // The regex below allows nothing between the header line and the envelope, so no declaration
    // may be added.
    using (Peer peer = new Peer("Service.asmx", contentType, envelope)) {
      Assert.Equal("plain", new Proxy(peer.Url).Send("ping"));
    }
    Assert.Matches("-----SoapResponse 127\\.0\\.0\\.1 at [^\n]*\n" + Regex.Escape(envelope), File.ReadAllText(log));
  }

  [Theory]
  [InlineData("not base64!", typeof(FormatException))]
  [InlineData(null, typeof(NullReferenceException))] // no opening boundary line
  public void FailsOnBrokenMultipart(string base64, Type error) {
    Peer.Log(0);
    string envelope = Peer.Envelope("Send", "cid:report.bin@backend", "");
    using (Peer peer = new Peer("Service.asmx", Multipart, base64 == null ? envelope : WithAttachment(envelope, base64))) {
      // Running the call on a task caps a hang at ten seconds. The failure arrives wrapped in an
      // AggregateException, so the check reads its InnerException.
      Task call = Task.Run(() => new Proxy(peer.Url).Send("ping"));
      Assert.True(((IAsyncResult)call).AsyncWaitHandle.WaitOne(10000));
      Assert.IsType(error, call.Exception.InnerException);
    }
  }
}
