namespace Peltebex.ProofMate.Models;

/// <summary>
/// ShowMsg defaults to false and Msg to null, so a call like TaskMsg(true) continues without
/// showing anything.
/// </summary>
public record TaskMsg(bool IsContinue, bool ShowMsg = false, string Msg = null);
