/*
 * Response header with a code and message, plus checks for success, daily limit, authorization,
 * user limit and insufficiency.
 */
namespace Peltebex.ProofMate.Models;

/// <summary>
/// TibetanTong API 响应头接口
/// </summary>
public interface ITibetanTongApiResponse
{
    int Code { get; set; }
    string Msg { get; set; }

    bool IsSuccess();
    bool IsDailyLimit();
    bool IsUnAuthorized();
    bool IsUserLimit();
    bool IsInsufficient();
}
