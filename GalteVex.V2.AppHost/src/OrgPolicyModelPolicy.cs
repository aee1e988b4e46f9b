using GalteVex.V2.Core.Engine;
using GalteVex.V2.Core.Policy;

namespace GalteVex.V2.AppHost;

/// <summary>
/// The org policy's <b>provider gate</b> as an <see cref="IOrgModelPolicy"/>.
/// rfc-org-policy.md §2.3 names the <c>allowed_providers</c> gate — "its members may
/// use only [my Azure OpenAI]" — so the client enforces it at the single chokepoint:
/// the <see cref="IModelMetadataProvider"/> cloud profiles delegate here, which covers
/// chat clients, embeddings, training, and explain (one check, nowhere missed).
///
/// <para>Vocabulary: platform.org_policy.allowed_providers is the licensing
/// <c>PROVIDERS</c> family (openai/anthropic/azure/google/groq/mistral) — NOT the
/// model-id vendor family the server's <c>ProviderAllowed</c> filter still speaks
/// (rfc-org-policy.md §2.3); this gate uses the policy's own vocabulary.</para>
///
/// <para>Scope rules (so the gate can never strand a user): it restricts ONLY cloud
/// runtimes — local models are never subject to org policy (§2.3 "Local/provisioned
/// models are out of scope"), and nothing is enforced until a signed-in org actually
/// ships a non-empty allowlist ("unlisted = all allowed", §2.3).</para>
/// </summary>
public sealed class OrgPolicyModelPolicy : IOrgModelPolicy
{
    private readonly IOrgPolicyClient _policy;

    public OrgPolicyModelPolicy(IOrgPolicyClient policy) => _policy = policy;

    public void Ensure(ModelKey key)
    {
        // Anything not prefixed "cloud-" is treated as local and never gated.
        if (!key.RuntimeId.StartsWith("cloud-", StringComparison.OrdinalIgnoreCase)) return;
        var allowed = _policy.CurrentPolicy?.AllowedProviders;
        if (allowed is null || allowed.Count == 0) return; // no allowlist = all allowed
        // A cloud runtime missing from the map passes unchecked, even when an allowlist is
        // present.
        if (!RuntimeToVocabulary.TryGetValue(key.RuntimeId, out var term)) return;

        // An entry matches either by vocabulary term or by the raw runtime id. For example,
        // "azure" and "cloud-azure-openai" both admit cloud-azure-openai.
        foreach (var a in allowed)
            if (string.Equals(a, term, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, key.RuntimeId, StringComparison.OrdinalIgnoreCase))
                return;

        throw new OrgPolicyRestrictedException(key,
            $"Your organization's policy does not allow the '{term}' cloud provider.");
    }

    /// <summary>Runtime → the policy vocabulary term (PROVIDERS family of
    /// licensing_store.docs.py).</summary>
    private static readonly IReadOnlyDictionary<string, string> RuntimeToVocabulary =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["cloud-openai"] = "openai",
            ["cloud-azure-openai"] = "azure",
            ["cloud-anthropic"] = "anthropic",
            ["cloud-gemini"] = "google",
            ["cloud-mistral"] = "mistral",
            ["cloud-groq"] = "groq",
        };
}
