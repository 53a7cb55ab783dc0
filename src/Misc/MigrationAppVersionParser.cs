/*
 * Splits a container image tag at its first underscore, keeps the part before it as the app
 * version prefix, and parses that prefix into integer segments split on dots, after removing one
 * leading 'v' or 'V'. Input that cannot yield numeric segments throws InvalidOperationException
 * instead of returning a partial result.
 */
using System;
using System.Globalization;


namespace LorlaNor.Services.Misc
{
    /// <summary>
    /// ContainerImageTag'den '_' öncesi AppVersion bölümünü ve saf sürüm segmentlerini üretir.
    /// Örn: "v3.1.0.8.1036_1187" -> AppVersionPrefix "v3.1.0.8.1036", segments [3,1,0,8,1036].
    /// </summary>
    internal static class MigrationAppVersionParser
    {
        public static (string AppVersionPrefix, int[] Segments) Parse(string containerImageTag)
        {
            if (string.IsNullOrWhiteSpace(containerImageTag))
                throw new InvalidOperationException("ContainerImageTag boş veya tanımsız; AppVersion türetilemedi.");

            int underscoreIndex = containerImageTag.IndexOf('_');
            // IndexOf gives -1 when there is no underscore and 0 when the tag starts with one, and
            // both are rejected, so the prefix always has at least one character. For "V10.2_7"
            // the index is 5 and the prefix is "V10.2".
            if (underscoreIndex < 1)
                throw new InvalidOperationException($"ContainerImageTag geçersiz (beklenen 'vX.Y.Z_...' formatı): '{containerImageTag}'.");

            string appVersionPrefix = containerImageTag.Substring(0, underscoreIndex);
            if (string.IsNullOrEmpty(appVersionPrefix))
                throw new InvalidOperationException($"ContainerImageTag geçersiz; '_' öncesi AppVersion boş: '{containerImageTag}'.");

            // 'v' / 'V' prefix'ini sayısal parse için soy.
            string verPart = appVersionPrefix;
            if (verPart.Length > 0 && (verPart[0] == 'v' || verPart[0] == 'V'))
                verPart = verPart.Substring(1);

            // A tag such as "v_123" leaves nothing once the prefix letter is removed.
            if (verPart.Length == 0)
                throw new InvalidOperationException($"ContainerImageTag geçersiz; sürüm segmentleri yok: '{containerImageTag}'.");

            // Parts are kept as written, so an empty or space-padded part ("v3..1", "v3. 1") fails below.
            var rawSegments = verPart.Split(new[] { '.' }, StringSplitOptions.None);
            if (rawSegments.Length == 0)
                throw new InvalidOperationException($"ContainerImageTag geçersiz; sürüm segmentleri yok: '{containerImageTag}'.");

            var segments = new int[rawSegments.Length];
            for (int i = 0; i < rawSegments.Length; i++)
            {
                // NumberStyles.None accepts digits only, so signed parts such as "-1" or "+1" also
                // fail, as do values above int.MaxValue.
                if (!int.TryParse(rawSegments[i], NumberStyles.None, CultureInfo.InvariantCulture, out segments[i]))
                    throw new InvalidOperationException($"ContainerImageTag geçersiz; '{rawSegments[i]}' sayıya çevrilemedi: '{containerImageTag}'.");
            }

            // The returned prefix keeps its leading 'v'; only the segments drop it.
            return (appVersionPrefix, segments);
        }
    }
}
