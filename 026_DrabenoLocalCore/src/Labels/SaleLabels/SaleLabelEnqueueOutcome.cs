namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış sonrası satış etiketi işinin kuyruğa alınma sonucu.</summary>
public enum SaleLabelEnqueueOutcome
{
    Queued,
    AlreadyQueued,
    Disabled,
    GateClosed,
    NoPrinter,
    NoLines,
    Failed,
}
