/*
 * Immutable result of one self-update run: an exit code and message plus optional request, version
 * and transaction ids, and flags for rollback, restart and confirmed health.
 */
namespace Cyvaria.Launcher.Auxiliary.SelfUpdate;

public sealed record SelfUpdateOutcome(
    SelfUpdateExitCode ExitCode,
    string Message,
    string? RequestId = null,
    string? Version = null,
    string? TransactionId = null,
    bool RolledBack = false,
    bool Restarted = false,
    bool HealthConfirmed = false);
