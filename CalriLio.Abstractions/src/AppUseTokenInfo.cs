using System;

namespace CalriLio.Abstractions
{
    /// <summary>App-Use MCP トークン 1 件分の情報（UI 側の表示・管理用）。
    /// UI 配信された保管場所のクレデンシャル（Bearer 値 + スコープ + 識別ラベル）を保持する。
    /// Bearer 値そのもの（秘密鍵）を含むため、ハンドオフ文字列 / 履歴 / ログに載せない。</summary>
    public sealed record AppUseTokenInfo(
        string Bearer,
        AppUseTokenScope Scope,
        string Label,
        DateTimeOffset IssuedAt);
}
