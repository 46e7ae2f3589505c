/*
 * Models the backup/restore contract JSON: API and contract versions, firmware and uploader
 * revisions, languages and a device with DB points. Create and Save use the same stream-and-JSON
 * approach as UploaderContract, in both directions. Unlike the UploaderContract models, model
 * numbers, platforms and DbRev stay strings here, and the lists are mutable IList, so points can
 * be edited before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Loaders.FM8.Models;

public class UploaderContractSaveRestore
{
	[JsonPropertyName("api_version")]
	public int? ApiVersion { get; set; }

	[JsonPropertyName("contract_version")]
	public string ContractVersion { get; set; }

	[JsonPropertyName("device")]
	public UploaderContractSaveRestoreDevice Device { get; set; }

	[JsonPropertyName("firmware_revision")]
	public string FirmwareRevision { get; set; }

	/// <summary>
	/// Languages is init-only, so it can be set only when the object is created or deserialized.
	/// The other properties can be changed later.
	/// </summary>
	[JsonPropertyName("languages")]
	public IReadOnlyList<UploaderContractLanguage> Languages { get; init; }

	[JsonPropertyName("uploader_revision")]
	public string UploaderRevision { get; set; }

	/// <summary>
	/// Disposing the reader closes the passed stream. Read or parse exceptions become
	/// FM8CannotReadCfgFile.
	/// </summary>
	public static async Task<Result<UploaderContractSaveRestore, TelroFenException>> Create(Stream cfgContentStream)
	{
		try
		{
			using var reader = new StreamReader(cfgContentStream);
			var cfg = await reader.ReadToEndAsync();

			return  JsonExtensions.FromJson<UploaderContractSaveRestore>(cfg);
		}
		catch (Exception e)
		{
			return TelroFenExceptions.FM8CannotReadCfgFile(e);
		}
	}

	/// <summary>
	/// Serializes the whole object with ToJson and writes it from the stream's current position.
	/// Disposing the writer flushes it and closes the stream. Write exceptions come back as the
	/// same FM8CannotReadCfgFile error that Create uses.
	/// </summary>
	public async Task<Result<ResultEmpty, TelroFenException>> Save(Stream cfgContentStream)
	{
		try
		{
			using var writer = new StreamWriter(cfgContentStream);
			await writer.WriteAsync(this.ToJson());
			return ResultEmpty.Empty;
		}
		catch (Exception e)
		{
			return TelroFenExceptions.FM8CannotReadCfgFile(e);
		}
	}
}

public class UploaderContractSaveRestoreDbPoint
{
		[JsonPropertyName("added_in_db_rev")]
		public string AddedInDbRev { get; set; }

		[JsonPropertyName("category_groups")]
		public IList<string> CategoryGroups { get; set; }

		[JsonPropertyName("id")]
		public string Id { get; set; }

		/// <summary>
		/// Model numbers and platforms are plain strings here, with no integer converter.
		/// </summary>
		[JsonPropertyName("model_numbers")]
		public IList<string> ModelNumbers { get; set; }

		[JsonPropertyName("name")]
		public UploaderContractName Name { get; set; }

		[JsonPropertyName("platforms")]
		public IList<string> Platforms { get; set; }

		[JsonPropertyName("type")]
		[JsonConverter(typeof(JsonStringEnumConverter))]
		public DbPointType Type { get; set; }

		[JsonPropertyName("value")]
		public string Value { get; set; }

		[JsonPropertyName("max")]
		public string Max { get; set; }

		[JsonPropertyName("min")]
		public string Min { get; set; }
}

public class UploaderContractSaveRestoreDevice
{
	[JsonPropertyName("db_points")]
	public IList<UploaderContractSaveRestoreDbPoint> DbPoints { get; set; }

	[JsonPropertyName("db_rev")]
	public string DbRev { get; set; }

	[JsonPropertyName("model")]
		public string Model { get; set; }
}
