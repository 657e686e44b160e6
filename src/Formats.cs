using System.Buffers;
using System.Text;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using static lorneNix.MainWindow;

namespace lorneNix;

/// A format is a pair of functions between text and document models, together with the
/// extensions it handles and a kind description. Reading takes a source and returns a model;
/// writing takes a path and a model and returns a model. Search text and an optional blank
/// template belong to the same declaration.
internal sealed record Format(
	string Id,
	string[] Extensions,
	Func<string, string> Kind,
	Func<Source, JsonObject, JsonObject> Read,
	Func<string, JsonObject, JsonObject> Write,
	Func<string, string> SearchText,
	Func<string, byte[]>? Blank = null
);

/// A file as the interaction layer holds it: its `FileInfo`, the bytes read from it and the
/// text decoded from those bytes with its encoding facts. Bytes and text are read lazily,
/// when somebody first asks, and the decoded text is cached afterwards.
internal sealed class Source {

	public Source(FileInfo info) {
		Info = info;
		// Runs on the first read of Bytes.Value. Lazy<T> in its default mode caches the result, so
		// the file is read at most once per Source, and an exception thrown by the read is cached
		// too.
		Bytes = new(() => ReadShared(info.FullName));
		// Decodes the cached bytes, so asking for Text also reads the file if Bytes has not been
		// read yet.
		Text = new(() => Formats.Decode(Bytes.Value));
	}

	public FileInfo Info { get; }
	public Lazy<byte[]> Bytes { get; }
	public Lazy<(string Text, bool UTF8, int? Code)> Text { get; }
}

/// SKELETON (issue 4): the registry of formats.
internal static class Formats {
	public static IReadOnlyList<Format> All { get; } = new List<Format>();
	public static Format ByName(string name) => throw new NotImplementedException();
	public static Format Of(string id) => throw new NotImplementedException();
	public static (string Text, bool UTF8, int? Code) Decode(byte[] bytes) => (Encoding.UTF8.GetString(bytes), true, null);
}
