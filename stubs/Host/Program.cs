/*
 * The example host: the program users start. It loads both mods and plays the game's part.
 */
namespace MultiFarm.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine("MultiFarm example host");
        return 0;
    }
}
