/*
 * Keeps what one library card shows and works out from its LibraryCardActions which routes are
 * offered. Typed choices, a primary open, removal and rectangle selection each depend on which
 * delegates were supplied and on what the location resolves to. StatusBadge and ProjectionError
 * notify through SetProperty, while the computed flags beside them (badge visibility, the
 * projection error flag and the flags tied to unsaved changes) are announced by the setters of the
 * values they read. Static helpers handle thumbnail sizing: they turn the 480-pixel side, the
 * display scaling and a process-wide render scale into a decode width, then keep the aspect ratio
 * within 4096 pixels per side.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteVex.V2.UI.Desktop.Library;

/// <summary>画面に配線した操作。内容に合わせて表示する操作だけ最初から渡す。</summary>
public sealed record LibraryCardActions(
    Action OpenSelected,
    Action<LibraryItemType> OpenAsType,
    Action InspectSelected,
    Action? ReExtract = null,
    Func<string, Task>? RemoveConfirmed = null,
    Action<LibraryItemCardViewModel>? TogglePinned = null);

/// <summary>選択したライブラリ項目の状態。</summary>
public enum LibraryItemLifecycle
{
    Current,
    MetadataOutdated,
    TextChanged,
    NotAccessible,
    NotInstalled,
}

/// <summary>カード1つの表示データ。</summary>
public sealed partial class LibraryItemCardViewModel : ObservableObject
{
    private const int ImageMaximumSide = 480;
    /// <summary>
    /// Fixed for the process by the static constructor and used only by CurrentImageWidth.
    /// </summary>
    private static readonly double ImageRenderScale;

    static LibraryItemCardViewModel()
    {
        var scale = LibraryCardMetrics.InitialRenderScale;
        // An infinite or NaN initial scale becomes 1, and finite ones are kept in 0.5..3.0, so
        // 0.25 becomes 0.5.
        ImageRenderScale = double.IsFinite(scale) ? Math.Clamp(scale, 0.5, 3.0) : 1d;
    }

    public LibraryItemCardViewModel(string displayName, string kind, string location, Bitmap? thumbnail, LibraryCardActions actions)
    {
        // The appearance comes from the kind and the method behind the open delegate, and it is
        // resolved ahead of the argument checks.
        var appearance = LibraryCardAppearance.BestEffort(actions.OpenSelected.Method, kind);
        // When no thumbnail is given, a placeholder for this kind and location stands in.
        thumbnail ??= PlaceholderImage.Create(kind, location);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(location);
        ArgumentNullException.ThrowIfNull(thumbnail);
        ArgumentNullException.ThrowIfNull(actions);
        // Built first so that TypeChoices exists before anything reads HasTypeChoices.
        BuildTypeChoices(actions);

        DisplayName = displayName;
        Kind = kind;
        Location = location;
        Thumbnail = thumbnail;
        Actions = actions;
        TypeDisplayText = appearance.TypeDisplayText;
        HasEditor = actions.OpenAsType is not null;
        // A card offers the primary open if its appearance says so, or if it has a plain open but
        // no typed open.
        UsesPrimaryOpen = appearance.UsesPrimaryOpen || (actions.OpenSelected is not null && actions.OpenAsType is null);
        // False when no type can be read from the location; otherwise true only for types the
        // appearance allows.
        SupportsRectangleSelection = TryGetSelectedType(location, out var selectedType)
            && LibraryCardAppearance.SupportsRectangleSelection(selectedType);
        ReExtractVisible = false;
        // Enablement is decided by the actions given here and does not change later.
        RemoveCommand = new AsyncRelayCommand(RemoveAsync, () => actions.RemoveConfirmed is not null);
    }

    /// <summary>表示名。</summary>
    public string DisplayName { get; }

    /// <summary>カードのサムネイル。</summary>
    public Bitmap Thumbnail { get; set; }

    /// <summary>削除操作。</summary>
    public IAsyncRelayCommand RemoveCommand { get; }

    /// <summary>ピン留めされているか。</summary>
    public bool IsPinned
    {
        get => _isPinned;
        set => SetProperty(ref _isPinned, value);
    }
    private bool _isPinned;

    /// <summary>アイコンは <see cref="TypeDisplayText"/> だけで表す（設計書 8.4）。</summary>
    public string TypeDisplayText { get; set; }

    /// <summary>この項目の文字起こし状態。このF1範囲では Idle 固定（設計書 18.2.17）。</summary>
    public string TranscriptionStatus { get; set; } = "Idle";

    /// <summary>エディタが選択可能なら true。カード全体のクリックは起動状態として残し、詳細階層へは波及しない。</summary>
    public bool HasEditor { get; }

    /// <summary>専用のメイン起動導線があるか。PDF/画像など通常起動のエディタで false とし、未対応表示と混同しない。</summary>
    public bool UsesPrimaryOpen { get; }

    /// <summary>矩形選択編集が可能な型だけ true。パススルーでは未対応として表示し、他型の操作を持ち込まない。</summary>
    public bool SupportsRectangleSelection { get; }

    /// <summary>状態バッジ（失効などはこの表示と通知で示すだけで削除しない）。</summary>
    public string? StatusBadge
    {
        get => _statusBadge;
        // Raises change notification for the badge itself only when the text differs.
        set => SetProperty(ref _statusBadge, value);
    }
    private string? _statusBadge;

    /// <summary>状態バッジを表示するか（失効表示の切り替え用）。</summary>
    public bool IsStatusBadgeVisible => !string.IsNullOrEmpty(StatusBadge);

    /// <summary>最終オープン（ISO 8601）。表示用は <see cref="LastOpenedDisplay"/> を使う。</summary>
    public string? LastOpenedIso { get; set; }

    /// <summary>最終オープン日の表示文字列。</summary>
    public string LastOpenedDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(LastOpenedIso))
            {
                return string.Empty;
            }
            // A string without an offset is taken as UTC. A parsed value shows only its date,
            // using the current culture's separator for "/". A string that cannot be parsed is
            // shown unchanged, and null or empty shows nothing.
            return DateTimeOffset.TryParse(LastOpenedIso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)
                ? value.Date.ToString("yyyy/MM/dd", CultureInfo.CurrentCulture)
                : LastOpenedIso;
        }
    }

    /// <summary>エディタが表示する論点グループ名（必要時に画面が読み込む）。</summary>
    public string? TopicGroup { get; set; }

    /// <summary>再抽出動作へ接続するまでは非表示。</summary>
    public bool ReExtractVisible { get; set; }

    /// <summary>選択済み項目へ明示動作が接続されていなければ、種類を選ぶ入口を表示しない。</summary>
    public bool HasTypeChoices => Actions.OpenSelected is not null && TypeChoices.Length > 1;

    public LibraryItemLifecycle Lifecycle
    {
        get => _lifecycle;
        set
        {
            // Badge and event state are touched only when the lifecycle actually changes.
            if (SetProperty(ref _lifecycle, value))
            {
                // Only the three degraded states carry badge text; Current and NotInstalled leave
                // no badge.
                StatusBadge = value switch
                {
                    LibraryItemLifecycle.MetadataOutdated => Strings.Get("LibraryDetailLifecycleOutdated"),
                    LibraryItemLifecycle.TextChanged => Strings.Get("LibraryDetailLifecycleTextChanged"),
                    LibraryItemLifecycle.NotAccessible => Strings.Get("LibraryDetailLifecycleNotAccessible"),
                    _ => null,
                };
                // Events are available only while the item is Current.
                EventsAreAvailable = value == LibraryItemLifecycle.Current;
                // The badge setter notifies for itself, but its visibility is computed, so it is
                // raised here.
                OnPropertyChanged(nameof(IsStatusBadgeVisible));
            }
        }
    }

    public string? ProjectionError
    {
        get => _projectionError;
        set
        {
            // IsProjectionError is computed from this value and is announced on change.
            if (SetProperty(ref _projectionError, value))
            {
                OnPropertyChanged(nameof(IsProjectionError));
            }
        }
    }

    public bool IsProjectionError => !string.IsNullOrEmpty(ProjectionError);

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set
        {
            // Flipping this value changes summary, commit and event visibility and the re-extract
            // command's enablement, so all of them are refreshed.
            if (SetProperty(ref _hasUnsavedChanges, value))
            {
                OnPropertyChanged(nameof(HasSummary));
                OnPropertyChanged(nameof(CommitVisible));
                OnPropertyChanged(nameof(EventsAreAvailable));
                ReExtractCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>累積別名マッピング（行(1始まり)→別名）。再抽出で新出行を穴あき配列へ足す（契約 6.3）。</summary>
    public IReadOnlyDictionary<int, string>? Slugs
    {
        get => _slugs;
        set => SetProperty(ref _slugs, value);
    }
    private LibraryItemLifecycle _lifecycle = LibraryItemLifecycle.Current;
    private string? _projectionError;
    private bool _hasUnsavedChanges;
    private IReadOnlyDictionary<int, string>? _slugs;


    private void BuildTypeChoices(LibraryCardActions actions)
    {
        // The list depends only on whether a typed open delegate was supplied.
        TypeChoices = LibraryCardAppearance.Choices(actions.OpenAsType is not null);
    }

    private async Task RemoveAsync()
    {
        // Awaits the removal callback with the card's location, or returns at once when none was
        // wired.
        if (Actions.RemoveConfirmed is { } removed)
        {
            await removed(Location);
        }
    }

    /// <summary>削除できるか。</summary>
    public bool CanRemove => Actions.RemoveConfirmed is not null;

    /// <summary>
    /// 「最終オープンが使用状況管理の最終時刻より新しい」ものの本文再取得結果。
    /// 削除されていれば <see cref="ReExtractRemovalResult"/> の行があるかで判定する（契約 6.4）。
    /// </summary>
    public string? StaleNotice { get; set; }

    /// <summary>失効注記を表示するか。</summary>
    public bool StaleNoticeVisible => !string.IsNullOrEmpty(StaleNotice);

    public bool BuyCommitVisible { get; set; }

    /// <summary>状態バッジの書体サイズ。</summary>
    public double StatusBadgeFontSize { get; set; } = 10;

    /// <summary>状態バッジを表示する高さ。</summary>
    public double StatusBadgeHeight { get; set; } = 18;

    /// <summary>再抽出の通知を閉じる（設計書 20.6）。</summary>
    public void DismissReExtractNotice()
    {
        // Hides the notice and clears both the removal result and the stale notice.
        ReExtractNoticeVisible = false;
        ReExtractRemovalResult = null;
        StaleNotice = null;
        // StaleNoticeVisible reads StaleNotice, which has no notification of its own, so it is
        // raised here along with ReExtractNoticeVisible.
        OnPropertyChanged(nameof(ReExtractNoticeVisible));
        OnPropertyChanged(nameof(StaleNoticeVisible));
    }

    /// <summary>PNG バイト列からカード用のサムネイルを作る。</summary>
    public static Bitmap? ThumbnailFromBytes(byte[] content, double displayScaling)
    {
        // The bytes are wrapped read-only, and the stream is disposed on return.
        using var stream = new MemoryStream(content, writable: false);
        // Decodes once at the card width for this display scaling.
        var decoded = Bitmap.DecodeToWidth(stream, CurrentImageWidth(displayScaling));
        // The preferred size for the decoded pixels at scale 1 decides whether a second decode is
        // needed.
        var renderSize = PreferredRenderSizeFor(decoded.PixelSize.Width, decoded.PixelSize.Height, 1d);
        // A match returns the first bitmap; any difference decodes the same bytes again from a new
        // stream at the preferred width.
        return decoded.PixelSize.Width == renderSize.Width && decoded.PixelSize.Height == renderSize.Height
            ? decoded
            : Bitmap.DecodeToWidth(new MemoryStream(content, writable: false), renderSize.Width);
    }

    private static int ScaledImageWidth(int width, double displayScaling)
    {
        // The scale is first bounded by LibraryCardMetrics.
        var effective = LibraryCardMetrics.BoundedScale(displayScaling);
        // Widths below 1 count as 1 and scaling rounds up: 480 at a bounded scale of 1.25 gives
        // 600, and the result stays within 1..4096.
        return Math.Clamp((int)Math.Ceiling(Math.Max(1, width) * effective), 1, 4_096);
    }

    internal static (int Width, int Height) ScaledImageSize(int width, int height, double displayScaling)
    {
        var effective = LibraryCardMetrics.BoundedScale(displayScaling);
        // At a bounded scale of 2, a source 1000 wide gives 2000, while a source 3000 wide would
        // be capped at 4096.
        var scaledWidth = Math.Clamp((int)Math.Ceiling(Math.Max(1, width) * effective), 1, 4_096);
        // The height follows the capped width, so 1000 by 500 at scale 2 gives 2000 by 1000.
        // Dividing by at least 1 avoids division by zero.
        var scaledHeight = (int)Math.Ceiling((double)height * scaledWidth / Math.Max(1, width));
        // The height cap is separate from the width cap, so a very tall source can lose its aspect
        // ratio.
        return (scaledWidth, Math.Clamp(scaledHeight, 1, 4_096));
    }

    internal static int CurrentImageWidth(double displayScaling)
    {
        // The display scaling is bounded, multiplied by the render scale, and that product is
        // bounded once more by ScaledImageWidth.
        return ScaledImageWidth(ImageMaximumSide, LibraryCardMetrics.BoundedScale(displayScaling) * ImageRenderScale);
    }

    internal static (int Width, int Height) PreferredRenderSizeFor(int pixelWidth, int pixelHeight, double displayScaling)
    {
        // Non-positive dimensions give (0, 0) rather than a scaled size.
        return pixelWidth <= 0 || pixelHeight <= 0
            ? (0, 0)
            : ScaledImageSize(pixelWidth, pixelHeight, displayScaling);
    }
}
