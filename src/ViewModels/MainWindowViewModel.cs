/*
 * Keeps the main window's file list, the open OCR document and the review-mode state in step with
 * the disk, and builds the menu and simple window commands. Listings come from
 * UpdateDirectoryListInfo or UpdateFileListInfo, and AddFileListToConfigFile merges them with a
 * saved JSON list. Opening a file goes through InitializeCurrentFileByOpenFile, then
 * OpenFileAndGoToWord, ReadJsonAsync, OpenOcrData and finally FocusEdit, which selects the first
 * word through the AvaloniaEditDocumentAccessor singleton. CreateEncryptedZip and ProcessZipFile
 * write and read password-protected zip packages, posting progress to the UI thread. The methods
 * share FileList, OcrDocument, SelectedWord, CurrentFolderPath and IsReviewMode.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Avalonia.Platform.Storage.FileIO;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Views;
using Peltebex.ProofMate.Services;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Controls.MessageBox;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Controls.Toast.Enums;
using Peltebex.ProofMate.Controls.Toast.Models;
using System.Runtime.InteropServices;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    ///     添加文件列表信息到配置文件
    /// </summary>
    private void AddFileListToConfigFile(string path, bool scanNewFile = false)
    {
        // path is a folder; the saved list is a JSON file named by Constants.MediumUserFileName
        // inside it.
        var mediumFilePath = Path.Combine(path, Constants.MediumUserFileName);

        // Starts empty, so a missing file or unreadable JSON both lead to a list rebuilt only from
        // FileList.
        List<FileDataInfo> fileList = [];
        if (File.Exists(mediumFilePath))
        {
            try
            {
                // Deserialize returns null for a JSON null literal; the ?? keeps the list
                // non-null.
                fileList = JsonSerializer.Deserialize<List<FileDataInfo>>(File.ReadAllText(mediumFilePath))
                           ?? [];
            }
            catch
            {
                // Any read or parse failure drops all saved entries instead of aborting, and every
                // item then gets a fresh entry below.
                fileList = [];
            }
        }

        // Matching ignores case, so "A.PNG" and "a.png" pair up. ToDictionary throws if the saved
        // list holds two names equal under this comparer, and nothing here catches it.
        var fileListInfo = fileList.ToDictionary(x => x.FileName, StringComparer.OrdinalIgnoreCase);
        var syncedList = new List<FileDataInfo>(FileList.Count);

        // The result follows FileList's order and contents. Saved entries whose file is no longer
        // listed are dropped.
        foreach (var item in FileList)
        {
            if (fileListInfo.TryGetValue(item.FileName, out var existingInfo))
            {
                // The saved object is reused, so whatever else it carries is kept; only the path
                // is refreshed from the current listing.
                existingInfo.FilePath = item.FilePath;
                syncedList.Add(existingInfo);
            }
            else
            {
                // A file with no saved entry gets one holding just its name and path.
                syncedList.Add(new FileDataInfo { FileName = item.FileName, FilePath = item.FilePath });
            }
        }
        
        // FileList is refilled with the merged objects, so later code sees each file's saved data.
        FileList.Clear();
        FileList.AddRange(syncedList);
        // Overwrites the file. Example: saved [a.png, b.png] and listed [b.png, c.png] give [b.png
        // (saved object, new path), c.png (new)].
        File.WriteAllText(mediumFilePath, JsonSerializer.Serialize(syncedList));
    }
    
    /// <summary>
    ///     根据当前打开的文件初始化当前文件
    /// </summary>
    private async Task InitializeCurrentFileByOpenFile(bool reloadImage = true)
    {
        // With nothing listed, the current document stays as it is.
        if (FileList.Count <= 0)
        {
            return;
        }

        // With no selection, the first listed file is opened.
        if (SelectedFile?.FileName == null)
        {
            await OpenFileAndGoToWord(FileList[0].FilePath);
            return;
        }

        // This match compares names with ==, so it is case-sensitive, unlike the dictionary in
        // AddFileListToConfigFile.
        var file = FileList.FirstOrDefault(x => x.FileName == SelectedFile.FileName);
        if (file == null)
        {
            // A selected name missing from the list leaves the current document untouched.
            return;
        }

        // 读取数据
        await OpenFileAndGoToWord(file.FilePath);
    }

    /// <summary>
    ///     将单词定位到编辑框中并滚动至可视区
    /// </summary>
    private void GoToAvaloniaEditSelectText(Node node)
    {
        // node.Number is a 1-based word index. For 3 words, Number 3 maps to Words[2], while 0,
        // negative values or 4 return here.
        if (OcrDocument.Words.Count <= 0
            || node.Number <= 0
            || node.Number > OcrDocument.Words.Count)
        {
            return;
        }

        SelectedWord = OcrDocument.Words[node.Number - 1];
        SelectedWord.IsSelected = true;
        // The word number and the Start/Length range go to the editor, which selects text that may
        // span lines.
        Singleton<AvaloniaEditDocumentAccessor>.Instance.SelectTextWithCrossLine(node.Number, node.Start, node.Length);
        Console.WriteLine($"{node.Number}\t{node.Start}\t{node.Length}");
    }

    /// <summary>
    ///     打开指定的目录地址
    /// </summary>
    private void OpenExplorerForFolderOrFile(string folderOrFilePath)
    {
        // Logs the requested path to the console before checking it.
        Console.WriteLine(@"打开资源管理器,资源地址：" + folderOrFilePath);
        // 检查文件是否存在，如果不存在就直接返回
        if (!File.Exists(folderOrFilePath))
        {
            // Goes on only when the path is an existing file; a directory or a missing log file
            // returns silently.
            return;
        }

        // Both stay empty unless one of the three platform branches below matches.
        var processName = Constants.EmptyStr; // 进程名称
        var arguments = Constants.EmptyStr; // 进程参数

        // On Windows and macOS the argument points at the file itself. On Linux only its
        // containing folder is passed.
        if (OperatingSystem.IsWindows())
        {
            processName = Constants.EnvWindowsExplorer; // 进程名称
            // 进程参数，以类型安全的方式处理路径
            arguments = $"{Constants.PrefixLocateArg}{folderOrFilePath}{Constants.QuotePath}";
        }
        else if (OperatingSystem.IsMacOS())
        {
            processName = Constants.EnvMacFinder; // 进程名称
            // 进程参数，以类型安全的方式处理路径
            arguments = $"{Constants.PrefixUnderLineArg}{folderOrFilePath}{Constants.QuotePath}";
        }
        else if (OperatingSystem.IsLinux())
        {
            // GetDirectoryName returns null for a root path, and that becomes an empty string
            // here.
            var folderPath = Path.GetDirectoryName(folderOrFilePath) ?? Constants.EmptyStr;
            processName = Constants.EnvLinuxNautilus; // 进程名称
            // 进程参数，以类型安全的方式处理路径
            arguments = $"{Constants.QuotePath}{folderPath}{Constants.QuotePath}";
        }

        // 创建进程启动信息
        var psinfo = new ProcessStartInfo(processName, arguments) { UseShellExecute = true };
        // UseShellExecute lets the shell resolve the process name. Start failures are not caught
        // in this method.
        Process.Start(psinfo); // 启动新进程资源管理器
    }

    /// <summary>
    ///     打开指定文件
    /// </summary>
    private async Task OpenFileAndGoToWord(string filePath, bool reloadImage = true)
    {
        // reloadImage is passed on to OpenOcrData, which uses it as FocusEdit's focus flag.
        var ocrDocument = await ReadJsonAsync(filePath);
        OpenOcrData(ocrDocument, reloadImage);
    }

    /// <summary>
    ///     加载Json
    /// </summary>
    private void OpenOcrData(OcrDocument? ocrDocument, bool reloadImage = true)
    {
        // The old document is cleared before the reference is replaced.
        OcrDocument.Clear();
        // A null result, such as from an empty history file, becomes a one-word example document,
        // so the editor always has a word to select.
        OcrDocument = ocrDocument ?? new OcrDocument
        {
            Words = [CreateWord(Constants.ExampleText1)]
        };
        if (OcrDocument.Words is { Count: <= 0 })
        {
            // A document that loads with an empty word list also gets the example word.
            OcrDocument.Words.Add(CreateWord(Constants.ExampleText1));
        }

        // With reloadImage false the selection and focus are left as they were.
        FocusEdit(reloadImage);
    }

    /// <summary>
    ///     创建临时文字
    /// </summary>
    private OcrWord CreateWord(string text = "请在此输入文字", int index = 1)
    {
        // Defaults to English. The example text is always tagged English, whatever its content.
        var type = Constants.LanguageTypeEn;
        // Other text is tagged Chinese only when GetLanguageType returns Chinese for it.
        if (text != Constants.ExampleText1 
            && text.GetLanguageType(LanguageTypeEnum.Chinese) == LanguageTypeEnum.Chinese)
        {
            type = Constants.LanguageTypeZh;
        }

        // Builds a placeholder word: zero-size box at the origin, probability 0, status Miss,
        // already selected. Number defaults to 1, so GoToAvaloniaEditSelectText maps it to
        // Words[0].
        return new OcrWord
        {
            Words = text,
            Number = index,
            LanguageType = type,
            Probability = 0,
            Location = new WordLocation()
            {
                Left = 0,
                Top = 0,
                Width = 0,
                Height = 0
            },
            LocationStatus = LocationStatusEnum.Miss,
            IsSelected = true
        };
    }

    /// <summary>
    ///     更新左侧列表
    /// </summary>
    private void UpdateDirectoryListInfo(string? filePath)
    {
        // The path is recorded and the list cleared before the existence check. A missing folder
        // therefore leaves an empty list and then throws.
        CurrentFolderPath = filePath;
        FileList.Clear();
        if (!Directory.Exists(filePath))
        {
            throw new DirectoryNotFoundException(Constants.ErrMainWinNotPath + filePath);
        }
        
        // Case-insensitive, so ".JPG" matches as well as ".jpg".
        var targetExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Constants.ExtJpg, Constants.ExtJpeg, Constants.ExtPng, Constants.ExtWebp, Constants.ExtPdf, Constants.ExtDoc, Constants.ExtDocx
        };

        // Only files directly in the folder are listed, not subfolders, sorted by file name with
        // the default culture-aware string comparer.
        var files = Directory.GetFiles(filePath)
            .Where(f => targetExtensions.Contains(Path.GetExtension(f)))
            .OrderBy(Path.GetFileName)
            .ToList();

        foreach (var file in files)
        {
            // Each entry's name is the bare file name; its path stays the full path returned by
            // GetFiles.
            FileList.Add(new FileDataInfo
            {
                FilePath = file,
                FileName = Path.GetFileName(file)
            });
        }
    }
    
    /// <summary>
    ///     清空左侧列表并添加指定数据项
    /// </summary>
    private void UpdateFileListInfo(IReadOnlyList<IStorageFile> files)
    {
        // The dropped or picked items fully replace the current list.
        FileList.Clear();
        // 遍历拖拽的文件
        foreach (var file in files)
        {
            // 提取文件路径和文件名
            var rawFilePath = file.Path.LocalPath;
            // 如果是页面右键触发的操作，这里得到的是目录，需要进行处理
            if (rawFilePath.EndsWith(Path.DirectorySeparatorChar) ||
                rawFilePath.EndsWith(Path.AltDirectorySeparatorChar))
            {
                // Without trimming, GetFileName would return an empty string for a folder.
                // Example: "/data/scans/" becomes "/data/scans", named "scans".
                rawFilePath = rawFilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            
            // 添加到显示列表
            FileList.Add(new FileDataInfo
            {
                FilePath = rawFilePath,
                FileName = Path.GetFileName(rawFilePath)
            });
        }
    }

    /// <summary>
    ///     对之前扫描过的图片再次创建扫描任务
    /// </summary>
    private async Task<OcrDocument?> RescanOldImages(string imageFilePath)
    {
        // The work folder comes from the image name. "page1.png" maps to CurrentFolderPath
        // combined with ScanPrefix + "page1".
        var baseName = Path.GetFileNameWithoutExtension(imageFilePath);
        var workPath = Path.Combine(CurrentFolderPath, $"{Constants.ScanPrefix}{baseName}");
        var historyFilePath = Path.Combine(workPath, Constants.MediumUserFileName);

        // 还未进行扫描，执行扫描工作
        if (!Directory.Exists(workPath) || !File.Exists(historyFilePath))
        {
            // With no work folder or history file, falls back to ReadJsonAsync on the image path.
            return await ReadJsonAsync(imageFilePath);
        }

        // Ordinal, case-sensitive comparison with Constants.ExtJson.
        if (Path.GetExtension(historyFilePath) != Constants.ExtJson)
        {
            // 文件格式错误，使用默认文字替代
            var doc = new OcrDocument
            {
                Words = [CreateWord(Constants.ExampleText1)]
            };

            // Returns a one-word example document instead of reading the history file.
            return doc;
        }

        // 已经扫描过，直接将信息反馈给页面
        var ocrContext = File.ReadAllText(historyFilePath);
        if (string.IsNullOrEmpty(ocrContext))
        {
            // An empty history file yields null, which OpenOcrData turns into the example
            // document.
            return null;
        }

        // Parse exceptions are not caught here and reach the caller.
        return JsonSerializer.Deserialize<OcrDocument>(ocrContext);
    }

    /// <summary>
    ///     复检配置文件校验审查模式
    /// </summary>
    private async Task OnRecheckReviewMode()
    {
        // The dialog appears only when ObtainRecheckReviewMode reports true.
        if (!ObtainRecheckReviewMode())
        {
            return;
        }

        // The dialog's answer is discarded; this method only shows the notice and waits for it to
        // close.
        _ = await MessageBox.ShowConfirmAsync(Constants.MgsReviewModeCanNotChangeTip, Constants.ConfirmTitle) != MessageBoxResult.Yes;
    }

    /// <summary>
    ///     复检付费用户审查模式
    /// </summary>
    private bool ObtainRecheckReviewMode()
    {
        // Outcomes: not in review mode gives false; review mode without SaveCheck gives true;
        // SaveCheck on but ValidateSaveCheck false gives true; otherwise false.
        if (!IsReviewMode)
        {
            return false;
        }

        if (!Config.SaveCheck)
        {
            return true;
        }

        if (!ValidateSaveCheck())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    ///     付费用户执行二次检查
    /// </summary>
    private bool ValidateSaveCheck()
    {
        // True only when the right column's width equals ToolOpenGridLength, compared by
        // GridLength value.
        return RightColumnWidth == ToolOpenGridLength;
    }

    /// <summary>
    ///     审查数据输出为压缩zip包
    /// </summary>
    /// <param name="sourcePath">需要压缩的目标文件夹</param>
    /// <param name="zipFilePath">生成的zip文件的绝对路径</param>
    /// <param name="password">zip压缩包的密码</param>
    /// <param name="progressDialog">进度条弹框</param>
    /// <param name="additionalFilePath">额外添加的文件路径（如word文档）</param>
    private void CreateEncryptedZip(string sourcePath, string zipFilePath, string password, 
        ProgressBarDialogView? progressDialog = null, string? additionalFilePath = null)
    {
        // FileMode.Create overwrites any existing zip at this path.
        using var fs = new FileStream(zipFilePath, FileMode.Create, FileAccess.ReadWrite);
        using var outputStream = new ZipOutputStream(fs);
        // Set before any entry is written, so entries are written with this password.
        outputStream.Password = password; // 设置加密密码
        // 9 is SharpZipLib's highest compression level.
        outputStream.SetLevel(9); // 压缩级别设为最高

        // Collects every file under sourcePath, including subfolders, before any writing starts.
        var filesPath = Directory.GetFiles(sourcePath, Constants.SearchFilter, SearchOption.AllDirectories);
        // One 4 KB buffer is shared by the extra file and every source file.
        var buffer = new byte[4096];

        if (progressDialog != null)
        {
            // Progress goes through Dispatcher.UIThread.Post, which queues the update without
            // waiting. This lets the method run off the UI thread.
            Dispatcher.UIThread.Post(() => { progressDialog.SetProgress(Constants.TxtCreating); });
        }

        // 如果有额外的文件要添加，先添加到zip的根目录
        if (!string.IsNullOrEmpty(additionalFilePath) && File.Exists(additionalFilePath))
        {
            // The extra file goes at the zip root under its bare name, ahead of the folder
            // contents.
            var additionalFileName = Path.GetFileName(additionalFilePath);
            var additionalEntry = new ZipEntry(additionalFileName)
            {
                DateTime = File.GetLastWriteTime(additionalFilePath),
                Size = new FileInfo(additionalFilePath).Length
            };
            outputStream.PutNextEntry(additionalEntry);
            using var additionalStream = File.OpenRead(additionalFilePath);
            int additionalBytesRead;
            // The loop stops after Read returns 0; that last pass writes zero bytes.
            do
            {
                additionalBytesRead = additionalStream.Read(buffer, 0, buffer.Length);
                outputStream.Write(buffer, 0, additionalBytesRead);
            } while (additionalBytesRead > 0);
        }

        for (var i = 0; i < filesPath.Length; i++)
        {
            var fsPath = filesPath[i];

            if (progressDialog != null)
            {
                // A for loop's i is one shared variable. Copying it gives each queued lambda its
                // own value, and i + 1 makes the first file report 1.
                var progress = i + 1;
                Dispatcher.UIThread.Post(() => { progressDialog.SetProgress(Constants.TxtCreating, progress); });
            }

            // Entry names are relative to sourcePath, keeping folder structure. Example:
            // "/out/pkg/img/a.png" under "/out/pkg" becomes "img/a.png".
            var entry = new ZipEntry(Path.GetRelativePath(sourcePath, fsPath))
            {
                DateTime = File.GetLastWriteTime(fsPath),
                Size = new FileInfo(fsPath).Length
            };

            outputStream.PutNextEntry(entry);

            using var fileStream = File.OpenRead(fsPath);
            int bytesRead;
            do
            {
                bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                outputStream.Write(buffer, 0, bytesRead);
            } while (bytesRead > 0);
        }

        // Finish writes the zip's closing directory before the stream is closed; the using
        // declarations still dispose both streams.
        outputStream.Finish();
        outputStream.Close();
    }

    /// <summary>
    ///     解压审查包，执行文件复检
    /// </summary>
    private void ProcessZipFile(string filePath, string arcPath, string password,
        ProgressBarDialogView? progressDialog = null)
    {
        // This is the stream that gets extracted; a second stream below is used only for counting.
        using var zipInputStream = new ZipInputStream(File.OpenRead(filePath));
        zipInputStream.Password = password; // 设置加密密码
        var entryCount = 0;

        // 获取样本总量
        using (var tempZipInputStream = new ZipInputStream(File.OpenRead(filePath)))
        {
            tempZipInputStream.Password = password; // 设置加密密码
            // GetNextEntry here needs no decryption of entry data, so this pass reads entry
            // headers only.
            while (tempZipInputStream.GetNextEntry() is not null)
            {
                entryCount++;
            }
        }

        if (progressDialog != null)
        {
            // The total is set before any per-entry update.
            Dispatcher.UIThread.Post(() => { progressDialog.SetProgress(Constants.TxtValidating, totalProgress: entryCount); });
        }

        var progressCounter = 0;

        while (zipInputStream.GetNextEntry() is { } zipEntry)
        {
            // The counter advances before the skip checks, so directories and skipped entries
            // still move the bar, matching the total that counted them.
            progressCounter++;
            if (progressDialog != null)
            {
                // Names over 30 characters show as the prefix constant plus their last 30
                // characters. A 45-character name keeps characters 15 to 44.
                var itemName = zipEntry.Name.Length > 30 ? Constants.TxtEllisSubNameLeft + zipEntry.Name[^30..] : zipEntry.Name;
                // progressCounter is one variable changed each loop. The copy pins the value each
                // queued lambda reads.
                var currentProgress = progressCounter;
                Dispatcher.UIThread.Post(() =>
                {
                    progressDialog.SetProgress(Constants.TxtValidating + itemName, currentProgress);
                });
            }

            if (string.IsNullOrEmpty(zipEntry.Name))
            {
                continue;
            }

            if (zipEntry.IsDirectory)
            {
                continue;
            }

            // 处理文件
            var entryFilePath = Path.GetFullPath(Path.Combine(arcPath, zipEntry.Name));
            // Entries that resolve outside arcPath, such as "../x.txt", are skipped.
            if (!IsPathInsideFolder(arcPath, entryFilePath))
            {
                continue;
            }

            var directoryPath = Path.GetDirectoryName(entryFilePath);
            // Creates missing parent folders for nested entries.
            if (!Directory.Exists(directoryPath) && directoryPath is not null)
            {
                Directory.CreateDirectory(directoryPath);
            }

            // File.Create overwrites an existing file with the same path.
            using var fileStream = File.Create(entryFilePath);
            var buffer = new byte[4096];
            int bytesRead;
            // Reads the current entry's data until Read returns 0 at its end. Exceptions from a
            // wrong password or damaged data are not caught here.
            while ((bytesRead = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                fileStream.Write(buffer, 0, bytesRead);
            }
        }
    }

    /// <summary>
    ///     判断目标路径是否位于指定目录之内
    /// </summary>
    private static bool IsPathInsideFolder(string folderPath, string candidatePath)
    {
        // Combining with "." and calling GetFullPath gives an absolute folder path. The trailing
        // separator stops "/a" from matching "/ab/x".
        var basePath = Path.GetFullPath(Path.Combine(folderPath, "."));
        if (!Path.EndsInDirectorySeparator(basePath))
        {
            basePath += Path.DirectorySeparatorChar;
        }

        // Case-insensitive on Windows and macOS, ordinal on other systems.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // candidatePath is normalized again, so relative or ".."-containing input is compared in
        // resolved form.
        return Path.GetFullPath(candidatePath).StartsWith(basePath, comparison);
    }

    /// <summary>
    ///     生成文字导出文件名称
    /// </summary>
    private string GenerateExportFilename()
    {
        var versionInfo = MachineIdentifier.AppVersion;
        // Removes the ExtJson text from the file name constant and appends "_" plus the app
        // version.
        var targetName = $"{Constants.NormalUserFileName.Replace(Constants.ExtJson, Constants.Nothingness)}_{versionInfo}";
        return targetName;
    }

    /// <summary>
    ///     选中第一个文字并聚焦编辑框
    /// </summary>
    [RelayCommand]
    private void FocusEdit(bool focus = true)
    {
        // A false flag skips selection and focus entirely.
        if (!focus)
        {
            return;
        }

        // With no words there is nothing to select.
        if (OcrDocument.Words.Count < 1)
        {
            return;
        }

        // The first word is selected and marked; the editor then takes its default focus.
        SelectedWord = OcrDocument.Words[0];
        SelectedWord.IsSelected = true;
        Singleton<AvaloniaEditDocumentAccessor>.Instance.DefaultFocus();
    }
    
    /// <summary>
    ///     更新当前图片显示模式 
    /// </summary>
    private void UpdateReviewMode()
    {
        // Review mode depends only on whether the marker file exists in the current folder.
        IsReviewMode = File.Exists(Path.Combine(CurrentFolderPath, Constants.ReviewValidationFile));
        UpdateTitle();
    }
    
    /// <summary>
    ///     更新窗口标题
    /// </summary>
    private void UpdateTitle()
    {
        // The title is rebuilt from WinTitleBase on each call, so suffixes never pile up.
        WinTitle = IsReviewMode ? WinTitleBase + Constants.ReviewMode : WinTitleBase;
        
        if (SelectedFile != null)
        {
            // With a selected file, appends its name, the user name and the version.
            WinTitle = $"{WinTitle} - {SelectedFile.FileName} - {Config.UserName}{Constants.CurrentVersion}";
        }
    }
    

    /// <summary>
    ///     为菜单栏最近文件附加菜单图标
    /// </summary>
    public List<MenuItemViewModel> GetMenuItems()
    {
        // 最近文件
        var recentFolders = Config.RecentFolders.Select(t => new MenuItemViewModel
        {
            Header = Path.GetFileName(t),
            Command = OpenRecentFolderCommand,
            CommandParameter = t
        }).ToList();

        // Each recent folder becomes an item headed by its last path segment, with the full path
        // as the OpenRecentFolderCommand parameter. The menu order is: file, export, task detail,
        // settings, help and buy.
        return
        [
            new MenuItemViewModel
            {
                // The file menu groups the open commands, recent folders, user info and logout,
                // separated by divider items.
                Header = Constants.ViewFile,
                PathIcon = Constants.IconEyeOpen,
                Items =
                [
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuOpenDirectory, 
                        Command = OpenNewFolderCommand, 
                        PathIcon = Constants.IconFolder,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuOpenImage, 
                        Command = OpenNewImageCommand, 
                        PathIcon = Constants.IconImage,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuOpenPdf, 
                        Command = OpenNewPdfCommand, 
                        PathIcon = Constants.IconFile,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuOpenReviewPackage, 
                        Command = OpenReviewZipFileCommand, 
                        PathIcon = Constants.IconOpenInNewWindow,
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = Constants.RecentFile, 
                        Command = null,
                        Items = recentFolders, 
                        PathIcon = Constants.IconHistory,
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = Constants.TitleUserInformation, 
                        Command = ShowUserInfoCommand,
                        PathIcon = Constants.IconUser,
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuLogout, 
                        Command = LoginOutCommand,
                        PathIcon = Constants.IconLogout,
                    },
                ],
            },
            new MenuItemViewModel
            {
                Header = Constants.OutputText,
                PathIcon = Constants.IconExportText,
                Items =
                [
                    new MenuItemViewModel
                    {
                        // The export menu covers text, single text, Word and the review package.
                        Header = Constants.MenuExportTxt, 
                        Command = ExportTextCommand, 
                        PathIcon = Constants.IconFileText,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuExportSingleTxt, 
                        Command = ExportSingleTextCommand, 
                        PathIcon = Constants.IconFileSingleText,
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuExportWord, 
                        Command = ExportWordCommand, 
                        PathIcon = Constants.IconWord,
                    },
                    new MenuItemViewModel { IsSeparator = true },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuExportCheckPackage, 
                        Command = ExportReviewDataCommand, 
                        PathIcon = Constants.IconZipFile,
                    }
                ]
            },
            new MenuItemViewModel
            {
                Header = Constants.TipsTaskDetail,
                PathIcon = Constants.IconTaskDetail,
                Command = ShowTaskDetailCommand
            },
            new MenuItemViewModel
            {
                Header = Constants.MenuAppSetting,
                PathIcon = Constants.IconSettings,
                Command = OpenSettingsCommand
            },
            new MenuItemViewModel
            {
                Header = Constants.MenuHelp,
                PathIcon = Constants.IconInfo,
                Items =
                [
                    new MenuItemViewModel
                    {
                        // Help items open web pages or the log folder through the commands below.
                        Header = Constants.MenuOfficialWebsite, 
                        Command = OpenOfficialWebsiteCommand,
                        PathIcon = Constants.IconWebsite,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuContactUs, 
                        Command = OpenContactUsCommand,
                        PathIcon = Constants.IconContactUs,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuExploreMoreProducts, 
                        Command = OpenOtherProductsCommand,
                        PathIcon = Constants.IconMoreProducts,
                    },
                    new MenuItemViewModel
                    {
                        Header = Constants.MenuOpenLogFile, 
                        Command = OpenLogPathCommand,
                        PathIcon = Constants.IconLogFile,
                    },
                ]
            },
            new MenuItemViewModel
            {
                Header = Constants.MenuBuy,
                PathIcon = Constants.IconBuy,
                Command = BuyCommand,
            }
        ];
    }

    /// <summary>
    ///     打开关于当前应用窗口
    /// </summary>
    [RelayCommand]
    private async Task ShowAbout(Window window)
    {
        // The dialog is shown modally over the given window, and the method awaits its close.
        var dialog = new AboutDialogView();
        await dialog.ShowDialog(window);
    }

    /// <summary>
    ///     退出当前应用程序
    /// </summary>
    [RelayCommand]
    private void ExitApplication(Window window)
    {
        // Closes only the window passed as the command parameter.
        window.Close();
    }

    /// <summary>
    ///     打开反馈日志文件目录
    /// </summary>
    [RelayCommand]
    private void OpenLogPath()
    {
        // Points at today's log: ApplicationData, then ProductDirectory and LogDirectory, then a
        // yyyyMMdd.log name. If today's file doesn't exist, nothing opens.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        const string shotLoggerAppName = Constants.ProductDirectory;
        const string logsDirectoryName = Constants.LogDirectory;
        var path = Path.Combine(appData, shotLoggerAppName, logsDirectoryName, $@"{DateTime.Now:yyyyMMdd}.log");

        OpenExplorerForFolderOrFile(path);
    }

    /// <summary>
    ///     打开官网链接
    /// </summary>
    [RelayCommand]
    private void OpenOfficialWebsite()
    {
        // UseShellExecute hands the URL to the system's default handler.
        var psinfo = new ProcessStartInfo(Constants.WebUrlRelease) { UseShellExecute = true };
        Process.Start(psinfo);
    }

    /// <summary>
    ///     打开联系我们官网链接
    /// </summary>
    [RelayCommand]
    private void OpenContactUs()
    {
        var psinfo = new ProcessStartInfo(Constants.WebUrlContact) { UseShellExecute = true };
        Process.Start(psinfo);
    }

    /// <summary>
    ///     打开其他产品官网链接
    /// </summary>
    [RelayCommand]
    private void OpenOtherProducts()
    {
        var psinfo = new ProcessStartInfo(Constants.WebUrlOtherProducts) { UseShellExecute = true };
        Process.Start(psinfo);
    }

    /// <summary>
    ///     打开关于我们链接窗口
    /// </summary>
    [RelayCommand]
    private void ShowAboutUs(Window? window)
    {
        // The returned task is discarded, so the command returns before the box closes.
        _ = MessageBox.ShowInfoAsync(Constants.MgsAboutUsCompany, Constants.AboutTitle
                , MessageBoxButton.OK);
    }

    /// <summary>
    ///     切换Pane展示状态
    /// </summary>
    [RelayCommand]
    private void TogglePaneHandle()
    {
        // Collapses the pane to 20 px when it is open, or expands it to 150 px otherwise.
        if (IsPaneOpen)
        {
            LeftColumnWidth = new GridLength(20);
            IsPaneOpen = false;
            return;
        }

        LeftColumnWidth = new GridLength(150);
        IsPaneOpen = true;
    }

    /// <summary>
    ///     切换窗口模式
    /// </summary>
    [RelayCommand]
    private void ChangeWindow(WindowState state)
    {
        // Normal and Maximized share one header margin and FullScreen uses the other. Minimized
        // leaves the margin unchanged.
        switch (state)
        {
            case WindowState.Normal:
            case WindowState.Maximized:
                HeaderMargin = HeaderMaginByNormalState;
                break;
            case WindowState.FullScreen:
                HeaderMargin = HeaderMaginByMaximized;
                break;
        }
    }

    /// <summary>
    ///     更新App
    /// </summary>
    [RelayCommand]
    private async Task SoftWareUpgrateAction()
    {
        // desktop is null outside a classic desktop lifetime. A null main window is then passed on
        // to the updater as is.
        var desktop = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var mainWindow = desktop?.MainWindow;
        
        // 1. 去更新仓库 检测App最新版
        await SoftwareUpdater.AutoCheckUpdateAsync(mainWindow, _cts.Token);
    }
}
