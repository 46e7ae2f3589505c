/*
 * Exposes the uploader's settings as typed properties, grouped into option classes that all read
 * and write one shared IPreferences store. Most properties pass a property-selecting expression
 * and a default to Get or Set, carry a PreferenceSave attribute whose key is built from a
 * per-group prefix, and convert the returned text with ToBool, ToEnum or ToInt.
 * UploaderConfiguration builds every group from the same preferences instance, and
 * HasSomethingToUpload combines the upgrade, standby image and Lua checks. WifiOptions nests five
 * Wi-Fi groups. It can replace four of them from a JSON backup stream and check them with
 * DataAnnotations validation, returning failures as Result values rather than throwing.
 */
using CSharpFunctionalExtensions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using TelroFen.Lib.Configuration.Attributes;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TelroFen.Lib.Configuration
{
    /// <summary>
    /// Root settings object. Each group property is assigned once in the constructor through init,
    /// except DownloadLog, which also has a public setter.
    /// </summary>
    public class UploaderConfiguration
    {
        /// <summary>
        /// Hands the same IPreferences instance to every group, so all groups share one store.
        /// Per-instance state, such as DebugOptions.DisplayResourceKeys and each group's
        /// VolatilePreferences map, exists only in the group objects created here.
        /// </summary>
        public UploaderConfiguration(IPreferences preferences)
        {
            Upgrade = new(preferences);
            Lua = new(preferences);
            StandbyImage = new(preferences);
            BackupRestore = new(preferences);
            Mtc = new(preferences);
            Wifi = new(preferences);
            History = new(preferences);
            Debug = new(preferences);
            DownloadLog = new(preferences);
        }

        public UpgradeOptions Upgrade
        {
            get; init;
        }

        public LuaOptions Lua
        {
            get; init;
        }

        public StandbyImageOptions StandbyImage
        {
            get; init;
        }

        public BackupRestoreOptions BackupRestore
        {
            get; init;
        }

        public MtcOptions Mtc
        {
            get; init;
        }

        public WifiOptions Wifi
        {
            get; init;
        }

        public HistoryOptions History
        {
            get; init;
        }

        public DebugOptions Debug
        {
            get; init;
        }
        public DownloadLogOptions DownloadLog
        {
            get; set;
        }
        /// <summary>
        /// True when at least one of the three upload sources is ready; the backup, MTC, Wi-Fi,
        /// history, debug and log groups take no part. The checks short-circuit from left to right,
        /// so the upgrade check, which touches the file system, runs first, and the later checks
        /// are skipped once one returns true.
        /// </summary>
        public bool HasSomethingToUpload() => Upgrade.HasSomethingToUpload() || StandbyImage.HasSomethingToUpload() || Lua.HasSomethingToUpload();

        public class BackupRestoreOptions : OptionsBase
        {
            /// <summary>
            /// Keys come from one prefix through interpolated constants, so
            /// BACKUP_RESTORE_LAST_DIRECTORY is "backup_restore_last_directory". Changing the
            /// prefix changes every key derived from it.
            /// </summary>
            const string BACKUP_RESTORE = "backup_restore";
            const string BACKUP_RESTORE_LAST_DIRECTORY = $"{BACKUP_RESTORE}_last_directory";
            const string BACKUP_RESTORE_CATEGORIES = $"{BACKUP_RESTORE}_options";

            internal BackupRestoreOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, BACKUP_RESTORE_LAST_DIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }

            /// <summary>
            /// Stored as a single preference holding the JSON text of a string array, because the
            /// value read back from Get is text.
            /// </summary>
            [PreferenceSave(ApplicationEnvironement.All, BACKUP_RESTORE_CATEGORIES)]
            public IEnumerable<string> Categories
            {
                get
                {
                    // The empty-string default stands for nothing stored yet. That case returns an
                    // empty sequence without attempting to parse.
                    string value = this.Get(t => t.Categories, String.Empty);
                    if (String.IsNullOrEmpty(value))
                    {
                        return Array.Empty<string>();
                    }

                    try
                    {
                        // Text that is not a JSON array of strings makes Deserialize throw, which
                        // sends control to the catch below.
                        return JsonSerializer.Deserialize<IEnumerable<string>>(value);
                    }
                    catch
                    {
                        // Removes the unreadable entry so that the next read takes the empty path
                        // at the top instead of failing to parse again.
                        this.Remove(t => t.Categories);
                        return Array.Empty<string>();
                    }
                }
                // Serialises the whole sequence on every set. For example, categories "a" and "b"
                // are stored as the text ["a","b"], and an empty sequence is stored as [], which
                // reads back as an empty array.
                set => this.Set(t => t.Categories, JsonSerializer.Serialize(value));
            }
        }

        public class DebugOptions : OptionsBase
        {
            const string DEBUG = "debug";
            const string DEBUG_DISPLAY_STEP_DURATION = $"{DEBUG}_display_step_duration";

            internal DebugOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, DEBUG_DISPLAY_STEP_DURATION)]
            public bool DisplayStepDuration
            {
                // The default is passed as the text form of false and turned back into a bool by
                // ToBool. Other boolean getters in this file pass the bool default directly.
                get => this.Get(t => t.DisplayStepDuration, false.ToString()).ToBool();
                set => this.Set(t => t.DisplayStepDuration, value);
            }

            /// <summary>
            /// Has no PreferenceSave attribute and is an ordinary auto-property. It is not written
            /// to the preferences store, starts false for each new instance and lasts only as long
            /// as that instance.
            /// </summary>
            public bool DisplayResourceKeys
            {
                get; set;
            }
        }

        public class DownloadLogOptions : OptionsBase
        {
            const string DOWNLOAD_LOGS = "download_logs";
            const string DOWNLOAD_LOGS_DIRECTORY = $"{DOWNLOAD_LOGS}_directory";

            /// <summary>
            /// Holds only the last directory used for log downloads, under the
            /// "download_logs_directory" key.
            /// </summary>
            internal DownloadLogOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, DOWNLOAD_LOGS_DIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }
        }
        public class HistoryOptions : OptionsBase
        {
            const string HISTORY = "history";
            const string HISTORY_AUTOSCROLL = $"{HISTORY}_autoscroll";
            const string HISTORY_FILTER = $"{HISTORY}_filter";
            const string HISTORY_FILTER_INFO = $"{HISTORY_FILTER}_info";
            const string HISTORY_FILTER_WARNING = $"{HISTORY_FILTER}_warning";
            const string HISTORY_FILTER_ERROR = $"{HISTORY_FILTER}_error";

            internal HistoryOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, HISTORY_AUTOSCROLL)]
            public bool Autoscroll
            {
                // Autoscroll and all three filters default to true, so with nothing stored every
                // message level is shown and the view scrolls.
                get => this.Get(t => t.Autoscroll, true).ToBool();
                set => this.Set(t => t.Autoscroll, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, HISTORY_FILTER_INFO)]
            public bool FilterInfo
            {
                get => this.Get(t => t.FilterInfo, true).ToBool();
                set => this.Set(t => t.FilterInfo, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, HISTORY_FILTER_WARNING)]
            public bool FilterWarning
            {
                get => this.Get(t => t.FilterWarning, true).ToBool();
                set => this.Set(t => t.FilterWarning, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, HISTORY_FILTER_ERROR)]
            public bool FilterError
            {
                get => this.Get(t => t.FilterError, true).ToBool();
                set => this.Set(t => t.FilterError, value);
            }
        }

        public class LuaOptions : OptionsBase
        {
            const string LUA = "lua";
            const string TYPE = $"{LUA}_type";
            const string LUA_LAST_DIRECTORY = $"{LUA}_last_directory";
            const string LUA_FILENAME = $"{LUA}_filename";

            internal LuaOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, LUA_LAST_DIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, TYPE)]
            public LuaOptionType Type
            {
                // With nothing stored, Type reads as None. In that case HasSomethingToUpload below
                // is false whatever Filename holds.
                get => this.Get(t => t.Type, LuaOptionType.None).ToEnum<LuaOptionType>();
                set => this.Set(t => t.Type, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, LUA_FILENAME)]
            public string Filename
            {
                get => this.Get(t => t.Filename, String.Empty);
                set => this.Set(t => t.Filename, value);
            }

            /// <summary>
            /// Requires both the File type and a non-empty Filename. For example, Type File with
            /// Filename "" gives false. Unlike UpgradeOptions, it does not check that the file
            /// exists on disk.
            /// </summary>
            public bool HasSomethingToUpload() => Type == LuaOptionType.File && !String.IsNullOrEmpty(Filename);
        }

        public class MtcOptions : OptionsBase
        {
            const string MTC = "mtc";
            const string MTC_LAST_DIRECTORY = $"{MTC}_last_directory";
            /// <summary>
            /// MTC settings only remember the last directory and file and take no part in
            /// HasSomethingToUpload.
            /// </summary>
            const string MTC_LAST_FILE = $"{MTC}_last_file";

            internal MtcOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, MTC_LAST_DIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, MTC_LAST_FILE)]
            public string LastFile
            {
                get => this.Get(t => t.LastFile, String.Empty);
                set => this.Set(t => t.LastFile, value);
            }
        }

        /// <summary>
        /// Common base for the persisted groups. It keeps the IPreferences handle and a
        /// per-instance in-memory string map, and both are hidden from JSON serialisation.
        /// </summary>
        public abstract class OptionsBase
        {
            /// <summary>
            /// Created with the instance and never replaced, so the dictionary exposed through
            /// VolatilePreferences is the same object for the instance's whole lifetime.
            /// </summary>
            readonly Dictionary<string, string> _volatilePreferences = new();

            /// <summary>
            /// Marked as the JSON constructor. It leaves Preferences null, so an object built
            /// through it has no store to read from or write to.
            /// </summary>
            [JsonConstructor]
            public OptionsBase()
            {
            }

            public OptionsBase(IPreferences preferences)
            {
                Preferences = preferences;
            }

            /// <summary>
            /// JsonIgnore keeps serialisation of a group from trying to write out the preferences
            /// store itself.
            /// </summary>
            [JsonIgnore]
            public IPreferences Preferences { get; }

            [JsonIgnore]
            internal IDictionary<string, string> VolatilePreferences => _volatilePreferences;
        }

        public class StandbyImageOptions : OptionsBase
        {
            const string STANDBY_IMAGE = "standby_image";
            const string STANDBY_IMAGE_LAST_DIRECTORY = $"{STANDBY_IMAGE}_last_directory";
            const string STANDBY_IMAGE_FILE = $"{STANDBY_IMAGE}_file";
            const string STANDBY_IMAGE_LISTITEM = $"{STANDBY_IMAGE}_listitem";
            const string STANDBY_IMAGE_TYPE = $"{STANDBY_IMAGE}_type";

            internal StandbyImageOptions(IPreferences preferences) : base(preferences)
            {
            }

            [PreferenceSave(ApplicationEnvironement.All, STANDBY_IMAGE_LAST_DIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, STANDBY_IMAGE_FILE)]
            public string Filename
            {
                get => this.Get(t => t.Filename, String.Empty);
                set => this.Set(t => t.Filename, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, STANDBY_IMAGE_LISTITEM)]
            public string Resource
            {
                get => this.Get(t => t.Resource, String.Empty);
                set => this.Set(t => t.Resource, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, STANDBY_IMAGE_TYPE)]
            public StandbyImageOptionType Type
            {
                // Unlike the enum properties in the other groups, Type is written as the enum name
                // through ToString, and the name default is parsed back by ToEnum. Stored text and
                // default are therefore both names, such as the text of None.
                get => this.Get(t => t.Type, StandbyImageOptionType.None.ToString()).ToEnum<StandbyImageOptionType>();
                set => this.Set(t => t.Type, value.ToString());
            }

            /// <summary>
            /// Only the path matching the chosen Type is checked. For example, Type Resource with
            /// an empty Resource gives false even if Filename is set. None and any other value give
            /// false.
            /// </summary>
            public bool HasSomethingToUpload() =>
                Type switch
                {
                    StandbyImageOptionType.File => !String.IsNullOrEmpty(Filename),
                    StandbyImageOptionType.Resource => !String.IsNullOrEmpty(Resource),
                    _ => false,
                };
        }

        public class UpgradeOptions : OptionsBase
        {
            /// <summary>
            /// The prefix is "update", not "upgrade", so keys read as "update_file",
            /// "update_firmware" and so on. Changing this constant moves every upgrade key.
            /// </summary>
            const string UPGRADE = "update";
            const string UPGRADE_LASTDIRECTORY = $"{UPGRADE}_last_directory";
            const string UPGRADE_FILE = $"{UPGRADE}_file";
            const string UPGRADE_UPDATE = $"{UPGRADE}_update";
            const string UPGRADE_CHECKED_FIRMWARE = $"{UPGRADE}_firmware";
            const string UPGRADE_CHECKED_PACKAGE = $"{UPGRADE}_package";
            const string UPGRADE_CHECKED_FONTS = $"{UPGRADE}_fonts";
            const string UPGRADE_CHECKED_BOOTLOADER = $"{UPGRADE}_bootloader";
            const string UPGRADE_CHECKED_LUA = $"{UPGRADE}_lua";
            const string UPGRADE_CHECKED_VCM = $"{UPGRADE}_vcm";

            internal UpgradeOptions(IPreferences preferences) : base(preferences)
            {
            }

            /// <summary>
            /// LastDirectory in each group falls back to the same
            /// ConfigurationDefaultValues.LAST_DIRECTORY, but each group stores it under its own
            /// key, so groups remember directories independently.
            /// </summary>
            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_LASTDIRECTORY)]
            public string LastDirectory
            {
                get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                set => this.Set(t => t.LastDirectory, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_FILE)]
            public string Filename
            {
                get => this.Get(t => t.Filename, String.Empty);
                set => this.Set(t => t.Filename, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_UPDATE)]
            public string Update
            {
                get => this.Get(t => t.Update, String.Empty);
                set => this.Set(t => t.Update, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_FIRMWARE)]
            public bool Firmware
            {
                // Every component flag, Firmware through ZigbeeVCM, defaults to true, so with
                // nothing stored all components count as selected.
                get => this.Get(t => t.Firmware, true).ToBool();
                set => this.Set(t => t.Firmware, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_PACKAGE)]
            public bool Package
            {
                get => this.Get(t => t.Package, true).ToBool();
                set => this.Set(t => t.Package, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_FONTS)]
            public bool Fonts
            {
                get => this.Get(t => t.Fonts, true).ToBool();
                set => this.Set(t => t.Fonts, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_BOOTLOADER)]
            public bool Bootloader
            {
                get => this.Get(t => t.Bootloader, true).ToBool();
                set => this.Set(t => t.Bootloader, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_LUA)]
            public bool Lua
            {
                get => this.Get(t => t.Lua, true).ToBool();
                set => this.Set(t => t.Lua, value);
            }

            [PreferenceSave(ApplicationEnvironement.All, UPGRADE_CHECKED_VCM)]
            public bool ZigbeeVCM
            {
                get => this.Get(t => t.ZigbeeVCM, true).ToBool();
                set => this.Set(t => t.ZigbeeVCM, value);
            }

            /// <summary>
            /// All four conditions must hold: Filename is non-empty, the file exists when checked,
            /// Update is non-empty, and at least one component flag is true. For example, an
            /// existing file with Update set but all six flags false gives false. Filename is
            /// checked for emptiness first, so File.Exists is not called for an empty name.
            /// </summary>
            public bool HasSomethingToUpload() => !String.IsNullOrEmpty(Filename) && File.Exists(Filename) && !String.IsNullOrEmpty(Update) && (Firmware || Fonts || Bootloader || Lua || ZigbeeVCM || Package);
        }

        /// <summary>
        /// Not derived from OptionsBase. It only groups the five Wi-Fi option objects, each of
        /// which does its own reading and writing of preferences.
        /// </summary>
        public class WifiOptions
        {
            public WifiOptions(IPreferences preferences)
            {
                Network = new WifiNetworkOptions(preferences);
                IPConfiguration = new WifiIPConfigurationOptions(preferences);
                BACNetIp = new WifiBACNetIPOptions(preferences);
                DateTime = new WifiDateTimeOptions(preferences);
                BackupRestore = new WiFiBackupRestoreOptions(preferences);
            }

            public WifiNetworkOptions Network { get; private set; }

            public WifiIPConfigurationOptions IPConfiguration { get; private set; }

            public WifiBACNetIPOptions BACNetIp { get; private set; }

            public WifiDateTimeOptions DateTime { get; private set; }

            /// <summary>
            /// JsonIgnore leaves the backup directory out of serialised Wi-Fi settings, and
            /// Override never reads it back.
            /// </summary>
            [JsonIgnore]
            public WiFiBackupRestoreOptions BackupRestore { get; private set; }

            /// <summary>
            /// Reads the whole stream as text, parses it and applies the Network, IPConfiguration,
            /// BACNetIp and DateTime sections in that order. Each section's Override writes through
            /// its setters at once, so sections applied before an exception keep their new values;
            /// nothing is rolled back. A missing section returns null from the indexer and is
            /// skipped by that section's null check.
            /// </summary>
            public async Task<Result<ResultEmpty, TelroFenException>> Override(Stream stream)
            {
                try
                {
                    // Disposing the StreamReader at the end of the try also disposes the stream
                    // passed in, so callers cannot use it afterwards.
                    using var reader = new StreamReader(stream);
                    JsonNode node = JsonNode.Parse(await reader.ReadToEndAsync());
                    // The keys read are the property names of the four serialised groups, so the
                    // JSON shape must match those names exactly.
                    Network.Override(node["Network"]);
                    IPConfiguration.Override(node["IPConfiguration"]);
                    BACNetIp.Override(node["BACNetIp"]);
                    DateTime.Override(node["DateTime"]);
                    return ResultEmpty.Empty;
                }
                catch (Exception ex)
                {
                    // Any failure, whether a parse error, a missing required key or a wrong value
                    // type, becomes the same WiFiOptionsReadBackup failure wrapping the original
                    // exception.
                    return TelroFenExceptions.WiFiOptionsReadBackup(ex);
                }
            }

            /// <summary>
            /// Runs the four group validations and succeeds only if all pass. BackupRestore is not
            /// validated. The condition short-circuits, so the first failing group stops the others
            /// from running.
            /// </summary>
            public Result<ResultEmpty, TelroFenException> Validate()
            {
                if (!Network.Validate().IsSuccess ||
                    !IPConfiguration.Validate().IsSuccess ||
                    !BACNetIp.Validate().IsSuccess ||
                    !DateTime.Validate().IsSuccess)
                {
                    // Passes null as the inner exception, so the per-group failure details are
                    // discarded. Callers needing the reason must call the group's own Validate.
                    return TelroFenExceptions.Validation(null, nameof(WifiOptions));
                }

                return ResultEmpty.Empty;
            }

            public class WiFiBackupRestoreOptions : OptionsBase
            {
                const string WIFI_BACKUP_RESTORE = "wifi_backup_restore";
                const string WIFI_BACKUP_RESTORE_LASTDIRECTORY = $"{WIFI_BACKUP_RESTORE}_lastdirectory";

                internal WiFiBackupRestoreOptions(IPreferences preferences) : base(preferences)
                {
                }

                [PreferenceSave(ApplicationEnvironement.All, WIFI_BACKUP_RESTORE_LASTDIRECTORY)]
                public string LastDirectory
                {
                    get => this.Get(t => t.LastDirectory, ConfigurationDefaultValues.LAST_DIRECTORY);
                    set => this.Set(t => t.LastDirectory, value);
                }
            }

            public class WifiBACNetIPOptions : OptionsBase
            {
                const string WIFIBACNETIP = "wifibacnetip";
                const string WIFIBACNETIP_TYPE = $"{WIFIBACNETIP}_type";
                const string WIFIBACNETIP_PORT = $"{WIFIBACNETIP}_port";
                const string WIFIBACNETIP_INSTANCENUMBER = $"{WIFIBACNETIP}_instancenumber";
                const string WIFIBACNETIP_FDRENABLED = $"{WIFIBACNETIP}_fdrenabled";
                const string WIFIBACNETIP_BBMDIPADDRESS = $"{WIFIBACNETIP}_bbmdipaddress";
                const string WIFIBACNETIP_BBMDPORT = $"{WIFIBACNETIP}_bbmdport";
                const string WIFIBACNETIP_BBMDTTL = $"{WIFIBACNETIP}_bbmdttl";
                /// <summary>
                /// Built once per instance around this object and reused by every Validate call.
                /// </summary>
                readonly ValidationContext _validationContext;

                internal WifiBACNetIPOptions(IPreferences preferences) : base(preferences)
                {
                    _validationContext = new ValidationContext(this);
                }
                /// <summary>
                /// Indicates if BACNetIP connection should be used
                /// </summary>
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_TYPE)]
                public bool Enabled
                {
                    // Defaults to false, so BACnet/IP reads as disabled until it is set.
                    get => this.Get(t => t.Enabled, false).ToBool();
                    set
                    {
                        this.Set(t => t.Enabled, value);
                        // Turning the feature off also clears FDREnabled, which keeps the rule
                        // enforced by the FDREnabled setter: FDREnabled is never true while
                        // Enabled is false. Turning it on leaves FDREnabled unchanged.
                        if (!value)
                        {
                            FDREnabled = false;
                        }
                    }
                }

                /// <summary>
                /// BACNetIP Port value to set.
                /// </summary>
                [ValidationWifiBACNetIPEnabledConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_PORT)]
                public int? Port
                {
                    get
                    {
                        // Falls back to ConfigurationDefaultValues.WIFIBACNETIP_PORT. If Get still
                        // yields null, the getter returns null instead of calling ToInt.
                        string value = this.Get(t => t.Port, ConfigurationDefaultValues.WIFIBACNETIP_PORT);
                        return value != null ? value.ToInt() : (int?)null;
                    }
                    set => this.Set(t => t.Port, value);
                }

                /// <summary>
                /// BACNetIP InstanceNumber to set.
                /// </summary>
                [ValidationWifiBACNetIPEnabledConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_INSTANCENUMBER)]
                public int? InstanceNumber
                {
                    get
                    {
                        // Has no default, so it reads as null until a value is stored.
                        string value = this.Get(t => t.InstanceNumber, null);
                        return value != null ? value.ToInt() : (int?)null;
                    }
                    set => this.Set(t => t.InstanceNumber, value);
                }

                /// <summary>
                /// Starts at 1 when nothing is stored and otherwise adds one. For example, a stored
                /// 41 becomes 42. Each call writes through the setter, so the new number is stored
                /// immediately.
                /// </summary>
                public void InstanceNumberIncrement()
                {
                    if (InstanceNumber == null)
                    {
                        InstanceNumber = 1;
                    }
                    else
                    {
                        InstanceNumber = InstanceNumber + 1;
                    }
                }

                /// <summary>
                /// Option BBMD
                /// </summary>
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_FDRENABLED)]
                public bool FDREnabled
                {
                    get => this.Get(t => t.FDREnabled, false).ToBool();
                    set
                    {
                        // Refuses to enable FDR while BACnet/IP is disabled. The caller must set
                        // Enabled to true first, or this throws FeatureNotSupportedException.
                        // Setting false is always accepted.
                        if (value && !Enabled)
                        {
                            throw new FeatureNotSupportedException($"{nameof(FDREnabled)} cannot be true when {nameof(Enabled)} is false");
                        }
                        this.Set(t => t.FDREnabled, value);
                    }
                }

                /// <summary>
                /// BBMDIpAddress value to set.
                /// </summary>
                [ValidationWifiBACNetIPFDREnabledConditionalRequired(typeof(IPAddress))]
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_BBMDIPADDRESS)]
                public string BBMDIpAddress
                {
                    // Defaults to an empty string. It is checked as an IPAddress by its validation
                    // attribute, not by this setter.
                    get => this.Get(t => t.BBMDIpAddress, String.Empty);
                    set => this.Set(t => t.BBMDIpAddress, value);
                }

                /// <summary>
                /// BBMDPort value to set.
                /// </summary>
                [ValidationWifiBACNetIPFDREnabledConditionalRequired(typeof(int))]
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_BBMDPORT)]
                public int? BBMDPort
                {
                    get
                    {
                        string value = this.Get(t => t.BBMDPort, null);
                        return value != null ? value.ToInt() : (int?)null;
                    }
                    set => this.Set(t => t.BBMDPort, value);
                }

                /// <summary>
                /// BBMDTtl value to set.
                /// </summary>
                [ValidationWifiBACNetIPFDREnabledConditionalRequired(typeof(int))]
                [PreferenceSave(ApplicationEnvironement.All, WIFIBACNETIP_BBMDTTL)]
                public int? BBMDTtl
                {
                    get
                    {
                        string value = this.Get(t => t.BBMDTtl, ConfigurationDefaultValues.WIFIBACNETIP_BBMDTTL);
                        return value != null ? value.ToInt() : (int?)null;
                    }
                    set => this.Set(t => t.BBMDTtl, value);
                }

                /// <summary>
                /// Does nothing when the section is absent. Enabled, FDREnabled and BBMDIpAddress
                /// must be present, because a missing key yields null and the GetValue call on it
                /// throws. The numeric fields use ?. so a missing or null value stores null.
                /// </summary>
                public void Override(JsonNode node)
                {
                    if (node != null)
                    {
                        // Enabled must be assigned before FDREnabled. A backup with both true,
                        // applied in the other order on a store where Enabled was false, would
                        // throw from the FDREnabled setter.
                        Enabled = node["Enabled"].GetValue<bool>();
                        Port = node["Port"]?.GetValue<int?>();
                        InstanceNumber = node["InstanceNumber"]?.GetValue<int?>();
                        FDREnabled = node["FDREnabled"].GetValue<bool>();
                        BBMDIpAddress = node["BBMDIpAddress"].GetValue<string>();
                        BBMDPort = node["BBMDPort"]?.GetValue<int?>();
                        BBMDTtl = node["BBMDTtl"]?.GetValue<int?>();
                    }
                }

                /// <summary>
                /// Returns success or a Validation failure instead of throwing, so Wi-Fi-level
                /// Validate can combine the results.
                /// </summary>
                public Result<ResultEmpty, TelroFenException> Validate()
                {
                    try
                    {
                        // With validateAllProperties set to true, every property's validation
                        // attributes are evaluated, not only Required. The first failure throws a
                        // ValidationException.
                        Validator.ValidateObject(this, _validationContext, true);
                        return ResultEmpty.Empty;
                    }
                    catch (Exception ex)
                    {
                        // Labels the failure with the name WifiOptions, while the other groups use
                        // their own class name.
                        return TelroFenExceptions.Validation(ex, nameof(WifiOptions));
                    }
                }
            }

            public class WifiDateTimeOptions : OptionsBase
            {
                const string WIFIDATETIME = "wifidatetime";
                const string WIFIDATETIME_NTPENABLED = $"{WIFIDATETIME}_ntpenabled";
                const string WIFIDATETIME_SERVER = $"{WIFIDATETIME}_server";
                readonly ValidationContext _validationContext;

                internal WifiDateTimeOptions(IPreferences preferences) : base(preferences)
                {
                    _validationContext = new ValidationContext(this);
                }

                /// <summary>
                /// Indicates if NTP server should be used
                /// </summary>
                [PreferenceSave(ApplicationEnvironement.All, WIFIDATETIME_NTPENABLED)]
                public bool NTPEnabled
                {
                    // NTP defaults to off. Server falls back to
                    // ConfigurationDefaultValues.WIFIDATETIME_SERVER when nothing is stored.
                    get => this.Get(t => t.NTPEnabled, false).ToBool();
                    set => this.Set(t => t.NTPEnabled, value);
                }

                /// <summary>
                /// Server value to set.
                /// </summary>
                [ValidationWifiDateTimeEnabledConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIDATETIME_SERVER)]
                public string Server
                {
                    get => this.Get(t => t.Server, ConfigurationDefaultValues.WIFIDATETIME_SERVER);
                    set => this.Set(t => t.Server, value);
                }

                /// <summary>
                /// Both keys must be present when the section exists. A missing one makes the
                /// indexer return null, and GetValue then throws.
                /// </summary>
                public void Override(JsonNode node)
                {
                    if (node != null)
                    {
                        NTPEnabled = node["NTPEnabled"].GetValue<bool>();
                        Server = node["Server"].GetValue<string>();
                    }
                }
                public Result<ResultEmpty, TelroFenException> Validate()
                {
                    try
                    {
                        Validator.ValidateObject(this, _validationContext, true);
                        return ResultEmpty.Empty;
                    }
                    catch (Exception ex)
                    {
                        return TelroFenExceptions.Validation(ex, nameof(WifiDateTimeOptions));
                    }
                }
            }

            public class WifiIPConfigurationOptions : OptionsBase
            {
                const string WIFIIPCONFIGURATION = "wifiipconfiguration";
                const string WIFIIPCONFIGURATION_TYPE = $"{WIFIIPCONFIGURATION}_type";
                const string WIFIIPCONFIGURATION_IPADDRESS = $"{WIFIIPCONFIGURATION}_ipaddress";
                const string WIFIIPCONFIGURATION_NETMASK = $"{WIFIIPCONFIGURATION}_netmask";
                const string WIFIIPCONFIGURATION_GATEWAY = $"{WIFIIPCONFIGURATION}_gateway";
                const string WIFIIPCONFIGURATION_DNSSERVER1 = $"{WIFIIPCONFIGURATION}_dnsserver1";
                const string WIFIIPCONFIGURATION_DNSSERVER2 = $"{WIFIIPCONFIGURATION}_dnsserver2";
                const string WIFIIPCONFIGURATION_DNSSERVER3 = $"{WIFIIPCONFIGURATION}_dnsserver3";
                readonly ValidationContext _validationContext;

                internal WifiIPConfigurationOptions(IPreferences preferences) : base(preferences)
                {
                    _validationContext = new ValidationContext(this);
                }

                /// <summary>
                /// Type of IP configuration.
                /// </summary>
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_TYPE)]
                public WifiIPConfigurationType Type
                {
                    // Defaults to DHCP when nothing is stored, and the stored text is converted
                    // back with ToEnum.
                    get => this.Get(t => t.Type, WifiIPConfigurationType.DHCP).ToEnum<WifiIPConfigurationType>();
                    set => this.Set(t => t.Type, value);
                }

                /// <summary>
                /// IPAddress value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_IPADDRESS)]
                public string IPAddress
                {
                    get => this.Get(t => t.IPAddress, String.Empty);
                    set => this.Set(t => t.IPAddress, value);
                }

                public void IPAddressIncrement()
                {
                    // The null-conditional chain turns any null along the way, whether a null
                    // address or a null result from ToIPAddress, into an empty string. It then
                    // stores the result, replacing the previous address.
                    IPAddress = IPAddress?.ToIPAddress()?.Increment().ToString() ?? String.Empty;
                }

                /// <summary>
                /// Netmask length value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_NETMASK)]
                public string Netmask
                {
                    get => this.Get(t => t.Netmask, String.Empty);
                    set => this.Set(t => t.Netmask, value);
                }

                /// <summary>
                /// Gateway value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalRequired]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_GATEWAY)]
                public string Gateway
                {
                    get => this.Get(t => t.Gateway, String.Empty);
                    set => this.Set(t => t.Gateway, value);
                }

                /// <summary>
                /// 0 to 3 DNS server Host value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalOptional]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_DNSSERVER1)]
                public string DNSServer1
                {
                    get => this.Get(t => t.DNSServer1, String.Empty);
                    set => this.Set(t => t.DNSServer1, value);
                }

                /// <summary>
                /// 0 to 3 DNS server Host value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalOptional]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_DNSSERVER2)]
                public string DNSServer2
                {
                    get => this.Get(t => t.DNSServer2, String.Empty);
                    set => this.Set(t => t.DNSServer2, value);
                }

                /// <summary>
                /// 0 to 3 DNS server Host value to set.
                /// </summary>
                [ValidationWifiIPConfigurationConditionalOptional]
                [PreferenceSave(ApplicationEnvironement.All, WIFIIPCONFIGURATION_DNSSERVER3)]
                public string DNSServer3
                {
                    get => this.Get(t => t.DNSServer3, String.Empty);
                    set => this.Set(t => t.DNSServer3, value);
                }

                public void Override(JsonNode node)
                {
                    if (node != null)
                    {
                        // The backup stores Type as a number, which is cast straight to the enum.
                        // A string name in the JSON makes GetValue<int> throw, and no range check
                        // is made on the number.
                        Type = (WifiIPConfigurationType)node["Type"].GetValue<int>();
                        // All six address fields must be present when the section exists. A
                        // missing key makes the indexer return null and the GetValue call throw.
                        IPAddress = node["IPAddress"].GetValue<string>();
                        Netmask = node["Netmask"].GetValue<string>();
                        Gateway = node["Gateway"].GetValue<string>();
                        DNSServer1 = node["DNSServer1"].GetValue<string>();
                        DNSServer2 = node["DNSServer2"].GetValue<string>();
                        DNSServer3 = node["DNSServer3"].GetValue<string>();
                    }
                }

                public Result<ResultEmpty, TelroFenException> Validate()
                {
                    try
                    {
                        Validator.ValidateObject(this, _validationContext, true);
                        return ResultEmpty.Empty;
                    }
                    catch (Exception ex)
                    {
                        return TelroFenExceptions.Validation(ex, nameof(WifiIPConfigurationOptions));
                    }
                }
            }

            public class WifiNetworkOptions : OptionsBase
            {
                /// <summary>
                /// Iteration count and output size passed to CryptoHelper.DeriveKey for
                /// PasswordPsk. The 32-byte size fixes the length of the derived key before it is
                /// turned to text.
                /// </summary>
                const int PASSWORD_PSK_NB_ITERATION = 4096;
                const int PASSWORD_PSK_SIZE = 32;
                const string WIFINETWORK = "wifinetwork";
                const string WIFINETWORK_SSID = $"{WIFINETWORK}_ssid";
                const string WIFINETWORK_PASSWORD = $"{WIFINETWORK}_password";
                const string WIFINETWORK_HIDDENNETWORK = $"{WIFINETWORK}_hiddennetwork";
                readonly ValidationContext _validationContext;

                internal WifiNetworkOptions(IPreferences preferences) : base(preferences)
                {
                    // Built once per instance around this object for Validate. It checks the
                    // Required rules on SSID and Password.
                    _validationContext = new ValidationContext(this);
                }

                /// <summary>
                /// SSID wi-fi value to set.
                /// </summary>
                [Required]
                [PreferenceSave(ApplicationEnvironement.All, WIFINETWORK_SSID)]
                public string SSID
                {
                    // Defaults to an empty string. Required rejects empty or whitespace-only
                    // strings, so an unset SSID fails Validate.
                    get => this.Get(t => t.SSID, String.Empty);
                    set => this.Set(t => t.SSID, value);
                }

                /// <summary>
                /// Password wi-fi value to set.
                /// </summary>
                [Required]
                [JsonIgnore]
                [PreferenceSave(ApplicationEnvironement.Development, WIFINETWORK_PASSWORD)]
                public string Password
                {
                    // Its PreferenceSave attribute names ApplicationEnvironement.Development where
                    // every other property here uses All. JsonIgnore keeps it out of serialised
                    // settings, and Override never restores it.
                    get => this.Get(t => t.Password, String.Empty);
                    set => this.Set(t => t.Password, value);
                }

                [JsonIgnore]
                public string PasswordPsk => CryptoHelper
                 .DeriveKey(Encoding.UTF8.GetBytes(SSID), Encoding.UTF8.GetBytes(Password), PASSWORD_PSK_NB_ITERATION, PASSWORD_PSK_SIZE)
                .ToHex();

                /// <summary>
                /// Hidden network wi-fi value to set.
                /// </summary>
                [PreferenceSave(ApplicationEnvironement.All, WIFINETWORK_HIDDENNETWORK)]
                public bool HiddenNetwork
                {
                    get => this.Get(t => t.HiddenNetwork, false).ToBool();
                    set => this.Set(t => t.HiddenNetwork, value);
                }

                /// <summary>
                /// Restores only SSID and HiddenNetwork, and both keys are required. The password,
                /// which is absent from serialised settings, keeps its current stored value.
                /// </summary>
                public void Override(JsonNode node)
                {
                    if (node != null)
                    {
                        SSID = node["SSID"].GetValue<string>();
                        HiddenNetwork = node["HiddenNetwork"].GetValue<bool>();
                    }
                }

                /// <summary>
                /// Fails when SSID or Password is empty or whitespace, so a backup restored without
                /// a password set still fails validation.
                /// </summary>
                public Result<ResultEmpty, TelroFenException> Validate()
                {
                    try
                    {
                        Validator.ValidateObject(this, _validationContext, true);
                        return ResultEmpty.Empty;
                    }
                    catch (Exception ex)
                    {
                        return TelroFenExceptions.Validation(ex, nameof(WifiNetworkOptions));
                    }
                }
            }
        }
    }
}
