namespace Drabeno.DeviceSdk.Fiscal
{
    public enum FiscalCondition
    {
        /// <summary>
        /// Default value of the enum, so a FiscalError built without a condition lands here.
        /// </summary>
        Unclassified,
        RecoverableByClear,
        PersistentNeedsService,
        ExternalOutOfPaper,
        ExternalCoverOpen,
        DeviceOffline,
        CommTimeout,
        ExecutionDenied,
        BankCommFailure,
        InProgress,
        InvalidArgument
    }

    public enum FiscalErrorKind
    {
        Timeout,
        CommError,
        FrameError,
        NakReceived,
        BcsMismatch,
        DeviceBusy,
        MechanicalFault,
        PrinterFault,
        FdMemoryWriteFailure,
        FdMemoryFull,
        FdClosed,
        InvalidSerial,
        InvalidFdMemory,
        CertificateExpired,
        OpenBondRequired,
        PaymentNotCompleted,
        BolFileClosed,
        CutterError,
        InvalidCommand,
        CashComCrcError,
        PumpOff,
        LogicalFormatError,
        BeginOperationFormat,
        /// <summary>
        /// Catch-all kind; keep it last so inserting kinds above does not shift its meaning in
        /// switch fallbacks.
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Unmapped and Condition are optional so existing positional constructions keep compiling;
    /// Unmapped defaults to false and Condition to Unclassified.
    /// </summary>
    public sealed record FiscalError(
        FiscalErrorKind Kind,
        string Code,
        string UserMessage,
        string TechnicalDetailMasked,
        bool IsRetryable,
        bool RequiresRecovery,
        bool Unmapped = false,
        FiscalCondition Condition = FiscalCondition.Unclassified);
}
