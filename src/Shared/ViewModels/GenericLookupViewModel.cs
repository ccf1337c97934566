/*
 * Holds bindable lookup state; the generated properties raise change notifications, and the
 * collections raise their own when their contents change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolvaDor.Shared.Models;
using System.Collections.ObjectModel;

namespace SolvaDor.Shared.ViewModels;

public partial class GenericLookupViewModel : ObservableObject
{
    [ObservableProperty] private string tableName = "";
    [ObservableProperty] private string title = "Lookup";
    /// <summary>
    /// Get-only, so bindings keep this one instance: fill or clear it instead of replacing it.
    /// </summary>
    public ObservableCollection<LookupField> Fields { get; } = new();
    public ObservableCollection<LookupRow> Rows { get; } = new();
    [ObservableProperty] private LookupRow? selectedRow;
}
