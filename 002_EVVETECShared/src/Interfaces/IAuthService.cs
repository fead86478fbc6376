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
