namespace lorneNix;

internal static partial class Docx
{
    /// <summary>
    /// One run of document content with its inline formatting flags and link target.
    /// </summary>
    private sealed record Piece(string Kind, string Text, bool Bold, bool Italic, bool Struck, string Link);
}
