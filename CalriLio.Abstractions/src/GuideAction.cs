namespace CalriLio.Abstractions
{
    /// <summary>ガイドタスクが実行する操作（UIPilot に渡すコマンドの素）。
    /// 実体（画面セレクタ・ボタン名）はアプリ側が解決するのでここでは不透明トークンで運ぶ。</summary>
    public sealed record GuideAction(
        GuideActionKind Kind,
        string? TargetScreen = null,
        string? ControlKey = null,
        string? Value = null,
        string? LabelKey = null);
}
