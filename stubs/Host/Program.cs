// The start: sets the phone scene, launches the app (or runs the line given as arguments), then runs typed lines.
namespace Host;

public static class Program
{
    public static void Main(string[] args)
    {
        using var scene = new Scene();
        scene.Launch(string.Join(' ', args));
        while (Console.ReadLine() is { } line && scene.Run(line)) { }
    }
}
