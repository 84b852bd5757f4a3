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
    /// A change is either scoped or plain. A scoped change's Lead is its scope and a space, so the
    /// text follows it on the line; a plain one's Lead is the empty string, so the template never
    /// binds null for Lead. Plain always carries the change's text.
    /// </summary>
    public ChangelogChangeViewModel(ChangelogChange change)
    {
        Section = change.Section;
        // The badge text is computed once here, so a later edit to the section would not update
        // it.
        Badge = ChangelogSections.BadgeText(change.Section);
        Lead = change.Lead is null ? "" : change.Lead + " ";
        Plain = change.Text;
    }

    public string Section { get; }
    public string Badge { get; }
    /// <summary>Bold scope of a scoped change, e.g. "ui: " for "**ui:** fix"; empty for a plain one.</summary>
    public string Lead { get; }
    /// <summary>The change's text, shown after <see cref="Lead"/>.</summary>
    public string Plain { get; }
}
