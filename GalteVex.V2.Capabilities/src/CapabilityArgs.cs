/*
 * Defines the fixed string keys that callers and providers use to name CapabilityRequest
 * arguments, so both sides agree on argument names.
 */
namespace GalteVex.V2.Capabilities;

/// <summary>
/// The CapabilityRequest.Args vocabulary — ONE key contract for every provider and caller.
/// </summary>
public static class CapabilityArgs
{
    /// <summary>
    /// The chat.answer provider looks arguments up by the literal strings "prompt", "text",
    /// "system" and "model", not through these constants, so it only keeps matching while these
    /// values stay unchanged.
    /// </summary>
    public const string Text = "text";
    public const string Prompt = "prompt";
    public const string System = "system";
    public const string Query = "query";
    public const string Style = "style";
    public const string Voice = "voice";
    public const string Language = "language";
    public const string SourceLanguage = "sourceLanguage";
    public const string TargetLanguage = "targetLanguage";
    public const string AudioFormat = "audioFormat";
    public const string Speed = "speed";
    public const string MaxResults = "maxResults";
    public const string TableName = "tableName";
    public const string NegativePrompt = "negativePrompt";
    public const string Width = "width";
    public const string Height = "height";
    public const string Steps = "steps";
    public const string Count = "count";
    public const string Seed = "seed";
    public const string Model = "model";
    public const string Path = "path";
    public const string Page = "page";
    public const string Dpi = "dpi";
    public const string IncludeAnnotations = "includeAnnotations";
    public const string DetectFaces = "detectFaces";
    public const string Mode = "mode";
    public const string ModeAttended = "attended";
    public const string AttendedSpeedMs = "attendedSpeedMs";
}
