/*
 * Parses uploader INI text and answers lookups on it. Create reads the stream, parses it into
 * IniData in the private constructor, then requires a Product_Lists section. Product and version
 * lists are the values of a section's keys. Config sections are those holding at least one key
 * named Platform_Model_ followed by digits, whose values are "platform,model" strings. GetConfigs
 * and the platform filters pick sections by those keys and build each one through
 * GetCurrentConfig, which also decodes the StandbyScreen key into image details.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TelroFen.Lib.Loaders.FM8;

public class UploaderIni
{
    private const string IMAGE_FORMAT = "format";
    private const string DEPTH = "depth";
    private const string WIDTH = "width";
    private const string HEIGHT = "height";

    private static readonly string _screenDetails = "StandbyScreen";

	private readonly IniData _iniData;
    /// <summary>
    /// The pattern is anchored only at the start, so any key name that begins with Platform_Model_
    /// and a digit counts.
    /// </summary>
    private readonly Regex _regexPlatformModels = new("^Platform_Model_[0-9]+", RegexOptions.Compiled);
    private readonly ConcurrentDictionary<DeviceId, DeviceContext> _deviceContexts = new(1, 10);
    /// <summary>
    /// The brackets are character classes that also accept a backslash, so "BMP16(320x240)" and
    /// "BMP16\320x240\" both match. Either one gives format BMP, depth 16, width 320 and height
    /// 240.
    /// </summary>
    private readonly Regex _screenImageRegex = new("(?<format>BMP)(?<depth>16|24)[\\\\(]((?<width>[0-9]+)[xX](?<height>[0-9]+)[\\\\)])");

    private UploaderIni(string iniContent)
	{
		var parser = new IniDataParser();
		parser.Configuration.AllowCreateSectionsOnFly = false;
		_iniData = parser.Parse(iniContent);
	}

	/// <summary>
	/// Parser or read exceptions become FM8CannotReadIniFile. A parsed file without Product_Lists
	/// returns Validate's error instead of the instance.
	/// </summary>
	public static async Task<Result<UploaderIni, TelroFenException>> Create(Stream iniContentStream)
    {
	    try
	    {
		    using var reader = new StreamReader(iniContentStream);
		    var conf = new UploaderIni(await reader.ReadToEndAsync());

		    var validation = conf.Validate();
		    return validation.IsSuccess ? conf : validation.Error;
	    }
	    catch (Exception ex)
	    {
		    return TelroFenExceptions.FM8CannotReadIniFile(ex);
	    }
	}

    private Result<ResultEmpty, TelroFenException> Validate()
    {
	    if (_iniData["Product_Lists"] != null)
            return ResultEmpty.Empty;

        return TelroFenExceptions.FM8IniFileContentNotValid(null);
    }

    /// <summary>
    /// Returns only the values of the Product_Lists keys, in file order, and ignores the key names.
    /// Create has already checked that the section exists.
    /// </summary>
    public Result<IEnumerable<string>, TelroFenException> GetProductList()
    {
        return Result.Success<IEnumerable<string>, TelroFenException>(_iniData["Product_Lists"]
	        .Select(x => x.Value));
    }

    /// <summary>
    /// Returns the values of the keys in the section named productName. A missing section gives
    /// FM8IniFileContentNotValid.
    /// </summary>
    public Result<IEnumerable<string>, TelroFenException> GetVersionList(string productName)
    {
        if (_iniData[productName] == null)
            return TelroFenExceptions.FM8IniFileContentNotValid(null);

        return Result.Success<IEnumerable<string>, TelroFenException>(_iniData[productName]
	                .Select(x => x.Value));
    }

    /// <summary>
    /// Each section picked here exists, so GetCurrentConfig succeeds and reading .Value does not
    /// throw.
    /// </summary>
    public UploaderIniConfig[] GetConfigs()
    {
        return _iniData.Sections
                .Where(section => section.Keys.Any(p => _regexPlatformModels.IsMatch(p.KeyName)))
                .Select(section => GetCurrentConfig(section.SectionName).Value)
                .Distinct()
                .ToArray();
    }

    /// <summary>
    /// Matches by prefix. Platform 3 matches "3,12" and "3,*" but not "31,2", because the comma is
    /// part of the prefix.
    /// </summary>
    public IEnumerable<UploaderIniConfig> GetUpdatesForPlatform(int platform)
    {
        return _iniData.Sections
            .Where(section => section.Keys.Any(p =>
                _regexPlatformModels.IsMatch(p.KeyName) &&
                p.Value.StartsWith($"{platform},")))
            .Select(section => GetCurrentConfig(section.SectionName).Value)
            .Distinct()
            .ToArray();
    }

    public IEnumerable<UploaderIniConfig> GetUpdatesForPlatformAndModel(int platform, int? model = null)
    {
        // With platform 3 and model 7, the values "3,7" and "3,*" match. With no model, both
        // strings are "3,*", so only wildcard entries match. The comparison is exact, so "3, 7"
        // does not match.
        var platformModel = $"{platform},{model?.ToString() ?? "*"}";
        var platformModelWildcard = $"{platform},*";

        return _iniData.Sections
            .Where(section => section.Keys.Any(p =>
                _regexPlatformModels.IsMatch(p.KeyName)
                && (p.Value == platformModel || p.Value == platformModelWildcard)
            ))
            .Select(section => GetCurrentConfig(section.SectionName).Value)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Builds a config from the section named productVersion, and returns an error if that section
    /// is missing. PlatformModels holds every value whose key matches the platform-model pattern.
    /// Firmware and Package are also passed through TryExtractVersion. PackageDowngradeCheck uses
    /// false as the fallback for TryToBool.
    /// </summary>
    public Result<UploaderIniConfig, TelroFenException> GetCurrentConfig(string productVersion)
    {
        var config = _iniData[productVersion];

        if (config is null)
        {
            return TelroFenExceptions.FM8CannotReadCfgFileForProductVersion(productVersion);
        }

        var firmware = config["Firmware"];
        var package = config["Package"];

        var platformModels = config
            .Where(property => _regexPlatformModels.IsMatch(property.KeyName))
            .Select(p => p.Value)
            .ToList();

        return new UploaderIniConfig
        {
            ProductVersion = productVersion,
            Label = config["Label"],
            PlatformModels = platformModels,
            BootLoader = config["BootLoader"],
            Lua = config["Lua"],
            Firmware = firmware,
            FirmwareVersion = firmware.TryExtractVersion(),
            Graphics = config["Graphics"],
            VCM = config["VCM"],
            Package = config["Package"],
            PackageVersion = package.TryExtractVersion(),
            PackageDowngradeCheck = config["PackageDowngradeCheck"].TryToBool(false),
            BackupRestoreContract = config["BackupRestoreContract"],
            ScreenImageDetails = GetScreenImageDetails(config)
		};
	}

	/// <summary>
	/// Returns null when StandbyScreen is missing or empty. If the text does not match the pattern,
	/// the result is still a new ScreenImageDetails with no fields set. The loop also meets the
	/// numbered groups "0" and "1", but they equal none of the four names and are skipped.
	/// </summary>
	private ScreenImageDetails GetScreenImageDetails(KeyDataCollection config)
	{
        var screenProperty = config[_screenDetails];
        if (string.IsNullOrEmpty(screenProperty)) return null ;
        var output = new ScreenImageDetails();
		foreach (Group group in _screenImageRegex.Match(screenProperty).Groups)
		{
			if(group.Success && !string.IsNullOrEmpty(group.Name))
            {
                if (group.Name == DEPTH)
                    output.Depth = group.Value.ToInt();
                else if (group.Name == IMAGE_FORMAT)
                    output.Format = group.Value;
                else if (group.Name == WIDTH)
                    output.Width = group.Value.ToInt();
                else if (group.Name == HEIGHT)
                    output.Height = group.Value.ToInt();
            }
		}
		return output;
	}
}
