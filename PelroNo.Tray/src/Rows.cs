using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using PelroNo.Core.Agent;
using PelroNo.Core.Ipc;
using PelroNo.Core.Logs;
using PelroNo.Core.Ui;
using Wpf.Ui.Controls;

namespace PelroNo.Tray;

/// <summary>Bindable base with structural-equality guards: a page may still listen, but a
/// refresh that produced the same value raises nothing.</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets and raises only on change; returns whether it changed.</summary>
    protected bool Set<TValue>(ref TValue field, TValue value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // The default comparer gives structural equality for records, so a rebuilt but equal value
        // raises nothing.
        if (EqualityComparer<TValue>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>Notifies one property unconditionally.</summary>
    protected void NotifyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Raises for every property at once.</summary>
    protected void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>One printer row.</summary>
public sealed class PrinterRow : Bindable
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string StateText { get; init; }
    public required InfoBadgeSeverity Severity { get; init; }
    public required string Details { get; init; }
    public bool Used { get; init; }
    public bool Unused { get; init; }

    private bool _testing;
    /// <summary>True while its test print is running.</summary>
    public bool Testing { get => _testing; set { if (Set(ref _testing, value)) NotifyChanged(nameof(NotTesting)); } }
    /// <summary>
    /// Bindings can use this to disable the test button while a test print is running.
    /// </summary>
    public bool NotTesting => !_testing;

    private string _testResult = string.Empty;
    /// <summary>Short result line of the last test print, shown under the row.</summary>
    public string TestResult { get => _testResult; set => Set(ref _testResult, value); }

    /// <summary>Compact operating format text (empty when unknown).</summary>
    public string TorvedorFormat { get; init; } = string.Empty;
}

/// <summary>A queue that could not be imported, with the reason already in the catalog language.</summary>
/// <param name="Name">Queue name.</param>
/// <param name="Reason">Human reason.</param>
public sealed record SkippedRow(string Name, string Reason);

/// <summary>One log row; details stay collapsed by default.</summary>
public sealed class LogRow : Bindable
{
    private bool _showDetails;
    public required AgentLogEvent Event { get; init; }
    public required string Time { get; init; }
    public required string Message { get; init; }
    public required string WhatToDo { get; init; }
    public required InfoBadgeSeverity Severity { get; init; }
    public string Code => Event.Code;
    public string Details => Event.Details ?? string.Empty;
    /// <summary>
    /// Empty details count as absent, the same as null, so an empty details section is not offered.
    /// </summary>
    public bool HasDetails => !string.IsNullOrEmpty(Event.Details);

    public bool ShowDetails { get => _showDetails; set => Set(ref _showDetails, value); }
}
