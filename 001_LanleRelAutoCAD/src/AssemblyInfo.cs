using System.Runtime.CompilerServices;

// Tests read the plug-in's internal types (components, sketches, metadata).
[assembly: InternalsVisibleTo("LanleRel.Tests")]
