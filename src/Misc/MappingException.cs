using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LorlaNor.Services.Misc;

/// <summary>
/// Eşleme sırasında biriktirilmiş TÜM hataları (derleme + çalışma zamanı) tek mesajda taşıyan istisna.
/// Kümedeki tüm benzersiz hataları (sayaçlı) listeler, böylece kullanıcı ilk hatayı düzelten döngüye sokulmaz.
/// </summary>
public sealed class MappingException : Exception
{
	/// <summary>Birikmiş, sayaçlı benzersiz hatalar.</summary>
	public IReadOnlyCollection<MappingError> Errors { get; }

	/// <summary>
	/// The message is built once, here, from the collector's state at construction; errors added
	/// later are not reflected.
	/// </summary>
	internal MappingException(MappingErrorCollector collector) : base(BuildMessage(collector))
	{
		// Includes warnings, although the message text lists only non-warnings.
		Errors = collector.Errors;
	}

	/// <summary>Okunabilir özet: N benzersiz hata + her birinin sayacı ve (varsa) örnek satırları.</summary>
	private static string BuildMessage(MappingErrorCollector collector)
	{
		// Warnings are excluded, so the header count can be 0 if only warnings were collected.
		List<MappingError> list = collector.Errors.Where(delegate (MappingError e) { return ! e.IsWarning; }).ToList();
		StringBuilder sb = new StringBuilder();

		sb.AppendLine("Eşleme sırasında " + list.Count + " farklı hata tespit edildi:");

		foreach (MappingError e in list)
		{
			// Example: rows 4, 9, 17 give ", örnek satır(lar): 4, 9, 17".
			string rows = e.SampleRowIndexes.Any() ? ", örnek satır(lar): " + string.Join(", ", e.SampleRowIndexes) : "";
			sb.AppendLine("- [MappingID " + e.ProjectMappingID + "] " + e.Description + " :: Alan: " + (e.TargetField ?? "-") + " :: "
				+ (e.IsCompileError ? "DERLEME" : "ÇALIŞMA ZAMANI") + " :: " + e.Count + " kez" + rows);
			sb.AppendLine("  Mesaj: " + e.Message);

			// Script is null when generation failed before producing one; that block is then
			// omitted.
			if (! string.IsNullOrEmpty(e.Script))
			{
				sb.AppendLine("  --- Üretilen Script ---");
				sb.AppendLine(e.Script);
			}
		}

		return sb.ToString();
	}
}
