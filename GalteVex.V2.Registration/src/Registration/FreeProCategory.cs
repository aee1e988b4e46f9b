/*
 * One Free-Pro category listed in eligibility results: an identifier and its description.
 */
namespace GalteVex.V2.Registration;

public sealed record FreeProCategory(string Id, string Description);
