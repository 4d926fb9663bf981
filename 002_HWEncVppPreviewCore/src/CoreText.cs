/*
 * Supplies each user-visible message of the core as a property or formatter that picks Japanese or
 * English text through T on every call. Plain properties return a fixed pair of texts. Methods
 * with arguments insert them into the chosen template, and ServerHandshakeUnsupported is built on
 * ServerHandshakeFailed. The messages cover image and plane validation, timeouts, plan arguments,
 * y4m parsing, the server line protocol, form-editing fallbacks and option category labels.
 */
using System.Globalization;

namespace HWEncVppPreview.Core;

/// <summary>
/// Core のユーザー向けメッセージ。<see cref="UiLanguage.Current"/> に従い、起動後の変更に反応する。
/// </summary>
public static class CoreText
{
    /// <summary>
    /// Japanese is chosen only when Current equals exactly "ja" under ordinal string equality; any
    /// other value, including a region-qualified code, gives English. Nothing is cached, so every
    /// property read evaluates this again.
    /// </summary>
    private static string T(string japanese, string english) =>
        UiLanguage.Current == "ja" ? japanese : english;

    public static string ExceptionDetails => T("例外の詳細:", "Exception details:");
    public static string StandardErrorTimedOut =>
        T("stderrの完了待機が期限切れになりました", "Timed out waiting for stderr to finish.");
    /// <summary>
    /// These image checks take no values. The 8 to 16 range in the bit-depth text is fixed wording,
    /// not supplied by the caller.
    /// </summary>
    public static string ImageSizePositive =>
        T("幅と高さは正の値が必要です", "Width and height must be positive.");
    public static string BitDepthUnsupported =>
        T("ビット深度は8〜16が必要です", "Bit depth must be between 8 and 16.");
    public static string ChromaUnsupported =>
        T("未対応のクロマ形式です", "Unsupported chroma format.");
    public static string ImageTooLarge =>
        T("BGRA画像が大きすぎます", "The BGRA image is too large.");
    public static string OutputTimedOut =>
        T("出力が進まないためタイムアウトしました", "Timed out because output stopped advancing.");
    public static string FrameUnavailable =>
        T("目標時刻のフレームを取得できませんでした", "Could not obtain a frame at the target time.");
    public static string TargetCacheFull =>
        T("表示目標までのフレームをキャッシュ上限内に保持できませんでした", "The frames up to the target exceed the cache limit.");
    public static string ReadAheadCacheFull =>
        T("現在の画像と先読みをキャッシュ上限内に保持できませんでした", "The current frame and read-ahead exceed the cache limit.");
    /// <summary>
    /// These are the texts for the three argument checks in CommandBuilder.Plan: a non-positive
    /// fps, a negative target or margin, and a seek override that is infinite, NaN or negative.
    /// </summary>
    public static string FpsPositive =>
        T("Fps は正の値が必要です", "Fps must be positive.");
    public static string TimeMarginNonnegative =>
        T("時刻とマージンは 0 以上が必要です", "Time and margins must be nonnegative.");
    public static string SeekNonnegative =>
        T("seekは有限の0以上が必要です", "Seek must be finite and nonnegative.");
    public static string InputProbeTimedOut =>
        T("入力情報の取得がタイムアウトしました", "Timed out reading input information.");
    public static string InputHeaderUnavailable =>
        T("入力情報の取得で有効なfps付きヘッダとフレームを受信できませんでした",
            "No frame with a valid frame-rate header was received.");
    public static string InputDurationTimedOut =>
        T("入力の長さの取得がタイムアウトしました", "Timed out reading the input duration.");
    public static string Y4mEmpty => T("y4m ストリームが空です", "The y4m stream is empty.");
    /// <summary>
    /// The 4096-byte figure is literal text in both languages, not a parameter.
    /// </summary>
    public static string Y4mLineTooLong =>
        T("y4m の行が長すぎます (4096 バイト超)", "A y4m line exceeds 4096 bytes.");
    public static string Y4mMissingNewline =>
        T("y4m の行が改行なしで終わっています", "A y4m line ends without a newline.");
    public static string EncoderStartFailed =>
        T("エンコーダを起動できませんでした", "Could not start the encoder.");
    /// <summary>
    /// Unlike the formatters below, this concatenates the exit code directly after the chosen
    /// prefix, without a format string.
    /// </summary>
    public static string EncoderInfoFailed(int exitCode) =>
        T("エンコーダの情報取得に失敗しました: ", "Could not read encoder info: ") + exitCode;
    /// <summary>
    /// Formatters take object arguments and use string.Format with the invariant culture, so
    /// numbers render the same in either UI language. Both templates must keep the same
    /// placeholders, here {0} and {1}.
    /// </summary>
    public static string PlaneDataLengthInvalid(object expectedBytes, object actualBytes) =>
        string.Format(CultureInfo.InvariantCulture,
            T("平面データ長が不正です: 期待{0}バイト、実際{1}バイト",
                "Invalid plane data length: expected {0} bytes, received {1}."), expectedBytes, actualBytes);
    public static string EncoderExited(object exitCode) =>
        string.Format(CultureInfo.InvariantCulture,
            T("エンコーダがエラー終了しました: {0}", "The encoder exited with an error: {0}"), exitCode);
    public static string InputProbeEncoderExited(object exitCode) =>
        string.Format(CultureInfo.InvariantCulture,
            T("入力情報の取得でエンコーダがエラー終了しました: {0}",
                "The encoder exited while reading input information: {0}"), exitCode);
    public static string Y4mFrameTruncated(object expectedBytes, object actualBytes) =>
        string.Format(CultureInfo.InvariantCulture,
            T("y4m のフレームが途中で切れています (期待 {0} バイト、実際 {1} バイト)",
                "The y4m frame is truncated (expected {0} bytes, received {1} bytes)."), expectedBytes, actualBytes);
    public static string Y4mMagicInvalid(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("y4m ヘッダが YUV4MPEG2 で始まっていません: {0}",
                "The y4m header does not start with YUV4MPEG2: {0}"), line);
    public static string Y4mSizeInvalid(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("y4m ヘッダに有効な W / H がありません: {0}",
                "The y4m header has no valid W / H: {0}"), line);
    /// <summary>
    /// A literal C precedes the argument in both languages, so the tag is shown in its C-prefixed
    /// form.
    /// </summary>
    public static string ColorSpaceUnsupported(object tag) =>
        string.Format(CultureInfo.InvariantCulture,
            T("未対応のカラースペース: C{0}", "Unsupported color space: C{0}"), tag);
    public static string Y4mTagInvalid(object tag) =>
        string.Format(CultureInfo.InvariantCulture,
            T("y4m ヘッダのタグが不正です: {0}", "Invalid y4m header tag: {0}"), tag);
    public static string Y4mFrameExpected(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("FRAME 行が期待されましたが、別の内容でした: {0}",
                "Expected a FRAME line, received: {0}"), line);
    /// <summary>
    /// The protocol tokens BEGIN, END, FRAME and READY stay untranslated in both languages. These
    /// texts report lines that arrive out of order within one request.
    /// </summary>
    public static string DuplicateY4mHeader =>
        T("1つの要求の中で y4m ヘッダが2回来ました", "Received two y4m headers in one request.");
    public static string FrameBeforeY4mHeader =>
        T("y4m ヘッダの前に FRAME が来ました", "Received FRAME before the y4m header.");
    public static string BeginBeforeEnd =>
        T("END なしで次の BEGIN が来ました", "Received another BEGIN before END.");
    public static string EndBeforeBegin =>
        T("BEGIN なしで END が来ました", "Received END without BEGIN.");
    /// <summary>
    /// ServerRequestFailed carries no cause of its own, while ServerEventMismatch names the
    /// specific case of an event belonging to another request.
    /// </summary>
    public static string ServerRequestFailed =>
        T("常駐サーバの要求を完了できませんでした", "Could not complete the server request.");
    public static string ServerEventMismatch =>
        T("要求と一致しない常駐プロトコルのイベントを受信しました",
            "Received a server event for a different request.");
    public static string EncoderExitedBeforeEnd =>
        T("ENDの前にエンコーダが終了しました", "The encoder exited before END.");
    public static string ProtocolLineOutsideBegin(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("BEGIN の外で想定外の行を受信しました: {0}",
                "Received an unexpected line outside BEGIN: {0}"), line);
    public static string ProtocolLineUnexpected(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("想定外の行を受信しました: {0}", "Received an unexpected line: {0}"), line);
    public static string ProtocolControlUnknown(object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("不明な制御行: {0}", "Unknown control line: {0}"), line);
    /// <summary>
    /// The key is shown followed by "=". For example, key n and line X give "Missing or invalid
    /// number for n=: X".
    /// </summary>
    public static string ProtocolNumberInvalid(object key, object line) =>
        string.Format(CultureInfo.InvariantCulture,
            T("{0}= が無い、または数値ではありません: {1}",
                "Missing or invalid number for {0}=: {1}"), key, line);
    public static string ServerReadyUnavailable =>
        T("対応するREADYを受信できませんでした", "No compatible READY response was received.");
    public static string ServerHandshakeFailed =>
        T("常駐サーバのハンドシェイクに失敗しました", "The server handshake failed.");
    /// <summary>
    /// Composes ServerHandshakeFailed with a second sentence. The Japanese tail starts with a full
    /// stop and the English one with a space, so each language reads as two sentences.
    /// </summary>
    public static string ServerHandshakeUnsupported =>
        ServerHandshakeFailed + T("。プレビューに対応していない版の可能性があります。",
            " This encoder version may not support preview.");
    /// <summary>
    /// The three server timeout texts keep stopping, cleanup and command sending apart.
    /// </summary>
    public static string ServerStopTimedOut =>
        T("常駐サーバの停止が期限内に完了しませんでした", "Timed out stopping the server.");
    public static string ServerCleanupTimedOut =>
        T("常駐サーバの回収が期限内に完了しませんでした", "Timed out cleaning up the server.");
    public static string ServerCommandTimedOut =>
        T("常駐サーバへのコマンド送信が期限内に完了しませんでした", "Timed out sending a server command.");
    /// <summary>
    /// Each Form message tells the user to fall back to text editing, except FormCommaUnavailable,
    /// which says the text is kept as it is.
    /// </summary>
    public static string FormSchemaUnavailable =>
        T("スキーマに対応していない行です。テキストで編集してください。",
            "This line has no supported schema. Edit it as text.");
    public static string FormMultipleArguments =>
        T("引数が複数あります。テキストで編集してください。", "Multiple arguments are present. Edit this line as text.");
    public static string FormMixedArguments =>
        T("短い値とパラメータの混在はテキストで編集してください。", "Edit mixed short values and parameters as text.");
    public static string FormNoArguments =>
        T("引数を取らないオプションです。テキストで編集してください。",
            "This option takes no arguments. Edit it as text.");
    public static string FormParameterInvalid =>
        T("パラメータの形式を読み取れません。テキストで編集してください。",
            "Could not read the parameters. Edit this line as text.");
    public static string FormCommaUnavailable =>
        T("パラメータ値にカンマは使えません。テキストはそのまま保持します。",
            "Parameter values cannot contain commas. The text is preserved.");
    public static string FormDuplicateParameter =>
        T("空の名前または重複したパラメータがあります。テキストで編集してください。",
            "Empty or duplicate parameter names are present. Edit this line as text.");

    /// <summary>
    /// These are category labels for grouping options. CategoryEdge reads "Sharpen" in English, and
    /// CategoryAi is the same in both languages.
    /// </summary>
    public static string CategoryDeinterlace =>
        T("インターレース解除", "Deinterlace");
    public static string CategoryDenoise =>
        T("ノイズ除去", "Denoise");
    public static string CategoryEdge =>
        T("エッジ強調", "Sharpen");
    public static string CategoryDeband =>
        T("バンディング", "Deband");
    public static string CategoryColor =>
        T("色調整", "Color");
    public static string CategoryResize =>
        T("リサイズ・幾何変換", "Resize / geometry");
    public static string CategoryFramerate =>
        T("フレームレート・補間", "Frame rate / interpolation");
    public static string CategoryOverlay =>
        T("ロゴ・字幕・合成", "Logo / subtitles / overlay");
    public static string CategoryAi =>
        T("AI", "AI");
    public static string CategoryOther =>
        T("その他・設定", "Other / settings");
}
