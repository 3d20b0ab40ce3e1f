/*
 * Immutable record pairing a client identifier with a captcha MD5 string.
 */
namespace Peltebex.ProofMate.Models;

public record CaptchaDto(string ClientId, string CaptchaMd5);
