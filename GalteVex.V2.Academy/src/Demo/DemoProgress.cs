using GalteVex.V2.Academy.Content;

namespace GalteVex.V2.Academy.Demo
{
    /// <summary>observable progress of a demo run</summary>
    public sealed record DemoProgress(
        string Phase,
        int StepIndex = -1,
        DemoStep Step = null,
        DemoAvailability Availability = DemoAvailability.Ready,
        string Detail = null);
}
