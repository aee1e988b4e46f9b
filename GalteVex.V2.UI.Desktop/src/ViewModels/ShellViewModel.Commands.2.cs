/*
 * Commands that bring a work-area section forward through Activate, close the work area, or reset
 * tool history, plus option flags for editing on the registration page. CloseWorkArea and
 * ResetToolHistory drop the same cached state; ResetToolHistory also clears the work area's
 * history first and calls the reset callback last.
 */
using GalteVex.V2.Identity;
using CommunityToolkit.Mvvm.Input;
using SukiUI.Dialogs;
using SukiUI.Enums;

namespace GalteVex.V2.UI.Desktop.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>資料ライブラリを前面に出す（設計書 F3）。</summary>
    [RelayCommand]
    private void OpenLibrary() => Activate("NavLibrary", (page, _) => page.OpenLibrary());

    /// <summary>AI API を前面に出す。</summary>
    [RelayCommand]
    private void OpenRegistration() => Activate("NavRegistration", (page, _) => page.OpenRegistration());

    /// <summary>AI API 使用を前面に出す。</summary>
    [RelayCommand]
    private void OpenAppUse() => Activate("NavAppUse", (page, help) => page.OpenAppUse(help));

    /// <summary>作業画面を隠し、メニューと本体部だけの表示へ戻す。</summary>
    [RelayCommand]
    private void CloseWorkArea()
    {
        // Dropping the cached work area means the next Activate builds a new one.
        _appUse = null;
        _extensions = null;
        _pendingRoute = null;
        _appLocation = null;
        _helpText = null;
        AppLocation = null;
        // ShowWorkArea is derived, so it is announced after the reset.
        OnPropertyChanged(nameof(ShowWorkArea));
    }

    /// <summary>右下の利用者種別表示から、アプリ管理者側のサイン操作へ誘導するための自由記述層の入口。</summary>
    [RelayCommand]
    private void OpenSignFromExecutionUser() => OpenChat();

    /// <summary>資料ライブラリへ戻る。</summary>
    [RelayCommand]
    private void ResetToolHistory()
    {
        // History is cleared on the old work area before the reference is dropped, because it
        // cannot be reached afterwards.
        _appUse?.ResetHistory();
        _appUse = null;
        _extensions = null;
        _pendingRoute = null;
        _appLocation = null;
        _helpText = null;
        AppLocation = null;
        // The external reset runs after the local state is cleared.
        _resetHistory?.Invoke();
        OnPropertyChanged(nameof(ShowWorkArea));
    }
}

internal sealed class RegistrationPageSecurityOptions
{
    public bool? Unlocked { get; init; }
    /// <summary>
    /// Name and path editing default to allowed, the other flags default to false, and Unlocked
    /// defaults to null.
    /// </summary>
    public bool CanEditAppName { get; init; } = true;
    public bool CanManagePath { get; init; } = true;
    /// <summary>登録フォームとOCIの編集を、利用管理者の上書きパスコード解除方法で記録できるようにする。</summary>
    public bool CanEditRegistrationForms { get; init; }
    /// <summary>利用機能の詳細設定だけは、解除済みの利用管理者でも引き続き制限する。</summary>
    public bool CanEditApplicationOperation { get; init; }
}
