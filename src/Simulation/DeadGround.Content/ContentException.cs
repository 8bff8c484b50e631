namespace DeadGround.Content;

/// <summary>A content document that cannot be played; the message names the file and the entry.</summary>
public sealed class ContentException : Exception
{
    public ContentException(string message)
        : base(message)
    {
    }
}
