// Example host: does the architecture kernel's part for the Ps2OBParametersManager brick with the
// stand-ins of stubs/, then drives the brick through its port with commands read from standard input.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ArchitectureLayer.Architecture;
using DD.SysDev.Architecture;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;
using Ps2OBParametersManager;

namespace Ps2OBHost
{
    /// <summary>
    /// Console host of the Ps2 option board parameters manager.
    /// </summary>
    public static class Program
    {
        private const string SYSTEM_DEVICE_PATH = "{0}#SystemDeviceModule#SystemDeviceModule.DD.SystemDevice";

        private const string PROCESS_PARAMETER_MODIFIED = "MDL#Environment|CFG#States|CFG#ApplicativeStates|ATB#ProcessParameterModified";

        private const string COMMANDS = "commands: show | set <attribute path> <value> | reset | inhibit on|off | consistency on|off | release";

        /// <summary>
        /// Loads the brick from its configuration, model and optional saved data, then runs the commands.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Ps2OBHost <configuration.xml> <model.xml> [saved-data.xml]");
                return 1;
            }

            // The configuration's paths are relative to its own folder.
            string[] files = args.Select(Path.GetFullPath).ToArray();
            // This must stay after every argument has been made absolute, because Path.GetFullPath
            // resolves against the current directory, so the model and saved-data paths are still
            // taken relative to where the host was started.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(files[0]));

            Kernel kernel = new Kernel("Ps2OBHost");
            DeviceBrick systemDevice = new DeviceBrick();
            // The device is registered under the formatted path before the brick gets the kernel
            // and loads, so it is already in the elements provider during loading.
            kernel.ElementsProvider.Register(string.Format(SYSTEM_DEVICE_PATH, kernel.DomainId), systemDevice);
            Ps2OBParametersManagerBrick brick = new Ps2OBParametersManagerBrick();
            brick.Kernel = kernel;
            // Run catches any load error and only prints it, so the command loop still starts
            // after a failed load.
            Run(kernel, () =>
            {
                XmlDocument configuration = new XmlDocument();
                configuration.Load(files[0]);
                brick.LoadConfiguration(configuration);
                // The third argument is passed as file contents, not a path; with only two
                // arguments the saved data is null.
                brick.LoadModelsFromFiles(new[] { files[1] }, files.Length > 2 ? new[] { File.ReadAllText(files[2]) } : null);
            });
            // This is set only after loading has run, whether or not loading threw.
            systemDevice.IsTopologyInitialized = true;

            string line;
            // The loop ends at end of input, and the host then returns 0.
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so "set  A  5" gives three words and a blank line
                // gives an empty array, which prints the command list.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Each command runs in its own Run, so a throwing command prints its error and the
                // next line is still read.
                Run(kernel, () => Execute(words, brick, systemDevice));
            }

            return 0;
        }

        /// <summary>
        /// Runs an action, then prints its error if any and what the kernel was told since the last one.
        /// </summary>
        private static void Run(Kernel kernel, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Console.WriteLine("error: " + exception.Message);
            }

            // Notifications pile up until the Clear below, so each Run prints only those raised
            // during its own action.
            foreach (string notification in kernel.ServicesManager.Notifications)
            {
                Console.WriteLine("kernel was told " + notification);
            }

            kernel.ServicesManager.Notifications.Clear();
        }

        private static void Execute(string[] words, Ps2OBParametersManagerBrick brick, DeviceBrick systemDevice)
        {
            // A port of another type makes this cast throw, and Run then prints the error.
            IPs2OBParametersManagerPort port = (IPs2OBParametersManagerPort)brick.Port;
            string argument = words.Length > 1 ? words[1] : null;
            // An empty word list switches on null and falls to the default case.
            switch (words.Length == 0 ? null : words[0])
            {
                case "show":
                    Show(brick);
                    Console.WriteLine("ProcessParameterModified " + systemDevice.ExtraDataParametersManager.GetAttribute(PROCESS_PARAMETER_MODIFIED).AsString());
                    break;
                // A value containing spaces splits into more than three words, so the guard fails
                // and the command list is printed instead.
                case "set" when words.Length == 3:
                    port.GetAttribute(argument).ChangeFromString(null, words[2]);
                    break;
                case "reset":
                    port.ResetToFactorySettings();
                    break;
                // Any argument other than "on" or "off" falls to the default case, which prints
                // the command list; the same applies to "consistency" below.
                case "inhibit" when argument == "on" || argument == "off":
                    port.InhibateUpdate = argument == "on";
                    break;
                case "consistency" when argument == "on" || argument == "off":
                    // The result of enabling or disabling consistency is printed as returned.
                    Console.WriteLine(argument == "on" ? port.EnableConsistency() : port.DisableConsistency());
                    break;
                case "release":
                    brick.Release();
                    // Printing Released right after Release shows the flag the release left
                    // behind.
                    Console.WriteLine("Released " + brick.Released);
                    break;
                default:
                    Console.WriteLine(COMMANDS);
                    break;
            }
        }

        private static void Show(Ps2OBParametersManagerBrick brick)
        {
            foreach (IModel model in brick.GetModels())
            {
                foreach (IConfiguration configuration in model.GetConfigurations())
                {
                    foreach (IParameter parameter in configuration.GetParameters())
                    {
                        // The Value attribute is kept because its ModifiedFS property and its
                        // range's allowed values are printed with the other attributes.
                        IExtendedAttribute value = parameter.GetAttribute("Value");
                        // A missing attribute prints as "-", so "MinValue=-" means the parameter
                        // has no MinValue attribute.
                        string[] attributes = new[] { "Mnemo", "Value", "FactoryValue", "MinValue", "MaxValue" }
                            .Select(name => name + "=" + (parameter.GetAttribute(name) == null ? "-" : parameter.GetAttribute(name).AsString()))
                            .ToArray();
                        Console.WriteLine("{0} {1} ModifiedFS={2} allowed=[{3}]", parameter.Id, string.Join(" ", attributes),
                            value.GetProperty("ModifiedFS").AsString(), string.Join(",", value.Range.AllowedValues));
                    }
                }
            }
        }
    }
}
