namespace GalteVex.V2.BackgroundWork;

/// <summary>The background-work policy shared by every app of the suite.</summary>
public interface ISuiteWorkPolicyStore
{
    bool IsAvailable { get; }

    SuiteWorkPolicyDocument Read();

    Task WriteAsync(SuiteWorkPolicyDocument document);
}
