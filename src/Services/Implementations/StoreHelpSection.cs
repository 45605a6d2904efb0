/*
 * Holds the title and body text of one help section.
 */
namespace LanriRel.Services.Implementations;
internal sealed record StoreHelpSection(string Title,string Body);
