/*
 * Keeps push device tokens per account in AccountDbContext. Registration upserts a row keyed by
 * token and refreshes its metadata, and removal deletes only rows owned by the caller. The user's
 * own listing returns an anonymous projection that exposes only a token suffix, while the admin
 * listing returns full entities for super admins who are not disabled. Every token first passes
 * one trim-and-length check before any query.
 */
using Microsoft.EntityFrameworkCore;
using SentinelLogBook.Data;
using SentinelLogBook.Data.Entities;

namespace SentinelLogBook.Host.Services;

/// <summary>意向图标兵工具（DE-005）：APNs device token 注册/注销 + 仅超管可访问的 token 列表。</summary>
public sealed class DeviceService
{
    private readonly AccountDbContext _db;

    public DeviceService(AccountDbContext db)
    {
        _db = db;
    }

    /// <summary>登录成功后由客户端调用：若 token 已被别的账号登记（例如设备转卖），把它转给当前账号。</summary>
    public async Task<object> RegisterAsync(Guid userId, string token, string platform, string locale, string appVersion, CancellationToken ct)
    {
        var trimmedToken = NormalizeToken(token);
        // A blank platform defaults to "ios"; otherwise it is trimmed and lowercased, so " Android
        // " becomes "android".
        var platformValue = string.IsNullOrWhiteSpace(platform) ? "ios" : platform.Trim().ToLowerInvariant();
        if (platformValue.Length > 16) platformValue = platformValue[..16];
        // The lookup uses the token alone, not the user, so an already stored token is reassigned
        // rather than added again.
        var existing = await _db.Devices.FirstOrDefaultAsync(d => d.Token == trimmedToken, ct);
        if (existing is null)
        {
            existing = new AccountDevice { UserId = userId, Token = trimmedToken, Platform = platformValue };
            _db.Devices.Add(existing);
        }
        else
        {
            existing.UserId = userId;
        }
        // Platform is set again on both paths so a re-registered token takes the latest value.
        existing.Platform = platformValue;
        // Locale and app version accept null as empty and are clipped to 32 and 40 characters.
        existing.Locale = (locale ?? "").Trim();
        if (existing.Locale.Length > 32) existing.Locale = existing.Locale[..32];
        existing.AppVersion = (appVersion ?? "").Trim();
        if (existing.AppVersion.Length > 40) existing.AppVersion = existing.AppVersion[..40];
        // Refreshed on every registration; ListMineAsync orders by this value.
        existing.LastSeenAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Public(existing);
    }

    /// <summary>登出 / 切账号时调用：仅当前账号名下的 token 才会被删除（避免越权把别人设备静音）。</summary>
    public async Task RemoveAsync(Guid userId, string token, CancellationToken ct)
    {
        var trimmedToken = NormalizeToken(token);
        // Requiring both token and user means another account's token is left untouched, and a
        // miss returns quietly without an error.
        var row = await _db.Devices.FirstOrDefaultAsync(d => d.Token == trimmedToken && d.UserId == userId, ct);
        if (row is null) return;
        _db.Devices.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<object>> ListMineAsync(Guid userId, CancellationToken ct)
    {
        var rows = await _db.Devices.AsNoTracking()
            .Where(d => d.UserId == userId)
            .ToListAsync(ct);
        // Sorting happens in memory after loading, with the newest LastSeenAt first.
        return rows.OrderByDescending(d => d.LastSeenAt).Select(Public).ToArray();
    }

    /// <summary>拿所有非禁用超管的 device token，给它们广播"图标兵"推送。
    /// 普通管理员不走 APNs（意向推送只发超管）。</summary>
    public async Task<IReadOnlyList<AccountDevice>> ListAdminDevicesAsync(CancellationToken ct)
    {
        var adminIds = await _db.Users.AsNoTracking()
            .Where(u => u.IsSuperAdmin && !u.Disabled)
            .Select(u => u.Id)
            .ToListAsync(ct);
        // An empty admin list skips the second query entirely.
        if (adminIds.Count == 0) return Array.Empty<AccountDevice>();
        // Returns full entities, including the whole token, unlike the Public projection.
        return await _db.Devices.AsNoTracking()
            .Where(d => adminIds.Contains(d.UserId))
            .ToListAsync(ct);
    }

    private static string NormalizeToken(string token)
    {
        var trimmed = (token ?? "").Trim();
        // APNs device token 是 32 byte hex（64 字符），客户端格式可能略异；
        // 这里只校验长度区间宽松 32~200，避免误拒正常值。
        if (trimmed.Length is < 32 or > 200) throw new InvalidOperationException("device token required");
        return trimmed;
    }

    private static object Public(AccountDevice row) => new
    {
        id = row.Id,
        platform = row.Platform,
        locale = row.Locale,
        appVersion = row.AppVersion,
        lastSeenAt = row.LastSeenAt,
        // 客户端在设置页展示设备列表时只看末 8 位就够，避免泄露完整 token。
        tokenSuffix = row.Token.Length > 8 ? row.Token[^8..] : row.Token
    };
}
