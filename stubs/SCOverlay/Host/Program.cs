// Stand-in for the overlay host program: starts the add-on DLL named on the command line inside
// StandInHost and reads the host's commands from standard input.
namespace SCOverlay.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: SCOverlay.Host.exe <add-on dll>");
                return 2;
            }
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCOverlay");
            var host = new StandInHost(Console.Out, dataFolder);
            host.Start(StandInHost.LoadAddon(args[0]));
            host.Run(Console.In);
            // Add-on threads left running (capture queue, timers) do not keep the host alive.
            Environment.Exit(0);
            return 0;
        }
    }
}
