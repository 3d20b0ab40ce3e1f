namespace EditHistoryStrings;

/// <summary>
/// The program's hidden-string table. Its data is not in the tree: each member returns its own name,
/// except where the caller's own logic needs the working value (commented with that caller).
/// </summary>
public static class TextTable
{
    // Bindings/EditHistoryMapper.cs
    public static string nkw() => nameof(nkw);
    public static string qhz() => nameof(qhz);
    public static string qia() => nameof(qia);

    // Bindings/EventStreamClient.cs
    // EventStreamClient.ReadEventsAsync: client-type header name (same as pwc)
    public static string GetClientTypeHeaderName() => "ClientType";
    // EventStreamClient.ReadEventsAsync: five-character SSE field prefix
    public static string GetDataFieldPrefix() => "data:";
    // EventStreamClient.ReadEventsAsync: Accept media type
    public static string GetEventStreamMediaType() => "text/event-stream";

    // Bindings/TextDiffHelper.cs
    // TextDiffHelper.Normalize: the normalised line break
    public static string GetEntry272() => "\n";
    // TextDiffHelper.Normalize: Windows line break replaced first
    public static string nxw() => "\r\n";

    // Bindings/UiThread.cs
    public static string GetEntry338() => nameof(GetEntry338);

    // Features/Account/LoginViewModel.cs
    public static string AutoRefreshCountdownSuffix() => nameof(AutoRefreshCountdownSuffix);
    // LoginViewModel.ComputeMd5Hash: byte to hex format
    public static string CaptchaMd5HexFormat() => "x2";
    public static string CaptchaMd5RandomPrefix() => nameof(CaptchaMd5RandomPrefix);
    public static string CaptchaResponseParseFailed() => nameof(CaptchaResponseParseFailed);
    // LoginViewModel.PullCaptcha: Guid format
    public static string GetEntry369() => "N";
    public static string GreetingPrefixText() => nameof(GreetingPrefixText);
    public static string GreetingSuffixText() => nameof(GreetingSuffixText);
    public static string InvalidCodeText() => nameof(InvalidCodeText);
    public static string PhoneInvalidFormat() => nameof(PhoneInvalidFormat);
    // LoginViewModel.IsValidPhone: mainland mobile number
    public static string PhoneValidationRegex() => @"^1[3-9]\d{9}$";
    public static string RequestSmsCodeButtonText() => nameof(RequestSmsCodeButtonText);
    public static string SecondsCounterSuffix() => nameof(SecondsCounterSuffix);
    public static string SmsCodeSent() => nameof(SmsCodeSent);
    public static string SmsDailyLimitExceeded() => nameof(SmsDailyLimitExceeded);
    public static string SmsResponseParseFailed() => nameof(SmsResponseParseFailed);

    // Features/Account/PointsLogDialogViewModel.cs
    public static string CountSeparator() => nameof(CountSeparator);
    // PointsLogDialogViewModel: CreateTime format
    public static string DateTimeFormat() => "yyyy-MM-dd HH:mm:ss";
    public static string GetEntry288() => nameof(GetEntry288);
    public static string PointsLogAllLoadedPrefix() => nameof(PointsLogAllLoadedPrefix);
    public static string PointsLogEmpty() => nameof(PointsLogEmpty);
    public static string PointsLogFilter() => nameof(PointsLogFilter);
    public static string PointsLogLoadFailed() => nameof(PointsLogLoadFailed);
    public static string PointsLogLoadedPrefix() => nameof(PointsLogLoadedPrefix);

