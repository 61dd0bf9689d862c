/*
 * Defines the status strings for a cloud command's result and the error codes that explain a
 * non-applied one. These cover wrong branch, local expiry, a missing or conflicting row version,
 * an unsupported type, a bad payload and a handler exception.
 */
using System.Text.Json;

namespace Drabeno.LocalCore.CloudSync.Commands;

public static class CommandStatuses
{
    public const string Applied = "APPLIED";
    public const string Conflict = "CONFLICT";
    public const string Failed = "FAILED";
}

public static class CommandErrorCodes
{
    public const string WrongBranch = "WRONG_BRANCH";
    public const string ExpiredLocally = "EXPIRED_LOCALLY";
    public const string MissingExpectedVersion = "MISSING_EXPECTED_VERSION";
    public const string UnsupportedCommandType = "UNSUPPORTED_COMMAND_TYPE";
    public const string RowVersionConflict = "ROW_VERSION_CONFLICT";
    public const string InvalidPayload = "INVALID_PAYLOAD";
    public const string HandlerException = "HANDLER_EXCEPTION";
}
