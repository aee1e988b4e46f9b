/*
 * Lists the four kinds an issue can be filed under.
 */
namespace GalteVex.V2.IssueTracking.Services;

public enum IssueCategory
{
    Bug,
    Idea,
    Question,
    Other,
}