    // Features/Account/SettingsViewModel.cs
    public static string nre() => nameof(nre);
    public static string nsn() => nameof(nsn);
    public static string nup() => nameof(nup);
    public static string nuq() => nameof(nuq);
    public static string omt() => nameof(omt);
    public static string ons() => nameof(ons);
    public static string pvv() => nameof(pvv);
    public static string qhx() => nameof(qhx);
    public static string qkn() => nameof(qkn);
    public static string qko() => nameof(qko);
    public static string qkp() => nameof(qkp);
    public static string qkq() => nameof(qkq);
    public static string qkr() => nameof(qkr);
    public static string qks() => nameof(qks);
    public static string qkt() => nameof(qkt);
    public static string qku() => nameof(qku);
    public static string qkv() => nameof(qkv);
    public static string qkw() => nameof(qkw);
    public static string qkx() => nameof(qkx);
    public static string qky() => nameof(qky);
    public static string qkz() => nameof(qkz);
    public static string qla() => nameof(qla);
    public static string qlb() => nameof(qlb);
    public static string qlc() => nameof(qlc);
    public static string qld() => nameof(qld);
    public static string qle() => nameof(qle);
    public static string qlf() => nameof(qlf);
    public static string qlg() => nameof(qlg);
    public static string qlh() => nameof(qlh);
    public static string qli() => nameof(qli);
    public static string qlj() => nameof(qlj);
    public static string qlk() => nameof(qlk);
    public static string qll() => nameof(qll);
    public static string qlm() => nameof(qlm);
    public static string qln() => nameof(qln);
    public static string qte() => nameof(qte);
    public static string rfx() => nameof(rfx);
    public static string rfy() => nameof(rfy);
    public static string rfz() => nameof(rfz);
    public static string rga() => nameof(rga);
    public static string rgb() => nameof(rgb);
    public static string rgc() => nameof(rgc);
    public static string rgd() => nameof(rgd);

    // Features/Analytics/AnalyticsView.axaml.cs
    public static string GetEntry354() => nameof(GetEntry354);

    // Features/Analytics/PersonDailyGridFilter.cs
    // PersonTotalGridFilter/PersonDailyGridFilter: default operator GridFilterMatcher knows
    public static string ogp() => ">=";

    // Features/Dialogs/Views/ParagraphInitDialogView.axaml.cs
    public static string oex() => nameof(oex);

    // Features/EditHistory/EditHistoryLineMargin.cs
    // EditHistoryLineMargin: separator glyph between count and ordinal
    public static string GetEntry368() => "/";
    // EditHistoryLineMargin: badge glyph before the edit count
    public static string odz() => "\u00D7";
    // EditHistoryLineMargin: marker glyph the margin draws before other edits
    public static string oea() => "\u25CB ";
    // EditHistoryLineMargin: marker glyph the margin draws before the current edit
    public static string oen() => "\u25CF ";
    public static string oeo() => nameof(oeo);

    // Features/Export/ExportViewModel.cs
    public static string GetEntry2371() => nameof(GetEntry2371);
    public static string GetEntry2844() => nameof(GetEntry2844);
    public static string GetEntry2847() => nameof(GetEntry2847);
    public static string GetEntry2851() => nameof(GetEntry2851);
    public static string GetEntry2853() => nameof(GetEntry2853);
    public static string GetEntry2857() => nameof(GetEntry2857);
    public static string GetEntry2859() => nameof(GetEntry2859);
    public static string GetEntry2860() => nameof(GetEntry2860);
    public static string GetEntry2861() => nameof(GetEntry2861);
    public static string GetEntry2862() => nameof(GetEntry2862);
    public static string GetEntry2865() => nameof(GetEntry2865);
    public static string GetEntry2869() => nameof(GetEntry2869);
    // ProjectSessionViewModel/ExportViewModel: OCR sidecar extension, as EditorService.OcrFileExtension
    public static string GetEntry289() => ".jres";
    // ExportViewModel.ReviewExcludedSuffixes: legacy review log file
    public static string GetEntry303() => "review_mode.txt";
    // ExportViewModel.ReviewExcludedSuffixes: legacy edit log file
    public static string GetEntry304() => "edit_mode.txt";
    // ExportViewModel: search pattern for every file
    public static string GetEntry349() => "*";

    // Features/Ocr/BackgroundOcrViewModel.cs
    // BackgroundOcrViewModel: folder file list, the name SearchViewModel writes too
    public static string GetEntry301() => "info.json";

    // Features/Project/Merge/ProjectMergeViewModel.cs
    public static string qgs() => nameof(qgs);
    public static string qvk() => nameof(qvk);
    // ProjectMergeViewModel.PickZipFilesAsync: zip file pattern
    public static string qvl() => "*.zip";
    public static string qwu() => nameof(qwu);
    public static string qwv() => nameof(qwv);
    public static string qww() => nameof(qww);

