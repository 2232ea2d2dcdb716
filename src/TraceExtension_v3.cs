/*
 * Writes the raw SOAP messages of a web method, unchanged, to a per-host text file, and provides
 * the registry helpers that AttachimentExtension also calls. ChainStream swaps the wire stream for
 * a MemoryStream buffer. ProcessMessage sends BeforeDeserialize to WriteInput, which copies the
 * wire stream into the buffer, and AfterSerialize to WriteOutput, which copies the buffer back to
 * the wire. Initialize sets the log flag and path through IsLog, which reads the subkey that
 * GetRegSubKey builds from the assembly version.
 */
using System;
using System.IO;
using System.Web;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Reflection;
using System.Security.Permissions;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;

/// <summary>
/// ログファイルにメッセージを出力するSOAPExtensionです。
/// </summary>
public class TraceExtension : SoapExtension, IDisposable {
  Stream oldStream;
  /// <summary>
  /// Buffer returned by ChainStream; ASP.NET deserializes from it or serializes into it.
  /// </summary>
  Stream newStream;
  /// <summary>
  /// Reset to "" in Initialize; IsLog replaces it only when the registry key exists.
  /// </summary>
  string filename;
  bool logflg;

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
    if (oldStream != null) {
      oldStream.Close();
      oldStream = null;
    }
    oldStream = stream;

