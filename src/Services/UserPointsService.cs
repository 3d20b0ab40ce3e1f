/*
 * Fetches point availability and a paged points log by building endpoint URLs and sending
 * token-authenticated GET requests through the injected client, returning the typed response
 * without inspecting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bindings;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

public class UserPointsService
{
    private readonly IHttpApiClient _httpApiClient;

    public UserPointsService(IHttpApiClient httpApiClient)
    {
        _httpApiClient = httpApiClient ?? throw new ArgumentNullException(nameof(httpApiClient));
    }

    public async Task<TibetanTongApiResponse<PointAggregationDto>> GetAvailableAsync(string token, CancellationToken cancellationToken = default)
    {
        // A blank token throws before any URL is built or request is sent.
        if (string.IsNullOrWhiteSpace(token))
            throw new UnauthorizedAccessException("未提供有效的认证信息");

        // The available-points call passes an empty argument dictionary, so it sends no query
        // arguments.
        var endpoint = ApiClient.BuildUrl(ApiEndpoints.WapUserWalletGetAvailable(), new Dictionary<string, string>());
        return await _httpApiClient.GetWithTokenAsync<TibetanTongApiResponse<PointAggregationDto>>(
            endpoint,
            token,
            cancellationToken);
    }

    public async Task<TibetanTongApiResponse<List<UserPointsLogDto>>> GetLogsAsync(
        string token,
        int page,
        int limit,
        string? sort = null,
        int? orderBy = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new UnauthorizedAccessException("未提供有效的认证信息");

        // Page and limit are clamped to at least 1, so a page of 0 and a limit of -5 are both sent
        // as "1".
        var args = new Dictionary<string, string>
        {
            { "page", Math.Max(1, page).ToString() },
            { "limit", Math.Max(1, limit).ToString() }
        };

        // Optional filters are added only when given, so a blank sort is left out rather than sent
        // empty.
        if (!string.IsNullOrWhiteSpace(sort))
            args["sort"] = sort;

        if (orderBy.HasValue)
            args["orderBy"] = orderBy.Value.ToString();

        var endpoint = ApiClient.BuildUrl(ApiEndpoints.WapUserPointsLogGet(), args);
        return await _httpApiClient.GetWithTokenAsync<TibetanTongApiResponse<List<UserPointsLogDto>>>(
            endpoint,
            token,
            cancellationToken);
    }
}
