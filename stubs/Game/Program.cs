// The stand-in game program: hands the arguments to the stand-in game (StandIn.Host) and feeds it
// commands from standard input, one a line.
static class Program
{
    static int Main(string[] args) => StandIn.Host.Main(args, System.Console.In, System.Console.Out);
}
