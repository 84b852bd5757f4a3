/*
 * One clip row in a list: name, size text and done flag are fixed, and only the selection can
 * change afterwards.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrabeVio.ViewModels;

public sealed partial class UpscaleClipItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public UpscaleClipItem(string name, string sizeText, bool isDone)
    {
        Name = name;
        SizeText = sizeText;
        IsDone = isDone;
        // Unfinished clips start selected and done ones start cleared.
        _isSelected = !isDone;
    }

    public string Name { get; }

    public string SizeText { get; }

    public bool IsDone { get; }

    public string Note => IsDone ? "done" : SizeText;
}
