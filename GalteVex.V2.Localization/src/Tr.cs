using System;

namespace GalteVex.V2.Localization;

/// <summary>
/// Service locator pattern. Injecting the localizer
/// into every ViewModel for 403 call sites is impractical; the static accessor
/// is exposed but throws clearly if the service hasn't been initialized via
/// <see cref="Initialize"/> at app startup, or via
/// <see cref="InitializeForTesting"/> in unit-test fixtures.
///
/// Test fixtures MUST call <see cref="InitializeForTesting"/> in their
/// [SetUp]: a fallback to English-no-wrap would silently mask pseudo-loc
/// regressions, which is the entire reason the Tr.* accessor throws on
/// missing initialization. Use <see cref="Reset"/> in [TearDown] to drop
/// the test service so the next fixture starts clean.
/// </summary>
public static class Tr
{
    private static ILocalizationService? s_service;

    /// <summary>
    /// Set the production service. Calling twice will overwrite
    /// (last-wins) — tests should prefer <see cref="InitializeForTesting"/>
    /// which has the same semantics but reads more clearly in fixtures.
    /// </summary>
    public static void Initialize(ILocalizationService service)
    {
        if (service is null)
        {
            throw new ArgumentNullException(nameof(service));
        }
        // A volatile write and read let other threads see a newly set or reset service without a
        // lock.
        System.Threading.Volatile.Write(ref s_service, service);
    }

    /// <summary>
    /// Test-only configuration. Semantically identical to
    /// <see cref="Initialize"/> but documents intent at the call site so
    /// reviewers don't have to inspect each [SetUp] to tell production
    /// wiring from test wiring. Pair with <see cref="Reset"/> in
    /// [TearDown].
    /// </summary>
    public static void InitializeForTesting(ILocalizationService service) => Initialize(service);

    /// <summary>
    /// Clear the singleton. Intended for test fixtures' [TearDown] and for
    /// any post-trim disposal path. After this call, <see cref="Get(string)"/>
    /// throws until <see cref="Initialize"/> or
    /// <see cref="InitializeForTesting"/> runs again.
    /// </summary>
    public static void Reset() =>
        System.Threading.Volatile.Write(ref s_service, null);

    public static string Get(string key)
    {
        // The service is read once into a local, so a concurrent Reset can't null it between the
        // check and the call.
        var svc = System.Threading.Volatile.Read(ref s_service);
        if (svc is null)
        {
            throw new InvalidOperationException(
                "Tr.Initialize has not been called. " +
                "Production: composition root must register ILocalizationService and call Tr.Initialize. " +
                "Tests: call Tr.InitializeForTesting in your [SetUp].");
        }

        return svc.Get(key);
    }

    public static string Get(string key, params object[] args)
    {
        var svc = System.Threading.Volatile.Read(ref s_service);
        if (svc is null)
        {
            throw new InvalidOperationException(
                "Tr.Initialize has not been called. See Tr.Get(string) for context.");
        }

        return svc.Get(key, args);
    }

    /// <summary>The currently wired service, or null. Used by widgets to subscribe.</summary>
    public static ILocalizationService? Current => System.Threading.Volatile.Read(ref s_service);
}
