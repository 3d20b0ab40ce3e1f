/*
 * Represents one row in a search-result tree, and its kind is fixed by which constructor builds
 * it. The search-header and file-header constructors create an empty SubNodes collection and start
 * the row expanded. The result constructor splits the matched text into the part before the match,
 * the match and the part after it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Models;

public partial class Node : ObservableObject
{
    public Node(string filePath, string resultText, int number, int start, string searchText)
    {
        FilePath = filePath;
        var resultSpan = resultText.AsSpan();
        Length = searchText.Length;
        Start = start;
        // For example, resultText "abcdef" with start 2 and searchText "cd" gives StartText "ab"
        // and EndText "ef". Both slices throw if start plus the search length is past the end of
        // resultText.
        StartText = resultSpan[..start].ToString();
        EndText = resultSpan[(start + Length)..].ToString();
        Number = number;
        SearchText = searchText;
        HeaderType = SearchHeaderTypeEnum.Result;
    }

    public Node(string text)
    {
        StartText = text;
        SubNodes = [];
        HeaderType = SearchHeaderTypeEnum.SearchHeader;
        IsExpanded = true;
    }

    public Node(string text, string filePath)
    {
        StartText = text;
        SubNodes = [];
        HeaderType = SearchHeaderTypeEnum.FileHeader;
        IsExpanded = true;
        FilePath = filePath;
    }

    public SearchHeaderTypeEnum HeaderType { get; }

    [ObservableProperty] private bool _isExpanded;

    public string? FilePath { get; set; }

    public ObservableCollection<Node>? SubNodes { get; }

    public int Number { get; }

    public int TotalHists
    {
        get;
        set;
    }

    /// <summary>
    /// Result rows have no SubNodes, so their count is 0.
    /// </summary>
    public int Hists => SubNodes?.Count ?? 0;

    public int Start { get; }

    public int Length { get; }

    public string StartText { get; }

    public string SearchText { get; }

    public int FlattenedCount { get; set; } = 1;

    public string EndText { get; }
}
