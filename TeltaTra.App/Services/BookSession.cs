using System;
using CommunityToolkit.Mvvm.ComponentModel;
using TeltaTra.Core.Models;

namespace TeltaTra.App.Services;

/// <summary>The currently open book.</summary>
public sealed partial class BookSession : ObservableObject
{
    [ObservableProperty] private Book _book = new();
    [ObservableProperty] private string? _bookPath;
    [ObservableProperty] private bool _isDirty;

    /// <summary>A new book completely replaced the current one.</summary>
    public event Action? BookReplaced;

    /// <summary>The open book was edited in place.</summary>
    public event Action? BookChanged;

    /// <summary>Title of the open book.</summary>
    public string Title => Book.Title;

    /// <summary>
    /// Clears the dirty flag before raising BookReplaced, so handlers see the new book and path.
    /// </summary>
    public void Replace(Book book, string? path)
    {
        Book = book;
        BookPath = path;
        IsDirty = false;
        OnPropertyChanged(nameof(Title));
        BookReplaced?.Invoke();
    }

    /// <summary>
    /// Stamps Modified and re-notifies Title, since an edit may rename the book.
    /// </summary>
    public void MarkDirty()
    {
        IsDirty = true;
        Book.Modified = DateTimeOffset.Now;
        OnPropertyChanged(nameof(Title));
        BookChanged?.Invoke();
    }

    /// <summary>
    /// Raises no event; only the path and the dirty flag change.
    /// </summary>
    public void MarkSaved(string? path)
    {
        BookPath = path;
        IsDirty = false;
    }
}