    if (newStream != null) {
      newStream.Close();
      newStream = null;
    }
    // A new buffer for each chain, so every message starts from an empty stream.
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
    // The cast requires a TraceExtensionAttribute; any other attribute type throws
    // InvalidCastException.
    return ((TraceExtensionAttribute)attribute).Filename;
  }

  /// <summary>
  /// 最初にメソッドが呼び出されたときに一度だけ呼び出されます。
  /// </summary>
  /// <param name="WebServiceType">サービスに用いられるクラス名</param>
  /// <returns>出力先のファイル名</returns>
  public override object GetInitializer(Type WebServiceType) {
    return @"C:\" + WebServiceType.FullName + ".log";
  }

  /// <summary>
  /// ログ出力設定を読み込みます。
  /// </summary>
  /// <param name="initializer">GetInitializerで返されたオブジェクトです。</param>
  public override void Initialize(object initializer) {
    // 初期化
    this.logflg = false;
    // Both values are reset first so that an instance reinitialized without the registry key does
    // not keep earlier values.
    this.filename = "";
    // レジストリから設定を読み込む
    this.logflg = IsLog(ref this.filename);
  }

  /// <summary>
  /// ログ出力を行うかを判定します
  /// </summary>
  /// <param name="Filename">出力先ファイル名(out)</param>
  /// <returns>ログ出力を行うか＞ログ出力を行う場合はtrue</returns>
  public static bool IsLog(ref string Filename) {

    // Only SystemLogFlag sets flg. The log path is still built whenever the key exists, even when
    // logging is off.
    bool flg = false;
    // 処理対象の領域の値 
    string dirVersion = "";
    // アセンブリ情報の取得 
    Assembly asm;
    AssemblyName asmName;
    Version asmVersion;
    try {
      // asmのインスタンスを作成
      asm = Assembly.GetExecutingAssembly();
      if (asm != null) {

        // Nameに関する情報を取得
        asmName = asm.GetName();
        asmVersion = asmName.Version;

        // 処理対象の領域を設定 
        dirVersion = asmVersion.Major.ToString() + "_" + asmVersion.Minor.ToString();
      }
    } catch (Exception) { }

    // キーとなる値を取得する
    string entryName = null;
    string regName = GetRegSubKey(ref entryName);

    // レジストリのオープン
    RegistryKey rkHKLM = Registry.LocalMachine.OpenSubKey(regName, false);
    if (rkHKLM != null) {
      // ログフラグの値を取得
      if ((rkHKLM.GetValue("SystemLogFlag") as int? ?? 0) != 0) {
        flg = true;
      }
      // ログファイル名を取得
      try {
        // The path is the local application data folder, then
        // OpenApiSDK\<Major_Minor>\openapilog.txt, and the folder is created if needed. If
        // creating it fails, Filename stays as the folder path, and the error is traced only when
        // logging is on.
        Filename = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OpenApiSDK\" + dirVersion + @"\";
        if (!Directory.Exists(Filename)) {
          Directory.CreateDirectory(Filename);
        }
        Filename = Filename + @"openapilog.txt";
      } catch (Exception ex) {
          if (flg) {
              Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension] Cannot Make AppDataDirectory:" + ex.Message);
          }
      }
      rkHKLM.Close();
      rkHKLM = null;
    }
    return flg;
  }

  /// <summary>
  /// デバッグログ出力を行うかを判定します
  /// </summary>
  /// <returns>ログ出力を行うか＞ログ出力を行う場合はtrue</returns>
  public static bool IsDebugLog() {

    bool flg = false;

    // キーとなる値を取得する
    string entryName = null;
    // Uses the same subkey as IsLog. A nonzero DebugLogFlag turns debug tracing on; a missing key
    // or value leaves it off.
    string regName = GetRegSubKey(ref entryName);

    // レジストリのオープン
    RegistryKey rkHKLM = Registry.LocalMachine.OpenSubKey(regName, false);
    if (rkHKLM != null) {
      // ログフラグの値を取得
      if ((rkHKLM.GetValue("DebugLogFlag") as int? ?? 0) != 0) {
        flg = true;
      }
      rkHKLM.Close();
      rkHKLM = null;
    }
    return flg;
  }

  /// <summary>
  /// アセンブリのバージョンからレジストリのサブキーを取得します。
  /// </summary>
  /// <param name="entryName">エントリー名(out)</param>
  /// <returns>レジストリのサブキー</returns>
  public static string GetRegSubKey(ref string entryName) {

    // The subkey name is built from the assembly version as V<Major>_<Minor>_<Build>. Version
    // 3.2.100 gives V3_2_100, which becomes strParent\V3_2_100.
    string strReturnVersion = null;

    // OpenAPIのレジストリキー
    string strParent = @"Software\SYVOZA JALNEVO\OpenAPI_SDK";

    // アセンブリ情報の取得 
    Assembly asm = Assembly.GetExecutingAssembly();
    if (asm != null) {
      AssemblyName aName = asm.GetName();
      if (aName == null) {
        strReturnVersion = "V2_0";
      }
      Version asmVersion = aName.Version;
      if (asmVersion == null) {
        strReturnVersion = "V2_0";
      }

      // レジストリキーの設定
      strReturnVersion = "V" + asmVersion.Major.ToString() + "_" + asmVersion.Minor.ToString() + "_" + asmVersion.Build.ToString();
      // 1.0 versions map to other labels. Build 2232 gives V2_0_1, and any other 1.0 gives V2_0,
      // which uses strParent itself with no version subkey.
      if (strReturnVersion.IndexOf("V1_0_2232") >= 0) {
        strReturnVersion = "V2_0_1";
      } else if (strReturnVersion.IndexOf("V1_0") >= 0) {
        strReturnVersion = "V2_0";
      }

      // entryName receives the final label, for example V2_0 or V3_2_100.
      entryName = strReturnVersion;

      if (strReturnVersion == "V2_0") {
        return strParent;
      }
      return strParent + @"\" + strReturnVersion;
    }
    return null;
  }

  /// <summary>
  /// メッセージの処理を行います。
  /// </summary>
  /// <param name="message">出力を対象としているメッセージです。</param>
  public override void ProcessMessage(SoapMessage message) {
    // Only the two stages that touch the wire stream do work; any unlisted stage value throws.
    switch (message.Stage) {
      case SoapMessageStage.AfterSerialize:
        WriteOutput(message);
        break;
      case SoapMessageStage.BeforeDeserialize:
        WriteInput(message);
        break;
      default:
        throw new Exception("invalid stage");
      case SoapMessageStage.BeforeSerialize:
      case SoapMessageStage.AfterDeserialize:
        break;
    }
  }

  // ネットワーク対応 ========== 2009.1.30 =============
  /// <summary>
  /// ファイルにレスポンスメッセージを記載します。
  /// </summary>
  /// <param name="message">メッセージ</param>
  public void WriteOutput(SoapMessage message) {
    // ネットワーク対応 [2009.1.30]
    String IPString="";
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
      // Outgoing message: the response on the server, the request on a client.
      if (message is SoapServerMessage) target = "SoapResponse";
      else target = "SoapRequest";
      // 出力ファイルストリームを作成
      FileStream file = null;
      try {
          file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")), FileMode.Append, FileAccess.Write);
      }catch (Exception ex) {
          try {
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]" + message.Url + ":" + target + "\n");
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Change Log File Because " + ex.Message + "\n");
              // The fallback name appends ".txt" to the first name, giving for example
              // openapilog_(srv).txt.txt.
              file = new FileStream(AddIPString(filename, IPString.Replace(":", ".")) + ".txt", FileMode.Append, FileAccess.Write);
          } catch (Exception exx) {
              System.Diagnostics.Trace.Write("[" + Thread.CurrentThread.Name + "][TraceExtension]Cannot Output Log File Because " + exx.Message + "\n");
              // ストリーム位置を0に戻す 
              newStream.Position = 0;
              // メッセージコピー 
              Copy(newStream, oldStream);
              // Even when neither log file opens, the message is still copied to the wire before
              // returning.
              return;
          }
      }
      // ファイルストリームをライターに変換
      StreamWriter fsWriter = new StreamWriter(file);
      // The header is flushed before Copy appends the body through its own writer on the same
      // file, so the header comes first. The buffer is rewound before the final Copy to oldStream.
      TextWriter w = TextWriter.Synchronized(fsWriter);
      // ログ情報出力
      w.WriteLine("[" + Thread.CurrentThread.Name + "]" + "-----" + target + " " + IPString + " at " + DateTime.Now);
      // バッファをクリアする
      w.Flush();
      // メッセージコピー
      Copy(newStream, file);
      // ライタのストリームを閉じる
      w.Close();
      // ファイルストリームを閉じる
      fsWriter.Close();
      // ストリーム位置を0に戻す
      newStream.Position = 0;
      // ファイルストリームを閉じる
      file.Close();
    }
    // メッセージコピー
    Copy(newStream, oldStream);
  }

  /// <summary>
  /// ファイルにリクエストメッセージを記載します。
  /// </summary>
  /// <param name="message">クライアントからのリクエストメッセージ</param>
  public void WriteInput(SoapMessage message) {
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

    // メッセージコピー
    Copy(oldStream, newStream);
    // ログ出力フラグがONならば
    if (logflg) {
      // ログにはRequest情報を表示
      string target = "";
      // Incoming message: the request on the server, the response on a client. Copy above left the
      // buffer at its end.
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
              // Rewinds before returning so deserialization reads the message from the start even
              // though nothing was logged.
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
  // ネットワーク対応 ========== 2009.1.30 =============

  /// <summary>
  /// ストリームをコピーするメソッド
  /// </summary>
  /// <param name="from">コピー元</param>
  /// <param name="to">コピー先</param>
  void Copy(Stream from, Stream to) {
    // Copies the rest of the source as text and always appends a line break. The writer is flushed
    // but not closed, so the target stream stays open for the caller.
    TextReader r = TextReader.Synchronized(new StreamReader(from));
    TextWriter w = TextWriter.Synchronized(new StreamWriter(to));
    w.WriteLine(r.ReadToEnd());
    w.Flush();
  }

  /// <summary>
  /// IPを付けたファイル名を作る
  /// </summary>
  private string AddIPString(string fname, string ip) {
    string path = Path.GetDirectoryName(fname);
    string fileName = Path.GetFileNameWithoutExtension(fname);
    return path + @"\" + fileName + @"_(" + ip + ").txt";
  }
}
