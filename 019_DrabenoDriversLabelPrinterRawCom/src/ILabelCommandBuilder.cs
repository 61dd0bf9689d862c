using Drabeno.DeviceSdk.Labels;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Each printer protocol supplies its own implementation; the caller sends the returned bytes as
/// they are.
/// </summary>
public interface ILabelCommandBuilder
{
    /// <summary>Builds the entire label print job in this builder's protocol, ready to stream to the printer's port.</summary>
    byte[] Build(ResolvedLabelDocument document, RawCommandPrinterOptions options);
}
