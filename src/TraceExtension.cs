/*
 * Intercepts the SOAP messages of a web method and writes them to per-host log files. For
 * multipart requests it also decodes a base64 attachment into a temp file and passes only the SOAP
 * envelope on. ChainStream replaces the wire stream with a MemoryStream buffer. ProcessMessage
 * sends BeforeDeserialize to WriteInput, which fills the buffer from the wire, and AfterSerialize
 * to WriteOutput, which copies the buffer back to the wire. Initialize must run first: it sets the
 * log flags and the log path through TraceExtension's registry helpers.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Security.Permissions;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;

/// <summary>
/// ログファイルにメッセージを出力するSOAPExtensionです。
/// </summary>
public class AttachimentExtension : SoapExtension, IDisposable {
  /// <summary>
  /// Stream that ASP.NET passes to ChainStream: the incoming message when reading, and the real
  /// output target when writing.
  /// </summary>
  Stream oldStream;
  /// <summary>
  /// Buffer returned from ChainStream. ASP.NET and this class both read and write the message
  /// through it, so its Position is set back to 0 before every copy in or out.
  /// </summary>
  Stream newStream;
  /// <summary>
  /// Log path set by TraceExtension.IsLog in Initialize. It is left unchanged when the registry key
  /// is missing.
  /// </summary>
  string filename;
  /// <summary>
  /// True when the registry value SystemLogFlag is nonzero; every log file write checks it.
  /// </summary>
  bool logflg;
  /// <summary>
  /// True when DebugLogFlag is nonzero; it gates the Trace lines about the temp file path and about
  /// write failures.
  /// </summary>
  bool debuglogflg;

  /// <summary>
  /// ストリームを破棄します。
  /// </summary>
  public void Dispose() {
    if (oldStream != null) {
      oldStream.Close();
      oldStream = null;
    }
    if (newStream != null) {
      newStream.Close();
      newStream = null;
    }
  }

  /// <summary>
  /// SOAPのメッセージが最初に到達するか最後にメソッドからでていくときに、ASP.NETによって呼び出されます
  /// </summary>
  /// <param name="stream">SOAPのメッセージ</param>
  /// <returns>処理結果を返します</returns>
  public override Stream ChainStream(Stream stream) {
    // Closes any stream kept from an earlier chain before holding the new one.
    if (oldStream != null) {
      oldStream.Close();
      oldStream = null;
    }
    oldStream = stream;

    if (newStream != null) {
      newStream.Close();
      newStream = null;
    }
    // A new buffer for each chain means every message starts from an empty stream.
    newStream = new MemoryStream();
    return newStream;
  }

  /// <summary>
  /// 最初にメソッドが呼び出されたときに一度だけ呼び出されます。
  /// </summary>
  /// <param name="methodInfo">対象メソッドの情報</param>
  /// <param name="attribute">属性に記載された情報</param>
  /// <returns>出力先のファイル名</returns>
  public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) {
    // The cast requires an AttachimentExtensionAttribute; any other attribute type throws
    // InvalidCastException.
    return ((AttachimentExtensionAttribute)attribute).Filename;
  }

  /// <summary>
  /// 最初にメソッドが呼び出されたときに一度だけ呼び出されます。
  /// </summary>
  /// <param name="WebServiceType">サービスに用いられるクラス名</param>
  /// <returns>出力先のファイル名</returns>
  public override object GetInitializer(Type WebServiceType) {
    // Per-service initializer: a service type named Foo.Svc gives C:\Foo.Svc.log.
    return @"C:\" + WebServiceType.FullName + ".log";
  }

  /// <summary>
  /// ログ出力設定を読み込みます。
  /// </summary>
  /// <param name="initializer">GetInitializerで返されたオブジェクトです。</param>
  public override void Initialize(object initializer) {
    // Reads SystemLogFlag and the log path, then DebugLogFlag, all from the subkey that
    // TraceExtension.GetRegSubKey builds.
    logflg = TraceExtension.IsLog(ref this.filename);
    debuglogflg = TraceExtension.IsDebugLog();
  }

  /// <summary>
  /// メッセージの処理を行います。
  /// </summary>
  /// <param name="message">出力を対象としているメッセージです。</param>
  public override void ProcessMessage(SoapMessage message) {
    // Only AfterSerialize and BeforeDeserialize touch the streams. The other two stages pass
    // through, and any other stage value throws.
    switch (message.Stage) {
      case SoapMessageStage.AfterSerialize:
        WriteOutput(message);
        break;
      case SoapMessageStage.BeforeDeserialize:
        WriteInput(message);

        // Once WriteInput has cut a multipart body down to the bare envelope, the content type is
        // set to UTF-8 XML so deserialization parses that envelope. Requests that were already
        // text/xml get the same value.
        message.ContentType = "text/xml; charset=\"utf-8\"";
        break;
      default:
        throw new Exception("invalid stage");
      case SoapMessageStage.BeforeSerialize:
      case SoapMessageStage.AfterDeserialize:
        break;
    }
  }

  /// <summary>
  /// 送信するメッセージをログファイルに出力します。
  /// </summary>
  /// <param name="message">送信するメッセージ</param>
  public void WriteOutput(SoapMessage message) {
    // ネットワーク対応 [2009.1.30]
    String IPString = "";
    try
    {
        IPString = message.Url.Split('/')[2];
        if (IPString.Split(':').Length > 2)
        {
            IPString = IPString.Split(']')[0];
            IPString = IPString.Replace("[", "");
        }
        else
        {
            IPString = IPString.Split(':')[0];
        }
    }
    catch (Exception)
    {
    }

    // ストリームの先頭にポジションを設定
    newStream.Position = 0;
    // ログ出力フラグがONならば
    if (logflg) {
      // ログにはResponse情報を表示
      string target = "";
      // This stage carries an outgoing message: the response on the server, the request on a
      // client.
      if (message is SoapServerMessage) target = "SoapResponse";
      else target = "SoapRequest";
      // 出力ファイルストリームを作成
      FileStream file = null;
      try {
          // Colons become dots so an IPv6 host can sit in a file name. For example,
          // c:\logs\openapilog.txt with host ::1 opens c:\logs\openapilog_(..1).txt for appending.
          file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")), FileMode.Append, FileAccess.Write);
      } catch (Exception ex) {
          try {
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]" + message.Url + ":" + target + "\n");
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Change Log File Because " + ex.Message + "\n");
              // The fallback name appends ".txt" to the first name, giving for example
              // openapilog_(host).txt.txt.
              file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")) + ".txt", FileMode.Append, FileAccess.Write);
          } catch (Exception exx) {
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Cannot Output Log File Because " + exx.Message + "\n");
              // ストリーム位置を0に戻す 
              newStream.Position = 0;
              // メッセージコピー 
              Copy(newStream, oldStream);
              // Even when no log file can be opened, the buffered message is copied to the wire
              // stream before returning, so the outgoing message still goes out.
              return;
          }
      }
      // ファイルストリームをライターに変換
      StreamWriter fsWriter = new StreamWriter(file);
      // The header is flushed before Copy writes the body through a second writer on the same
      // file, so the header comes first. The buffer is rewound afterwards so the final Copy to
      // oldStream sends the whole message.
      TextWriter w = TextWriter.Synchronized(fsWriter);
      // ログ情報出力
      w.WriteLine("[" + Thread.CurrentThread.Name + "]" + "-----" + target + " " + IPString + " at " + DateTime.Now);
      // バッファをクリアする
      w.Flush();
      // メッセージコピー
      Copy(newStream, file);
      // ライタのストリームを閉じる
      w.Close();
      // ストリーム位置を0に戻す
      newStream.Position = 0;
      // ファイルストリームを閉じる
      fsWriter.Close();
      file.Close();
    }
    // メッセージコピー
    Copy (newStream, oldStream);
  }

  /// <summary>
  /// クライアントからのリクエストメッセージから添付ファイルを取り出し、ファイル出力します。
  /// </summary>
  /// <param name="message">クライアントからのリクエストメッセージ</param>
  public void WriteInput(SoapMessage message) {
    // ネットワーク対応 [2009.1.30]
    String IPString = "";
    String methodName = "";
    try
    {
        IPString = message.Url.Split('/')[2];
        if (IPString.Split(':').Length > 2)
        {
            IPString = IPString.Split(']')[0];
            IPString = IPString.Replace("[", "");
        }
        else
        {
            IPString = IPString.Split(':')[0];
        }
        // A URL with no path segment throws here after IPString is already set; methodName then
        // stays empty.
        methodName = message.Url.Split('/')[3];
    }
    catch (Exception)
    {
    }

    // メッセージ型がtext/xml以外で、boundaryがあれば
    if (message.ContentType.ToUpper().IndexOf("TEXT/XML") < 0 && message.ContentType.ToLower().IndexOf("boundary=") >= 0) {
      // メッセージコピー
      Copy (oldStream, newStream);
      // ストリーム位置を0に戻す
      newStream.Position = 0;
      // contentTypeのboundary部分をみて初めのboundaryを切り出す
      int i = message.ContentType.ToLower().IndexOf("boundary=");
      // The boundary value runs from just after "boundary=" (9 characters) up to the next ';' or
      // the end. For "multipart/related; boundary=abc; type=x" this yields "abc", so the delimiter
      // lines in the body are "--abc".
      int j = message.ContentType.ToLower().IndexOf(";", i);
      if (j < 0) {
        j = message.ContentType.Length;
      }
      string boundary = message.ContentType.Substring(i + 9, j - (i + 9));
      boundary = "--" + boundary;
      // ストリームからタブンデータをとりだしてリーダーを作成する。
      TextReader r = TextReader.Synchronized(new StreamReader(newStream));
      // boundaryまで読みとばす。この部分は、使用しない為、読みとばし。
      string line;
      // Skips the preamble up to the first delimiter line, or stops at the end of the stream.
      while ((line = r.ReadLine()) != boundary && line != null) { }
      // The envelope text starts as an XML declaration. A line beginning with "<e:Envelope"
      // replaces it completely. Other lines that contain "envelope" after their first character
      // are appended, and all remaining lines of the SOAP part are dropped.
      string strSOAP = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
      string strLine = "";
      // イレギュラー				
      bool inAttachment = false;
      // ms collects only the attachment's base64 text. Part headers ("content-..." and " size...")
      // and empty lines are skipped.
      Stream ms = new MemoryStream();
      // 添付ファイル内容格納用の文字列を作成する。
      StreamWriter streamWriter = new StreamWriter(ms);
      TextWriter dataStringWriter = TextWriter.Synchronized(streamWriter);
      // 添付ファイルの読み込み
      while (true) {
        // 次の行を読み込む。
        strLine = r.ReadLine();
        // 添付ファイルの先頭ならば。
        if (strLine.StartsWith(boundary)) {
          // 添付ファイルのデータを格納し終わっていたら、ループを抜ける。
          if (inAttachment) {
            // The layout read is: preamble, delimiter, SOAP part, delimiter, attachment,
            // delimiter. The delimiter after the attachment ends the loop, and any later parts are
            // ignored.
            break;
          } // データを格納しだしたらフラグを立てる。そして、バウンダリー文字列は改行つきになっているので、改行を削除する。
          else {
            // The delimiter after the SOAP part switches to attachment mode; the delimiter line
            // itself is not stored.
            inAttachment = true;
            strLine = "";
          }
        }
          // 添付ファイルならば
        else if (inAttachment) {
          // 改行を除去する
          if (!strLine.ToLower().StartsWith("content-") && !strLine.ToLower().StartsWith(" size") && strLine.Length != 0) {
            // The lines are written with no separators, so FromBase64String receives one
            // continuous string.
            dataStringWriter.Write(strLine.Replace("\n", ""));
          }
          strLine = "";
        } // ここは、添付ファイルの前方にあるSOAP情報の部分。
        else {
          // SOAP情報の先頭ならば、
          if (strLine.StartsWith("<e:Envelope")) {
            // SOAP情報を新規に格納する（SOAP情報は、添付ファイルの文字列の後で、ClientプログラムによってはSOAP情報の先頭に改行がはいるケースがあるので、この処理が必要）
            strSOAP = strLine;
          } // SOAPの文字列ならば、SOAP文字列に追加する。
          else if (strLine.ToLower().IndexOf("envelope") > 0) {
            // IndexOf > 0 means "envelope" must appear after the first character of the line; a
            // match at position 0 is not appended.
            strSOAP += strLine;
          }
          strLine = "";
        }
      } // while (ループ終わり)
      dataStringWriter.Flush();
      // ストリーム位置を0に戻す
      ms.Position = 0;
      // 添付ファイルのストリームを、リーダーに変換する。
      TextReader txtReader = TextReader.Synchronized(new StreamReader(ms));
      byte[] attachData = null;
      try {
        // Empty text decodes to an empty array. Text that is not valid base64 throws
        // FormatException, which is written to the console and rethrown after the reader and
        // buffer are closed, so the request fails.
        attachData = Convert.FromBase64String(txtReader.ReadToEnd());
      } catch (ArgumentNullException) {
        txtReader.Close();
        ms.Close();
        Console.WriteLine("Base 64 string is null.");
        throw;
      } catch (FormatException) {
        txtReader.Close();
        ms.Close();
        Console.WriteLine("Base 64 string length is not 4 or is not an even multiple of 4.");
        throw;
      }
      dataStringWriter.Close();
      // ライタのストリームを閉じる
      streamWriter.Close();
      // リーダーストリームを閉じる
      txtReader.Close();
      // メモリストリームを閉じる。
      ms.Close();
      string attachmentId = "";
      try {
          if (methodName == "GetUserAuthData") {
              // For GetUserAuthData the id is cut from "<AuthNo>" up to "</AuthNo>".
              // "<AuthNo>123</AuthNo>" gives "<AuthNo>123", and removing '<' and '>' leaves
              // "AuthNo123".
              attachmentId = strSOAP.Substring(strSOAP.IndexOf("<AuthNo>"), strSOAP.IndexOf("</AuthNo>") - strSOAP.IndexOf("<AuthNo>"));
              attachmentId = attachmentId.Replace("<", "");
              attachmentId = attachmentId.Replace(">", "");
          } else if (methodName == "GetSMime") {
              // The same extraction on <AddressNo>: "<AddressNo>45</AddressNo>" gives
              // "AddressNo45".
              attachmentId = strSOAP.Substring(strSOAP.IndexOf("<AddressNo>"), strSOAP.IndexOf("</AddressNo>") - strSOAP.IndexOf("<AddressNo>"));
              attachmentId = attachmentId.Replace("<", "");
              attachmentId = attachmentId.Replace(">", "");
          } else {
              // For other methods the id comes from the first "cid:" reference.
              // "cid:part1.xyz@host" gives "cid:part1.xyz", then "part1.xyz", then "part1". A
              // missing marker throws, which is caught below and leaves attachmentId empty.
              attachmentId = strSOAP.Substring(strSOAP.IndexOf("cid:"), strSOAP.IndexOf("@", strSOAP.IndexOf("cid:")) - strSOAP.IndexOf("cid:"));
              attachmentId = attachmentId.Split(':')[1];
              attachmentId = attachmentId.Split('.')[0];
          }
      } catch (Exception) {
      }

      // ファイルの保存先フォルダ＋処理対象情報
      string tmpFileName = "OpenApiSDK" + IPString.Replace(":", ".") + methodName + attachmentId + ".tmp";
      string tmpFilePath = Path.GetTempPath() + @"\" + tmpFileName;
      if (debuglogflg) {
          System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][AttachmentExtension] FilePath:" + tmpFilePath + "\n");
      }

      // ファイル出力
      try {
        // A name with characters that are invalid in file names is rejected before any file is
        // created. That failure, like any write failure, is only traced when debug logging is on,
        // and the request carries on.
        if (tmpFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
          throw new IOException("Invalid file name: " + tmpFileName);
        }
        // FileMode.Create overwrites an earlier file with the same name.
        FileStream tmpfile = new FileStream(tmpFilePath, FileMode.Create, FileAccess.Write);
        tmpfile.Write(attachData, 0, attachData.Length);
        tmpfile.Close();
      } catch (Exception ex) {
          if (debuglogflg) {
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][AttachmentExtension] FileException:" + ex.Message + "\n");
          }
      }
      // ストリームを生成する。
      Stream s = new MemoryStream();
      // ストリーム位置を最初にする。
      newStream.Position = 0;
      // メッセージからメモリストリームを作成する。
      streamWriter = new StreamWriter(s, System.Text.Encoding.UTF8);
      // The envelope replaces the buffer contents. It is written into s, copied over the start of
      // newStream, and newStream is then cut to the envelope's UTF-8 byte count. That removes the
      // leftover multipart bytes and the line break Copy appends.
      TextWriter w = TextWriter.Synchronized(streamWriter);
      w.Write(strSOAP);
      // バッファをクリアする
      w.Flush();
      // strSOAPのサイズ分のストリームの読み込み位置を0に戻す
      s.Position = 0;
      // ストリームの読み込み位置を0に戻す
      newStream.Position = 0;
      // SOAPメッセージ情報をコピー 
      Copy(s, newStream);
      // ストリームの読み込み位置を0に戻す
      newStream.Position = 0;
      // newStreamの長さをSOAPメッセージ情報の長さに変更
      newStream.SetLength(Encoding.UTF8.GetByteCount(strSOAP));
      // strSOAPのサイズ分のストリームの読み込み位置を0に戻す
      s.Position = 0;
      // ストリームの読み込み位置を0に戻す
      newStream.Position = 0;
      // ライタのストリームを閉じる
      w.Close();
      streamWriter.Close();
      // ストリームを閉じる
      s.Close();

      // ログ出力フラグがONならば
      if (logflg) {
        FileStream file = null;
        // ログにはResponse情報を表示
        string target = "";
        // Here the server is reading an incoming request, so the label is SoapRequest; on a client
        // this stage is the response.
        if (message is SoapServerMessage) target = "SoapRequest";
        else target = "SoapResponse";
        // ファイルストリームを作成
        try {
            file = new FileStream(AddIPString(this.filename, IPString.Replace(":", ".")), FileMode.Append, FileAccess.Write);
        } catch (Exception ex) {
            try {
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]" + message.Url + ":" + target + "\n");
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Change Log File Because " + ex.Message + "\n");
                file = new FileStream(AddIPString(this.filename, IPString.Replace(":", ".")) + ".txt", FileMode.Append, FileAccess.Write);
            } catch (Exception exx) {
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Cannot Output Log File Because " + exx.Message + "\n");
                // Returning here leaves newStream already holding the envelope, rewound to 0
                // above.
                return;
            }
        }
        // ファイルストリームをライターに変換
        StreamWriter fsWriter = new StreamWriter(file);
        // The log receives the extracted envelope followed by CRLF, not the raw multipart body.
        TextWriter wter = TextWriter.Synchronized(fsWriter);
        // ログ情報出力
        wter.WriteLine("[" + Thread.CurrentThread.Name + "]" + "-----" + target + " " + IPString + " at " + DateTime.Now);
        // ファイルにメッセージを出力
        wter.Write(strSOAP + "\r\n");
        // バッファをクリアする
        wter.Flush();
        // ライタのストリームを閉じる
        wter.Close();
        // ファイルストリームを閉じる
        fsWriter.Close();
        file.Close();
      }
    } else {
      // メッセージコピー
      Copy(oldStream, newStream);
      // ログ出力フラグがONならば
      if (logflg) {
        // ログにはResponse情報を表示
        string target = "";
        // Plain XML requests, and any request without a boundary, are copied into the buffer
        // unchanged and logged as they are.
        if (message is SoapServerMessage) target = "SoapRequest";
        else target = "SoapResponse";
        // 出力ファイルストリームを作成
        FileStream file = null;
        try {
            file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")), FileMode.Append, FileAccess.Write);
        } catch (Exception ex) {
            try {
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]" + message.Url + ":" + target + "\n");
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Change Log File Because " + ex.Message + "\n");
                file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")) + ".txt", FileMode.Append, FileAccess.Write);
            } catch (Exception exx) {
                System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Cannot Output Log File Because " + exx.Message + "\n");
                // ストリーム位置を0に戻す
                newStream.Position = 0;
                // The buffer is rewound even when logging fails, because Copy left it at its end
                // and deserialization reads from the current position.
                return;
            }
        }
        // ファイルストリームをライターに変換
        StreamWriter fsWriter = new StreamWriter(file);
        TextWriter w = TextWriter.Synchronized(fsWriter);
        // ログ情報出力
        w.WriteLine("[" + Thread.CurrentThread.Name + "]" + "-----" + target + " " + IPString + " at " + DateTime.Now);
        // バッファをクリアする
        w.Flush();
        // ストリーム位置を0に戻す
        newStream.Position = 0;
        // メッセージコピー
        Copy(newStream, file);
        // ライタのストリームを閉じる
        w.Close();
        // ファイルストリームを閉じる
        fsWriter.Close();
        file.Close();
      }
      // ストリーム位置を0に戻す
      newStream.Position = 0;
    }
  }

  /// <summary>
  /// ストリームをコピーするメソッドです。
  /// </summary>
  /// <param name="from">コピー元</param>
  /// <param name="to">コピー先</param>
  void Copy(Stream from, Stream to) {
    // Reads the rest of the source as text from its current position and writes it with WriteLine,
    // so a line break is always added. The writer is flushed but not closed, which keeps the
    // target stream open for later use.
    TextReader r = TextReader.Synchronized(new StreamReader(from));
    TextWriter w = TextWriter.Synchronized(new StreamWriter(to));
    w.WriteLine(r.ReadToEnd());
    w.Flush();
  }

    /// <summary>
    /// IPを付けたファイル名を作る
    /// </summary>
    private string AddIPString(string fname, string ip)
    {
        string path = Path.GetDirectoryName(fname);
        string fileName = Path.GetFileNameWithoutExtension(fname);
        return path + @"\" + fileName + @"_(" + ip + ").txt";
    }
}
