// Stands in for Polyfill's ProcessStartInfo.ArgumentList, which joins the arguments by Windows'
// rules. Mono starts a child by splitting Arguments as a POSIX shell does (quotes, backslashes),
// so here each argument goes between single quotes, and a single quote in it as '\''.
namespace Polyfills;

using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

static partial class Polyfill
{
    static readonly ConditionalWeakTable<ProcessStartInfo, QuotedArguments> quotedArguments = new();

    extension(ProcessStartInfo target)
    {
        public Collection<string> ArgumentList => quotedArguments.GetValue(target, key => new QuotedArguments(key));
    }

    internal sealed class QuotedArguments(ProcessStartInfo owner) : Collection<string>
    {
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Sync(); }
        protected override void SetItem(int index, string item) { base.SetItem(index, item); Sync(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Sync(); }
        protected override void ClearItems() { base.ClearItems(); Sync(); }
        void Sync() => owner.Arguments = string.Join(" ", this.Select(a => "'" + a.Replace("'", "'\\''") + "'"));
    }
}
