/*
 * Drives CheckMutationGate directly, without a host: a normal lease on check A holds back both a
 * settlement request for A and a later normal request for A and B. Releasing the first lease lets
 * the settlement in ahead of the waiting normal request, which is then refused with A as the
 * settling check, as is a new request naming A in any position. Check B alone still enters, and A
 * accepts normal leases again once the settlement lease is disposed.
 */
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Tests.Restaurant;

/// <summary>Every check mutation (add line, send to kitchen, close) runs behind the per-check gate.</summary>
public sealed class CheckMutationGateTests
{
    [Fact]
    public async Task A_settling_check_refuses_waiting_and_new_mutations_while_other_checks_stay_open()
    {
        var gate = new CheckMutationGate();
        var edit = await gate.EnterAsync(["A"], CheckLeaseKind.Normal, CancellationToken.None);
        Assert.Equal(CheckGateStatus.Entered, edit.Status);

        var close = gate.EnterAsync(["A"], CheckLeaseKind.Settlement, CancellationToken.None).AsTask();
        var waiting = gate.EnterAsync(["A", "B"], CheckLeaseKind.Normal, CancellationToken.None).AsTask();
        await edit.Lease!.DisposeAsync();

        var settlement = await close.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(CheckGateStatus.Entered, settlement.Status);
        var refusedWhileWaiting = await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((CheckGateStatus.Settling, "A"), (refusedWhileWaiting.Status, refusedWhileWaiting.SettlingCheckId));
        var refusedNew = await gate.EnterAsync(["B", "A"], CheckLeaseKind.Normal, CancellationToken.None);
        Assert.Equal((CheckGateStatus.Settling, "A"), (refusedNew.Status, refusedNew.SettlingCheckId));
        var other = await gate.EnterAsync(["B"], CheckLeaseKind.Normal, CancellationToken.None);
        Assert.Equal(CheckGateStatus.Entered, other.Status);
        await other.Lease!.DisposeAsync();

        await settlement.Lease!.DisposeAsync();
        var after = await gate.EnterAsync(["A"], CheckLeaseKind.Normal, CancellationToken.None);
        Assert.Equal(CheckGateStatus.Entered, after.Status);
        await after.Lease!.DisposeAsync();
    }
}
