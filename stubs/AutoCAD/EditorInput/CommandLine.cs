// Stand-in for AutoCAD's command line: where the editor reads answers and writes messages. The host
// program points it at its input and output; SendStringToExecute queues lines read first.
namespace Autodesk.AutoCAD.EditorInput;

internal static class CommandLine
{
    internal static TextReader In { get; set; } = Console.In;
    internal static TextWriter Out { get; set; } = Console.Out;
    internal static Queue<string> Pending { get; } = new();

    /// <summary>Set when a prompt is cancelled; the host reads and clears it per command.</summary>
    internal static bool Cancelled { get; set; }

    /// <summary>Puts lines before all other input, e.g. the words typed after a command name.</summary>
    internal static void PushFront(IEnumerable<string> lines)
    {
        var rest = lines.Concat(Pending).ToList();
        Pending.Clear();
        rest.ForEach(Pending.Enqueue);
    }

    internal static string? ReadLine() => Pending.Count > 0 ? Pending.Dequeue() : In.ReadLine();

    internal static void Write(string text) => Out.Write(text);

    /// <summary>Shows the prompt, reads the answer and echoes it; null when cancelled or input ended.</summary>
    internal static string? Ask(string message)
    {
        Write(message);
        string? line = ReadLine()?.Trim();
        Write(line ?? "*Cancel*");
        if (line is null || line.Equals("*Cancel*", StringComparison.OrdinalIgnoreCase))
        {
            Cancelled = true;
            return null;
        }
        return line;
    }
}
