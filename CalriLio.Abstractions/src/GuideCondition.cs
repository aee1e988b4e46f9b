/*
 * Holds a guide task's completion condition as a kind plus optional Key and Value strings, with
 * shared instances for the Always and Manual kinds and factories that fill Key for the others.
 */
namespace CalriLio.Abstractions
{
    /// <summary>ガイドタスクの完了条件（
    /// `01 作業案内` §3.2 / `11 ユースケース/完了条件`）。副作用のない純粋な照会で、
    /// ガイダンス本体が参照する識別子だけを運ぶ。</summary>
    public sealed record GuideCondition(
        GuideConditionKind Kind,
        string? Key = null,
        string? Value = null)
    {
        /// <summary>常に成立する条件。</summary>
        public static GuideCondition AlwaysTrue { get; } = new(GuideConditionKind.Always);

        /// <summary>ユーザーの明示コマンドでのみ完了。</summary>
        public static GuideCondition ManualOnly { get; } = new(GuideConditionKind.Manual);

        /// <summary>
        /// The control key goes in Key, and Value stays null.
        /// </summary>
        public static GuideCondition ControlNonEmpty(string controlKey) =>
            new(GuideConditionKind.ControlNonEmpty, Key: controlKey);

        /// <summary>
        /// This is the only factory that sets both Key and Value.
        /// </summary>
        public static GuideCondition ConfigEquals(string key, string value) =>
            new(GuideConditionKind.ConfigKeyEquals, Key: key, Value: value);

        public static GuideCondition EventFired(string eventName) =>
            new(GuideConditionKind.EventFired, Key: eventName);

        /// <summary>
        /// The signal goes in Key, so record equality compares two Custom conditions by their
        /// signal.
        /// </summary>
        public static GuideCondition Custom(string signal) =>
            new(GuideConditionKind.Custom, Key: signal);
    }
}
