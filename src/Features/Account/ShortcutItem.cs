/*
 * Plain data holder pairing a key string with its description text.
 */
namespace Peltebex.ProofMate.Features.Account;

public class ShortcutItem
{
    public string Key { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
