using ModularDeploymentValidator.Configuration;
using System;
using System.Management;

namespace ModularDeploymentValidator
{
    /// <summary>
    /// Hardware facts read from WMI on each access.
    /// </summary>
    internal static class SystemInfo
    {
        public static string Model => Convert.ToString(GetPropertyValue("Win32_ComputerSystem", "Model"));

        /// <summary>
        /// PCSystemType 2 is a mobile system.
        /// </summary>
        public static bool CanContainBattery => Convert.ToInt32(GetPropertyValue("Win32_ComputerSystem", "PCSystemType")) == 2;

        /// <summary>
        /// Taken from the first word of a caption such as "AMD64 Family 25 Model 80 Stepping 0".
        /// </summary>
        public static ProcessorIdentifierType ProcessorIdentifierType
        {
            get
            {
                string caption = Convert.ToString(GetPropertyValue("Win32_Processor", "Caption"));
                return Enum.TryParse(caption.Split(' ')[0], true, out ProcessorIdentifierType type) ? type : ProcessorIdentifierType.Unknown;
            }
        }

        public static bool SupportUserSelectableThermalTable => Convert.ToBoolean(GetPropertyValue("Torritix_SystemInfo", "SupportUserSelectableThermalTable"));

        public static bool SupportCollaborationTouchPad => Convert.ToBoolean(GetPropertyValue("Torritix_SystemInfo", "SupportCollaborationTouchPad"));

        public static bool IsSustainingPrecisionPlatform => Convert.ToBoolean(GetPropertyValue("Torritix_SystemInfo", "IsSustainingPrecisionPlatform"));

        /// <summary>
        /// Returns the property of the class's first instance, or null when there is none.
        /// </summary>
        private static object GetPropertyValue(string className, string propertyName)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery($"Select {propertyName} from {className}")))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    return mo.GetPropertyValue(propertyName);
                }
            }

            return null;
        }
    }
}
