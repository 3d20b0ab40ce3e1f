/*
 * Walks every entry of FileList, loads each file's OCR document with OpenOcrJson, and either
 * rewrites word text or collects matches into a result tree. The replace command runs on a worker
 * task and edits each word with a regex or a plain replace, honouring IsCaseSensitive. It saves
 * each changed document, then writes FileList to the current folder file, and reopens the selected
 * file if it was changed. The search command builds a root Node with one child per file that has
 * matches, and one grandchild per match. It then puts that tree at the front of SearchNodes. Both
 * commands send progress values and text back through the UI dispatcher.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    #region Pfm command
    #region Pgb command

    /// <summary>
    /// 批量替换当前文件夹下JSON文件中的关键词
    /// </summary>
    [RelayCommand]
    private async Task PfmBatchReplaceWords()
    {
        // Build RegexOptions directly from options.
        var options = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;

        // Set only when the currently selected file was modified, so the editor can be reloaded
        // with OpenFileLink once all files are done.
        FileDataInfo lastProcessedFile = null;
        try
        {
            await Task.Run(async () =>
            {
                int totalFiles = FileList.Count; // 实际文件数 
                int processedFiles = 0; // 已处理文件数（按文件计数，不含 OCR.json）
                int modifiedFiles = 0;
                foreach (var file in FileList)
                {
                    // Progress is taken before the counter grows, so with 4 files it shows 0,
                    // 0.25, 0.5 and 0.75; the final 1 is set after the loop. An empty FileList
                    // skips the loop, so there is no division by zero.
                    double progress = (double)processedFiles / totalFiles;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ReplaceProgress = progress;
                        ReplaceProgressText = $"Processing {processedFiles}/{totalFiles} - {file.FileName}";
                    });
                    OcrDocument ocrData = await OpenOcrJson(file.FilePath);

                    // A missing or empty document still counts as processed but is never saved.
                    if (ocrData == null || ocrData.Words.Count==0)
                    {
                        ++processedFiles;
                        continue;
                    }
                    bool documentModified = false;
                    foreach (var word in ocrData.Words)
                    {
                        if (word.Words != null)
                        {
                            string originalText = word.Words;
                            string updatedText;
                            if (IsRegex)
                            {
                                // The pattern is parsed again for every word. A bad pattern fails
                                // on the first word, and return leaves the whole worker lambda.
                                // Documents saved before that stay saved, and the folder file is
                                // not written.
                                try
                                {
                                    updatedText = Regex.Replace(word.Words, SearchText, ReplaceText, options);
                                }
                                catch (System.Text.RegularExpressions.RegexParseException ex)
                                {
                                    ((Exception)ex).Error();
                                    Singleton<WindowToastManager>.Instance.ShowError(i18n.Regular_expression_format_is_incorrect);
                                    return;
                                }
                            }
                            else
                            {
                                // string.Replace without a comparison argument is ordinal, so the
                                // two branches differ only in case handling.
                                updatedText = IsCaseSensitive ? originalText.Replace(SearchText, ReplaceText) : originalText.Replace(SearchText, ReplaceText, StringComparison.OrdinalIgnoreCase);
                            }
                            // Only a real change marks the document, so files without a match are
                            // not rewritten and keep their LastEditTime.
                            if (updatedText != originalText)
                            {
                                word.Words = updatedText;
                                documentModified = true;
                            }
                        }
                    }
                    if (documentModified)
                    {
                        ocrData.IsBatchReplaced = true;
                        file.LastEditTime = DateTime.Now;
                        if (file == SelectedFile) lastProcessedFile = file;
                        // The result is written next to the source under the OCR result extension,
                        // wrapped as an OcrResult with code 200.
                        await JsonFileHelper.SaveAsync(Path.ChangeExtension(file.FilePath, AppConfig.OcrResultFileExt), new OcrResult { Code = 200, Data = ocrData, Msg = "OK" }, Config.IdStr);
                        ++modifiedFiles;
                    }
                    ++processedFiles;
                }
                // 保存修改后的FileList到current_folder.json
                await File.WriteAllTextAsync(
                    Path.Combine(CurrentFolderPath, AppConfig.CurrentFolderFileName),
                    JsonSerializer.Serialize(FileList)
                );
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ReplaceProgress = 1;
                    // The first number is files processed and the second is files modified, so 10
                    // files with 3 changes read "Processed 10/3".
                    ReplaceProgressText = $"Processed {processedFiles}/{modifiedFiles} files";
                });
                // Reopening runs on the UI thread because OpenFileLink refreshes the view of the
                // selected file.
                if (lastProcessedFile != null && lastProcessedFile == SelectedFile)
                {
                    await Dispatcher.UIThread.InvokeAsync(OpenFileLink);
                }
            });
        }
        catch (Exception ex)
        {
            // Failures are only logged here; progress values are left as they were.
            ex.Error();
        }
    }
    #endregion
    #endregion

    #region Proofread
    /// <summary>
    /// 批量查找当前文件夹下所有JSON文件中的关键词
    /// </summary>
    [RelayCommand]
    public async Task PfmBatchSearch()
    {
        // Empty input shows a toast and returns before any progress state is touched.
        if (SearchText.IsNullOrEmpty())
        {
            Singleton<WindowToastManager>.Instance.ShowError(i18n.Please_input_search_text_or_select_folder_first);
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsReplaceInProgress = true;
            ReplaceProgressText = $"0/{FileList.Count}";
            ReplaceProgress = 0;
        });

        try
        {
            // Build StringComparison and RegexOptions directly from options.
            StringComparison comparisonType = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var options = IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
            if (SearchText?.Length > 0)
            {
                Node treeData = new Node(CurrentFolderPath, CurrentFolderPath);
                int fileNumber = FileList.Count;

                // The regex is fetched once through RegexUtils.GetOrCreateRegex, not for each
                // word, and is used only when IsRegex is set.
                Regex searchRegex = IsRegex && SearchText.Length > 0
                    ? RegexUtils.GetOrCreateRegex(SearchText, options)
                    : null;

                await Task.Run(async () =>
                {
                    for (int fileIndex = 0; fileIndex < fileNumber; fileIndex++)
                    {
                        var fileInfo = FileList[fileIndex];

                        #region 更新进度条
                        // Updates are posted every fifth file and on the last one. With 12 files
                        // that is indexes 0, 5, 10 and 11, and the text shows 1-based positions
                        // such as "11/12".
                        if (fileIndex % 5 == 0 || fileIndex == fileNumber - 1)
                        {
                            double progress = (double)fileIndex / fileNumber;
                            // The for variable is shared by all iterations, and Post runs later
                            // without being awaited. The copy freezes the index for this update.
                            int currentIndex = fileIndex;
                            Dispatcher.UIThread.Post(() =>
                            {
                                ReplaceProgress = progress;
                                ReplaceProgressText =
                                        $"{currentIndex + 1}/{fileNumber} - {fileInfo.FileName}";
                            });
                        }
                        #endregion

                        OcrDocument ocrInfo = await OpenOcrJson(fileInfo.FilePath);
                        // Files with no words produce no node at all.
                        if (ocrInfo?.Words==null ||ocrInfo.Words.Count == 0)
                        {
                            continue;
                        }

                        Node fileInfoNode = new Node(fileInfo.FilePath, fileInfo.FilePath);
                        // Row numbers are 1-based and grow for empty entries too, so a row always
                        // matches the word's position in Words.
                        int rowIndex = 1;
                        foreach (var txt in ocrInfo.Words)
                        {
                            if (String.IsNullOrEmpty(txt.Words))
                            {
                                rowIndex++;
                                continue;
                            }
                            if (IsRegex)
                            {
                                //使用用户输入的正则
                                var matches = searchRegex.Matches(txt.Words);
                                if (matches.Count > 0)
                                {
                                    foreach (Match match in matches)
                                    {
                                        // Each regex match adds a node with its row, character
                                        // offset and matched text.
                                        fileInfoNode.SubNodes?.Add(new Node(fileInfo.FilePath, txt.Words, rowIndex, match.Index, match.Value));
                                    }
                                }
                            }
                            else
                            {
                                //不使用正则
                                var indexes = txt.Words.AllIndexesOf(SearchText, comparisonType);
                                if (indexes.Count > 0)
                                {
                                    foreach (int index in indexes)
                                    {
                                        fileInfoNode.SubNodes?.Add(new Node(fileInfo.FilePath, txt.Words, rowIndex, index, SearchText));
                                    }
                                }
                            }
                            rowIndex++;
                        }
                        // A file node is attached only when it has hits, and the lock guards the
                        // shared root.
                        if (fileInfoNode.Hists > 0)
                        {
                            //确保线程安全
                            lock (treeData)
                            {
                                int labelhists = fileInfoNode.Hists;
                                foreach (var subnode in fileInfoNode.SubNodes)
                                {
                                    // Every match node gets its file's hit count as
                                    // FlattenedCount.
                                    subnode.FlattenedCount = labelhists;
                                }
                                //批量搜索：总行数计算
                                treeData.SubNodes?.Add(fileInfoNode);
                                treeData.TotalHists += fileInfoNode.Hists;
                            }
                        }
                    }
                    if (treeData.Hists > 0)
                    {
                        foreach (var sub in treeData.SubNodes)
                        {
                            // After the loop, each file node gets the root's total hit count as
                            // FlattenedCount.
                            sub.FlattenedCount = treeData.Hists;
                        }
                    }
                });
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Inserting at index 0 puts the newest search first. The grid source is
                    // rebuilt over all of SearchNodes, with SubNodes as the children of a single
                    // expander column.
                    SearchNodes.Insert(0, treeData);
                    HierarchicalTreeDataGridSource<Node> source = new HierarchicalTreeDataGridSource<Node>(SearchNodes)
                    {
                        Columns =
                {
                    new HierarchicalExpanderColumn<Node>(new TemplateColumn<Node>(i18n.File_Name,"TreeSource"), x => x.SubNodes,isExpandedSelector:x=>x.IsExpanded),
                },
                    };
                    PersonSource = source;
                    ReplaceProgress = 1;
                    // The summary reports the file count and the total number of matches.
                    ReplaceProgressText = $"{FileList.Count} 个文件，{treeData.TotalHists}个匹配项";
                    IsReplaceInProgress = false;
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the in-progress flag is cleared on the UI thread before the error is
            // logged, so the progress display does not stay stuck.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                IsReplaceInProgress = false;
            });

            ex.Error();
        }
    }
    #endregion
}
