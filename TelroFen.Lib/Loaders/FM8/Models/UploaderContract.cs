/*
 * Models an uploader contract read from JSON: a contract version, an oem string, per-language
 * category lists and a device with its DB points. Create reads the whole stream as text and
 * deserializes it with JsonExtensions.FromJson. Any exception during reading or parsing becomes an
 * FM8CannotReadCfgFile error. GetCategories and UploaderContractName.GetLanguage turn the parsed
 * data into text for the current ApplicationLanguage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;
using TelroFen.Lib.Utils.Converters;

namespace TelroFen.Lib.Loaders.FM8.Models;

public class UploaderContract
{
		[JsonPropertyName("contract_version")]
	public string ContractVersion { get; set; }

	[JsonPropertyName("oem")]
	public string Oem { get; set; }

	[JsonPropertyName("languages")]
	public IReadOnlyList<UploaderContractLanguage> Languages { get; set; }

	[JsonPropertyName("device")]
	public UploaderContractDevice Device { get; set; }

	/// <summary>
	/// Disposing the StreamReader also closes the caller's stream, so the stream cannot be read
	/// again after this call. The Result from FromJson is passed back as it is.
	/// </summary>
	public static async Task<Result<UploaderContract, TelroFenException>> Create(Stream cfgContentStream)
	{
		try
		{
			using var reader = new StreamReader(cfgContentStream);
			var cfg = await reader.ReadToEndAsync();

			return  JsonExtensions.FromJson<UploaderContract>(cfg);
		}
		catch (Exception e)
		{
			return TelroFenExceptions.FM8CannotReadCfgFile(e);
		}
	}

	public Dictionary<string, string> GetCategories(ApplicationLanguage language)
	{
		// Single throws when no language name matches the enum's Description, or when more than
		// one does. ToDictionary then throws if two categories share a Group.
		var selectedLanguage = Languages.Single(l => l.Name == language.Description());
		return selectedLanguage
			.Categories.ToDictionary(x => x.Group, x => x.Name);
	}
}

public class UploaderContractCategory
{
	[JsonPropertyName("group")]
		public string Group { get; init; }

		[JsonPropertyName("name")]
		public string Name { get; init; }

		/// <summary>
		/// Gives a new instance carrying the same Group and Name strings.
		/// </summary>
		public UploaderContractCategory Clone()
		{
			return new UploaderContractCategory
			{
				Group = this.Group,
				Name = this.Name
			};
		}
}

public class UploaderContractDbPoint
{
	    [JsonPropertyName("id")]
		public string Id { get; set; }

		[JsonPropertyName("devices")]
		public IReadOnlyList<string> Devices { get; set; }

		[JsonPropertyName("models")]
		public IReadOnlyList<string> Models { get; set; }

		/// <summary>
		/// Model numbers and platforms go through Int32ListConverter, so they come out as integers
		/// and not strings.
		/// </summary>
		[JsonConverter(typeof(Int32ListConverter))]
		[JsonPropertyName("model_numbers")]
		public IReadOnlyList<int> ModelNumbers { get; set; }

		[JsonConverter(typeof(Int32ListConverter))]
		[JsonPropertyName("platforms")]
		public IReadOnlyList<int> Platforms { get; set; }

		[JsonPropertyName("name")]
		public UploaderContractName Name { get; set; }

		[JsonPropertyName("type")]
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public DbPointType Type { get; set; }

		/// <summary>
		/// Min, Max, the two scales and Precision are kept as raw strings, and nothing in this
		/// model parses them.
		/// </summary>
		[JsonPropertyName("min")]
		public string Min { get; set; }

		[JsonPropertyName("max")]
		public string Max { get; set; }

		[JsonPropertyName("unit")]
		public string Unit { get; set; }

		[JsonPropertyName("scale_1")]
		public string Scale1 { get; set; }

		[JsonPropertyName("scale_2")]
		public string Scale2 { get; set; }

		[JsonPropertyName("precision")]
		public string Precision { get; set; }

		[JsonPropertyName("category_groups")]
		public IReadOnlyList<string> CategoryGroups { get; set; }

		[JsonPropertyName("enum")]
		public IDictionary<string, int> Enum { get; set; }

		[JsonPropertyName("added_in_db_rev")]
		public string AddedInDbRev { get; set; }

		[JsonPropertyName("value")]
		public string Value { get; set; }
}

public class UploaderContractDevice
{
	[JsonPropertyName("version")]
	public string Version { get; set; }

	/// <summary>
	/// DbRev is nullable and read through Int32Converter.
	/// </summary>
	[JsonPropertyName("db_rev")]
	[JsonConverter(typeof(Int32Converter))]
	public int? DbRev { get; set; }

	[JsonPropertyName("db_points")]
	public IReadOnlyList<UploaderContractDbPoint> DbPoints { get; set; }
}

public class UploaderContractLanguage
{
	[JsonPropertyName("name")]
	public string Name { get; init; }

	[JsonPropertyName("categories")]
	public IReadOnlyList<UploaderContractCategory> Categories { get; init; }

	/// <summary>
	/// Makes a new list of cloned categories, so changing the copy's list leaves the source alone.
	/// A null Categories throws here.
	/// </summary>
	public UploaderContractLanguage Clone()
	{
		return new UploaderContractLanguage
		{
			Name = this.Name,
			Categories = this.Categories.Select(c => c.Clone()).ToList()
		};
	}
}

public record UploaderContractName
{
		/// <summary>
		/// The JSON keys are the accented language names, while the C# properties drop the accents.
		/// </summary>
		[JsonPropertyName("English")]
		public string English { get; set; }

		[JsonPropertyName("Français")]
		public string Francais { get; set; }

		[JsonPropertyName("Español")]
		public string Espanol { get; set; }

		/// <summary>
		/// Any language other than en, fr or es falls back to English. For example, an unlisted
		/// enum value returns the English property.
		/// </summary>
		public string GetLanguage(ApplicationLanguage language) => language switch
	{
		ApplicationLanguage.en => English,
		ApplicationLanguage.fr => Francais,
		ApplicationLanguage.es => Espanol,
		_ => English
	};
}
