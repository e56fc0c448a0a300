// Stand-in for the System.Management package (WMI), for machines that have no WMI. It answers
// Win32_Printer queries from a JSON file named by the PELRONO_WMI_PRINTERS environment variable
// (an array of objects, one per printer, keyed by Win32_Printer property names). Its event watcher
// cannot start, as on a Windows edition without WMI events. Only the members PelroNo calls.
using System.Collections;
using System.Text.Json;

namespace System.Management;

/// <summary>A WMI error.</summary>
public class ManagementException : SystemException
{
    public ManagementException(string message) : base(message)
    { }
}

/// <summary>One WMI object: its properties by name.</summary>
public class ManagementBaseObject
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

    /// <summary>The property's value; a property the row lacks is null.</summary>
    public object? this[string propertyName] => _properties.GetValueOrDefault(propertyName);
}

/// <summary>The rows a query returned.</summary>
public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly IReadOnlyList<ManagementBaseObject> _rows;

    internal ManagementObjectCollection(IReadOnlyList<ManagementBaseObject> rows) => _rows = rows;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _rows.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() => GC.SuppressFinalize(this);
}

/// <summary>Runs a WQL SELECT over the rows of the file; only Win32_Printer is known.</summary>
public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        if (!_query.Contains("Win32_Printer", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Invalid class");
        var path = Environment.GetEnvironmentVariable("PELRONO_WMI_PRINTERS");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return new ManagementObjectCollection([]);

        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var rows = document.RootElement.EnumerateArray()
            .Select(row => new ManagementBaseObject(row.EnumerateObject()
                .ToDictionary(p => p.Name, p => Value(p.Value), StringComparer.OrdinalIgnoreCase)))
            .ToList();
        return new ManagementObjectCollection(rows);
    }

    public void Dispose() => GC.SuppressFinalize(this);

    // WMI hands uint32 properties over as uint, booleans as bool, strings as string.
    private static object? Value(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.TryGetUInt32(out var u) ? u : value.GetInt64(),
        _ => null,
    };
}

/// <summary>A WQL event query.</summary>
public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName)
    { }
}

public class EventArrivedEventArgs : EventArgs
{ }

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

/// <summary>Watches WMI events; here there are none to watch, so it cannot start.</summary>
public class ManagementEventWatcher : IDisposable
{
    public ManagementEventWatcher(WqlEventQuery query)
    { }

    /// <summary>Never raised: the watcher cannot start.</summary>
    public event EventArrivedEventHandler? EventArrived
    {
        add { }
        remove { }
    }

    public void Start() => throw new ManagementException("WMI events are not available on this machine");

    public void Stop()
    { }

    public void Dispose() => GC.SuppressFinalize(this);
}
