using System;

namespace ValheimHost
{
    /// <summary>Starts the stand-in game with both plugins and runs the commands read from standard input.</summary>
    public static class Program
    {
        public static void Main()
        {
            var host = new HostSession(System.Console.Out);
            host.Start();
            string line;
            while ((line = System.Console.ReadLine()) != null)
                host.Execute(line);
        }
    }
}
