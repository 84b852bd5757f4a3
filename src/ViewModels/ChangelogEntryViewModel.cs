using System.Collections.Generic;
using System.Linq;
using BrabeVio.Helpers;
using BrabeVio.Models;

namespace BrabeVio.ViewModels;

/// <summary>
/// One version in the changelog list, with its signed-header badges pre-resolved
/// so the template binds plain text.
/// </summary>
public sealed class ChangelogEntryViewModel
{
    public ChangelogEntryViewModel(ChangelogEntry entry)
    {
        Version = entry.Version;
        Title = entry.Title;
        Date = entry.Date;
        // Changes are projected into a list once at construction. Later edits to the entry's list
        // are not reflected.
        Changes = entry.Changes.Select(c => new ChangelogChangeViewModel(c)).ToList();
    }

    public string Version { get; }
    public string Title { get; }
    public string Date { get; }
    public IReadOnlyList<ChangelogChangeViewModel> Changes { get; }
}

/// <summary>Resolves the badge label (singular/plural) once at bind time.</summary>
public sealed class ChangelogChangeViewModel
{
    /// <summary>
    /// A change is either signed or plain. When Lead is present the item text is dropped and Plain
    /// is empty. When Lead is absent, Lead becomes the empty string and the text goes to Plain, so
    /// the template never binds null for Lead.
    /// </summary>
    public ChangelogChangeViewModel(ChangelogChange change)
    {
        Section = change.Section;
        // The badge text is computed once here, so a later edit to the section would not update
        // it.
        Badge = ChangelogSections.BadgeText(change.Section);
        Lead = change.Lead ?? "";
        Plain = change.Lead is null ? change.Text : "";
    }

    public string Section { get; }
    public string Badge { get; }
    /// <summary>Bold handle (author/crew) of signed entries, e.g. the handle in "handle — text".</summary>
    public string Lead { get; }
    /// <summary>Item text only for the plain style; empty when <see cref="Lead"/> carries the handle.</summary>
    public string Plain { get; }
}
