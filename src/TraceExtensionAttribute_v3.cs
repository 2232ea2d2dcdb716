/*
 * Marks a web method so ASP.NET runs TraceExtension on its messages. ExtensionType names the
 * extension and Priority orders it. Filename starts empty and is passed on by GetInitializer;
 * Initialize then sets the log path from the registry.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Permissions;
using System.Security.Principal;
using Microsoft.Win32;

[AttributeUsage(AttributeTargets.Method)]
public class TraceExtensionAttribute : SoapExtensionAttribute {
  private string filename = "";
  int priority;
  /// <summary>
  /// SOAPExtensionの型を取得します。
  /// </summary>
  public override Type ExtensionType {
    get { return typeof(TraceExtension); }
  }

  /// <summary>
  /// Extensionが動作するプライオリティを取得及び設定します。
  /// </summary>
  public override int Priority {
    get { return this.priority; }
    set { this.priority = value; }
  }

  /// <summary>
  /// 出力先のファイル名を取得及び設定します。
  /// </summary>
  public string Filename {
    set { this.filename = value; }
    get { return this.filename; }
  }
}
