<%@ WebService Language="C#" Class="Service" %>
using System.Web.Services;

/// <summary>
/// A web service whose methods carry the extensions.
/// </summary>
[WebService(Namespace = "urn:backend")]
public class Service : WebService {
  [WebMethod]
  [TraceExtension]
  public string Echo(string text) {
    return text;
  }

  /// <summary>
  /// Returns the cid reference of the attachment that AttachimentExtension has unpacked.
  /// </summary>
  [WebMethod]
  [AttachimentExtension]
  public string Upload(string file) {
    return file;
  }
}
