/*
 * Tracks one launcher install run for display. The constructor starts it active and indeterminate,
 * `Report` turns each `InstallationProgress` into a step, stage text, percentage and composed
 * message, and `Finish`, `Cancel` or `Deny` end it. Once `Active` is false, `Report`, `Cancel` and
 * `Finish` do nothing, but `SetRecheckResult` still logs. Derived properties such as `Successful`
 * or `ShowsProgress` are computed from fields, so every mutator raises their names itself, and
 * `Changed` bumps `Revision` so a listener can watch one counter.
 */
using System.Collections.ObjectModel;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public sealed class LauncherOperation : ObservableObject
{
    /// <summary>
    /// Set only by `Deny`. It is read only by `CanRecheckReply`.
    /// </summary>
    private AccountAccessStatus? _deniedStatus;
    /// <summary>
    /// Holds the raw progress message, before display conversion, so a repeated message adds just
    /// one entry to `Events`.
    /// </summary>
    private string? _lastEvent;
    private string _stageText;
    private string _message;
    private double _percentage;
    private bool _indeterminate;
    private bool _active;
    /// <summary>
    /// These two flags are exposed only through `Successful` and `Cancelled`, which also require
    /// the run to have ended.
    /// </summary>
    private bool _successful;
    private bool _cancelled;

    public LauncherOperation(string title, string coverUrl, string? coverHash = null, string? coverRevision = null, string? gameId = null)
    {
        GameId = gameId;
        StartedAt = DateTimeOffset.UtcNow;
        Events = new ObservableCollection<OperationEvent>();
        Title = title;
        CoverUrl = coverUrl;
        CoverHash = coverHash;
        CoverRevision = coverRevision;
        _stageText = "Yetki denetleniyor";
        _message = "İşlem hazırlanıyor.";
        _indeterminate = true;
        _active = true;
        // -1 means no stage yet. `Report` maps states onto -1 to 3, and a successful `Finish`
        // forces 3.
        Step = -1;
    }

    public string? GameId { get; }
    public bool Successful => !Active && _successful;
    public DateTimeOffset StartedAt { get; }
    public long? DownloadedBytes { get; private set; }
    public long? TotalBytes { get; private set; }
    public double? SpeedBytesPerSecond { get; private set; }
    public ObservableCollection<OperationEvent> Events { get; }
    public long Revision { get; private set; }
    public string BytesText => DownloadedBytes is null ? "Henüz aktarım bilgisi yok" : LauncherUpdateProgressCalculator.FormatBytes(DownloadedBytes.Value) + (TotalBytes is null ? "" : " / " + LauncherUpdateProgressCalculator.FormatBytes(TotalBytes.Value));
    public string SpeedText => SpeedBytesPerSecond is > 0 ? LauncherUpdateProgressCalculator.FormatBytes((long)SpeedBytesPerSecond.Value) + "/sn" : "—";
    /// <summary>
    /// Example: total 1000, downloaded 400, speed 200 bytes/s gives 3 seconds, shown as 00:00:03.
    /// If downloaded exceeds total, the remainder is clamped to zero.
    /// </summary>
    public string RemainingText => SpeedBytesPerSecond is > 0 && TotalBytes is not null && DownloadedBytes is not null ? TimeSpan.FromSeconds(Math.Max(0, TotalBytes.Value - DownloadedBytes.Value) / SpeedBytesPerSecond.Value).ToString("hh\\:mm\\:ss") : "—";
    public bool HasTransferProgress { get; private set; }
    /// <summary>
    /// Stays true after the run ends if it succeeded or ever had real transfer progress.
    /// </summary>
    public bool ShowsProgress => Active || HasTransferProgress || Successful;
    public bool ShowsPercentage => !IsIndeterminate && (HasTransferProgress || Successful);
    public string PercentageText => ShowsPercentage ? Percentage.ToString("0") + "%" : string.Empty;
    /// <summary>
    /// Rechecking is offered only after the run has ended with a denial for a missing forum reply.
    /// </summary>
    public bool CanRecheckReply => !Active && _deniedStatus == AccountAccessStatus.ForumReplyRequired;
    public string? ForumUrl { get; private set; }
    public string Title { get; }
    public string CoverUrl { get; }
    public string? CoverHash { get; }
    public string? CoverRevision { get; }
    public bool Cancelled => !Active && _cancelled;
    public int Step { get; private set; }
    public string StageText { get => _stageText; private set => Set(ref _stageText, value); }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public double Percentage { get => _percentage; private set => Set(ref _percentage, value); }
    public bool IsIndeterminate { get => _indeterminate; private set => Set(ref _indeterminate, value); }
    public bool Active { get => _active; private set => Set(ref _active, value); }

    /// <summary>
    /// Checked in order: active, then success, then cancel. Anything else, including a denial, gets
    /// the failure color.
    /// </summary>
    public string StatusColor => Active ? "#00C8FF" : _successful ? "#00EDB2" : _cancelled ? "#FFB13D" : "#FF4964";

    public void Cancel(string message)
    {
        if (!Active) return;
        // Set before `Finish` so the `StatusColor` change that `Finish` raises already sees the
        // cancellation.
        _cancelled = true;
        Finish(message, false);
        // Overwrites the failure stage text that `Finish` just set.
        StageText = "İptal edildi";
        Raise(nameof(Cancelled));
        Changed();
    }

    public void Report(InstallationProgress progress)
    {
        if (!Active) return;
        // Downloading is 0, verifying 1, completed 3 and pre-download states -1. Any other state
        // counts as installing, 2.
        var step = progress.State switch { InstallState.Downloading => 0, InstallState.Verifying => 1, InstallState.Completed => 3, InstallState.Queued or InstallState.Idle or InstallState.ResolvingRelease or InstallState.Preparing or InstallState.Authorizing => -1, _ => 2 };
        // Computed before `Step` is overwritten. `Step` has a plain setter, so its change is
        // raised by hand only when it moved.
        var movedStep = Step != step;
        Step = step;
        StageText = progress.State switch { InstallState.Downloading => "İndiriliyor", InstallState.Verifying => "Paket doğrulanıyor", InstallState.Completed => "Tamamlandı", InstallState.Queued => "Sırada", InstallState.Idle or InstallState.ResolvingRelease or InstallState.Preparing or InstallState.Authorizing => "Hazırlanıyor", _ => "Kuruluyor" };
        // A real percentage needs downloading with a known positive total, e.g. 250 of 1000 gives
        // 25. Otherwise the bar turns indeterminate and `Percentage` keeps its last value.
        var real = progress.State == InstallState.Downloading && progress.DownloadedBytes is >= 0 && progress.TotalBytes is > 0;
        IsIndeterminate = !real;
        if (real)
        {
            HasTransferProgress = true;
            Percentage = Math.Clamp(progress.DownloadedBytes!.Value * 100d / progress.TotalBytes!.Value, 0, 100);
        }

        var text = LauncherUserMessages.ForDisplay(progress.Message);
        // Null byte counts keep the previous values, so `BytesText` shows the last known amounts.
        // Speed is always replaced, so a null falls back to a dash.
        DownloadedBytes = progress.DownloadedBytes ?? DownloadedBytes;
        TotalBytes = progress.TotalBytes ?? TotalBytes;
        SpeedBytesPerSecond = progress.SpeedBytesPerSecond;
        // The logged entry uses the display text before the byte and speed suffix is appended
        // below.
        if (_lastEvent != progress.Message)
        {
            _lastEvent = progress.Message;
            Events.Add(new OperationEvent(DateTimeOffset.Now, text));
        }
        // Suffix example: 400 of 1000 bytes at 200 bytes/s adds sizes, speed and "Kalan:
        // 00:00:03".
        if (progress.DownloadedBytes is { } downloaded && progress.TotalBytes is > 0)
        {
            text += " · " + LauncherUpdateProgressCalculator.FormatBytes(downloaded) + " / " + LauncherUpdateProgressCalculator.FormatBytes(progress.TotalBytes.Value);
            if (progress.SpeedBytesPerSecond is > 0)
            {
                text += " · " + LauncherUpdateProgressCalculator.FormatBytes((long)progress.SpeedBytesPerSecond.Value) + "/sn";
                var remaining = TimeSpan.FromSeconds(Math.Max(0, progress.TotalBytes.Value - downloaded) / progress.SpeedBytesPerSecond.Value);
                text += $" · Kalan: {remaining:hh\\:mm\\:ss}";
            }
        }
        Message = text;
        if (movedStep) Raise(nameof(Step));
        Raise(nameof(BytesText));
        Raise(nameof(SpeedText));
        Raise(nameof(RemainingText));
        Raise(nameof(PercentageText));
        Raise(nameof(ShowsPercentage));
        Raise(nameof(ShowsProgress));
        Changed();
    }

    public void Deny(AccountAccessStatus status, string message, string forumUrl)
    {
        // Status and forum URL are stored even if the run already ended, where `Finish` then does
        // nothing.
        _deniedStatus = status;
        ForumUrl = forumUrl;
        Finish(message, false);
        Raise(nameof(CanRecheckReply));
    }

    /// <summary>
    /// Works regardless of `Active` and logs the message as given, without display conversion.
    /// </summary>
    public void SetRecheckResult(string message)
    {
        Message = message;
        Events.Add(new OperationEvent(DateTimeOffset.Now, message));
        Changed();
    }

    public void Finish(string message, bool success)
    {
        // The first ending wins; later calls leave the outcome unchanged.
        if (!Active) return;
        _successful = success;
        message = LauncherUserMessages.ForDisplay(message);
        Message = message;
        IsIndeterminate = false;
        StageText = success ? "Tamamlandı" : "Tamamlanamadı";
        // Only success forces the final step and 100 percent. A failure keeps the last step and
        // percentage.
        if (success) { Step = 3; Percentage = 100; Raise(nameof(Step)); }
        Active = false;
        Raise(nameof(StatusColor));
        Raise(nameof(Successful));
        Events.Add(new OperationEvent(DateTimeOffset.Now, message));
        Raise(nameof(PercentageText));
        Raise(nameof(ShowsPercentage));
        Raise(nameof(ShowsProgress));
        Changed();
    }

    private void Changed()
    {
        // Incremented on every reported change, giving observers a single value to watch.
        Revision++;
        Raise(nameof(Revision));
    }
}

public sealed record OperationEvent(DateTimeOffset At, string Message)
{
    /// <summary>
    /// 24-hour clock from the stored offset, which the class fills with local time.
    /// </summary>
    public string Time => At.ToString("HH:mm:ss");
}
