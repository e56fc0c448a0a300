namespace PelroNo.Core.Logs;

/// <summary>Core contract: any component leaves its mark in the device event log through this.</summary>
public interface IEventLog
{
    /// <summary>Writes an event record.</summary>
    void Write(string code, IReadOnlyDictionary<string, string>? parameters = null, string? details = null);
}
