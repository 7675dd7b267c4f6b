using ModularDeploymentValidator.Configuration;
using System;
using System.Linq;

namespace ModularDeploymentValidator
{
    /// <summary>
    /// Loads the configuration package beside the program and prints the merged configuration
    /// and the hardware feature checks.
    /// </summary>
    class Program
    {
        /// <summary>
        /// The optional argument --log-in-working-directory puts the log file in the working
        /// directory instead of the temp folder.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                Log.SetLogPathName(args.FirstOrDefault() == "--log-in-working-directory");
                Log.Configure<Program>();
                ModularConfigManager.LoadAppConfig(out AppConfig config);

                Console.WriteLine($"ProductId: {ModularConfigManager.ProductId}");
                Console.WriteLine($"Model: {ModularConfigManager.Model}");
                foreach (Group group in config.Groups ?? Enumerable.Empty<Group>())
                {
                    Console.WriteLine($"[{group.Name}]");
                    foreach (Property property in group.Properties ?? Enumerable.Empty<Property>())
                    {
                        string value = property.ValueList == null ? property.Value?.Text
                            : "[" + string.Join(", ", property.ValueList.Values.Select(v => v.Text)) + "]";
                        Console.WriteLine($"{property.Name} = {value}");
                    }
                }

                Console.WriteLine($"Power: {HardwareValidator.IsPowerFeatureSupported()}");
                Console.WriteLine($"Network: {HardwareValidator.IsNetworkFeatureSupported()}");
                Console.WriteLine($"PresenceDetection: {HardwareValidator.IsPresenceDetectionFeatureSupported()}");
                Console.WriteLine($"CollaborationTouchPad: {HardwareValidator.IsCollaborationTouchPadSupported()}");
                Console.WriteLine($"Audio: {HardwareValidator.IsAudioSupported()}");
                Console.WriteLine($"Analytics: {HardwareValidator.IsAnalyticsFeatureSupported()}");
                return 0;
            }
            catch (Exception ex)
            {
                // A failure in ModularConfigManager's static constructor arrives wrapped in a
                // TypeInitializationException; its cause is the message worth printing.
                Console.Error.WriteLine(ex.GetBaseException().Message);
                return 1;
            }
        }
    }
}
