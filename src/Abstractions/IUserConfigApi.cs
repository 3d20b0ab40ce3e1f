using Peltebex.ProofMate.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Peltebex.ProofMate.Abstractions;

/// <summary>
/// 用户配置 API 接口
/// </summary>
public interface IUserConfigApi
{
    /// <summary>
    /// 获取用户配置
    /// </summary>
    Task<TibetanTongApiResponse<UserConfig>?> GetUserConfigAsync(string token, CancellationToken cancellationToken = default);
}