    // Features/Shell/AppShellViewModel.cs
    public static string nrg() => nameof(nrg);
    public static string ogv() => nameof(ogv);
    public static string ois() => nameof(ois);
    public static string omu() => nameof(omu);
    public static string qda() => nameof(qda);
    public static string qdb() => nameof(qdb);
    public static string qdc() => nameof(qdc);
    public static string qdd() => nameof(qdd);
    public static string qde() => nameof(qde);
    public static string qdf() => nameof(qdf);
    public static string qdg() => nameof(qdg);
    public static string qdh() => nameof(qdh);
    public static string qdi() => nameof(qdi);
    public static string qdj() => nameof(qdj);
    public static string qdk() => nameof(qdk);
    public static string qdl() => nameof(qdl);
    public static string qdm() => nameof(qdm);
    public static string qdn() => nameof(qdn);
    public static string qdo() => nameof(qdo);
    public static string qdp() => nameof(qdp);
    public static string qdq() => nameof(qdq);
    public static string qdr() => nameof(qdr);
    public static string qds() => nameof(qds);
    public static string qdt() => nameof(qdt);
    public static string qdu() => nameof(qdu);
    public static string qdv() => nameof(qdv);
    public static string qdw() => nameof(qdw);
    public static string qdx() => nameof(qdx);
    public static string qdy() => nameof(qdy);
    public static string qdz() => nameof(qdz);
    public static string qea() => nameof(qea);
    public static string qeb() => nameof(qeb);
    public static string qec() => nameof(qec);
    public static string qed() => nameof(qed);

    // MainWindow.Editor.cs
    // MainWindow.Editor.Attach: glyph the editor draws for spaces
    public static string GetEntry0() => "\u00B7";
    // MainWindow.Editor.Attach: ImageViewerViewModel.IsLocationMarkingMode PropertyName
    public static string GetEntry106() => "IsLocationMarkingMode";
    // MainWindow.Editor.Attach: EditorViewModel.ShowSpace PropertyName
    public static string GetEntry81() => "ShowSpace";
    // MainWindow.Editor.Attach: EditorViewModel.IsEditorReadOnly PropertyName
    public static string GetIsEditorReadOnly() => "IsEditorReadOnly";
    // MainWindow.Editor.Attach: IsLoading PropertyName
    public static string GetIsLoading() => "IsLoading";
    // MainWindow.Editor.Attach: EditorViewModel.OcrDocument PropertyName
    public static string GetSegmentLabel() => "OcrDocument";

    // Models/UserProfileConfig.cs
    public static string GetDefaultFontFamily() => nameof(GetDefaultFontFamily);
    // UserProfileConfig.TriggerChar default: must be one char (Convert.ToChar in EditorViewModel)
    public static string GetEntry367() => "/";

    // Services/HttpApiClient.cs
    // HttpApiClient.PostMultipartAsync: form field of the file
    public static string GetEntry287() => "file";
    public static string ohq() => nameof(ohq);
    // HttpApiClient: client-type header name
    public static string pwc() => "ClientType";
    // HttpApiClient.AddAuthHeaders: token header name, as LoginViewModel's
    public static string pym() => "Authorization";
    // HttpApiClient: app-version header name
    public static string pyn() => "Version";
    // HttpApiClient: constant header name (value ohq)
    public static string pyo() => "AppName";
    // HttpApiClient.GetAsync: app-version query key
    public static string qsf() => "version";
    // HttpApiClient.PostMultipartAsync: media type of the file part
    public static string qsg() => "application/octet-stream";
    // HttpApiClient.PostMultipartAsync: form field of p1
    public static string qsh() => "language";
    // HttpApiClient.PostMultipartAsync: form field of p2
    public static string qsi() => "token";

    // ViewLocator.cs
    // ViewLocator.Build: view type name part put in its place
    public static string GetEntry250() => "View";
    // ViewLocator.Build: view-model type name part replaced
    public static string GetEntry339() => "ViewModel";
    public static string GetEntry340() => nameof(GetEntry340);
}
