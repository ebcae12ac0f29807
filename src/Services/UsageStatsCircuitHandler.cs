/*
 * Forwards Blazor Server circuit lifecycle events to the shared UsageStatsService. Opening a
 * circuit and reconnecting mark it connected, a dropped connection marks it disconnected, and
 * closing removes its entry.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace SpeakerBoxDesigner.Services;

public class UsageStatsCircuitHandler : CircuitHandler
{
    private readonly UsageStatsService _stats;

    public UsageStatsCircuitHandler(UsageStatsService stats)
    {
        _stats = stats;
    }

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _stats.SetCircuitConnected(circuit.Id, true);
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _stats.SetCircuitConnected(circuit.Id, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The entry is kept rather than removed, because the circuit can still reconnect and raise
    /// OnConnectionUpAsync.
    /// </summary>
    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _stats.SetCircuitConnected(circuit.Id, false);
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        _stats.RemoveCircuit(circuit.Id);
        return Task.CompletedTask;
    }
}
