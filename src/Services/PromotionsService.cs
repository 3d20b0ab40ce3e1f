using System;
using System.Threading;
using System.Threading.Tasks;
using Bindings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 积分充值套餐接口。
/// </summary>
public class PromotionsService
{
    private readonly IHttpApiClient _httpApiClient;

    public PromotionsService(IHttpApiClient httpApiClient)
    {
        _httpApiClient = httpApiClient ?? throw new ArgumentNullException(nameof(httpApiClient));
    }

    public Task<TibetanTongApiResponse<PointsPromotionsDto>?> GetPointsPromotionsAsync(string token, CancellationToken cancellationToken = default)
        => _httpApiClient.GetWithTokenAsync<TibetanTongApiResponse<PointsPromotionsDto>>(ApiEndpoints.WapPointsPromotions(), token, cancellationToken);
}
