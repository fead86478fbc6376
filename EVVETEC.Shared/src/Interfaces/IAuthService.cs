namespace EVVETEC.Shared.Interfaces;

public sealed class AuthResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public UserInfo? User { get; set; }
    public static AuthResult Ok(UserInfo user) => new() { Success = true, User = user };
    public static AuthResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

public sealed class UserInfo
{
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// The account id as reporting keys it: the same digits the API client sends as the last known
    /// user id.
    /// </summary>
    public string EVVETECUserId => UserId;
    /// <summary>Numeric account id; 0 when UserId is not a plain positive number.</summary>
    public long Id => long.TryParse(UserId, System.Globalization.NumberStyles.None,
        System.Globalization.CultureInfo.InvariantCulture, out long id) ? id : 0;
    /// <summary>Kind of account the session belongs to, when the sign-in names one.</summary>
    public string? ParentKind { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public string? AccountState { get; set; }
    public bool IsBanned { get; set; }
    /// <summary>Değer true/false ise genel ban durumu, false yalnız bilinmediğini belirtir.</summary>
    public bool IsBanStatusKnown { get; set; }
    public bool ForumReplyBypass { get; set; }
    /// <summary>Sunucu tarafından hesabın Oyun Yaması (patch) indirmek üzere kalan hakkı. Null ise algılanamadı.</summary>
    public Shared.Models.PatchQuotaState? PatchQuota { get; set; }
    /// <summary>Sunucu tarafından onaylanmış test ispatı; patch hakkını sağlamaz.</summary>
    public bool CanSubmitTestProof { get; set; }
    public List<string> Groups { get; set; } = [];
    public List<Shared.Models.GameEntitlement> Entitlements { get; set; } = [];
}
