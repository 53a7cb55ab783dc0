using System.Collections.Generic;
using System.Linq;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Bir seans/job boyunca tüm eşleme hatalarını (derleme + çalışma zamanı) tek bir yerde biriktirir.
/// Aynı hata satır satır tekrar oluştuğunda "N kez" yerine tek ama sayaçlı bir kayıt olarak toplanır
/// (anahtar: MappingID|TargetField|Message).
/// Ayrıca eşleme düğümlerini "başarısız" olarak işaretleyebilir.
/// </summary>
internal sealed class MappingErrorCollector
{
	/// <summary>Aynı mesajın örnek satır dizinlerinden saklanan üst sınır.</summary>
	private const int MaxSampleRows = 3;

	/// <summary>
	/// Keyed by "MappingID|TargetField|Message"; insertion order of unique errors is what Errors
	/// and the exception message list.
	/// </summary>
	private readonly Dictionary<string, MappingError> _errors = new Dictionary<string, MappingError>();
	/// <summary>
	/// A set, so marking the same node twice keeps one entry.
	/// </summary>
	private readonly HashSet<int> _failedNodeIds = new HashSet<int>();

	/// <summary>Uyarı olmayan en az bir hata var mı? (Profil kontrollerinin kırmızıya çekilmesi için.)</summary>
	public bool HasErrors => _errors.Values.Any(delegate (MappingError e) { return ! e.IsWarning; });

	/// <summary>Birikmiş tüm benzersiz hatalar (anlık görüntü).</summary>
	public IReadOnlyCollection<MappingError> Errors => _errors.Values.ToList();

	/// <summary>Verilen eşleme düğümü (ProjectMapping/ProjectMappingItem.ID) başarısız olarak işaretlendi mi?</summary>
	public bool IsFailed(int projectMappingId) => _failedNodeIds.Contains(projectMappingId);

	/// <summary>Bir eşleme düğümünü başarısız olarak işaretler (istisna atmaz).</summary>
	public void MarkFailed(int projectMappingId) => _failedNodeIds.Add(projectMappingId);

	/// <summary>Bir hatayı kümeye ekler; aynı MappingID+Alan+Mesaj varsa yalnızca sayacı artırır (örnek satırları korunur).</summary>
	/// <param name="isWarning">
	/// true ise bu bir UYARI (ör. eşleme ayarı kuralı ihlal ediliyor ama transformation idam edilmeden çalışıyor);
	/// akışı HATA gibi durdurmaz, hata kümesine ayrı bir uyarı türü olarak eklenir.
	/// </param>
	public void Add(int projectMappingId, string description, string targetField, string message, string script, bool isCompileError, int? rowIndex, bool isWarning = false)
	{
		// A null targetField concatenates as empty, so group-level errors share a key per mapping
		// and message. Example: 12, null, "x" gives "12||x".
		string key = projectMappingId + "|" + targetField + "|" + message;

		// First sighting creates the record and logs once; repeats only bump Count, so the log is
		// not flooded per row.
		if (!_errors.TryGetValue(key, out MappingError existing))
		{
			existing = new MappingError
			{
				ProjectMappingID = projectMappingId,
				Description = description,
				TargetField = targetField,
				Message = message,
				Script = script,
				IsCompileError = isCompileError,
				IsWarning = isWarning
			};

			_errors[key] = existing;

			// Warnings log at Warning level; runtime errors also log at Warning, only compile
			// errors at Error.
			if (isWarning)
			{
				Serilog.Log.Warning("Eşleme uyarısı. MappingID: {ProjectMappingID}, Alan: {TargetField}, Mesaj: {Message}",
					projectMappingId, targetField, message);
			}
			else
			{
				if (isCompileError)
					Serilog.Log.Error("Eşleme derleme hatası. MappingID: {ProjectMappingID}, Tanım: {Description}, Alan: {TargetField}, Mesaj: {Message}",
						projectMappingId, description, targetField, message);
				else
					Serilog.Log.Warning("Eşleme çalışma zamanı hatası. MappingID: {ProjectMappingID}, Tanım: {Description}, Alan: {TargetField}, Satır: {RowIndex}, Mesaj: {Message}",
						projectMappingId, description, targetField, rowIndex, message);
			}
		}

		// Starts at 0 for a new record, so the first occurrence yields Count 1.
		existing.Count++;

		// Keeps at most three distinct row indexes, the first ones seen; later rows and duplicates
		// are ignored, and a null rowIndex still counts.
		if (rowIndex.HasValue && existing.SampleRowIndexes.Count < MaxSampleRows && !existing.SampleRowIndexes.Contains(rowIndex.Value))
			existing.SampleRowIndexes.Add(rowIndex.Value);
	}
}
