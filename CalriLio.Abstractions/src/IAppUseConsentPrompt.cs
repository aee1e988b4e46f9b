using System.Text.Json;

namespace CalriLio.Abstractions;

/// <summary>Supplies the interactive consent UI; non-interactive runs get none (-> denial).</summary>
public interface IAppUseConsentPrompt
{
    /// <summary>Runs the consent UI; a null prompt means non-interactive.</summary>
    Task<ConsentDecision> RequestAsync(ConsentRequest request, CancellationToken ct);
}
