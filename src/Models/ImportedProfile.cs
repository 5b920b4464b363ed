/*
 * An immutable record for a profile picked for import: its id, name, configuration text and mode.
 */
namespace BelriRel.App.Models;

internal sealed record ImportedProfile(string Id, string Name, string ConfigText, string Mode);
