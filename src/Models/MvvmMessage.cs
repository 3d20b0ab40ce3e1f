/*
 * Record pairing an integer message id with string data, compared by value.
 */
namespace Peltebex.ProofMate.Models;

public record MvvmMessage(int MsgId, string Data);
