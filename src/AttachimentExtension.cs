/*
 * Marks a web method so ASP.NET runs AttachimentExtension on its messages. ExtensionType tells
 * ASP.NET which extension to create, and Priority orders it among other extensions. GetInitializer
 * hands Filename to the extension; Filename starts as a fixed log path.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Permissions;
using System.Security.Principal;
using Microsoft.Win32;

[AttributeUsage(AttributeTargets.Method)]
public class AttachimentExtensionAttribute : SoapExtensionAttribute {
  string filename = @"c:\log.txt";
  int priority;

  /// <summary>
  /// SOAPExtensionの型を取得します。
  /// </summary>
  public override Type ExtensionType {
    get { return typeof(AttachimentExtension); }
  }

  /// <summary>
  /// プライオリティを取得および設定します。
  /// </summary>
  public override int Priority {
    get { return this.priority; }
    set { this.priority = value; }
  }

  /// <summary>
  /// 添付ファイルの記述されたファイルを取得及び設定します。
  /// </summary>
  public string Filename {
    get { return this.filename; }
    set { this.filename = value; }
  }
}
