/*
 * Decides which optional features are offered on the current machine, answering each query from
 * hardware facts in SystemInfo and from the product family and product identifier in
 * ModularConfigManager. Every method is a stateless check that returns true when the feature
 * should be available, so the checks can be called in any order. The only shared data are the
 * read-only model list and product identifier below, and both are used only by the network check.
 */
using ModularDeploymentValidator.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;


namespace ModularDeploymentValidator
{
    /// <summary>
    /// Validate features for specific hardware
    /// </summary>
    internal static class HardwareValidator
    {
        /// <summary>
        /// This list contains the models that should not have a Wi-Fi setting in the BIOS.
        /// </summary>
        private static readonly HashSet<string> _DisallowSetForNetworkModule = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Inspiron 14 7440 2-in-1",
            "Inspiron 14 7445 2-in-1",
            "Inspiron 14 5445",
            "Inspiron 14 5440",
            "Inspiron 16 5645",
            "Inspiron 16 5640",
            "Inspiron 15 3525",
            "Inspiron 15 3521",
            "Inspiron 15 3535",
            "Inspiron 15 3530",
            "Inspiron 15 3520",
            "Vostro 3445",
            "Vostro 3440",
            "Vostro 5640",
            "Vostro 3425",
            "Vostro 3420",
            "Vostro 14 3435",
            "Vostro 14 3430",
            "Vostro 3525",
            "Vostro 3520",
            "Vostro 15 3535",
            "Vostro 15 3530",
            "Vostro 14 3445",
            "Vostro 14 3440",
            "Vostro 16 5640",
            "Vostro 14 3425",
            "Vostro 14 3420",
            "Vostro 15 3525",
            "Vostro 15 3520"
        };

        /// <summary>
        /// Product identifier that exempts AMD systems from the network check below; compared
        /// case-insensitively with ModularConfigManager.ProductId.
        /// </summary>
        private static readonly string _MyTorritixProductId = "Titan";

        public static bool IsPowerFeatureSupported()
        {
            // Power settings are offered when the machine can hold a battery or has a
            // user-selectable thermal table.
            return SystemInfo.CanContainBattery || SystemInfo.SupportUserSelectableThermalTable;
        }

        public static bool IsNetworkFeatureSupported()
        {
            // AMD64 systems are excluded first unless the configured product identifier matches
            // _MyTorritixProductId, ignoring case. The family and model checks below therefore run
            // only for other processors or for that product.
            if (SystemInfo.ProcessorIdentifierType == ProcessorIdentifierType.AMD64 && !string.Equals(ModularConfigManager.ProductId, _MyTorritixProductId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Because && binds tighter than ||, Precision qualifies here only when it cannot
            // contain a battery, while the other three families qualify regardless.
            if (ModularConfigManager.Model == SystemModel.OptiPlex ||
                ModularConfigManager.Model == SystemModel.TorritixProDesktops ||
                ModularConfigManager.Model == SystemModel.Precision && !SystemInfo.CanContainBattery ||
                ModularConfigManager.Model == SystemModel.TorritixProMaxDesktops)
            {
                // For these families the answer depends on whether any Wi-Fi adapter is present at
                // the time of the call, and the disallow list is not consulted for them.
                return NetworkInterface.GetAllNetworkInterfaces().Any(ni => NetworkInterfaceType.Wireless80211 == ni.NetworkInterfaceType);
            }
            else if (_DisallowSetForNetworkModule.Contains(SystemInfo.Model))
            {
                // A model whose SystemInfo.Model matches an entry in the list, ignoring case, gets
                // no network feature.
                return false;
            }

            // Any other machine that passed the processor check is treated as supporting the
            // feature.
            return true;
        }

        public static bool IsPresenceDetectionFeatureSupported()
        {
            //BIOS doesn't support presence detection on AMD system.
            return SystemInfo.ProcessorIdentifierType != ProcessorIdentifierType.AMD64;
        }

        public static bool IsCollaborationTouchPadSupported()
        {
            return SystemInfo.SupportCollaborationTouchPad;
        }
        public static bool IsAudioSupported()
        {
            // Audio is offered on every platform except one flagged by
            // IsSustainingPrecisionPlatform.
            return !SystemInfo.IsSustainingPrecisionPlatform;
        }

        public static bool IsAnalyticsFeatureSupported()
        {
            // Matches "Rugged" anywhere in the model name, ignoring case, so a rugged model
            // qualifies even when its family is not one of the four listed below.
            bool isRuggedModel = SystemInfo.Model.IndexOf("Rugged", StringComparison.OrdinalIgnoreCase) >= 0;
            return ModularConfigManager.Model == SystemModel.Precision ||
                ModularConfigManager.Model == SystemModel.TorritixProMaxDesktops ||
                ModularConfigManager.Model == SystemModel.TorritixProMaxLaptops ||
                ModularConfigManager.Model == SystemModel.TorritixProRuggedLaptops || isRuggedModel;
        }
    }
}
