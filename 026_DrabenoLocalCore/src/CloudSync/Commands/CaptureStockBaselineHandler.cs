/*
 * Handles the CaptureStockBaseline cloud command by capturing a stock baseline for the command's
 * tenant, branch and terminal. It first asks BootstrapEnqueuer whether historical bootstrap
 * transfer is complete. If it is not, the command fails with a retryable BOOTSTRAP_PENDING.
 * Otherwise StockBaselineService captures without forcing, tagged with source COMMAND and the
 * command id. A StockBaselineBusyException becomes a retryable STOCK_BASELINE_BUSY failure. A
 * success returns the baseline id, line and chunk counts, capture time and whether the baseline
 * had already been captured.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drabeno.LocalCore.CloudSync;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.CloudSync.Commands;

public sealed class CaptureStockBaselineHandler : ICommandHandler
{
	public const string Type = "CaptureStockBaseline";

	public const string BusyCode = "STOCK_BASELINE_BUSY";

	private readonly StockBaselineService _baselines;

	private readonly BootstrapEnqueuer _bootstrap;

	private readonly ILogger<CaptureStockBaselineHandler> _log;

	/// <summary>
	/// Returns the same string as the Type constant.
	/// </summary>
	public string CommandType => "CaptureStockBaseline";

	public bool RequiresExpectedVersion => false;

	public bool RequiresSerializableTransaction => false;

	public CaptureStockBaselineHandler(StockBaselineService baselines, BootstrapEnqueuer bootstrap, ILogger<CaptureStockBaselineHandler> log)
	{
		_baselines = baselines;
		_bootstrap = bootstrap;
		_log = log;
	}

	public async Task<CommandOutcome> HandleAsync(CommandContext ctx, CancellationToken ct)
	{
		bool allDone = await _bootstrap.IsAllDoneAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		if (!allDone)
		{
			return CommandOutcome.Failed("BOOTSTRAP_PENDING", "Geçmiş veri aktarımı sürüyor; stok tabanı aktarım bitince alınabilir.", retryable: true);
		}
		StockBaselineResult r;
		try
		{
			r = await _baselines.CaptureAsync(ctx.Scope.TenantId, ctx.Scope.BranchId, ctx.Scope.TerminalId, "COMMAND", ctx.Command.CommandId, ctx.Scope.UserId, force: false, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (StockBaselineBusyException ex)
		{
			return CommandOutcome.Failed("STOCK_BASELINE_BUSY", ex.Message, retryable: true);
		}
		_log.LogInformation("CaptureStockBaseline {Command}: taban {Baseline}, {Lines} satır, {Chunks} parça{Again}.", ctx.Command.CommandId, r.BaselineId, r.LineCount, r.ChunkCount, r.AlreadyCaptured ? " (önceden alınmıştı)" : "");
		return CommandOutcome.Applied(new
		{
			baselineId = r.BaselineId,
			lineCount = r.LineCount,
			chunkCount = r.ChunkCount,
			createdAt = r.CapturedAt,
			alreadyCaptured = r.AlreadyCaptured
		});
	}
}
