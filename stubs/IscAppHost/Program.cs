// Small replacement for the bus gateway's app host (program start), which can't be had here.
using System;
using System.IO;
using System.Reflection;
using IIscAppLoaderInterfaces;
using log4net;
using log4net.Config;

namespace IscAppHost
{
    /// <summary>
    /// Loads EChargeIIApp.IscApp, calls Init and Run, feeds typed lines `CO VALUE` into
    /// OnValueReceived and calls Exit on `quit` or at the end of input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Used when no app path is given; relative to the current directory (the repository root).
        /// </summary>
        private const string DefaultAppPath = "003_EChargeIIApp/bin/Debug/net48/EChargeIIApp.dll";

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Program));

        public static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine($"usage: IscAppHost.exe <parameter-file> [<EChargeIIApp.dll path, default {DefaultAppPath}>]");
                return 1;
            }

            XmlConfigurator.Configure();

            var appPath = Path.GetFullPath(args.Length > 1 ? args[1] : DefaultAppPath);
            var appDirectory = Path.GetDirectoryName(appPath);
            // The app's dependencies (ChargePoint.dll, DLM.dll, ...) lie beside it.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                var candidate = Path.Combine(appDirectory, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };

            Logger.Info($"Loading {appPath}");
            var app = (IIscAppV2)Activator.CreateInstance(Assembly.LoadFrom(appPath).GetType("EChargeIIApp.IscApp", true));
            var connector = new HostConnector(app, args[0]);

            app.Init(connector);
            app.Run();

            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                {
                    break;
                }
                if (line.Length == 0)
                {
                    continue;
                }

                var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || !uint.TryParse(parts[0], out var coId))
                {
                    Console.Error.WriteLine("expected: <co> <value>, or quit");
                    continue;
                }
                connector.Send(coId, HostConnector.ParseValue(parts[1]));
            }

            app.Exit();
            return 0;
        }
    }
}
