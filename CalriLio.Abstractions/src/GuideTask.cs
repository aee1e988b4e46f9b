using System.Collections.Generic;

namespace CalriLio.Abstractions
{
    /// <summary>ユースケース単位の作業手順（`01 作業案内` §3.2 / §5）。副作用を持たない宣言ブロックで、
    /// 評価タイミング / 進行 / UI 表示の解決はアプリ内の Guidance プロバイダが担う。</summary>
    public sealed record GuideTask(
        string Id,
        string TitleKey,
        GuideCondition Condition,
        IReadOnlyList<GuideAction> Actions,
        bool ManualCompletable = false);
}
