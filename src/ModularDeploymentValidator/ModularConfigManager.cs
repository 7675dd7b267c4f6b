/*
 * Loads the application's layered configuration from a signed cabinet file in the executing
 * assembly's folder. On first use the static constructor reads the machine's model and SKU through
 * WMI and checks the cabinet's signature; a failure in either step stops the type from being
 * usable. LoadAppConfig expands the cabinet into a temporary folder on an STA thread and reads
 * IndexConfig.xml to choose a version file. Groups in that version file name a default file, a
 * product-line file and a platform file. These are merged in that order into one AppConfig, so
 * later layers override earlier ones, and the temporary folder is removed whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Authentication;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Torritix.Asimov.Logger;
using Torritix.Asimov.Verification;
using ModularDeploymentValidator.Configuration;
using Shell32;

namespace ModularDeploymentValidator
{
    class ModularConfigManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(ModularConfigManager));

        private const string CORE_SETTINGS_XML = "CoreSettings.xml";
        private const string CAB_FILE_NAME = "AppConfigModularSettings.cab";
        private const string INDEX_CONFIG_FILE_NAME = "IndexConfig.xml";
        private const string TEMP_CONFIG_FOLDER = "TempConfig";
        private const string CONFIG_EXTENSION = ".xml";

        /// <summary>
        /// Version key looked up among the index's config maps; when no map has this AppVersion,
        /// the first map is used instead.
        /// </summary>
        private static readonly string _AppConfigVersion = "1.0";

        /// <summary>
        /// SKU number read from WMI; LoadPlatformConfig matches it against property names in the
        /// ConfigByPlatform group, and an empty value skips the platform layer.
        /// </summary>
        private static string _BiosId = string.Empty;
        private static SystemModel _Model = SystemModel.Unknown;
        /// <summary>
        /// Seven characters: a product-line letter, a letter or digit from the second set, one of
        /// M, R, S, T or a digit, then four digits.
        /// </summary>
        private static readonly string _ModelIdPattern = "^[CDEPQMFR][ABC012789][MRST0-9][0-9]{4}$";

        /// <summary>
        /// All paths are anchored to the assembly's own folder, so the cabinet is found regardless
        /// of the process's current directory.
        /// </summary>
        private static readonly string _RootFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static readonly string _ConfigPath = Path.Combine(_RootFolder, CAB_FILE_NAME);
        /// <summary>
        /// Scratch folder that the cabinet is expanded into; it is deleted after each LoadAppConfig
        /// call.
        /// </summary>
        private static readonly string _TempConfigFolderPath = Path.Combine(_RootFolder, TEMP_CONFIG_FOLDER);

        /// <summary>
        /// Stays null until LoadAppConfig has read IndexConfig.xml successfully.
        /// </summary>
        public static string ProductId { get; private set; }

        public static SystemModel Model
        {
            get
            {
                return _Model;
            }
        }

        /// <summary>
        /// Runs once, before any member is used. An exception here surfaces as a
        /// TypeInitializationException, and every later access to the class fails as well.
        /// </summary>
        static ModularConfigManager()
        {
            LoadModelAndBiosId(ref _Model, ref _BiosId);
            // Throws AuthenticationException for an unsigned cabinet; a missing file makes
            // File.Open throw, so that case also fails type initialization.
            ValidateTorritixSigned(_ConfigPath);
        }

        private static void LoadModelAndBiosId(ref SystemModel model, ref string biosId)
        {
            try
            {
                // The query returns both values in one row. If it returns no rows, model stays
                // Unknown and biosId stays empty, which later makes the LOB and platform layers be
                // skipped.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Select Model, SystemSKUNumber from Win32_ComputerSystem")))
                {
                    // Each returned row overwrites the values, so the last row wins.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        model = ConvertModelID((string)mo.GetPropertyValue("Model"));
                        biosId = (string)mo.GetPropertyValue("SystemSKUNumber");
                    }
                }
            }
            catch
            {
                // The original WMI error is discarded; only this generic message reaches the
                // caller.
                throw new Exception("LoadModelAndBiosId: Failed to load LOB or BIOS ID");
            }

        }

        /// <summary>
        /// Returns true only when the worker thread has cleared the destination, recreated it and
        /// copied every item in the cabinet into it. Errors inside the thread are logged rather
        /// than thrown, and the method then returns false.
        /// </summary>
        private static bool ExpandCabFileInStaThread(string cabFile, string destFolder)
        {
            bool result = false;

            try
            {
                // Relative paths are resolved against the current directory, not the assembly
                // folder, because the Shell namespace calls need full paths.
                if (!Path.IsPathRooted(cabFile))
                {
                    cabFile = Path.Combine(Directory.GetCurrentDirectory(), cabFile);
                }

                if (!Path.IsPathRooted(destFolder))
                {
                    destFolder = Path.Combine(Directory.GetCurrentDirectory(), destFolder);
                }

                Thread t = new Thread(() =>
                {
                    try
                    {
                        // Reset target folder
                        if (Directory.Exists(destFolder))
                        {
                            // Any existing contents are wiped first, so files from an earlier
                            // expansion cannot be mixed in with the new ones.
                            Directory.Delete(destFolder, true);
                        }

                        Directory.CreateDirectory(destFolder);

                        // Copy cab file to target folder, Source: http://stackoverflow.com/questions/11683054/uncompress-a-cab-file-in-a-zip-file-using-net
                        Shell shl = new Shell(); // the Shell coclass, CLSID 13709620-C279-11CE-A49E-444553540000
                        // The Shell object opens the cabinet as a folder, and CopyHere moves its
                        // items the same way Explorer would.
                        Folder source = shl.NameSpace(cabFile);
                        Folder target = shl.NameSpace(destFolder);
                        target.CopyHere(source.Items(), 0x414);

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        _Logger.Error("ExpandCabFileInStaThread: Files cannot be extracted", ex);
                    }
                });
                // The Shell COM objects are created on this thread, so it must be a
                // single-threaded apartment.
                t.SetApartmentState(ApartmentState.STA);

                t.Start();
                // Join makes the expansion synchronous, and it makes the worker's write to result
                // visible before that value is read below.
                t.Join();

                return result;
            }
            catch (Exception ex)
            {
                _Logger.Error("ExpandCabFileInStaThread: Failed to start STA thread to expand.", ex);
                return false;
            }
        }

        /// <summary>
        /// A new AppConfig is assigned before any work starts. Any failure is logged and rethrown.
        /// A missing cabinet, a failed expansion, a missing index or a missing version file are
        /// fatal, while missing default, LOB or platform layers are only skipped.
        /// </summary>
        public static void LoadAppConfig(out AppConfig config)
        {
            config = new AppConfig();

            try
            {
                if (!File.Exists(_ConfigPath))
                {
                    throw new Exception("LoadAppConfig: Config AppConfigModularSettings.cab does not exist");
                }

                // ExpandCabFileInStaThread deletes and recreates this folder anyway; creating it
                // here only ensures it exists before the expansion thread runs.
                Directory.CreateDirectory(_TempConfigFolderPath);
                if (!ExpandCabFileInStaThread(_ConfigPath, _TempConfigFolderPath))
                {
                    throw new Exception("LoadAppConfig: Failed to expand AppConfigModularSettings.cab");
                }

                IndexConfig indexConfig = LoadIndexConfig();
                if (indexConfig == null)
                {
                    throw new Exception("LoadAppConfig: Failed to load IndexConfig.xml");
                }

                ProductId = indexConfig.ProductId;
                _Logger.Info($"LoadDefaultConfig: ProductId = {ProductId}");

                AppConfig versionConfig = LoadVersionConfig(indexConfig);
                if (versionConfig == null)
                {
                    throw new Exception("LoadAppConfig: Failed to load version config");
                }

                // Each loader returns null on any problem, and MergeConfigs ignores a null source,
                // so a missing layer leaves the earlier layers in place.
                AppConfig defaultConfig = LoadDefaultConfig(versionConfig);
                AppConfig lobConfig = LoadLobConfig(versionConfig);
                AppConfig platformConfig = LoadPlatformConfig(versionConfig);

                // Order sets precedence. For example, if the default file sets Timeout to 30 and
                // the platform file sets it to 60, the merged value is 60.
                MergeConfigs(config, defaultConfig);
                MergeConfigs(config, lobConfig);
                MergeConfigs(config, platformConfig);
            }
            catch (Exception ex)
            {
                _Logger.Error("LoadAppConfig: Failed.", ex);
                throw;
            }
            finally
            {
                // Cleanup runs on both success and failure. A failed delete is only logged, so it
                // never hides the original exception.
                try
                {
                    if (Directory.Exists(_TempConfigFolderPath))
                    {
                        Directory.Delete(_TempConfigFolderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    _Logger.Error($"LoadAppConfig: Failed to delete {_TempConfigFolderPath} folder.", ex);
                }
            }
        }


        /// <summary>
        /// Returns null when the file is missing, invalid or cannot be deserialized;
        /// DeserializeFromFile already logs the cause.
        /// </summary>
        private static IndexConfig LoadIndexConfig()
        {
            try
            {
                FileInfo indexConfigPath = new FileInfo(Path.Combine(_TempConfigFolderPath, INDEX_CONFIG_FILE_NAME));
                return DeserializeFromFile<IndexConfig>(indexConfigPath);
            }
            catch (Exception ex)
            {
                _Logger.Error("LoadIndexConfig: Failed.", ex);
                return null;
            }
        }

        private static AppConfig LoadVersionConfig(IndexConfig indexConfig)
        {
            AppConfig versionConfig = null;

            try
            {
                // The matched map's Text is a base file name. For example, Text "Config_1_0" loads
                // TempConfig\Config_1_0.xml.
                string versionCfg = indexConfig.ConfigMaps.FirstOrDefault(c => c.AppVersion.Equals(_AppConfigVersion))?.Text;
                // Fallback: when no map has the wanted version, the first listed map is used; with
                // no maps at all, the result is null.
                versionCfg = versionCfg ?? indexConfig.ConfigMaps.FirstOrDefault()?.Text;

                if (string.IsNullOrEmpty(versionCfg))
                {
                    _Logger.Debug("LoadVersionConfig: Failed to get config from any version in IndexConfig.xml");
                    return null;
                }

                FileInfo versionPath = new FileInfo(Path.Combine(_TempConfigFolderPath, versionCfg + CONFIG_EXTENSION));
                versionConfig = DeserializeFromFile<AppConfig>(versionPath);
            }
            catch (Exception ex)
            {
                _Logger.Error("LoadVersionConfig: Failed to get version Config.", ex);
            }

            return versionConfig;
        }

        /// <summary>
        /// The version file names the default layer through the property "Default" in the group
        /// "DefaultConfig", both matched ignoring case. The property's value text is the file name
        /// without its .xml extension.
        /// </summary>
        private static AppConfig LoadDefaultConfig(AppConfig versionConfig)
        {
            AppConfig defaultConfig = null;

            try
            {
                string dftConfigName = versionConfig?.Groups?.FirstOrDefault(g => "DefaultConfig".Equals(g?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Properties?.FirstOrDefault(p => "Default".Equals(p?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Text;

                if (string.IsNullOrEmpty(dftConfigName))
                {
                    _Logger.Debug("LoadDefaultConfig: Failed to load DefaultConfig");
                    return null;
                }

                FileInfo configPath = new FileInfo(Path.Combine(_TempConfigFolderPath, dftConfigName + CONFIG_EXTENSION));
                defaultConfig = DeserializeFromFile<AppConfig>(configPath);
            }
            catch (Exception ex)
            {
                _Logger.Error("LoadDefaultConfig: Failed to get default Config.", ex);
            }

            return defaultConfig;
        }

        /// <summary>
        /// The property name to match is the enum name of _Model; for example, a TorritixProLaptops
        /// machine looks up "TorritixProLaptops" in the ConfigByLOB group.
        /// </summary>
        private static AppConfig LoadLobConfig(AppConfig versionConfig)
        {
            AppConfig lobConfig = null;

            try
            {
                // This exception is caught below, so an unknown model only logs an error and
                // yields a null LOB layer.
                if (SystemModel.Unknown == _Model)
                {
                    throw new Exception("LoadLobConfig: Failed to load Lob config due to unknown model");
                }

                string lobName = versionConfig.Groups?.FirstOrDefault(g => "ConfigByLOB".Equals(g?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Properties?.FirstOrDefault(p => _Model.ToString().Equals(p?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Text;

                if (string.IsNullOrEmpty(lobName))
                {
                    _Logger.Debug("LoadLobConfig: Failed to get lobConfig");
                    return null;
                }

                FileInfo configPath = new FileInfo(Path.Combine(_TempConfigFolderPath, lobName + CONFIG_EXTENSION));
                lobConfig = DeserializeFromFile<AppConfig>(configPath);
            }
            catch (Exception ex)
            {
                _Logger.Error("LoadLobConfig: Failed to get lobConfig.", ex);
            }

            return lobConfig;
        }

        /// <summary>
        /// Same lookup as LoadLobConfig, but the ConfigByPlatform group is keyed by the BIOS SKU
        /// string, compared ignoring case.
        /// </summary>
        private static AppConfig LoadPlatformConfig(AppConfig versionConfig)
        {
            AppConfig platformConfig = null;

            try
            {
                if (string.IsNullOrEmpty(_BiosId))
                {
                    throw new Exception("LoadPlatformConfig: Failed to load platform config due to null or empty BiosId");
                }

                string platformName = versionConfig.Groups?.FirstOrDefault(g => "ConfigByPlatform".Equals(g?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Properties?.FirstOrDefault(p => _BiosId.Equals(p?.Name, StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Text;

                if (string.IsNullOrEmpty(platformName))
                {
                    _Logger.Debug("LoadPlatformConfig: Unknown platform: " + _BiosId);
                    return null;
                }

                FileInfo configPath = new FileInfo(Path.Combine(_TempConfigFolderPath, platformName + CONFIG_EXTENSION));
                platformConfig = DeserializeFromFile<AppConfig>(configPath);
            }
            catch (Exception ex)
            {
                // Only the message is logged here, without the exception object.
                _Logger.Error("LoadPlatformConfig: Failed to get Platform Config. " + ex.Message);
            }

            return platformConfig;
        }

        /// <summary>
        /// Overlays source onto target, matching group and property names ignoring case. Entries in
        /// target that source does not mention are kept. Source groups or properties with empty
        /// names are skipped, except when target has no groups at all and the whole list is taken
        /// over.
        /// </summary>
        private static void MergeConfigs(AppConfig target, AppConfig source)
        {
            if (target == null || source == null)
            {
                return;
            }

            // Taken from every non-null source, so the last merged layer decides the version.
            target.ConfigVersion = source.ConfigVersion;

            if (target.Groups == null)
            {
                // The list is new, but its Group entries are the source's own objects, so a later
                // merge into them changes those objects.
                target.Groups = source.Groups == null ? null : new List<Group>(source.Groups);
            }
            else if (source.Groups != null)
            {
                foreach (Group group in source.Groups)
                {
                    if (string.IsNullOrEmpty(group.Name))
                    {
                        continue;
                    }

                    Group targetGroup = target.Groups.FirstOrDefault(g => group.Name.Equals(g.Name, StringComparison.OrdinalIgnoreCase));
                    if (targetGroup == null)
                    {
                        target.Groups.Add(new Group()
                        {
                            Name = group.Name,
                            Properties = group.Properties == null ? null : new List<Property>(group.Properties)
                        });
                    }
                    else if (targetGroup.Properties == null)
                    {
                        targetGroup.Properties = group.Properties == null ? null : new List<Property>(group.Properties);
                    }
                    else if (group.Properties != null)
                    {
                        foreach (Property property in group.Properties)
                        {
                            if (string.IsNullOrEmpty(property.Name))
                            {
                                continue;
                            }

                            Property targetProperty = targetGroup.Properties.FirstOrDefault(p => property.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                            if (targetProperty == null)
                            {
                                targetGroup.Properties.Add(new Property()
                                {
                                    Name = property.Name,
                                    Value = property.Value == null ? null : new Value(property.Value.Text),
                                    ValueList = property.ValueList == null ? null : new ValueList(new List<Value>(property.ValueList.Values))
                                });
                            }
                            else
                            {
                                // Both fields are replaced together, so a source property that has
                                // only a Value clears any ValueList the target had, and the
                                // reverse also holds.
                                targetProperty.Value = property.Value == null ? null : new Value(property.Value.Text);
                                targetProperty.ValueList = property.ValueList == null ? null : new ValueList(new List<Value>(property.ValueList.Values));
                            }
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Returns default(T), which is null for class types, when the file is absent or when
        /// reading fails for any reason, so callers only check for null.
        /// </summary>
        private static T DeserializeFromFile<T>(FileInfo xmlFile)
        {
            try
            {
                if (xmlFile == null || string.IsNullOrWhiteSpace(xmlFile.FullName) || !xmlFile.Exists)
                {
                    string path = xmlFile?.FullName ?? string.Empty;
                    _Logger.Debug($"DeserializeFromFile: The file doesn't exist: {path}");
                    return default(T);
                }

                XmlSerializer serial = new XmlSerializer(typeof(T));

                XmlReaderSettings settings = new XmlReaderSettings();
                // The schema comes from the file itself, either inline or through its
                // schemaLocation. With no validation handler attached, a schema error throws, and
                // the catch below turns it into a default(T) return.
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;

                using (XmlReader reader = XmlReader.Create(xmlFile.FullName, settings))
                {
                    return (T)serial.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("DeserializeFromFile: Failed to deserialize.", ex);
                return default(T);
            }
        }

        /// <summary>
        /// The file is kept open for reading, with other writers denied, while the signature is
        /// checked. A missing file throws from File.Open before the check.
        /// </summary>
        private static void ValidateTorritixSigned(string path)
        {
            FileStream stream = null;
            try
            {
                stream = File.Open(path, FileMode.Open, FileAccess.Read,FileShare.Read);
                // ensure Torritix-signed
                if (!VerificationProvider.IsTorritixSigned(path))
                {
                    throw new AuthenticationException("No valid signature found for \"" + path + "\"");
                }
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// Takes the last space-separated token of the WMI model string, upper-cased; for example
        /// "Torritix P5421" gives "P5421". If that token matches _ModelIdPattern, the first letter
        /// picks the product line: here 'P' maps to TorritixProLaptops.
        /// </summary>
        internal static SystemModel ConvertModelID(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) { return SystemModel.Unknown; }

            try
            { 
                int index = modelId.LastIndexOf(" ");
                // The text after the last space is taken, upper-cased. For example, "Torritix
                // eb51234" gives "EB51234", which matches the pattern because E, B and 5 are in
                // their sets and 1234 is four digits, so it maps to TorritixDesktops.
                string szModelId = (-1 == index) ? modelId.ToUpper() : modelId.Substring(index + 1).ToUpper();

                // Try converting a standard system model ID.
                if (System.Text.RegularExpressions.Regex.IsMatch(szModelId, _ModelIdPattern))
                {
                    switch (szModelId[0])
                    {
                        case 'C':
                            return SystemModel.TorritixChromebooks;
                        case 'D':
                            return SystemModel.TorritixLaptops;
                        case 'E':
                            return SystemModel.TorritixDesktops;
                        case 'P':
                            return SystemModel.TorritixProLaptops;
                        case 'Q':
                            return SystemModel.TorritixProDesktops;
                        case 'M':
                            return SystemModel.TorritixProMaxLaptops;
                        case 'F':
                            return SystemModel.TorritixProMaxDesktops;
                        case 'R':
                            return SystemModel.TorritixProRuggedLaptops;
                        default:
                            return SystemModel.Unknown;
                    }
                }
                else
                {
                    // Fallback for model strings that do not match the pattern: enum names are
                    // tried in the order Enum.GetNames returns them. The first name found,
                    // ignoring case, anywhere in the full model string is parsed back into the
                    // value. If none is found, the result is Unknown.
                    SystemModel model = SystemModel.Unknown;
                    string[] modelNames = Enum.GetNames(typeof(SystemModel));

                    foreach(string modelName in modelNames)
                    {
                        if(modelId.ToUpper().Contains(modelName.ToUpper()))
                        {
                            Enum.TryParse(modelName, true, out model);
                            break;
                        }
                    }

                    return model;
                }
            }
            catch (Exception ex)
            {
                _Logger.Error("ConvertModelID: Failed. ModelID: " + modelId + " " + ex.Message);
                return SystemModel.Unknown;
            } 
        }
    }
}
