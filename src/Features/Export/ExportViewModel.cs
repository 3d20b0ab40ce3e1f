/*
 * Exports the loaded folder's OCR data in several forms: ZIP archives of raw OCR files or of
 * copied OCR results, review or project packages built from an open .prf project, plain text (one
 * file per document or one combined file), and a single Word document. Each command checks that a
 * valid folder is loaded and asks for a destination through the window's storage provider. It then
 * shows a ProgressBarDialogView, does the file work inside Task.Run while sending progress updates
 * back to the UI thread, and finally opens the result through the host. All host-dependent members
 * go through Host, so AttachHost must be called before any command runs. ZIP exports are built at
 * session temp paths and moved onto the chosen destination with ReplaceFile only after archiving
 * has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Avalonia.Platform.Storage;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.Input;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using ICSharpCode.SharpZipLib.Zip;

using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Features.Dialogs.Views;
using Peltebex.ProofMate.Services;

using Avalonia.Controls;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.ViewModels;
using Peltebex.ProofMate.Storage.Services;
using System.Text;
using System.Security.Cryptography;

using Bindings;
using EditHistoryStrings;

using DocBody = DocumentFormat.OpenXml.Wordprocessing.Body;
using WordDocument = DocumentFormat.OpenXml.Wordprocessing.Document;
using WordParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using WordRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using WordText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Peltebex.ProofMate.Features.Export;

public partial class ExportViewModel : ViewModelBase
{
    /// <summary>
    /// Suffixes dropped from the directory export when ShouldHideActivityLog returns true;
    /// HasExcludedSuffix tests them against the end of the full path.
    /// </summary>
    private static readonly string[] ReviewExcludedSuffixes = { TextTable.GetEntry304(), TextTable.GetEntry303() };

    /// <summary>
    /// Collaborators supplied by the constructor; none of them is reassigned afterwards.
    /// </summary>
    private readonly IFileSystemService _fileSystem;
    private readonly IConfigService _configService;
    private readonly ProjectStorageFacade _projectStorage;
    private readonly ExportService _exportService;

    /// <summary>
    /// Null until AttachHost runs; while it is null, every member that goes through Host throws.
    /// </summary>
    private IExportHost? _host;

    public ExportViewModel(
        IFileSystemService fileSystem,
        IConfigService configService,
        ProjectStorageFacade projectStorage,
        ExportService exportService)
    {
        _fileSystem = fileSystem;
        _configService = configService;
        _projectStorage = projectStorage;
        _exportService = exportService;
    }

    /// <summary>
    /// Files, Config and the OCR loader are all reached through here, so a command invoked before
    /// AttachHost fails with this InvalidOperationException instead of a NullReferenceException.
    /// </summary>
    private IExportHost Host => _host ?? throw new InvalidOperationException("ExportViewModel host has not been attached.");
    private FilePaneViewModel Files => Host.Files;
    private AppConfig Config => Host.Config;

    /// <summary>
    /// The result drives three things: which files ExportDirectoryAsync filters out, the
    /// includeReviewData flag passed to the package preparation in StartExportProcessAsync, and
    /// which success message is shown.
    /// </summary>
    private bool ShouldHideActivityLog()
    {
        return ActivityLogPolicy.ShouldHide(Config, _configService.CanDeleteActivityLog);
    }

    public void AttachHost(IExportHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Passed as a delegate to ExportService.CollectDocumentsAsync, so the host decides how each
    /// file's OCR document is loaded.
    /// </summary>
    private Task<OcrDocument> GetOcrDataAsync(string filePath) => Host.GetOcrDataAsync(filePath);

    private void OpenDirectory(string directoryPath) => Host.OpenDirectory(directoryPath);

    /// <summary>
    /// Called only after ExportData succeeds. Without an open .prf project it does nothing;
    /// otherwise it sets the user context, increments the review counter and switches the host into
    /// review mode, in that order.
    /// </summary>
    private async Task OpenPrfAsync()
    {
        if (!_projectStorage.IsPrfProjectOpen)
            return;

        _projectStorage.SetUserContext(Config.IdStr, Config.UserName);
        await _projectStorage.IncrementIsReviewAsync();
        Host.SetReviewMode(true);
    }

    /// <summary>
    /// False gives the fixed English message; true gives the table entry.
    /// </summary>
    private static string GetExportSuccessMessage(bool reviewMode)
    {
        if (!reviewMode)
            return "Data successfully exported.";
        return TextTable.GetEntry2371();
    }

    /// <summary>
    /// The match is case-insensitive and checks only the end of the full path, so a suffix matches
    /// whatever the folder part holds.
    /// </summary>
    private static bool HasExcludedSuffix(string filePath)
    {
        return ReviewExcludedSuffixes.Any(suffix => filePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Archives every OCR file under the current folder, subdirectories included. It produces two
    /// archives: one of the copied OCR files, and one of the whole folder with a marker file at its
    /// root.
    /// </summary>
    [RelayCommand]
    private async Task ExportData(Window window)
    {
        // Check if we have a valid directory loaded
        if (string.IsNullOrEmpty(Files.CurrentFolderPath) || !_fileSystem.DirectoryExists(Files.CurrentFolderPath))
        {
            // With no valid folder nothing is created and no picker is shown.
            await MessageBox.ShowErrorHostAsync("Error", "No valid directory is currently loaded.", Controls.MessageBox.MessageBoxButton.OK);
            return;
        }

        // Any failure after this point, from listing files through the final move, ends in the
        // catch at the bottom and is reported with its message.
        string[] ocrFiles = null;

        try
        {
            // Get all OCR result files from the current directory and all subdirectories
            ocrFiles = _fileSystem.GetFiles(Files.CurrentFolderPath, $"*{Services.EditorService.OcrFileExtension}", SearchOption.AllDirectories);

            // An empty result stops the export before the save picker opens.
            if (ocrFiles.Length == 0)
            {
                await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2851(), Controls.MessageBox.MessageBoxButton.OK);
                return;
            }

            // Create a save file dialog
            var storageProvider = window.StorageProvider;
            // Trailing separators are trimmed first, so the last path segment is the folder name;
            // for example, ".../Scans/Book1/" gives "Book1" and a suggestion of "Book1_OCR_Data"
            // plus the OCR extension.
            string suggestedFileName = $"{_fileSystem.GetFileName(Files.CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}_OCR_Data{Services.EditorService.OcrFileExtension}";

            var options = new FilePickerSaveOptions
            {
                Title = TextTable.GetEntry2853(),
                SuggestedFileName = suggestedFileName,
                DefaultExtension = ".zip",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("ZIP Archive")
                    {
                        Patterns = new[] { "*.zip" }
                    }
                }
            };

            // A null result means the picker was cancelled; nothing has been written yet.
            var result = await storageProvider.SaveFilePickerAsync(options);
            if (result == null)
                return; // User cancelled

            // Create and show the progress dialog
            var progressDialog = new ProgressBarDialogView();
            progressDialog.Show(window);

            // Nothing is written to this path until ReplaceFile near the end, so a failure leaves
            // any existing file at the destination untouched.
            string outputPath = result.Path.LocalPath;

            // Create a temporary session directory and file for creating the archive
            string tempDirectory = AppTempPathHelper.NewSessionDirectory(TextTable.GetEntry2857());
            string tempOutputPath = AppTempPathHelper.NewSessionFile("Export", ".zip");
            string tempIntermediatePath = AppTempPathHelper.NewSessionFile("Export", TextTable.GetEntry289());

            // The marker is written into the temp directory and later passed as
            // additionalFilePath, which places it at the root of the second archive under its file
            // name.
            string additionalFilePath = _fileSystem.Combine(tempDirectory, "_.folder");
            await _fileSystem.WriteAllTextAsync(additionalFilePath, "This file is used for proof reading purposes. If you are not sure about the function, you can safely remove this file.");

            try
            {
                // Do the heavy lifting on a background thread (handles existing files)
                await Task.Run(() =>
                {
                    // Initial progress setup for counting files
                    Dispatcher.UIThread.Post(() =>
                        progressDialog.UpdateProgress(0, ocrFiles.Length, "Preparing to export files..."));

                    // progress is copied into a per-iteration local because the posted lambdas run
                    // later; capturing i directly would let them all read the loop variable's
                    // final value. With three files the posted values are 1, 2 and 3.
                    for (int i = 0; i < ocrFiles.Length; i++)
                    {
                        string file = ocrFiles[i];
                        int progress = i + 1;
                        Dispatcher.UIThread.Post(() =>
                            progressDialog.UpdateProgress(progress, ocrFiles.Length, TextTable.GetEntry2844()));

                        // The relative path keeps the subfolder layout; for example,
                        // "<folder>/ch1/p1" is copied to "<temp>/ch1/p1".
                        string relativePath = _fileSystem.GetRelativePath(Files.CurrentFolderPath, file);
                        string destinationFullPath = _fileSystem.Combine(tempDirectory, relativePath);
                        // A null directory name becomes an empty string before CreateDirectory is
                        // called.
                        _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(destinationFullPath) ?? string.Empty);
                        _fileSystem.CopyFile(file, destinationFullPath, overwrite: true);
                    }

                    // After copying is complete
                    Dispatcher.UIThread.Post(() =>
                        progressDialog.UpdateProgress(0, 2, "Finish preparing, preparing to create archive..."));

                    // Now create the zip file with optional password protection from the prepared directory
                    ProcessExportWithProgressDialog(
                        tempDirectory,
                        tempIntermediatePath,
                        MessageBox.PasswordForUnzipping,
                        progressDialog);

                    Dispatcher.UIThread.Post(() =>
                        progressDialog.UpdateProgress(1, 2, "Archive created, switching files..."));

                    // Second archive: the whole current folder, limited only by the file pattern
                    // in ProcessExportWithProgressDialog, plus the marker file.
                    ProcessExportWithProgressDialog(
                        Files.CurrentFolderPath,
                        tempOutputPath,
                        MessageBox.PasswordForUnzipping,
                        progressDialog,
                        additionalFilePath);
                    Dispatcher.UIThread.Post(() =>
                        progressDialog.UpdateProgress(2, 2, "Both archives are ready."));
                });

                // Complete progress and show success dialog (on UI thread)
                await progressDialog.CompleteAsync();
                // The intermediate archive is placed next to the chosen output with a changed
                // extension, then the main archive replaces the chosen path. If the first move
                // throws, the second is skipped and the catch reports the error.
                _fileSystem.ReplaceFile(tempIntermediatePath, _fileSystem.ChangeExtension(outputPath, TextTable.GetEntry289()));
                // Successfully created, now move to the final destination
                _fileSystem.ReplaceFile(tempOutputPath, outputPath);

                await MessageBox.ShowSuccessAsync("Export Complete", "Data successfully exported.", Controls.MessageBox.MessageBoxButton.OK);
                // Review mode is entered only after the success message has been shown.
                await OpenPrfAsync();
                OpenDirectory(outputPath);
            }
            finally
            {
                // Runs on success and on failure. On success it follows CompleteAsync, so the
                // dialog is always closed even when archiving throws.
                progressDialog.Complete();
            }
        }
        catch (System.Exception ex)
        {
            ex.Error();
            await MessageBox.ShowErrorHostAsync("Error", $"An error occurred while exporting the data: {ex.Message}", Controls.MessageBox.MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Exports a review package when a .prf path can be resolved for the folder; otherwise it falls
    /// back to ExportDirectoryAsync, which zips copied OCR results from the top-level folder.
    /// </summary>
    [RelayCommand]
    private async Task ExportReviewData(Window window)
    {
        if (string.IsNullOrEmpty(Files.CurrentFolderPath) || !_fileSystem.DirectoryExists(Files.CurrentFolderPath))
        {
            await MessageBox.ShowErrorHostAsync("Error", "No valid directory is currently loaded.", Controls.MessageBox.MessageBoxButton.OK);
            return;
        }

        try
        {
            string outputPath = ReviewPackageService.ResolvePrfPath(Files.CurrentFolderPath, _projectStorage);
            if (outputPath == null)
            {
                await ExportDirectoryAsync(window);
                return;
            }

            await StartExportProcessAsync(window, outputPath, true);
        }
        catch (CryptographicException ex)
        {
            ex.Error();
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2865(), Controls.MessageBox.MessageBoxButton.OK);
        }
        catch (System.Exception ex)
        {
            ex.Error();
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2859() + ex.Message, Controls.MessageBox.MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Same as ExportReviewData, except there is no fallback: without a resolvable .prf path it
    /// shows an error and stops.
    /// </summary>
    [RelayCommand]
    private async Task ExportProjectData(Window window)
    {
        if (string.IsNullOrEmpty(Files.CurrentFolderPath) || !_fileSystem.DirectoryExists(Files.CurrentFolderPath))
        {
            await MessageBox.ShowErrorHostAsync("Error", "No valid directory is currently loaded.", Controls.MessageBox.MessageBoxButton.OK);
            return;
        }

        try
        {
            string outputPath = ReviewPackageService.ResolvePrfPath(Files.CurrentFolderPath, _projectStorage);
            if (outputPath == null)
            {
                await MessageBox.ShowErrorHostAsync("Error", "No .prf project file is currently open.", Controls.MessageBox.MessageBoxButton.OK);
                return;
            }

            await StartExportProcessAsync(window, outputPath, false);
        }
        catch (CryptographicException ex)
        {
            ex.Error();
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2865(), Controls.MessageBox.MessageBoxButton.OK);
        }
        catch (System.Exception ex)
        {
            ex.Error();
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2859() + ex.Message, Controls.MessageBox.MessageBoxButton.OK);
        }
    }

    /// <summary>
    /// Has no catch of its own; its exceptions reach the catches in ExportReviewData. Only files in
    /// the top folder are taken, and unlike ExportData it builds a single archive.
    /// </summary>
    private async Task ExportDirectoryAsync(Window window)
    {
        bool reviewMode = ShouldHideActivityLog();
        // A file is kept only if its extension is in StringExtensions.ReservedFileNames. In review
        // mode, paths with an excluded suffix are also dropped; when reviewMode is false the
        // second Where keeps everything.
        string[] files = _fileSystem.GetFiles(Files.CurrentFolderPath, TextTable.GetEntry349(), SearchOption.TopDirectoryOnly)
            .Where(file => StringExtensions.ReservedFileNames.Contains(_fileSystem.GetExtension(file)))
            .Where(file => !reviewMode || !HasExcludedSuffix(file))
            .ToArray();

        if (files.Length == 0)
        {
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2851(), Controls.MessageBox.MessageBoxButton.OK);
            return;
        }

        var storageProvider = window.StorageProvider;
        // Unlike ExportData, this suggestion always ends in ".zip".
        string suggestedFileName = $"{_fileSystem.GetFileName(Files.CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))}_OCR_Data.zip";
        var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = TextTable.GetEntry2853(),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = ".zip",
            FileTypeChoices = new[] { new FilePickerFileType("ZIP Archive") { Patterns = new[] { "*.zip" } } }
        });
        if (result == null)
            return;

        var progressDialog = new ProgressBarDialogView();
        progressDialog.Show(window);

        string outputPath = result.Path.LocalPath;
        // outputFolder receives the copies and the marker; archivePath receives the single archive
        // before it is moved.
        string outputFolder = AppTempPathHelper.NewSessionDirectory(TextTable.GetEntry2857());
        string archivePath = AppTempPathHelper.NewSessionFile("Export", ".zip");
        string additionalFilePath = _fileSystem.Combine(outputFolder, "_.folder");

        try
        {
            // Written inside the try, so the finally still closes the dialog if the write fails.
            // The marker sits inside outputFolder and is not passed as additionalFilePath, so only
            // the file pattern decides whether it gets archived.
            await _fileSystem.WriteAllTextAsync(additionalFilePath, "This file is used for proof reading purposes. If you are not sure about the function, you can safely remove this file.");

            // Task.Run unwraps the Task returned by the async lambda, so this await waits for
            // every awaited copy and for the archive.
            await Task.Run(async () =>
            {
                Dispatcher.UIThread.Post(() =>
                    progressDialog.UpdateProgress(0, files.Length, "Preparing to export files..."));

                for (int i = 0; i < files.Length; i++)
                {
                    string file = files[i];
                    int progress = i + 1;
                    Dispatcher.UIThread.Post(() =>
                        progressDialog.UpdateProgress(progress, files.Length, TextTable.GetEntry2844()));

                    string relativePath = _fileSystem.GetRelativePath(Files.CurrentFolderPath, file);
                    string destinationFullPath = _fileSystem.Combine(outputFolder, relativePath);
                    _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(destinationFullPath) ?? string.Empty);
                    // Each file is copied through JsonHelper.CopyAsync as an OcrResult, with the
                    // user id and an empty array, rather than as a plain byte copy.
                    await JsonHelper.CopyAsync<OcrResult>(file, destinationFullPath, Config.IdStr, Array.Empty<string>());
                }

                // The total is 1 here because only one archive is built; the other ZIP paths use
                // 2.
                Dispatcher.UIThread.Post(() =>
                    progressDialog.UpdateProgress(0, 1, "Finish preparing, preparing to create archive..."));

                ProcessExportWithProgressDialog(
                    outputFolder,
                    archivePath,
                    MessageBox.PasswordForUnzipping,
                    progressDialog);

                Dispatcher.UIThread.Post(() =>
                    progressDialog.UpdateProgress(1, 1, "Both archives are ready."));
            });

            await progressDialog.CompleteAsync();
            // The archive replaces the destination only after the dialog has completed.
            _fileSystem.ReplaceFile(archivePath, outputPath);

            // The message is chosen by the same reviewMode flag that filtered the files.
            await MessageBox.ShowSuccessAsync("Export Complete", GetExportSuccessMessage(reviewMode), Controls.MessageBox.MessageBoxButton.OK);
            OpenDirectory(outputPath);
        }
        finally
        {
            progressDialog.Complete();
        }
    }

    /// <summary>
    /// Writes one .txt file per collected document into a chosen folder, then opens the location of
    /// the first file written.
    /// </summary>
    [RelayCommand]
    private async Task ExportText(Window window)
    {
        var pairs = await CollectOcrDocumentsAsync();
        if (pairs == null)
            return;

        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select output folder",
            AllowMultiple = false,
        });
        if (folders.Count == 0)
            return;

        string outputDirectory = folders[0].Path.LocalPath;
        var progressDialog = new ProgressBarDialogView();
        progressDialog.Show(window);

        try
        {
            // Returns the first path written so it can be opened afterwards.
            // CollectOcrDocumentsAsync never returns an empty list, so at least one path is set.
            string outputFilePath = await Task.Run(async () =>
            {
                string firstOutputFile = string.Empty;

                // InvokeAsync is awaited, unlike Post, so each progress update is applied before
                // the next document is formatted.
                await Dispatcher.UIThread.InvokeAsync(() =>
                    progressDialog.UpdateProgress(0, pairs.Count, TextTable.GetEntry2847()));

                for (int i = 0; i < pairs.Count; i++)
                {
                    var item = pairs[i];
                    int progress = i + 1;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        progressDialog.UpdateProgress(progress, pairs.Count, $"Exporting {item.BaseName}..."));

                    string computerText = ExportTextFormatter.Format(item.Document, Config);
                    // The name comes from BaseName with its extension set to .txt; for example,
                    // "page1" becomes "<folder>/page1.txt". If BaseName contains a subpath, the
                    // CreateDirectory call below creates its folders.
                    string txtPath = _fileSystem.ChangeExtension(_fileSystem.Combine(outputDirectory, item.BaseName), ".txt");
                    _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(txtPath));
                    // Only the first iteration sets this, so later files do not change which
                    // location is opened.
                    if (string.IsNullOrEmpty(firstOutputFile))
                        firstOutputFile = txtPath;
                    await _fileSystem.WriteAllTextAsync(txtPath, computerText);
                }
                return firstOutputFile;
            });

            await progressDialog.CompleteAsync();
            await MessageBox.ShowSuccessAsync("Export Complete", TextTable.GetEntry2869(), Controls.MessageBox.MessageBoxButton.OK);
            OpenDirectory(outputFilePath);
        }
        finally
        {
            progressDialog.Complete();
        }
    }

    /// <summary>
    /// Appends every collected document, in list order, to one StringBuilder and writes the
    /// combined text to the chosen file in a single write at the end.
    /// </summary>
    [RelayCommand]
    private async Task ExportSingleText(Window window)
    {
        var pairs = await CollectOcrDocumentsAsync();
        if (pairs == null)
            return;

        var storageProvider = window.StorageProvider;
        string txtFileName = _fileSystem.GetFileName(Files.CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = TextTable.GetEntry2853(),
            SuggestedFileName = txtFileName + ".txt",
            DefaultExtension = ".txt",
            FileTypeChoices = new[] { new FilePickerFileType("Text Files") { Patterns = new[] { "*.txt" } } }
        });
        if (result == null)
            return;

        string outputFilePath = result.Path.LocalPath;

        var progressDialog = new ProgressBarDialogView();
        progressDialog.Show(window);

        try
        {
            // Any existing file is deleted before formatting starts, so a failure afterwards
            // leaves no file at that path.
            if (_fileSystem.FileExists(outputFilePath))
            {
                _fileSystem.DeleteFile(outputFilePath);
            }

            await Task.Run(async () =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    progressDialog.UpdateProgress(0, pairs.Count, TextTable.GetEntry2847()));

                var sb = new StringBuilder();
                for (int i = 0; i < pairs.Count; i++)
                {
                    var item = pairs[i];
                    int progress = i + 1;

                    await Dispatcher.UIThread.InvokeAsync(() =>
                        progressDialog.UpdateProgress(progress, pairs.Count, $"Exporting {item.BaseName}..."));

                    // Formatting only appends to the builder; nothing reaches disk until the loop
                    // has finished.
                    ExportTextFormatter.Append(sb, item.Document, Config);
                }

                _fileSystem.CreateDirectory(_fileSystem.GetDirectoryName(outputFilePath));
                await _fileSystem.WriteAllTextAsync(outputFilePath, sb.ToString());
            });

            await progressDialog.CompleteAsync();
            await MessageBox.ShowSuccessAsync("Export Complete", TextTable.GetEntry2869(), Controls.MessageBox.MessageBoxButton.OK);
            // This is the same path as outputFilePath.
            OpenDirectory(result.Path.LocalPath);
        }
        finally
        {
            progressDialog.Complete();
        }
    }

    /// <summary>
    /// Builds one .docx holding every collected document. The inner catch reports failures itself,
    /// and the outer finally closes the dialog in every case.
    /// </summary>
    [RelayCommand]
    private async Task ExportWord(Window window)
    {
        var pairs = await CollectOcrDocumentsAsync();
        if (pairs == null)
            return;

        var storageProvider = window.StorageProvider;
        string wordFileName = _fileSystem.GetFileName(Files.CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = TextTable.GetEntry2853(),
            SuggestedFileName = wordFileName + ".docx",
            DefaultExtension = ".docx",
            FileTypeChoices = new[] { new FilePickerFileType("Word Documents") { Patterns = new[] { "*.docx" } } }
        });
        if (result == null)
            return;

        string firstOutputFile = result.Path.LocalPath;

        var progressDialog = new ProgressBarDialogView();
        progressDialog.Show(window);

        try
        {
            try
            {
                // Deleted first so WordprocessingDocument.Create starts from no file at this path.
                if (_fileSystem.FileExists(firstOutputFile))
                {
                    _fileSystem.DeleteFile(firstOutputFile);
                }

                await Task.Run(async () =>
                    {
                        await Dispatcher.UIThread.InvokeAsync(() => progressDialog.UpdateProgress(0, pairs.Count, TextTable.GetEntry2847()));

                        // The using declaration disposes the package when the lambda ends, which
                        // is after Save.
                        using var document = WordprocessingDocument.Create(firstOutputFile, WordprocessingDocumentType.Document);
                        var mainPart = document.AddMainDocumentPart();
                        mainPart.Document = new WordDocument();

                        // The body is built in memory while the loop runs and is attached to the
                        // document only once, after the last item.
                        var wordBody = new DocBody();
                        for (int i = 0; i < pairs.Count; i++)
                        {
                            var item = pairs[i];
                            int progress = i + 1;
                            await Dispatcher.UIThread.InvokeAsync(() => progressDialog.UpdateProgress(progress, pairs.Count, $"Exporting {item.BaseName}..."));

                            // AppendWordContent is passed as the callback that turns each piece of
                            // text into a paragraph.
                            ExportTextFormatter.AppendWordContent(wordBody, item.Document, Config, AppendWordContent);
                        }
                        mainPart.Document.AppendChild(wordBody);
                        document.Save();
                    }
                );

                await progressDialog.CompleteAsync();
                await MessageBox.ShowSuccessAsync("Export Complete", TextTable.GetEntry2869(), Controls.MessageBox.MessageBoxButton.OK);
                OpenDirectory(firstOutputFile);
            }
            catch (System.Exception ex)
            {
                ex.Error();
                await MessageBox.ShowErrorHostAsync("Error", $"An error occurred while exporting Word: {ex.Message}", Controls.MessageBox.MessageBoxButton.OK);
            }
        }
        finally
        {
            progressDialog.Complete();
        }
    }

    /// <summary>
    /// Returns null after showing an error when no valid folder is loaded or nothing is found, and
    /// every caller returns on null. A non-null result therefore always has at least one entry.
    /// </summary>
    private async Task<IReadOnlyList<ExportDocumentEntry>?> CollectOcrDocumentsAsync()
    {
        if (string.IsNullOrEmpty(Files.CurrentFolderPath) || !_fileSystem.DirectoryExists(Files.CurrentFolderPath))
        {
            await MessageBox.ShowErrorHostAsync("Error", "No valid directory is currently loaded.", Controls.MessageBox.MessageBoxButton.OK);
            return null;
        }
        var isInProjectMode = _projectStorage.IsPrfProjectOpen;
        // In project mode the storage's user context is set before documents are collected.
        if (isInProjectMode)
        {
            _projectStorage.SetUserContext(Config.IdStr, Config.UserName);
        }

        // Collection is delegated to ExportService, which receives the storage facade, the file
        // system, the folder and the host's OCR loader.
        var documents = await _exportService.CollectDocumentsAsync(_projectStorage, _fileSystem, Files.CurrentFolderPath, GetOcrDataAsync).ConfigureAwait(false);
        if (documents.Count == 0)
        {
            await MessageBox.ShowErrorHostAsync("Error", TextTable.GetEntry2851(), Controls.MessageBox.MessageBoxButton.OK);
            return null;
        }
        return documents;
    }

    /// <summary>
    /// Writes a ZIP of every file under filesFolder that matches the table pattern, searching
    /// recursively, with entries named by relative path. FileMode.Create replaces any file already
    /// at outputZipPath. It runs inside Task.Run, so progress goes to the dialog through Post.
    /// </summary>
    private void ProcessExportWithProgressDialog(string filesFolder, string outputZipPath, string? password, 
        ProgressBarDialogView? progressDialog = null,string? additionalFilePath = null)
    {
        using var fsOut = new FileStream(outputZipPath, FileMode.Create, FileAccess.ReadWrite);
        using var zipStream = new ZipOutputStream(fsOut);
        
        // SharpZipLib encrypts the entries written after Password is set; a null value leaves them
        // unencrypted.
        zipStream.Password = password;
        // SetLevel accepts 0 to 9; 9 gives the smallest output and the slowest compression.
        zipStream.SetLevel(9); // Maximum compression

        var filesToInclude = _fileSystem.GetFiles(filesFolder, TextTable.GetEntry349(), SearchOption.AllDirectories);
        // One 4 KB buffer is reused for the additional file and for every entry.
        byte[] buffer = new byte[4096];

        if (progressDialog != null)
            Dispatcher.UIThread.Post(() => progressDialog.UpdateProgress(0, filesToInclude.Length, $"Compressing files to {_fileSystem.Combine(outputZipPath)}..."));

        // The extra file is added only when a path is given and the file exists. Its entry name is
        // just the file name, so it sits at the archive root, ahead of the other entries.
        if (!string.IsNullOrEmpty(additionalFilePath) && _fileSystem.FileExists(additionalFilePath))
        {
            var additionalEntry = new ZipEntry(_fileSystem.GetFileName(additionalFilePath))
            {
                DateTime = _fileSystem.GetLastWriteTime(additionalFilePath),
                Size = new FileInfo(additionalFilePath).Length
            };

            zipStream.PutNextEntry(additionalEntry);

            using var additionalFs = _fileSystem.OpenRead(additionalFilePath);
            int additionalBytesRead;
            // The loop runs until Read returns 0, so its last pass writes zero bytes.
            do
            {
                additionalBytesRead = additionalFs.Read(buffer, 0, buffer.Length);
                zipStream.Write(buffer, 0, additionalBytesRead);
            } while (additionalBytesRead > 0);
        }


        for (int i = 0; i < filesToInclude.Length; i++)
        {
            string file = filesToInclude[i];

            if (progressDialog != null)
            {
                // This is copied per iteration for the same reason as in the export loops: each
                // posted lambda must keep its own count.
                int currentProgress = i + 1;
                Dispatcher.UIThread.Post(() => 
                    progressDialog.UpdateProgress(currentProgress, filesToInclude.Length, $"Adding {_fileSystem.GetFileName(file)}"));
            }
            
            // The relative path becomes the entry name; for example, "<folder>/sub/a" is stored as
            // "sub/a".
            var entry = new ZipEntry(_fileSystem.GetRelativePath(filesFolder, file))
            {
                DateTime = _fileSystem.GetLastWriteTime(file),
                Size = new FileInfo(file).Length
            };

            zipStream.PutNextEntry(entry);

            // The using declaration inside the loop closes each source file at the end of its
            // iteration, before the next one is opened.
            using var fs = _fileSystem.OpenRead(file);
            int bytesRead;
            do
            {
                bytesRead = fs.Read(buffer, 0, buffer.Length);
                zipStream.Write(buffer, 0, bytesRead);
            } while (bytesRead > 0);
        }

        // Finish writes the archive's central directory, without which the ZIP can't be read.
        zipStream.Finish();
        zipStream.Close();
    }

    /// <summary>
    /// Handles the common export workflow: save dialog, package preparation, archiving, and open result
    /// </summary>
    /// <param name="window">Parent window for dialogs</param>
    /// <param name="sourcePath">Path of the project file to package</param>
    /// <param name="useReviewPackage">True for review export, false for project export</param>
    private async Task StartExportProcessAsync(Window window, string sourcePath, bool useReviewPackage)
    {
        // Ensure project storage is in correct user context
        _projectStorage.SetUserContext(Config.IdStr, Config.UserName);

        // The flag from ShouldHideActivityLog goes to both package-preparation calls and also
        // selects the success message.
        bool includeReviewData = ShouldHideActivityLog();

        var storageProvider = window.StorageProvider;
        string folderName = _fileSystem.GetFileName(Files.CurrentFolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A review package reuses the OCR-data naming, as a zip so the review-package picker lists
        // it. A project package gets the folder name plus a project suffix.
        string suggestedFileName = useReviewPackage
            ? $"{folderName}_OCR_Data.zip"
            : folderName + TextTable.GetEntry2860();
        // The progress text and the suggested file name both depend on which kind of package is
        // being exported.
        string progressMessage = useReviewPackage ? TextTable.GetEntry2862() : TextTable.GetEntry2861();

        var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = TextTable.GetEntry2853(),
            SuggestedFileName = suggestedFileName,
            DefaultExtension = ".zip",
            FileTypeChoices = new[] { new FilePickerFileType("ZIP Archive") { Patterns = new[] { "*.zip" } } }
        });
        // Cancelling returns before any temp paths are created.
        if (result == null)
            return;

        // Create and show the progress dialog
        var progressDialog = new ProgressBarDialogView();
        progressDialog.Show(window);

        string outputPath = result.Path.LocalPath;
        string outputFolder = AppTempPathHelper.NewSessionDirectory(TextTable.GetEntry2857());
        string archivePath = AppTempPathHelper.NewSessionFile("Export", ".zip");

        try
        {
            await Task.Run(async () =>
            {
                // The total is 2 steps: preparing the package, then archiving it.
                Dispatcher.UIThread.Post(() => progressDialog.UpdateProgress(0, 2, progressMessage));

                string finalOutputPath;

                if (useReviewPackage)
                {
                    // The storage facade builds the package and returns its path; the package is
                    // then copied into outputFolder under the source file's name.
                    finalOutputPath = await _projectStorage.PrepareReviewExportPackageAsync(sourcePath, Config.IdStr, includeReviewData).ConfigureAwait(false);
                }
                else
                {
                    finalOutputPath = await _projectStorage.PrepareProjectExportPackageAsync(sourcePath, Config.IdStr, includeReviewData).ConfigureAwait(false);
                }

                // Copy the exported file into the folder that gets archived
                File.Copy(finalOutputPath, _fileSystem.Combine(outputFolder, _fileSystem.GetFileName(sourcePath)), true);
                // Step 1 of 2 is reached once the prepared file is in the folder that gets
                // archived.
                Dispatcher.UIThread.Post(() => progressDialog.UpdateProgress(1, 2, "Finish preparing, preparing to create archive..."));

                ProcessExportWithProgressDialog(
                    outputFolder,
                    archivePath,
                    MessageBox.PasswordForUnzipping,
                    progressDialog);
                Dispatcher.UIThread.Post(() => progressDialog.UpdateProgress(2, 2, "Both archives are ready."));
            });

            // Complete progress and show success dialog
            await progressDialog.CompleteAsync();
            // The archive replaces the chosen destination only after archiving and dialog
            // completion have both succeeded.
            _fileSystem.ReplaceFile(archivePath, outputPath);

            // The success message is selected by includeReviewData, not by useReviewPackage.
            await MessageBox.ShowSuccessAsync("Export Complete", GetExportSuccessMessage(includeReviewData), Controls.MessageBox.MessageBoxButton.OK);
            OpenDirectory(outputPath);
        }
        finally
        {
            progressDialog.Complete();
        }
    }

    /// <summary>
    /// Each call adds exactly one paragraph holding one run with the text exactly as given, at the
    /// end of the body.
    /// </summary>
    private static void AppendWordContent(DocBody body, string text)
    {
        var paragraph = new WordParagraph();
        var run = new WordRun();
        run.AppendChild(new WordText(text));
        paragraph.AppendChild(run);
        body.AppendChild(paragraph);
    }
}
