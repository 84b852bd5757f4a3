namespace BrabeVio.Services.TexturePacks;

/// <summary>A pack could not be added or applied; Title heads the toast that reports it.</summary>
public sealed class TexturePackException : Exception
{
    public string Title { get; }

    public TexturePackException(string message, string title) : base(message)
    {
        Title = title;
    }
}
