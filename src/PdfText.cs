/*
 * Extracts plain text from a file by copying its bytes into a shell memory stream, loading that
 * stream into a COM object created from a CLSID, and pulling text through that object's IFilter
 * interface one chunk at a time. The text pieces of each chunk are joined. Listed compatibility
 * characters are rewritten and whitespace runs are collapsed. Each text chunk becomes one line of
 * the returned string. The native buffer, the filter and the stream are released in a finally
 * block.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace lorneNix;

static class PdfText
{
    static readonly Guid WindowsPdfFilter = new("6C337B26-3E38-4F98-813B-FBA18BAB64F5");
    const uint InitFlags = 1 | 2 | 4 | 8;              //canon paragraphs, hard line breaks, canon hyphens, canon spaces
    const int ChunkText = 1;                            //stat chunk flag
    const int EndOfChunks = unchecked((int)0x80041700); //FILTER_E_END_OF_CHUNKS
    const int NoMoreText = unchecked((int)0x80041701);  //FILTER_E_NO_MORE_TEXT
    const int NoText = unchecked((int)0x80041705);      //FILTER_E_NO_TEXT
    const int EmbeddingUnavailable = unchecked((int)0x80041707);
    const int LinkUnavailable = unchecked((int)0x80041708);
    const int LastText = 0x41709;                       //FILTER_S_LAST_TEXT
    const int BufferChars = 8192;

    /// <summary>
    /// Group 1 matches runs of the listed characters, which the replacement folds with NFKC. Group
    /// 2 matches runs of one further character, which instead gets the two-character replacement
    /// written in the lambda rather than NFKC.
    /// </summary>
    static readonly Regex Plain = new("([\\u00a0\\u00b5\\u037e\\u0eb3\\u2000-\\u200a\\u202f\\u2126\\ufb00-\\ufb04\\ufb06\\ufb20-\\ufb36\\ufb38-\\ufb3c\\ufb3e\\ufb40-\\ufb41\\ufb43-\\ufb44\\ufb46-\\ufba1\\ufba4-\\ufba9\\ufbae-\\ufbb1\\ufbd3-\\ufbdc\\ufbde-\\ufbe7\\ufbea-\\ufbf8\\ufbfc-\\ufbfd\\ufc00-\\ufc5d\\ufc64-\\ufcf1\\ufcf5-\\ufd3d\\ufd88\\ufdf4\\ufdfa-\\ufdfb\\ufe71\\ufe77\\ufe79\\ufe7b\\ufe7d]+)|(\\ufb05+)");

    /// <summary>
    /// Sequential layout matching the native region struct, which BindRegion takes by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FilterRegion { public uint idChunk, start, extent; }

    /// <summary>
    /// PreserveSig makes failure and status HRESULTs such as end-of-chunks come back as return
    /// values instead of exceptions. Method order must match the native vtable.
    /// </summary>
    [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFilter
    {
        [PreserveSig] int Init(uint flags, int attributeCount, nint attributes, out uint filterFlags);
        [PreserveSig] int GetChunk(out StatChunk chunk);
        [PreserveSig] int GetText(ref uint size, nint buffer);
        [PreserveSig] int GetValue(out nint value);
        [PreserveSig] int BindRegion(FilterRegion region, ref Guid iid, out nint unknown);
    }
    /// <summary>
    /// Methods without PreserveSig throw on a failing HRESULT. Declaration order must match the
    /// vtable, with GetClassID first.
    /// </summary>
    [ComImport, Guid("00000109-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPersistStream
    {
        void GetClassID(out Guid classId);
        [PreserveSig] int IsDirty();
        void Load(System.Runtime.InteropServices.ComTypes.IStream stream);
        void Save(System.Runtime.InteropServices.ComTypes.IStream stream, [MarshalAs(UnmanagedType.Bool)] bool clearDirty);
        void GetSizeMax(out long size);
    }
    /// <summary>
    /// Field order and sizes must match the native chunk struct; only flags is read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct StatChunk
    {
        public uint idChunk;
        public int breakType, flags;
        public uint locale;
        public Guid propertySet;
        public uint propertyKind;
        public nint property;
        public uint idChunkSource, startSource, lengthSource;
    }

    [DllImport("shlwapi.dll")]
    static extern System.Runtime.InteropServices.ComTypes.IStream SHCreateMemStream(byte[] bytes, uint size);

    public static string Read(string path)
    {
        var bytes = MainWindow.ReadShared(path);
        // A null stream is treated as an allocation failure.
        var stream = SHCreateMemStream(bytes, (uint)bytes.Length)
                     ?? throw new OutOfMemoryException();
        object? filter = null;
        // BufferChars UTF-16 characters take two bytes each.
        var buf = Marshal.AllocCoTaskMem(BufferChars * 2);
        try
        {
            // throwOnError makes an unregistered CLSID throw instead of yielding null.
            filter = Activator.CreateInstance(Type.GetTypeFromCLSID(WindowsPdfFilter, throwOnError: true)!)!;
            ((IPersistStream)filter).Load(stream);
            var f = (IFilter)filter;
            Marshal.ThrowExceptionForHR(f.Init(InitFlags, 0, 0, out _));

            var lines = new List<string>();
            while (true)
            {
                var hr = f.GetChunk(out var chunk);
                // End of chunks is the loop's only normal exit; chunks whose embedding or link is
                // unavailable are skipped, and any other failure throws.
                if (hr == EndOfChunks) break;
                if (hr == EmbeddingUnavailable || hr == LinkUnavailable) continue;
                Marshal.ThrowExceptionForHR(hr);
                // Chunks without the text flag are skipped and their content is never read.
                if ((chunk.flags & ChunkText) == 0) continue;

                var chunkText = new StringBuilder();
                do
                {
                    // Reset before each call because GetText replaces the value with the number of
                    // characters it wrote.
                    uint chars = BufferChars;
                    hr = f.GetText(ref chars, buf);
                    // These codes end the current chunk without appending anything.
                    if (hr == NoMoreText || hr == NoText) break;
                    Marshal.ThrowExceptionForHR(hr);
                    chunkText.Append(Marshal.PtrToStringUni(buf, (int)chars));
                } while (hr != LastText);

                // For example, a chunk split across two GetText calls as "foo  \r\n" and " bar"
                // becomes the single line "foo bar" after the whitespace collapse and Trim below.
                var text = Plain.Replace(chunkText.ToString(), m =>
                    m.Groups[1].Success ? m.Value.Normalize(NormalizationForm.FormKC) : m.Value.Replace("ﬅ", "ſt"));
                // A chunk that yields no text still adds an empty line.
                lines.Add(Regex.Replace(text, "\\s+", " ").Trim());
            }
            return string.Join("\n", lines);
        }
        finally
        {
            Marshal.FreeCoTaskMem(buf);
            if (filter != null) Marshal.ReleaseComObject(filter);
            Marshal.ReleaseComObject(stream);
        }
    }
}
