using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Win32;
using Xunit;

// The tests share the registry values and the log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A client proxy whose methods carry the extensions.
/// </summary>
[WebServiceBinding(Namespace = "urn:backend")]
public class Proxy : SoapHttpClientProtocol {
  public Proxy(string url) {
    Url = url;
  }

  [SoapDocumentMethod]
  [TraceExtension]
  public string Echo(string text) {
    return (string)Invoke("Echo", new object[] { text })[0];
  }

  [SoapDocumentMethod]
  [AttachimentExtension]
  public string Send(string text) {
    return (string)Invoke("Send", new object[] { text })[0];
  }
}

/// <summary>
/// An HTTP peer on 127.0.0.1 that answers one call and keeps the request it received.
/// </summary>
public sealed class Peer : IDisposable {
  public const string LogKey = @"Software\SYVOZA JALNEVO\OpenAPI_SDK";
  readonly HttpListener listener = new HttpListener();
  readonly Task<string> request;
  public readonly string Url;

  public Peer(string path, string contentType, string answer) {
    // Binding port 0 lets the system pick a free port, which is then released for HttpListener to
    // take.
    TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
    probe.Stop();
    Url = root + path;
    // Registering the root answers any path under the port, so tests can vary the path.
    listener.Prefixes.Add(root);
    listener.Start();
    // Serves on another thread so the proxy call on the test thread can be answered; only one call
    // is served.
    request = Task.Run(() => {
      HttpListenerContext context = listener.GetContext();
      string received = new StreamReader(context.Request.InputStream).ReadToEnd();
      // The answer is sent as UTF-8 whatever charset the content type names.
      byte[] body = Encoding.UTF8.GetBytes(answer);
      context.Response.ContentType = contentType;
      context.Response.OutputStream.Write(body, 0, body.Length);
      context.Response.Close();
      return received;
    });
  }

  public string Request {
    // Blocks until the call has arrived.
    get { return request.Result; }
  }

  public void Dispose() {
    listener.Close();
  }

  /// <summary>
  /// Sets both log values (null: removes them) and returns the log file for 127.0.0.1, as the extensions name it,
  /// removed so that each test reads only its own calls.
  /// </summary>
  public static string Log(int? systemLogFlag) {
    // Writing under LocalMachine needs administrator rights.
    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LogKey)) {
      foreach (string name in new[] { "SystemLogFlag", "DebugLogFlag" }) {
        // With false, an absent value is no error.
        if (systemLogFlag == null) key.DeleteValue(name, false);
        else key.SetValue(name, systemLogFlag, RegistryValueKind.DWord);
      }
    }
    string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    string log = Path.GetDirectoryName(local) + @"\" + Path.GetFileName(local) + @"\OpenApiSDK\1_0\openapilog_(127.0.0.1).txt";
    File.Delete(log);
    return log;
  }

  /// <summary>
  /// The response element uses urn:backend, the proxy's namespace, so the Result value is read
  /// back; extra follows it as a sibling.
  /// </summary>
  public static string Envelope(string method, string result, string extra) {
    return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" + method + "Response xmlns=\"urn:backend\"><"
      + method + "Result>" + result + "</" + method + "Result>" + extra + "</" + method + "Response></soap:Body></soap:Envelope>";
  }
}
