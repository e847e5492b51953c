namespace SMSService.Tests
{
    using System;
    using Xunit.Runner.InProc.SystemConsole;

    internal static class Program
    {
        /// <summary>
        /// Mono's queue provider keeps a foreground connection thread, so the runner's result ends
        /// the process.
        /// </summary>
        private static int Main(string[] args)
        {
            Environment.Exit(ConsoleRunner.Run(args).GetAwaiter().GetResult());
            return 0;
        }
    }
}
