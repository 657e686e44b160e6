namespace lorneNix;

/// <summary>The few .NET Core members the code uses that neither net48 nor Polyfill has.</summary>
internal static class Net48
{
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(FileAttributes)
    {
        public static FileAttributes None => 0;
    }

    public static int Count(this ReadOnlySpan<char> span, char value)
    {
        int n = 0;
        foreach (char c in span) if (c == value) n++;
        return n;
    }
}
