/*
 * Immutable recorder settings with value equality; by default no key filter, no poll interval,
 * read calls excluded and PollBatchMax 200.
 */
namespace CalriLio.Sdk.Recording;

public sealed record FlowRecorderOptions(
    string? ElementKeyFilter = null,
    bool IncludeReadCalls = false,
    TimeSpan? PollInterval = null,
    int PollBatchMax = 200);
