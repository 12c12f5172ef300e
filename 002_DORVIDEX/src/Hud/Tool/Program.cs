/*
 * Entry point of the HUD tool: prints the help text and exits with 1 for no arguments or 0 for
 * --help, otherwise runs the tool and reports any exception's message with exit code 1.
 */
namespace DORVIDEX.Hud.Tool;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args is [] or ["--help"])
        {
            Console.WriteLine(HudToolApplication.Help);
            return args.Length == 0 ? 1 : 0;
        }
        try
        {
            return await HudToolApplication.RunAsync(args);
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
