/*
 * Handles the OCR side of the main window: it checks whether a file already has OCR data, uploads
 * the current file for recognition, and loads the result into OcrDocument. It also covers avatar
 * download, logout, find next/previous and opening a folder. The find methods send the search
 * either to the tree grid or to the editor's search panel, depending on whether PersonSource is
 * set. IsBusy, OcrDocument, SelectedFile, DefaultImg and Config.Token are the state these methods
 * share.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Helpers;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Views;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{

    /// <summary>
    /// 检查当前文件是否已经保存或做过OCR
    /// </summary>
    /// <returns></returns>
    private async Task<bool> CheckCurrentFileIsSavedOrOcr(string filePath)
    {
        try
        {
            // A sidecar file must sit next to the file, with its extension swapped for the config
            // extension, or the file counts as not processed. For example, "a/page.png" becomes
            // "a/page" plus the config extension.
            if (!File.Exists(Path.ChangeExtension(filePath, FileExtentions.Config)))
                return false;//不存在配置文件则是没有保存或没做过OCR

            var oriDocument = await LoadDocument(filePath);
            // The file counts as processed only if the document loads and contains at least one
            // word.
            return oriDocument != null && oriDocument.Words.Any();
        }
        catch (Exception e)
        {
            AvaloniaLogExt.Error("读取OCR配置文件异常" + e.Message);
            // Read or parse errors are logged and reported as false instead of being thrown.
            return false;//异常则是没有保存或没做过OCR
        }
    }

    /// <summary>
    /// 校验增广文档是否已加载
    /// </summary>
    /// <returns></returns>
    private async Task<bool> CheckAugmentDocLoading()
    {
        var files = await GetFilterFiles();
        // Returns true only when the filtered file list is empty.
        return files.Count == 0;
    }

    /// <summary>
    /// 刷新头像图片
    /// </summary>
    /// <returns></returns>
    public async Task RefreshAvatar(string avatarUrl)
    {
        try
        {
            using var client = new HttpClient();
            // ResponseHeadersRead returns as soon as the headers arrive, and the body is then read
            // fully into memory.
            using var response = await client.GetAsync(avatarUrl, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            DefaultImg = new Bitmap(new MemoryStream(bytes));
        }
        catch
        {
            // Any failure, such as a bad URL, a non-success status or undecodable bytes, falls
            // back to the bundled ImgMate asset.
            DefaultImg = new Bitmap(AssetLoader.Open(new Uri(CollectUri(ImgMate)), null));
        }
    }

    /// <summary>
    /// 加载OCR文档
    /// </summary>
    /// <returns></returns>
    private async Task LoadOcrDocumentAsync(string filePath, bool isOcr)
    {
        var document = await LoadDocument(filePath);
        // isOcr is passed unchanged to SetOcrDocument.
        SetOcrDocument(document, isOcr);
    }

    /// <summary>
    /// 退出登录
    /// </summary>
    /// <returns></returns>
    public async Task Logout()
    {
        if (await MessageBox.ShowQuestionHostAsync(StringConsts.APP_START_NO_TOKEN_APK_TOAST, ButtonTitleDictionary[MessageAction.Apk], MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            // The token is cleared in memory and saved before LoadTokenConfig runs.
            Config.Token = string.Empty;
            await ConfigService.Instance.SaveConfigAsync();
            await LoadTokenConfig();
        }
    }

    /// <summary>
    /// 查找下一个
    /// </summary>
    /// <returns></returns>
    public async Task FindNextAsync()
    {
        // With no tree source, only the editor's search panel is searched.
        if (PersonSource == null)
        {
            Singleton<AvaloniaEditDocumentAccessor>.Instance.SearchPanelFindNext(-1);
            return;
        }
        // Moves the tree selection down one row. If TreeGidRowSelectChanging returns false, the
        // editor's search panel advances instead.
        Singleton<TreeGirdAccessor>.Instance.SimulateArrowDown();
        if (!await TreeGidRowSelectChanging())
        {
            Singleton<AvaloniaEditDocumentAccessor>.Instance.SearchPanelFindNext(-1);
        }
    }

    /// <summary>
    /// 查找上一个
    /// </summary>
    /// <returns></returns>
    public async Task FindPreviousAsync()
    {
        if (PersonSource == null)
        {
            Singleton<AvaloniaEditDocumentAccessor>.Instance.SearchPanelFindPrevious(-1);
            return;
        }
        // Same as the forward search, but it moves up a row and searches backwards.
        Singleton<TreeGirdAccessor>.Instance.SimulateArrowUp();
        if (!await TreeGidRowSelectChanging())
        {
            Singleton<AvaloniaEditDocumentAccessor>.Instance.SearchPanelFindPrevious(-1);
        }
    }

    /// <summary>
    /// OCR识别
    /// </summary>
    /// <returns></returns>
    public async Task OcrAsync()
    {
        // The recognition runs through RunAsync rather than being called directly.
        await RunAsync(OcrCurrentFileAsync);
    }

    /// <summary>
    /// 对当前文件进行OCR识别
    /// </summary>
    /// <returns></returns>
    private async Task OcrCurrentFileAsync()
    {
        // Does nothing when no file is current.
        if (_currentFileInfo == null)
            return;

        Singleton<WindowToastManager>.Instance.ShowInfo("正在识别，请稍候");
        IsBusy = true;
        // The stream stays open for the upload and is disposed when the method exits.
        await using var stream = File.OpenRead(_currentFileInfo.FilePath);
        try
        {
            // The file is posted as the multipart field "file", together with Config.Token.
            var response = await HttpHelper.PostFileAsync<TibetanTongApiResponse<string>>(ApiUrls.Ocr, stream, _currentFileInfo.FileName, "file", Config.Token, "ocr", default);
            if (response.IsSuccess())
            {
                Singleton<WindowToastManager>.Instance.ShowSuccess("识别成功");
                // The payload string is deserialized with Config.IdStr, and its Data becomes the
                // OCR document. OcrDocument is then flagged, and the selected list item is marked
                // as OCR'd.
                SetOcrDocument(SecureJsonHelper.Deserialize<OcrResult>(response.Data.Data, Config.IdStr).Data, true);
                OcrDocument.SetOcrFlag();
                if (SelectedFile != null)
                {
                    SelectedFile.IsOcr = true;
                }
            }
            else
            {
                Singleton<WindowToastManager>.Instance.ShowWarning("识别失败：" + response.Error + "。");
            }
        }
        catch (Exception e)
        {
            AvaloniaLogExt.Error(e);
            Singleton<WindowToastManager>.Instance.ShowError(e.Message);
        }
        finally
        {
            // IsBusy is reset after success, a server failure or an exception.
            IsBusy = false;
        }
    }

    /// <summary>
    /// 打开当前文件夹
    /// </summary>
    private async void OpenCurrentFolder()
    {
        try
        {
            // Pending work is saved before ResetState clears the current state.
            await SaveBeforeSwitchAsync();
            ResetState();
            WatchFolder(CurrentFolderPath);
            LoadFolderFiles(CurrentFolderPath, false);
            LogService.Initialize(CurrentFolderPath, IsReviewMode);
            LogService.LogTime(CurrentFolderPath, null);
            // The folder is added to the recent list and saved, then the pane closes and the first
            // file is selected.
            Config.AddRecentFolder(CurrentFolderPath);
            await ConfigService.Instance.SaveConfigAsync();
            IsPaneOpen = false;
            RefreshRecentFolders();
            await SelectFirstFileAsync();
        }
        catch (Exception e)
        {
            AvaloniaLogExt.Error("打开文件夹异常" + e.Message);
            // The error toast stays for three seconds.
            Singleton<WindowToastManager>.Instance.ShowError("打开文件夹失败：" + e.Message, TimeSpan.FromSeconds(3));
        }
    }
}
