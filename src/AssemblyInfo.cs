[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("lorneNix.Tests")]
