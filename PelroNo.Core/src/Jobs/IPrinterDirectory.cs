namespace PelroNo.Core.Jobs;

/// <summary>Looks up the printer a printing job is addressed to.</summary>
public interface IPrinterDirectory
{
    /// <summary>The registered printer with this id, or null if there is none.</summary>
    PrintTarget? Find(string printerId);
}
