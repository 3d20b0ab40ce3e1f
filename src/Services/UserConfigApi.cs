using System;
using System.Threading;
using System.Threading.Tasks;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 用户配置接口（功能开关、字速、积分费率）。
/// </summary>
public class UserConfigApi : IUserConfigApi
{
    private readonly IHttpApiClient _httpApiClient;

    public UserConfigApi(IHttpApiClient httpApiClient)
    {
        _httpApiClient = httpApiClient ?? throw new ArgumentNullException(nameof(httpApiClient));
    }

    public Task<TibetanTongApiResponse<UserConfig>?> GetUserConfigAsync(string token, CancellationToken cancellationToken = default)
        => _httpApiClient.GetWithTokenAsync<TibetanTongApiResponse<UserConfig>>(Api.UserConfigApi, token, cancellationToken);
}
