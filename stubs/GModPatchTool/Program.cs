// Stand-in for the video-fix tool (GModPatchTool), an outside Windows program that no registry
// serves. It patches nothing: it prints what it was started with and waits for Enter. A release
// embeds the real tool under the same resource name in its place.
using System;

internal static class Program
{
    private static void Main(string[] args)
    {
        Console.WriteLine("GModPatchTool stand-in: the real video-fix tool is not part of this build.");
        Console.WriteLine("Arguments: " + string.Join(" ", args));
        Console.WriteLine("Folder: " + Environment.CurrentDirectory);
        Console.WriteLine("Press Enter to close.");
        Console.ReadLine();
    }
}
