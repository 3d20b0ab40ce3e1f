/*
 * Runs OCR end to end against the test server. SignedInMain logs a user in over HTTP with the
 * captcha answer the server hands out for tests, builds the App container with its own config
 * file, wires the main window and brings the user's points to zero. The tests call the private
 * folder task by reflection, poll the UI dispatcher with Until until a result shows, and answer
 * the points question by clicking buttons in the window that asks it. Points move through the
 * server's credit endpoint, so each test can leave its user at zero for the next test that shares
 * the account.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Features.Ocr;
using Peltebex.ProofMate.Features.Shell;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.Services;
using Bindings;
using Xunit;

namespace Peltebex.ProofMate.Tests;

/// <summary>
/// OCR as background tasks, through the container's view models and the stand-in server. The file
/// pickers are native dialogs, so the tests call the task the picker's command starts with the
/// picked path.
/// </summary>
[Collection(nameof(StandInServer))]
public class OcrTests(StandInServer server)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own client.
    /// </summary>
    private readonly HttpClient http = new();

    private async Task<(MainWindowViewModel Main, IBackgroundTaskManager Tasks)> SignedInMain(string name, string password, string id)
    {
        // One random id ties the captcha image request, the captcha lookup and the login together:
        // the image call registers the id, and the test endpoint returns that id's expected
        // answer.
        var clientId = Guid.NewGuid().ToString("N");
        await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, ApiEndpoints.GetAideSseCaptchaImageUrl()) { Headers = { { "Authorization", clientId } } });
        var captcha = await http.GetStringAsync($"{server.Url}/test/captcha?id={clientId}");
        var login = await http.PostAsJsonAsync(ApiEndpoints.GetAideSseLoginUrl(), new { name, password, clientId, captcha, loginType = 5 }, JsonSerializerOptions.Web);

        var services = new ServiceCollection();
        App.ConfigureServices(services);
        // Registered after ConfigureServices, so this registration wins when a single IConfigStore
        // is resolved, and every run gets a fresh temp config file.
        services.AddSingleton<IConfigStore>(_ => new FileConfigStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "proofmate_config.json")));
        var provider = services.BuildServiceProvider();
        // The Authorization header of the login response is the token the config service stores
        // for this user.
        await provider.GetRequiredService<ConfigService>().SwitchUserAsync(id, name, login.Headers.GetValues("Authorization").Single());
        var main = provider.GetRequiredService<MainWindowViewModel>();
        provider.GetRequiredService<IMainWindowComposition>().Wire(main);
        // Other tests of this class may have credited the same user: the run starts unpaid.
        var wallet = new HttpRequestMessage(HttpMethod.Get, ApiEndpoints.WapUserWalletGetAvailable()) { Headers = { { "token", main.Config.Token } } };
        // Debiting the current balance zeroes it: with 3 points left over, Credit(name, -3) leaves
        // 0, which the points check then refuses.
        var points = (await (await http.SendAsync(wallet)).Content.ReadFromJsonAsync<TibetanTongApiResponse<PointAggregationDto>>(JsonSerializerOptions.Web))!.Data!.Points;
        await Credit(name, -points);
        return (main, provider.GetRequiredService<IBackgroundTaskManager>());
    }

    /// <summary>
    /// A negative amount debits the user on the server.
    /// </summary>
    private Task Credit(string name, int points) => http.PostAsJsonAsync($"{server.Url}/test/credit", new { name, points });

    /// <summary>
    /// Each call makes a fresh temp directory, so the same name never clashes. The folder holds one
    /// copy of the test image as p1.png.
    /// </summary>
    private static string PageFolder(string name)
    {
        var folder = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "ocr-eng.png"), Path.Combine(folder, "p1.png"));
        return folder;
    }

    /// <summary>
    /// Looks up a non-public instance method by name and passes one argument, which is the path the
    /// picker would have returned. Invoke does not await the method, so the task it starts runs on
    /// while the caller polls with Until.
    /// </summary>
    private static void Run(BackgroundOcrViewModel ocr, string method, object argument)
        => typeof(BackgroundOcrViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(ocr, [argument]);

    /// <summary>
    /// Tries up to 300 times at 100 ms, about 30 seconds in all. Before each probe it runs the
    /// dispatcher's queued jobs, because in headless mode UI-thread work queued by a task only runs
    /// when the test pumps it. It returns the first non-null value and otherwise throws
    /// TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 300; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } value) return value;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    /// <summary>The message box the background task shows, answered with the given button.</summary>
    private static async Task Answer(List<Window> windows, string question, string button)
    {
        // Waits for a visible window whose text contains the question. It then clicks the button
        // whose content equals the label exactly; Single throws if there is no such button or more
        // than one.
        var box = await Until(() => windows.FirstOrDefault(w => w.IsVisible && w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(question) == true)));
        box.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Opens a one-page project through the folder task, stopped at the unpaid points check.</summary>
    private static async Task OpenUnpaid(MainWindowViewModel main, IBackgroundTaskManager tasks, List<Window> windows)
    {
        Run(main.BackgroundOcr, "RunOpenFolderTask", PageFolder("book") + Path.DirectorySeparatorChar);
        // At zero points the folder task asks the points question. Cancelling ends the run, and
        // SingleOrDefault would throw if more than one task were listed.
        await Answer(windows, "积分不足", "取消");
        await Until(() => tasks.TaskList.SingleOrDefault(t => t.Status == BackgroundTaskStatus.Completed));
    }

    [AvaloniaFact]
    public async Task NewProjectFromFolder_UnpaidRunStopsAtThePointsCheck_AfterCreditFirstPageOpensWithItsWords()
    {
        var windows = new List<Window>();
        // Records every window opened during the test so Answer can search them. Disposing the
        // handler at the end of the test detaches it.
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => windows.Add((Window)s!));
        var (main, tasks) = await SignedInMain("dave", "dave1234", "1004");

        await OpenUnpaid(main, tasks, windows);
        // The cancelled run read no page, so the editor holds no words.
        Assert.Empty(main.Editor.OcrDocument.Words);

        // The credit of 6 and the debit of 3 at the end bring dave back to zero only if this run
        // spends 3 points for its one page.
        await Credit("dave", 6);
        // Reopens the folder the first run left as current, with the same trailing separator.
        Run(main.BackgroundOcr, "RunOpenFolderTask", main.Files.CurrentFolderPath + Path.DirectorySeparatorChar);
        // The program asks for Tibetan (bo-cn), so tesseract's bod reading of the English page is
        // what comes back; it comes back as lines with their boxes.
        var line = await Until(() => main.Editor.OcrDocument.Words.FirstOrDefault());
        // A width over 100 pixels shows that the box covers a whole line rather than a single
        // glyph.
        Assert.True(line.Location!.Width > 100);
        Assert.Equal("p1", main.Files.CurrentOpenFile!.FileName);
        await Credit("dave", -3); // leaves dave unpaid for the next test
    }

    [AvaloniaFact]
    public async Task OcrOfTheCurrentPage_InsufficientAnswerLeavesItEmpty_AfterCreditItGetsItsWords()
    {
        var windows = new List<Window>();
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => windows.Add((Window)s!));
        var (main, tasks) = await SignedInMain("alice", "alice123", "1001");
        await OpenUnpaid(main, tasks, windows);
        // The first page is made current and its image opened, so the OCR command has a page to
        // read.
        main.Files.CurrentOpenFile = main.Files.FileList[0];
        await main.Document.OpenImageCommand.ExecuteAsync(null);

        await main.Document.OcrCommand.ExecuteAsync(null);
        // With zero points the command leaves the page without words.
        Assert.Empty(main.Editor.OcrDocument.Words);

        // SignedInMain zeroes alice again at the start of any later run, so this test does not
        // debit her.
        await Credit("alice", 3);
        await main.Document.OcrCommand.ExecuteAsync(null);
        Assert.NotEmpty(main.Editor.OcrDocument.Words);
    }

    [AvaloniaFact]
    public async Task TaskWindow_OffersThePausedRemainder_ContinuePauseCancelDelete()
    {
        var windows = new List<Window>();
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => windows.Add((Window)s!));
        var (main, tasks) = await SignedInMain("dave", "dave1234", "1004");
        await OpenUnpaid(main, tasks, windows);
        // The task view is built straight over the manager. Click pumps the dispatcher before
        // looking up the button and after running its command, so bindings and command effects
        // settle; it runs the bound command directly rather than raising a click.
        var view = new Features.BackgroundTasks.Views.BackTaskView(tasks);
        view.Show();
        void Click(string button)
        {
            Dispatcher.UIThread.RunJobs();
            var b = view.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == button);
            b.Command!.Execute(b.CommandParameter);
            Dispatcher.UIThread.RunJobs();
        }

        // The stopped run is shown full, not past 100%.
        Assert.Equal(100, Assert.Single(tasks.TaskList).ProgressPercentage);
        // Deleting removes the completed run. The main view model then rebuilds a paused task for
        // what is left: the one page that was never read, so Total is 1.
        Click("删除");
        Assert.Empty(tasks.TaskList);
        await main.TryCreatePausedRemainingOcrTaskIfAnyAsync();
        var task = Assert.Single(tasks.TaskList);
        Assert.Equal((BackgroundTaskStatus.Paused, 1), (task.Status, task.Total));

        // Continue starts the paused task again, and at zero points it asks the points question a
        // second time.
        Click("继续");
        await Until(() => task.Status == BackgroundTaskStatus.Running ? task : null);
        Click("暂停");
        await Answer(windows, "积分不足", "取消");
        // Cancelling the question ends the running work, and the task goes back to Paused rather
        // than finishing.
        await Until(() => tasks.HasRunningTasks ? null : task);
        Assert.Equal(BackgroundTaskStatus.Paused, task.Status);

        // Cancel moves the task from Paused to Cancelled, and Delete then clears the list.
        Click("取消");
        Assert.Equal(BackgroundTaskStatus.Cancelled, task.Status);
        Click("删除");
        Assert.Empty(tasks.TaskList);
    }
}
