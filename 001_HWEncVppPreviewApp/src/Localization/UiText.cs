/*
 * Supplies every user-facing label and tooltip in Japanese or English. The language is read from
 * UiLanguage.Current once, when an instance is built, so a language switch needs a new instance,
 * as Localizer does. Each property then picks one of its two literals through T, keeping both
 * translations of a string side by side.
 */
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.Localization;

public sealed class UiText
{
    /// <summary>
    /// Fixed for the life of the instance; any value other than "ja", including auto results that
    /// are not Japanese, gives English.
    /// </summary>
    private readonly bool _japanese = UiLanguage.Current == "ja";

    /// <summary>
    /// Returns the first argument for Japanese and the second otherwise, so a new string is one
    /// property holding both texts.
    /// </summary>
    private string T(string japanese, string english) => _japanese ? japanese : english;

    /// <summary>
    /// The version is appended after a space in both languages.
    /// </summary>
    public string WindowTitle => T(
        "HWEnc VPPプレビュー",
        "HWEnc VPP Preview") + " " + ApplicationVersion.Value;
    public string Encoder => T("エンコーダ", "Encoder");
    public string BrowseEncoder => T("エンコーダを選択", "Choose encoder");
    public string Input => T("入力", "Input");
    public string InputFile => T("入力ファイル", "Input file");
    public string BrowseInput => T("入力ファイルを選択", "Choose input file");
    public string Before => T("前", "Before");
    public string After => T("後", "After");
    /// <summary>
    /// The two texts are not word-for-word; each is written for its own language.
    /// </summary>
    public string ChooseInputHint => T(
        "エンコーダと入力ファイルを指定してください (ここへのドロップでも指定できます)",
        "Choose an encoder and input file, or drop them here");
    public string BeforeFilter => T("フィルタ前", "Before filters");
    public string LoadingBefore => T("フィルタ前を取得中…", "Loading before…");
    public string Processing => T("処理中…", "Processing…");
    /// <summary>
    /// Key names in parentheses such as Home, End and arrows are literal text and are identical in
    /// both languages.
    /// </summary>
    public string GoToStart => T("先頭 (Home)", "Start (Home)");
    public string PreviousFrame => T("前のフレーム (←)", "Previous frame (←)");
    /// <summary>
    /// Lists the time formats shown to the user as text only; nothing here parses them.
    /// </summary>
    public string TimeHint => T(
        "時刻 (h:mm:ss.fff / mm:ss / 秒)。Enter で移動",
        "Time (h:mm:ss.fff / mm:ss / seconds). Enter to seek");
    public string NextFrame => T("次のフレーム (→)", "Next frame (→)");
    public string GoToEnd => T("終端 (End)", "End (End)");
    public string Single => T("単一", "Single");
    public string SingleHint => T(
        "フィルタ後だけ (1)。Space を押している間はフィルタ前",
        "After filters (1). Hold Space to show before");
    public string Split => T("分割", "Split");
    public string SplitHint => T(
        "左がフィルタ前、右がフィルタ後 (2)。境界はドラッグで移動",
        "Before on left, after on right (2). Drag the divider");
    public string SideBySide => T("並べる", "Side by side");
    public string SideBySideHint => T(
        "フィルタ前と後を並べて表示 (3)",
        "Show before and after side by side (3)");
    /// <summary>
    /// Explains both wheel behaviours in one tooltip: Ctrl+wheel zooms and plain wheel steps
    /// frames.
    /// </summary>
    public string ZoomFitHint => T(
        "クリックでウィンドウに合わせる (0)。画像の上で Ctrl+ホイールで拡大縮小、ホイールでフレーム移動",
        "Fit to window (0). Ctrl+wheel to zoom; wheel to step frames");
    public string ActualSizeHint => T("等倍 (Ctrl+0)", "Actual size (Ctrl+0)");
    public string Filters => T("フィルタ", "Filters");
    /// <summary>
    /// Japanese uses a full-width plus sign and English an ASCII one.
    /// </summary>
    public string AddFilter => T("＋ フィルタを追加", "+ Add filter");
    public string AddFilterHint => T("用途別の一覧から選んで追加", "Add a filter by category");
    public string TextMode => T("テキスト", "Text");
    public string TextModeHint => T(
        "1行1フィルタのテキストで一覧を編集する (貼り付けやまとめての編集用)",
        "Edit one filter per line; paste or edit several at once");
    public string Load => T("読み込み", "Load");
    public string LoadHint => T("テキストファイルから読み込み (Ctrl+O)", "Load a text file (Ctrl+O)");
    public string Save => T("保存", "Save");
    public string SaveHint => T("テキストファイルに保存 (Ctrl+S)", "Save a text file (Ctrl+S)");
    public string EnableDisable => T("有効 / 無効", "Enable / disable");
    public string EmptyLine => T("(空の行)", "(empty line)");
    /// <summary>
    /// Returns "Defaults" in English, while DefaultLabel and DefaultValue return "Default"; the
    /// three can be changed independently.
    /// </summary>
    public string Defaults => T("デフォルト", "Defaults");
    public string DeleteFilter => T("このフィルタを削除", "Remove this filter");
    public string DeleteLine => T("この行を削除", "Remove this line");
    public string AddLine => T("＋ 行を追加", "+ Add line");
    /// <summary>
    /// The --vpp-xxx placeholder is kept verbatim in both languages.
    /// </summary>
    public string TextEditingHint => T(
        "1行に1つ、--vpp-xxx 形式でフィルタを書きます。入力中は候補が出ます (Ctrl+Space でも表示)。チェックを外した行は無効になります。数値は上下にドラッグ、またはホイール / Ctrl+↑↓ で増減できます。",
        "Enter one --vpp-xxx filter per line. Suggestions appear as you type (or press Ctrl+Space). Uncheck a line to disable it. Drag numbers vertically, use the wheel, or press Ctrl+↑↓ to adjust them.");
    public string NoSchemaHint => T(
        "エンコーダを指定すると、追加できるフィルタの一覧が出ます。ヘルプを読めないエンコーダでは、「テキスト」で --vpp-xxx 形式のまま編集できます。",
        "Choose an encoder to list available filters. If its help cannot be read, use Text to edit --vpp-xxx options.");
    public string SelectFilterHint => T(
        "フィルタを選ぶと、ここでパラメータを調整できます。",
        "Select a filter to adjust its parameters here.");
    public string NoParameters => T("パラメータはありません。", "No parameters.");
    public string Number => T("数値", "Number");
    public string BrowseFile => T("ファイルを選択", "Choose file");
    /// <summary>
    /// The Japanese text adds that resetting removes the value from the line.
    /// </summary>
    public string ResetHint => T("デフォルトに戻す (行から消す)", "Reset to default (remove from the line)");
    public string OtherParameters => T("その他のパラメータ", "Other parameters");
    public string InactiveParameter => T("この設定では効きません", "Has no effect with the current settings");
    public string DefaultLabel => T("デフォルト", "Default");
    public string FullHelp => T("ヘルプ全文", "Full help");
    public string EmptyFiltersHint => T(
        "フィルタを選んで追加します。追加するとデフォルトの設定ですぐにプレビューされ、パラメータを調整できます。",
        "Select a filter to add it. Preview starts with its defaults; then adjust its parameters.");
    public string InputArguments => T("入力の追加引数", "Input arguments");
    public string SarHint => T(
        "オン: SAR を考慮した表示サイズ / オフ: 正方画素 (画素単位の確認用)",
        "On: use SAR for display size. Off: square pixels for pixel inspection");
    public string Log => T("ログ", "Log");
    public string CopyCommand => T("コマンドをコピー", "Copy command");
    public string CopyCommandHint => T("有効なフィルタ行を連結した vpp オプションをコピー", "Copy VPP options from enabled filter lines");
    public string ByCategory => T("用途別", "Category");
    public string SearchFiltersHint => T("名前や説明で絞り込み (↑↓ で選択、Enter で追加)", "Search filters (↑↓ select, Enter add)");
    public string InUse => T("使用中", "In use");
    public string Uncategorized => T("分類なし", "Uncategorized");
    public string DefaultValue => T("デフォルト", "Default");
    /// <summary>
    /// Starts with a space so it can be appended directly after a value.
    /// </summary>
    public string DefaultSuffix => T(" (デフォルト)", " (default)");
    public string HdrReferenceWhite => T("HDR基準白(nit)", "HDR reference white (nit)");
    public string HdrReferenceWhiteHint => T(
        "HDRの白をSDRへ合わせる基準。大きくすると暗くなり、高輝度の階調が見えます。",
        "Reference luminance for HDR-to-SDR display. Raise it to darken the image and inspect highlights.");
    /// <summary>
    /// Label text only; the stored language preference is Localizer.Language.
    /// </summary>
    public string Language => T("表示言語", "Language");
    /// <summary>
    /// Label for the automatic choice, whose stored value is "auto".
    /// </summary>
    public string LanguageAuto => T("自動", "Auto");
}
