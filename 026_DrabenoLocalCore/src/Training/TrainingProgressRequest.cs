using System.Collections.Generic;

namespace Drabeno.LocalCore.Training;

/// <summary>
/// One checkpoint from the device: the values the device reports for a scenario.
///
/// The record is deliberately plain: it describes what the device SAID. The server decides what
/// is stored, in <see cref="TrainingRules"/>.
/// </summary>
public sealed record TrainingProgressRequest(
    string Track,
    long ScenarioVersion,
    string Status,
    string? CurrentStepId,
    IReadOnlyList<string> CompletedStepIds,
    long TotalSteps,
    long Attempt);
