using System.Collections.Generic;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Eşleme (mapping) sırasında oluşan tam bir hata/uyarı kaydı. Her kayıt bir kez tutulur;
/// tekrarlayan özdeş hatalar Count üzerinden toplanır (dedupe anahtarı MappingID|TargetField|Message).
/// Kullanıcı arayüzü için tam, kesilmemiş açıklamayı ve (varsa) saklanmış, çalışabilir scripti taşır.
/// </summary>
public sealed class MappingError
{
	/// <summary>Hatanın oluştuğu ProjectMapping/ProjectMappingItem kaydının ID'si (geri konum göstergesi için).</summary>
	public int ProjectMappingID { get; set; }

	/// <summary>Hatanın üretildiği scriptin açıklaması (ProjectMapping.Description / ProjectMappingItem.Description).</summary>
	public string Description { get; set; }

	/// <summary>Hatanın oluştuğu hedef alan (ProjectMappingItemField.Field). Grup-seviyesi hatalarda null.</summary>
	public string TargetField { get; set; }

	/// <summary>Bu hatanın kullanıcıya gösterilen tam, kesilmemiş mesajı (istisna zinciri birleştirilmiş olabilir).</summary>
	public string Message { get; set; }

	/// <summary>Saklanmış (sarmalanmamış, çalışabilir) script gövdesi; üretimden önce başarısız olursa null.</summary>
	public string Script { get; set; }

	/// <summary>true ise "Compiling Scripts" (derleme) aşamasındandır; false ise "Running Scripts" (çalışma zamanı).</summary>
	public bool IsCompileError { get; set; }

	/// <summary>
	/// true ise bu bir UYARI'dır (ör. eşleme ayarı kuralı ihlal ediyor olsa da engellenmemiş durumlar).
	/// Uyarılar hata kümesine eklenir ama akışı/çizelgeyi HATA gibi durdurmaz; arayüzde ayrı (sarı) renkte gösterilir.
	/// </summary>
	public bool IsWarning { get; set; }

	/// <summary>Bu benzersiz hatanın job boyunca kaç kez görüldüğü (satır) — dedupe sayacı.</summary>
	public int Count { get; set; }

	/// <summary>Bu hatanın görüldüğü ilk birkaç satırın dizini (geri konum göstergesi, opsiyonel).</summary>
	public List<int> SampleRowIndexes { get; } = new List<int>();
}
